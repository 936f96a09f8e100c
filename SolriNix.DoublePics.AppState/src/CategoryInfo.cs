/*
 * Keeps usage, history and folder counts for one category and, through CategoryValueStat entries
 * keyed by value index, for each of its values, raising change notifications as they move.
 * Counters start as null after ResetStatistics, grow through the Track methods and become zero
 * through FinalizeCounters when nothing was counted. When the category is rebuilt,
 * CloneStatisticsFrom copies the counts into the new instance and links the old one to it as
 * Successor, after which Track calls on the old instance are forwarded. The valueStatistics
 * dictionary is the lock object guarding all of this state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState
{
  public class CategoryInfo : PureNotifyPropertyChangedBase, IDisposable
  {
    #region fields

    #region static routines

    /// <summary>
    /// Cached property accessors handed to ChangeAndNotify so the setters below raise notifications
    /// for the right property.
    /// </summary>
    private static readonly PropCache<CategoryInfo, int?> UsageCountProp = Prop<CategoryInfo, int?>(() => (CategoryInfo ci) => ci.UsageCount);
    private static readonly PropCache<CategoryInfo, int?> HistoryCountProp = Prop<CategoryInfo, int?>(() => (CategoryInfo ci) => ci.HistoryCount);
    private static readonly PropCache<CategoryInfo, int?> FolderCountProp = Prop<CategoryInfo, int?>(() => (CategoryInfo ci) => ci.FolderCount);

    private static readonly PropCache<CategoryInfo, bool> StatisticsAreOutdatedProp = Prop<CategoryInfo, bool>(() => (CategoryInfo ci) => ci.StatisticsAreOutdated);

    #endregion

    /// <summary>
    /// Maps a value's Index to its statistics; it also serves as the lock for every counter update
    /// on this instance.
    /// </summary>
    private readonly Dictionary<short, CategoryValueStat> valueStatistics;
    private int? usageCount;
    private int? historyCount;
    private int? folderCount;

    private bool statisticsAreOutdated;
    #endregion


    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMember.Local"),]
    private CategoryValueStat AddCategoryValueStat(CategoryValue cv) => new CategoryValueStat(cv, this);

    internal CategoryInfo(CategoryController owner, Category category)
    {
      CategoryController = owner;
      Category = category;
      // Requires a forced-specific, single-value category and a server connection that recognises
      // it; without a connection the null check yields false.
      IsRemoteIntegrationCategory = category.ForceSpecific && !category.AllowMultiple && (owner.AppState.ServerConnection?.IsIntegrationCategory(category) ?? false
                                                                                          );
      BuildsIntegrationPath = !category.AllowMultiple && (owner.AppState.ServerConnection?.CategoryBuildsIntegrationPath(category) ?? false
                                                          );
      var magicPrefix = category.UnspecificValue?.XmlId;
      if (!string.IsNullOrWhiteSpace(magicPrefix))
      {
        // Either marker string, compared case-insensitively, sets the flag; any other or blank
        // unspecific value leaves it false.
        IsMagicServerResultCategory = magicPrefix.Equals("[HashMatch]", StringComparison.OrdinalIgnoreCase) || magicPrefix.Equals("{NULL}",
                                        StringComparison.OrdinalIgnoreCase
                                      );
      }
      // Index 0 is left out when the category forces a specific value; the rest are inserted with
      // index 0 first, then non-custom before custom, then by sort order and value text.
      valueStatistics = (from cv in category.Values where (cv.Index != 0) || !category.ForceSpecific orderby cv.Index != 0, cv.IsCustom, cv.SortOrder, cv.Value select cv).ToDictionary(cv => cv.Index, cv => new CategoryValueStat(cv, this));
    }

    public Category Category { get; }

    public bool IsRemoteIntegrationCategory { get; }

    public bool BuildsIntegrationPath { get; }

    public bool IsMagicServerResultCategory { get; }

    public IReadOnlyCollection<CategoryValueStat> ValueStatistics
    {
      get
      {
        // Copies the values into a new list on every read, so callers get a snapshot that later
        // adds or removes do not change.
        return new ReadOnlyCollection<CategoryValueStat>(valueStatistics.Values.ToList());
      }
    }
    public int ValueCount
    {
      get
      {
        return Category.Values.Count - 1;     /* remove the null value */
      }
    }

    /// <summary>
    /// Gets the numer of files using this category.
    /// </summary>
    public int? UsageCount
    {
      get
      {
        return usageCount;
      }
      private set
      {
        this.ChangeAndNotify(ref usageCount, value, UsageCountProp);
      }
    }

    /// <summary>
    /// Gets the historical number of files using this category.
    /// </summary>
    public int? HistoryCount
    {
      get
      {
        return historyCount;
      }
      private set
      {
        this.ChangeAndNotify(ref historyCount, value, HistoryCountProp);
      }
    }

    /// <summary>
    /// Gets the number of folders using this category.
    /// </summary>
    public int? FolderCount
    {
      get
      {
        return folderCount;
      }
      private set
      {
        this.ChangeAndNotify(ref folderCount, value, FolderCountProp);
      }
    }

    public bool StatisticsAreOutdated
    {
      get
      {
        // ReSharper disable once InconsistentlySynchronizedField

        return statisticsAreOutdated;
      }
      private set
      {
        this.ChangeAndNotify(ref statisticsAreOutdated, value, StatisticsAreOutdatedProp);
      }
    }

    internal CategoryController CategoryController { get; private set; }

    internal CategoryInfo Successor { get; private set; }

    void IDisposable.Dispose()
    {
      // Only the controller reference is released; counters and value stats are kept.
      CategoryController = null;
    }
    [UsedImplicitly]
    public override int GetHashCode()
    {
      // Hashes by the wrapped Category, so two infos for the same category hash alike.
      return Category.GetHashCode();
    }

    internal void SetStatisticsOutdated(short index)
    {
      lock (valueStatistics)
      {
        // The category is always marked; a value stat is marked only if the index is known, so an
        // unknown index flags just the category.
        StatisticsAreOutdated = true;
        if (valueStatistics.TryGetValue(index, out var cvs))
        {
          cvs.StatisticsAreOutdated = true;
        }
      }
    }

    internal void ResetStatistics()
    {
      lock (valueStatistics)
      {
        // ReSharper disable ExplicitCallerInfoArgument
        UsageCount = null;
        HistoryCount = null;
        FolderCount = null;
        // ReSharper restore ExplicitCallerInfoArgument
        StatisticsAreOutdated = false;
        foreach (var cvs in valueStatistics.Values)
        {
          cvs.ResetStatistics();
        }
      }
    }

    internal void FinalizeCounters()
    {
      // A zero diff leaves existing counts unchanged but turns null counts into 0, and since 0 is
      // not positive it reaches every value stat.
      TrackUsageCount(0, 0);
      TrackHistoryCount(0, 0);
      TrackFolderCount(0, 0);
    }

    internal void CloneStatisticsFrom([NotNull] CategoryInfo oldInfo)
    {
      lock (oldInfo.valueStatistics)
      {
        try
        {
          // An instance may have only one successor; a second clone attempt is rejected.
          if (oldInfo.Successor != null)
          {
            throw new InvalidOperationException("cannot clone twice!");
          }
          // Fields are copied directly, bypassing the setters, so no change notifications are
          // raised for the copied counts.
          usageCount = oldInfo.usageCount;
          historyCount = oldInfo.historyCount;
          folderCount = oldInfo.folderCount;
          statisticsAreOutdated = oldInfo.statisticsAreOutdated;
          // ensure that all CVS have ben updated!
          foreach (var cvs in ValueStatistics)
          {
            // Values new in this category have no old counterpart and are tracked with zero
            // instead of copied.
            if (!oldInfo.valueStatistics.TryGetValue(cvs.Target.Index, out var oldCvs))
            {
              cvs.TrackFolderCount(0);
              cvs.TrackHistoryCount(0);
              cvs.TrackUsageCount(0);
              continue;
            }
            cvs.CloneStatisticsFrom(oldCvs);
          }
        }
        finally
        {
          // Linking in finally makes the old instance forward all later Track calls to this one.
          oldInfo.Successor = this;
        }
      }
    }
    internal void TrackUsageCount(int diff, short categoryIndex)
    {
      lock (valueStatistics)
      {
        // After cloning, counts are kept only on the newest instance; the call follows the
        // Successor chain.
        if (Successor != null)
        {
          Successor.TrackUsageCount(diff, categoryIndex);
          return;
        }
        UsageCount = (usageCount ?? 0) + diff;
        // A zero diff is passed to every value stat, any other only to the value at
        // categoryIndex. Example: with usageCount null, TrackUsageCount(3, 2) gives 3 and adds 3
        // to value 2 only; TrackUsageCount(-1, 2) then gives 2 and passes -1 to value 2 only.
        if (diff == 0)
        {
          foreach (var cvs in valueStatistics.Values)
          {
            cvs.TrackUsageCount(diff);
          }
        }
        else if (valueStatistics.TryGetValue(categoryIndex, out var cvs))
        {
          cvs.TrackUsageCount(diff);
        }
      }
    }

    internal void TrackHistoryCount(int diff, short categoryIndex)
    {
      lock (valueStatistics)
      {
        if (Successor != null)
        {
          Successor.TrackHistoryCount(diff, categoryIndex);
          return;
        }
        HistoryCount = (historyCount ?? 0) + diff;
        if (diff == 0)
        {
          foreach (var cvs in valueStatistics.Values)
          {
            cvs.TrackHistoryCount(diff);
          }
        }
        else if (valueStatistics.TryGetValue(categoryIndex, out var cvs))
        {
          cvs.TrackHistoryCount(diff);
        }
      }
    }

    internal void TrackFolderCount(int diff, short categoryIndex)
    {
      lock (valueStatistics)
      {
        if (Successor != null)
        {
          Successor.TrackFolderCount(diff, categoryIndex);
          return;
        }
        FolderCount = (folderCount ?? 0) + diff;
        if (diff == 0)
        {
          foreach (var cvs in valueStatistics.Values)
          {
            cvs.TrackFolderCount(diff);
          }
        }
        else if (valueStatistics.TryGetValue(categoryIndex, out var cvs))
        {
          cvs.TrackFolderCount(diff);
        }
      }
    }

    internal void AddCategoryValue(CategoryValueStat cvs)
    {
      lock (valueStatistics)
      {
        // Dictionary.Add throws if a stat for this index already exists.
        valueStatistics.Add(cvs.Target.Index, cvs);

        // Raised so bindings re-read ValueStatistics, which returns a fresh snapshot.
        this.OnPropertyChanged(ci => ci.ValueStatistics);
      }
    }

    internal void RemoveCategoryValue(CategoryValue cv)
    {
      lock (valueStatistics)
      {
        // Removing an unknown index does nothing, but the notification is still raised.
        valueStatistics.Remove(cv.Index);
        this.OnPropertyChanged(ci => ci.ValueStatistics);
      }
    }

    internal void InvalidateValueCount()
    {
      // ValueCount is computed from Category.Values with no backing field, so a change must be
      // announced explicitly here.
      this.OnPropertyChanged(ci => ci.ValueCount);
    }
  }
}

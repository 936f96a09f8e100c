/*
 * Mirrors one tag category for the images currently attached and writes each user change back to
 * the database for every attached file. Selection enters either through a value's Selected flag,
 * which calls ValueOnSelectedChanged, or through the IsSelected, ValueIndex and ValueStatIndex
 * setters. These setters drive one another, and multiPropertyUpdateInProgress makes only the
 * outermost call run SaveChanges. While an attach runs (delayedNotifications is non-null), setters
 * store values silently and queue their property keys for a later flush. SaveChanges snapshots
 * enabled and disabled values on the calling thread, then queues database work that supersedes
 * existing ImageCategory rows with new ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types.Categories;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState
{
  public sealed partial class ImageCategoryController
    : PureNotifyPropertyChangedBase
    , IDisposable
  {
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Each property has one static PropCache instance, so adding the same property to
    /// delayedNotifications several times during an attach leaves a single entry in the set.
    /// </summary>
    private static readonly PropCache<ImageCategoryController, bool> IsAttachedProp = Prop((ImageCategoryController icc) => icc.IsAttached);

    private static readonly PropCache<ImageCategoryController, bool> IsEditableProp = Prop((ImageCategoryController icc) => icc.IsEditable);
    private static readonly PropCache<ImageCategoryController, bool> IsInheritedProp = Prop((ImageCategoryController icc) => icc.IsInherited);

    private static readonly PropCache<ImageCategoryController, bool?> IsSelectedProp = Prop((ImageCategoryController icc) => icc.IsSelected);

    private static readonly PropCache<ImageCategoryController, bool> IsAutoCreatedProp = Prop((ImageCategoryController icc) => icc.IsAutoCreated);

    private static readonly PropCache<ImageCategoryController, ImageCategoryUserTrack> ModificationUserProp = Prop((ImageCategoryController icc) => icc.ModificationUser);

    private static readonly PropCache<ImageCategoryController, CategoryValue> ValueIndexProp = Prop((ImageCategoryController icc) => icc.ValueIndex);

    private static readonly PropCache<ImageCategoryController, ImageCategoryController.SelectableCategoryValue> ValueStatIndexProp = Prop((ImageCategoryController icc) => icc.ValueStatIndex);

    /// <summary>
    /// Sentinel meaning "no value chosen" in single-value mode. It is compared by reference
    /// throughout, and Values puts it first so bound lists can offer it.
    /// </summary>
    public static readonly CategoryValue UnsetCategoryValue = new CategoryValue() { Index = -1 };

    /// <summary>
    /// Maps each CategoryValue to its wrapper; the ValueStatIndex getter uses it to turn valueIndex
    /// back into a SelectableCategoryValue.
    /// </summary>
    private readonly Dictionary<CategoryValue, SelectableCategoryValue> valueDict;
    private readonly ListCollectionView filteredSelectableValuesView;
    /// <summary>
    /// Guards attachedSelection only; readers copy the immutable array under the lock and then work
    /// on the copy outside it.
    /// </summary>
    private readonly object selectionLock = new object();
    /// <summary>
    /// Set while one setter updates other properties, so nested setters and ValueOnSelectedChanged
    /// skip their own cascades and saves and the outermost caller saves once.
    /// </summary>
    private bool multiPropertyUpdateInProgress;
    /// <summary>
    /// Non-null means an attach is in progress (see IsAttaching); setters then change fields
    /// without raising PropertyChanged and record the property here instead.
    /// </summary>
    private HashSet<PropCache<ImageCategoryController>> delayedNotifications;
    private bool isEditable;
    private bool multiValueMode;
    private bool isInherited;

    private bool? isSelected;

    private bool isAutoCreated;

    private ImageCategoryUserTrack modificationUser;
    private CategoryValue valueIndex;

    private string filteredViewFilter;
    private bool filteredViewVisible;
    /// <summary>
    /// Empty means nothing is attached, and ToggleNumpadCategory and SaveChanges then do nothing.
    /// </summary>
    private ImmutableArray<FileInformation> attachedSelection = ImmutableArray<FileInformation>.Empty;

    internal ImageCategoryController(CategoryInfo categoryInfo, ImageCategoriesController parent)
    {
      this.Parent = parent;
      var c = categoryInfo.Category;
      this.Source = categoryInfo;
      this.multiValueMode = c.AllowMultiple;
      // Single-value mode starts at the Unset sentinel; multi-value mode keeps null here and
      // relies on each value's Selected flag instead.
      this.valueIndex = this.multiValueMode ? null : UnsetCategoryValue;

      // ToDictionary throws if two statistics share the same target value.
      this.valueDict = categoryInfo.ValueStatistics.Select(this.CreateSelectableCategoryValue).ToDictionary(scv => scv.Data);

      this.SelectableValues = new System.Collections.ObjectModel.ObservableCollection<SelectableCategoryValue>(this.valueDict.Values);

      // The view wraps SelectableValues, so values inserted later appear in it too, subject to the
      // current Filter.
      this.filteredSelectableValuesView = new ListCollectionView(this.SelectableValues);

      // For remote integration categories favourites start as a separate empty list; otherwise
      // favourites are the very same collection as SelectableValues, so every value already counts
      // as a favourite and EnsurePartOfFavorites returns early.
      this.FavoriteSelectableValues = categoryInfo.IsRemoteIntegrationCategory
        ? new System.Collections.ObjectModel.ObservableCollection<SelectableCategoryValue>()
        : this.SelectableValues;
    }

    internal void EnsurePartOfFavorites(SelectableCategoryValue value)
    {
      if(value == null || this.FavoriteSelectableValues.Contains(value))
        return;

      // The first favourite added to an empty list becomes the default; for example, adding "Blue"
      // to an empty list makes it default, and adding "Red" afterwards leaves Blue as default and
      // inserts Red after it by name.
      value.IsFavoriteDefault = this.FavoriteSelectableValues.Count == 0;
      this.FavoriteSelectableValues.InsertSorted(value, scv => scv.Data.Value);
      // IsInFavoriteList is computed, so the change must be announced by hand.
      value.InvalidateIsInFavoriteList();
    }

    /// <summary>
    /// Each get builds a new command instance.
    /// </summary>
    public ICommand ResetAutoCreatedCommand => new DirectCommand(() => this.IsAutoCreated = false);

    public ICommand AddCustomValueCommand => new DirectCommand(() => this.AddCustomValue());

    public ICommand ManageIntegrationCategoryCommand => new DirectCommand(() => this.AppState.UserFeedback.ManageIntegrationCategory(this.Source));

    internal void ToggleNumpadCategory()
    {
      // we intentionally don't check IsAttaching here to prevent lag in mouse wheel handling
      ImmutableArray<FileInformation> selection;
      lock(this.selectionLock)
      {
        selection = this.attachedSelection;
      }

      // Operator precedence makes this "not attached, or not editable, or (remote category with no
      // favourites)"; the last case is excluded because IsSelected = true would find no favourite
      // default to choose.
      if(selection.Length == 0 || !this.IsEditable || this.Source.IsRemoteIntegrationCategory && this.FavoriteSelectableValues.Count == 0)
        return;

      logger.Trace("toggle {0} {1} at {2}", this.Source.Category.NumpadToggle, this.Source.Category.Name, selection);

      // A null IsSelected, as with a mixed selection, counts as false, so the toggle then selects.
      this.IsSelected = !(this.IsSelected ?? false);
    }

    [CanBeNull]
    public ImageCategoriesController Parent { get; }
    public CategoryInfo Source { get; }

    public bool FilteredViewVisible
    {
      get { return this.filteredViewVisible; }
      set
      {
        // ChangeAndNotify returns false for an unchanged value; hiding the view also clears its
        // filter text.
        if(!this.ChangeAndNotify(ref this.filteredViewVisible, value, icc => icc.FilteredViewVisible))
          return;

        if(!value)
          this.FilteredViewFilter = string.Empty;
      }
    }

    public string FilteredViewFilter
    {
      get { return this.filteredViewFilter; }
      set
      {
        if(!this.ChangeAndNotify(ref this.filteredViewFilter, value, icc => icc.FilteredViewFilter))
          return;

        // Splits on hyphen, space and underscore after lowercasing; for example "Dark-blue" gives
        // ["dark", "blue"], which matches "Blue Dark Navy" because every word occurs in its
        // lowercased name. Null or blank input removes the filter.
        var words = value?.Trim()?.ToLower()?.Split("- _".ToArray(), StringSplitOptions.RemoveEmptyEntries);
        if(words == null || words.Length == 0)
        {
          this.filteredSelectableValuesView.Filter = null;
          return;
        }

        this.filteredSelectableValuesView.Filter = obj =>
        {
          var scv = (SelectableCategoryValue) obj;
          var name = scv.Data.Value.ToLower();
          return words.All(word => name.Contains(word));
        };

        // A non-empty filter also shows the view, whereas clearing the filter leaves visibility as
        // it is.
        this.FilteredViewVisible = true;
      }
    }

    public bool MultiValueMode
    {
      get { return this.multiValueMode; }
      private set
      {
        if(this.ChangeAndNotify(ref this.multiValueMode, value, x => x.MultiValueMode))
          logger.Debug("MultiValueMode for category '{0}' is now: {1}", this.Source.Category.Name, value);
      }
    }

    public System.Collections.ObjectModel.ObservableCollection<SelectableCategoryValue> SelectableValues { get; }
    public System.Collections.ObjectModel.ObservableCollection<SelectableCategoryValue> FavoriteSelectableValues { get; }

    public ListCollectionView FilteredSelectableValuesView => this.filteredSelectableValuesView;

    public IEnumerable<CategoryValue> Values
    {
      get
      {
        return new[] { UnsetCategoryValue }
          .Concat(this.SelectableValues.Select(scv => scv.Data));
      }
    }

    public bool IsEditable
    {
      // The stored flag is combined with DisabledByServerConnection, so integration categories
      // always report false.
      get { return this.isEditable && !this.DisabledByServerConnection; }
      private set { this.ChangeAndNotify(ref this.isEditable, value, IsEditableProp); }
    }

    public bool DisabledByServerConnection
    {
      get
      {
        // server integration results have to be editable server side, therefore no editing for any integration categories!
        return this.Source.BuildsIntegrationPath || this.Source.IsMagicServerResultCategory;
      }
    }

    public bool IsInherited
    {
      get { return this.isInherited; }
      private set { this.ChangeAndNotify(ref this.isInherited, value, IsInheritedProp); }
    }

    public bool? IsSelected
    {
      // Tri-state: true or false for the attached selection, null for a mixed multi-value
      // selection, and always null while attaching.
      get { return this.IsAttaching ? (bool?) null : this.isSelected; }
      set
      {
        // Choosing true for a category with no values prompts for a custom value instead; the
        // notification then makes the UI re-read the real state. This shortcut is skipped during
        // attaches and cascades.
        if(value == true && this.SelectableValues.Count == 0 && !this.IsAttaching && !this.multiPropertyUpdateInProgress)
        {
          this.AddCustomValue();
          this.OnPropertyChanged(IsSelectedProp);
          return;
        }

        // During an attach the value is only stored and queued; nothing else runs.
        if(this.DelayNotificationIfAttaching(ref this.isSelected, value, IsSelectedProp, out var changed))
          return;

        // Null (mixed) or unchanged values need no cascade and no save.
        if(!changed || !value.HasValue)
          return;

        // The previous guard value is restored in finally, so a call nested inside another cascade
        // does not clear the outer guard.
        var c = this.multiPropertyUpdateInProgress;
        try
        {
          this.multiPropertyUpdateInProgress = true;

          if(value.Value)
          {
            // Remote categories pick the favourite default, which may be missing; other categories
            // pick the value flagged IsDefault, else the first value.
            var scv = this.Source.IsRemoteIntegrationCategory
              ? this.FavoriteSelectableValues.SingleOrDefault(x => x.IsFavoriteDefault)
              : this.SelectableValues.SingleOrDefault(x => x.Data.IsDefault) ?? this.SelectableValues.First();

            if(scv == null)
              return; // this can happen after aborting the creation of an ad-hoc value. therefore no complaining/debug-breaking here!

            if(this.MultiValueMode)
            {
              // An existing multi-value selection is kept; only an empty one gets the chosen
              // value. When that value has index 0, the Unset entry, all others are cleared.
              if(!this.SelectableValues.Any(x => x.Selected == true))
              {
                scv.Selected = true;

                if(scv.Data.Index == 0)
                  foreach(var scvOther in this.SelectableValues)
                    if(scvOther != scv)
                      scvOther.Selected = false;
              }
            }
            else if(this.ValueIndex == UnsetCategoryValue || this.ValueIndex == null)
            {
              this.ValueIndex = scv.Data;

              // we wont get an onvaluechanged for integration points as it is single-select with default nothing selected,
              // update ui manually and immediately save changes
              if(this.Source.IsRemoteIntegrationCategory)
              {
                scv.Selected = true;

                foreach(var scvOther in this.SelectableValues)
                  if(scvOther != scv)
                    scvOther.Selected = false;
              }
            }
          }
          else
          {
            // Deselecting clears the auto-created flag, resets to the Unset sentinel and clears
            // every editable value's Selected flag.
            this.IsAutoCreated = false;

            this.ValueIndex = UnsetCategoryValue;

            foreach(var scv in this.SelectableValues)
              if(scv.IsEditable)
                scv.Selected = false;
          }
        }
        finally
        {
          this.multiPropertyUpdateInProgress = c;
        }

        // Only the outermost call in a cascade saves.
        if(!this.multiPropertyUpdateInProgress)
          this.SaveChanges();
      }
    }

    public bool IsAutoCreated
    {
      // Reads false during an attach; the setter saves when the value changed outside a cascade.
      get { return !this.IsAttaching && this.isAutoCreated; }
      private set
      {
        if(this.DelayNotificationIfAttaching(ref this.isAutoCreated, value, IsAutoCreatedProp, out var changed))
          return;

        if(changed && !this.multiPropertyUpdateInProgress)
          this.SaveChanges();
      }
    }

    public CategoryValue ValueIndex
    {
      // Returns null while attaching, so bindings show no value until the queued notifications are
      // flushed.
      get { return this.IsAttaching ? null : this.valueIndex; }
      set
      {
        if(this.DelayNotificationIfAttaching(ref this.valueIndex, value, ValueIndexProp, out var changed))
        {
          // DelayNotificationIfAttaching has called ChangeAndNotify
          if(changed)
            this.delayedNotifications.Add(ValueStatIndexProp);

          return;
        }

        if(!changed)
          return;

        logger.Trace("setting ValueIndex for '{0}' -> '{1}'", this.Source.Category.Name, value?.Name ?? "NULL");

        // make the binding of ValueStatIndex happy
        this.OnPropertyChanged(ValueStatIndexProp);

        if(this.multiPropertyUpdateInProgress)
          return;

        try
        {
          this.multiPropertyUpdateInProgress = true;
          // Keeps IsSelected in step: a real value means true, null or Unset means false. The
          // guard stops IsSelected from saving or touching ValueIndex again, and the single save
          // follows.
          this.IsSelected = value != null && value != UnsetCategoryValue;
        }
        finally
        {
          this.multiPropertyUpdateInProgress = false;
        }

        this.SaveChanges();
      }
    }

    public SelectableCategoryValue ValueStatIndex
    {
      // Reads the field rather than ValueIndex, so the lookup also works during an attach.
      get { return this.valueIndex != null && this.valueIndex != UnsetCategoryValue ? this.valueDict[this.valueIndex] : null; }
      set
      {
        // Runs the ValueIndex cascade first, which may already save.
        this.ValueIndex = value?.Data;

        if(this.multiPropertyUpdateInProgress)
          return;

        this.multiPropertyUpdateInProgress = true;
        try
        {
          // Outside a cascade, the chosen value joins the favourites and becomes the only Selected
          // value; null clears every flag.
          this.EnsurePartOfFavorites(value);

          foreach(var otherValue in this.SelectableValues)
            otherValue.Selected = otherValue == value; // next/previous ranking navigator is based on this combobox behavior and does not rely on ValueIndex
        }
        finally
        {
          this.multiPropertyUpdateInProgress = false;
        }
      }
    }

    public ImageCategoryUserTrack ModificationUser
    {
      get { return this.modificationUser; }
      private set { this.ChangeAndNotify(ref this.modificationUser, value, ModificationUserProp); }
    }


    public bool IsAttached
    {
      get
      {
        lock(this.selectionLock)
        {
          // Attached means at least one file is in the current selection.
          return this.attachedSelection.Length > 0;
        }
      }
    }

    internal long CategoryId => this.Source.Category.CategoryId;
    internal AppState AppState => this.Parent.AppState;

    /// <summary>
    /// Attach state is signalled solely by delayedNotifications being non-null.
    /// </summary>
    internal bool IsAttaching => this.delayedNotifications != null;

    void IDisposable.Dispose()
    {
    }

    /// <summary>
    /// While attaching, this writes the field, queues the property and always reports changed =
    /// true even for an equal value, then returns true so the caller stops. Otherwise it delegates
    /// to ChangeAndNotify and returns false.
    /// </summary>
    private bool DelayNotificationIfAttaching<T>(ref T fieldToChange, T newValue, PropCache<ImageCategoryController, T> propCache, out bool changed)
    {
      var attaching = this.IsAttaching;
      if(attaching)
      {
        this.delayedNotifications.Add(propCache);
        changed = true;
        fieldToChange = newValue; // inline code of ChangeAndNotify but without notification
      }
      else
      {
        changed = this.ChangeAndNotify(ref fieldToChange, newValue, propCache);
      }

      return attaching;
    }

    private void FlushPropertyChangedEvents(HashSet<PropCache<ImageCategoryController>> list)
    {
      // OnPropertyChanged may add new entries (ValueIndex/ValueStatIndex)
      foreach(var n in list.ToArray())
      {
        this.OnPropertyChanged(n);
        list.Remove(n);
      }
    }

    /// <summary>
    /// Captures which values to enable or disable at the moment SaveChanges is called, before the
    /// database work is queued, so UI changes made afterwards do not alter what gets written.
    /// </summary>
    private sealed class SaveChangesSnapshot
    {
      private readonly ImageCategoryController controller;

      // attached value or multivalue collection fetch once within attach scope
      private readonly HashSet<CategoryValue> enabledValues = new HashSet<CategoryValue>();
      private readonly HashSet<CategoryValue> disabledValues = new HashSet<CategoryValue>();

      public SaveChangesSnapshot(ImageCategoryController controller)
      {
        this.controller = controller;

        // A null IsSelected, as when mixed, takes this branch too. In multi-value mode values
        // whose Selected is null go into neither set and are left untouched in the database.
        if(controller.IsSelected != false)
        {
          if(controller.MultiValueMode)
          {
            this.enabledValues.UnionWith(controller.SelectableValues.Where(scv => scv.Selected == true).Select(scv => scv.Data));
            this.disabledValues.UnionWith(controller.SelectableValues.Where(scv => scv.Selected == false).Select(scv => scv.Data));
          }
          else if(controller.ValueIndex != null)
          {
            this.enabledValues.Add(controller.ValueIndex);
            this.disabledValues.UnionWith(controller.SelectableValues.Where(scv => scv.Data != controller.ValueIndex).Select(scv => scv.Data));
          }
        }
        else
        {
          // Deselected category: every value is disabled.
          this.disabledValues.UnionWith(controller.SelectableValues.Select(scv => scv.Data));
        }
      }

      public int SaveChanges(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext context, FileInformation fi)
      {
        var categoryId = this.controller.CategoryId;
        // when category content is0 or FolderCategoryFilter is set, fi.Slot might be null
        var existingCurrentCategories = (fi.Slot?.ImageCategories ?? fi.File.Categories.Where(ic => ic.ImageId == null))
          .Where(ic => ic.SupersededById == null && ic.CategoryId == categoryId) // it is expected that there are no superseded entries for this thread/image combination
          .OrderBy(ImageCategory.CategoryIndexSelector).ToDictionary(ImageCategory.CategoryIndexSelector);

        var change = 0;
        var now = DateTime.UtcNow;
        var category = this.controller.Source;
        foreach(var cv in category.Category.Values)
        {
          var existing = existingCurrentCategories.TryGetValue(cv.Index).Value;

          var isEnabled = this.enabledValues.Contains(cv);
          var isDisabled = this.disabledValues.Contains(cv);

          // unset value which was not stored in db
          if(!isEnabled && !isDisabled)
            continue;

          // For example, a value in enabledValues only gives true and a value in disabledValues
          // only gives false.
          var shouldBeEnabled = isEnabled && !isDisabled;

          // A row already in the wanted state is kept, except an auto-created row, which is always
          // replaced by a user row even when the state matches.
          if(existing != null && !existing.AutoCreated && existing.IsEnabled == shouldBeEnabled) // we don't allow overwrite of auto-created ones
            continue;

          // new assignment for unset field
          if(existing != null || shouldBeEnabled)
          {
            var newAdditionalCategory = context.DB.ImageCategories.Create();
            newAdditionalCategory.CategoryValue = cv;
            newAdditionalCategory.File = fi.File;
            newAdditionalCategory.Image = fi.Slot;
            newAdditionalCategory.IsEnabled = shouldBeEnabled;
            newAdditionalCategory.TimestampUtc = now;
            newAdditionalCategory.User = context.Accessor.ConnectionData.CurrentUser;
            ++change;

            if(existing != null)
            {
              existing.SupersededBy = newAdditionalCategory;
              ++change;
            }

            category.SetStatisticsOutdated(cv.Index);
          }
        }

        if(change == 0)
          return 0;

        // Any change also marks the containing folder's statistics as outdated.
        fi.File.ParentFolder.StatisticsOutdated = true;
        return change;
      }
    }

    /// <summary>
    /// Wraps one value statistic for binding, with a tri-state Selected flag and favourite
    /// membership kept within its owning controller.
    /// </summary>
    public sealed class SelectableCategoryValue : PureNotifyPropertyChangedBase
    {
      private static readonly PropCache<SelectableCategoryValue, bool?> SelectedProp = Prop((SelectableCategoryValue scv) => scv.Selected);
      private static readonly PropCache<SelectableCategoryValue, bool> IsEditableProp = Prop((SelectableCategoryValue scv) => scv.IsEditable);
      private static readonly PropCache<SelectableCategoryValue, bool> IsInFavoriteListProp = Prop((SelectableCategoryValue scv) => scv.IsInFavoriteList);
      private static readonly PropCache<SelectableCategoryValue, bool> IsFavoriteDefaultProp = Prop((SelectableCategoryValue scv) => scv.IsFavoriteDefault);

      private bool isFavoriteDefault;
      private bool isEditable = true;

      private bool? selected;

      public SelectableCategoryValue(CategoryValueStat data, ImageCategoryController owner)
      {
        this.Owner = owner;
        this.Stat = data;
      }

      public ICommand ToggleFavoritesCommand => new DirectCommand(this.ToggleFavorites);

      public ICommand DumpServerCategoryContentCommand => new DirectCommand(this.DumpServerCategoryContent, this.CanDumpServerCategoryContent);

      public ImageCategoryController Owner { get; }

      public CategoryValueStat Stat { get; }

      public CategoryValue Data => this.Stat.Target;

      public bool? Selected
      {
        get { return this.selected; }
        set
        {
          // Only an actual change reaches the owner, whose handler may set other values' flags in
          // turn.
          if(this.ChangeAndNotify(ref this.selected, value, SelectedProp))
            this.Owner.ValueOnSelectedChanged(this);
        }
      }

      public bool IsInFavoriteList => this.Owner.FavoriteSelectableValues.Contains(this);

      public bool IsEditable
      {
        get { return this.isEditable; }
        internal set { this.ChangeAndNotify(ref this.isEditable, value, IsEditableProp); }
      }

      public bool IsFavoriteDefault
      {
        get { return this.isFavoriteDefault; }
        // Setting true clears the flag on every other favourite; those nested false assignments
        // return early, so there is no recursion beyond one level.
        set
        {
          if(!this.ChangeAndNotify(ref this.isFavoriteDefault, value, IsFavoriteDefaultProp))
            return;

          if(!value)
            return;

          foreach(var otherFav in this.Owner.FavoriteSelectableValues)
            if(otherFav != this)
              otherFav.IsFavoriteDefault = false;
        }
      }

      internal void InvalidateIsInFavoriteList()
      {
        this.OnPropertyChanged(IsInFavoriteListProp);
      }

      private void ToggleFavorites()
      {
        // Removing a favourite also drops its default status and announces the list change.
        if(this.IsInFavoriteList)
        {
          this.Owner.FavoriteSelectableValues.Remove(this);
          this.IsFavoriteDefault = false;
          this.InvalidateIsInFavoriteList();
        }
        else
        {
          this.Owner.EnsurePartOfFavorites(this);
        }
      }

      private bool CanDumpServerCategoryContent(object o)
      {
        // Requires a server connection and a non-empty XmlId on the target value.
        if(this.Owner?.AppState?.ServerConnection == null)
          return false;
        
        return !string.IsNullOrEmpty(this.Stat?.Target?.XmlId);
      }

      private void DumpServerCategoryContent(object o)
      {
        this.Owner.AppState.ServerConnection.DumpCategoryContent(this.Stat.Target, true);
      }
    }

    private SelectableCategoryValue CreateSelectableCategoryValue(CategoryValueStat cvs)
    {
      return new SelectableCategoryValue(cvs, this);
    }

    /// <summary>
    /// Reacts to a user changing one value's Selected flag: it enforces Unset exclusivity and
    /// single-value rules, recomputes IsSelected and saves once. The guard makes the flag changes
    /// it makes itself return here at once.
    /// </summary>
    private void ValueOnSelectedChanged(SelectableCategoryValue scv)
    {
      // this method modifies selection states by itself while processing external property changed events, guard it here!
      if(this.IsAttaching || this.multiPropertyUpdateInProgress)
        return;

      try
      {
        this.multiPropertyUpdateInProgress = true;

        if(scv.Selected.Value)
        {
          // Index 0 is treated as the Unset entry.
          if(scv.Data.Index == 0)
          {
            // unset all others, if Unset has been set
            foreach(var v in this.SelectableValues)
              if(v != scv)
                v.Selected = false;
          }
          else
          {
            // deselect Unset, if any other value has been set
            var unset = this.SelectableValues.SingleOrDefault(x => x.Data.Index == 0);
            if(unset != null)
              unset.Selected = false;

            // In single-value mode the new value becomes ValueStatIndex; because the guard is set,
            // that setter does not clear the other flags, so it is done here.
            if(!this.multiValueMode)
            {
              this.ValueStatIndex = scv;
              foreach(var otherValue in this.SelectableValues)
                if(otherValue != scv)
                  otherValue.Selected = false;
            }
          }
        }

        // For example, A true and B false gives true; A null and B false gives null; all false
        // gives false. Under the guard, the IsSelected setter does not save.
        if(this.SelectableValues.Any(x => x.Selected == true))
          this.IsSelected = true;
        else if(this.SelectableValues.Any(x => x.Selected != false))
          this.IsSelected = null;
        else
          this.IsSelected = false;
      }
      finally
      {
        this.multiPropertyUpdateInProgress = false;
      }

      this.SaveChanges();
    }

    /// <summary>
    /// Loads the category's values to find the highest index and assigns the next one; for example,
    /// a highest index of 7 gives 8. The row is saved at once so the value exists before it is
    /// tracked and selected.
    /// </summary>
    private CategoryValue AddCustomValue(DoublePicsEntities db, CategoryValueInfo cvi, bool custom)
    {
      var category = this.Source.Category;
      db.Entry(category).Collection(c => c.Values).Load();
      var largestIndex = category.Values.Max(v => v.Index);
      var cv = db.CategoryValues.Create();
      // An empty UniqueId from the caller is replaced by a new Guid; an empty XmlId is derived
      // from the name.
      cv.UniqueId = cvi.UniqueId.Equals(Guid.Empty) ? Guid.NewGuid() : cvi.UniqueId;
      cv.Category = category;
      cv.Index = (short) (largestIndex + 1);
      cv.IsCustom = custom;
      cv.Value = cvi.Name;
      cv.XmlId = StringExtensions.NullIfEmpty(cvi.XmlId, true) ?? CategoryValue.GetSafeXmlId(cvi.Name);
      db.CategoryValues.Add(cv);
      db.SaveChanges();
      return cv;
    }

    private CategoryValueInfo TryCreateIntegrationPointCategoryValue(IntegrationPoint target, IntegrationPointSelectorContext context)
    {
      var valueName = context.Name?.Trim();
      if(string.IsNullOrEmpty(valueName))
        throw new System.ComponentModel.WarningException("Category value name must not be empty!");

      // Starts as true and is passed by reference; the answer written back decides whether to
      // continue, and false cancels by returning null.
      var confirmed = true;
      this.AppState.UserFeedback.ShowYesNoQueryMessageBox(ref confirmed, false, TitleOrCaption.ServerIntegrationConfirmation, UserQuestion.ServerIntegrationConfirmation, valueName, this.Source.Category.Name, target.GetNodePath());
      if(!confirmed)
        return null;

      var icv = new NewIntegrationPointCategoryValue { Name = valueName, FolderId = target.FolderId };
      var serverConnection = this.AppState.ServerConnection;
      CategoryValueInfo cvi = null;
      this.AppState.UserFeedback.RunWithProgress(pcb =>
      {
        // check for potential xml-id conflict with existing local category value which the server is unaware of
        var xmlId = context.ExpectedXmlId;
        var existingLocalValue = this.AppState.ContextAccessor.ExecuteAgainstContext($"searching xmlid", wc =>
        {
          return wc.DB.CategoryValues.Include(cv => cv.Category).SingleOrDefault(cv => cv.XmlId == xmlId);
        }, DispatcherPriority.Normal);

        if(existingLocalValue != null)
          throw new System.ComponentModel.WarningException($"There exists already a conflicting category(value) '{existingLocalValue.Name}' with xml-id '{xmlId}' in your local DB!");

        cvi = serverConnection.Communicator.TryCreateIntegrationPointCategoryValue(context.IntegrationCategoryServerId, icv);
      });

      // A missing result or empty name is treated as a refusal by the server.
      if(string.IsNullOrEmpty(cvi?.Name))
        throw new System.ComponentModel.WarningException("The server denied your request.");

      serverConnection.TrackCategoryValueCreatedOnIntegrationPoint(cvi.XmlId, target);

      return cvi;
    }

    /// <summary>
    /// Creates a value either through the integration-point selector (remote categories) or a text
    /// prompt (ad hoc local values), stores it, and adds it to the lists and favourites. It selects
    /// the value only when files are attached, and returns false when the user cancels.
    /// </summary>
    private bool AddCustomValue()
    {
      CategoryValueInfo cvi = null;
      var custom = false;

      if(this.Source.IsRemoteIntegrationCategory)
      {
        // The selector callback stores the created value and reports success, and the name box is
        // prefilled from the filter text.
        var context = new IntegrationPointSelectorContext(this.Source, true, (point, selectorContext) => (cvi = this.TryCreateIntegrationPointCategoryValue(point, selectorContext)) != null) { Name = this.FilteredViewFilter };
        this.AppState.UserFeedback.SelectIntegrationPoint(context);
        custom = false;
        if(cvi != null)
          this.FilteredViewVisible = false;
      }
      else
      {
        string name = string.Empty;
        if(!this.AppState.UserFeedback.SimpleTextInputBox(this.Source.Category.Name, "Name of custom ad hoc value:", ref name) || string.IsNullOrWhiteSpace(name))
          return false;
        custom = true;
        cvi = new CategoryValueInfo() { Name = name };
      }

      if(cvi == null)
        return false;

      if(string.IsNullOrWhiteSpace(cvi.Name))
        throw new System.ComponentModel.WarningException("Name cannot be empty!");

      CategoryValue cv = null;
      this.AppState.UserFeedback.RunWithProgress(pcb => this.AppState.ContextAccessor.ExecuteAgainstContext(pcb, wc => cv = this.AddCustomValue(wc.DB, cvi, custom), DispatcherPriority.Normal));

      if(cv == null)
        return false;

      var cvs = this.AppState.CategoryController.TrackCreatedAdHocCategoryValue(cv, this.Source);
      var stat = this.CreateSelectableCategoryValue(cvs);
      this.valueDict[stat.Data] = stat;
      this.SelectableValues.InsertSorted(stat, x => x.Data.Value);

      this.EnsurePartOfFavorites(stat);

      lock(this.selectionLock)
      {
        // With nothing attached the value exists but is not selected.
        if(this.attachedSelection.Length == 0) // ensure multiselect-safeness. bail out!
          return true;
      }


      if(this.MultiValueMode)
      {
        // In multi-value mode, setting Selected runs ValueOnSelectedChanged, which saves.
        stat.Selected = true;
      }
      else
      {
        // auto-select new value and make ui aware of the new Category.Values
        this.OnPropertyChanged(icc => icc.Values);
        this.ValueStatIndex = stat;
      }

      return true;
    }

    /// <summary>
    /// The caller name only labels the queued work for logging.
    /// </summary>
    private void SaveChanges([CallerMemberName] [NotNull] string caller = null)
    {
      if(caller == null)
        throw new ArgumentNullException(nameof(caller));

      // short-circuit running attaches, mostly relevant for DelayNotifyDuringAttachscope
      ImmutableArray<FileInformation> selection;
      lock(this.selectionLock)
      {
        selection = this.attachedSelection;
      }

      // Nothing to write when nothing is attached, during an attach, or for integration
      // categories.
      if(selection.Length == 0 || this.IsAttaching || this.DisabledByServerConnection)
        return;

      var snapShot = new SaveChangesSnapshot(this);

      // Usage counters are raised before queueing and lowered in the worker's finally, so the
      // files stay counted until the queued work ends, even when it throws.
      foreach(var fi in selection)
        fi.File.ChangeUsageCounter(UsageChange.Inc, "pending SaveChanges IC#" + this.CategoryId);

      this.AppState.ContextAccessor.ExecuteAgainstContext($"saving {selection.Length} category changes for '{this.Source.Category.Name}' triggered by '{caller}'", wc =>
      {
        var context = wc.DB;
        var changeFiles = new HashSet<File>();

        try
        {
          // Only files tracked by this context are written; detached ones are skipped.
          changeFiles.UnionWith(selection.Select(fi => new { fi, file = fi.File }).Where(b => context.Entry(b.file).State != EntityState.Detached).Select(b => b.file));

          this.AppState.NotifyImageCategoriesChanged(changeFiles, this.Parent);

          foreach(var fi in selection)
          {
            if(changeFiles.Contains(fi.File))
            {
              var change = snapShot.SaveChanges(wc, fi);
              wc.SaveChangesLazy(change);
            }
          }
        }
        finally
        {
          foreach(var fi in selection)
            fi.File.ChangeUsageCounter(UsageChange.Dec, "Saved changes IC#" + this.CategoryId);
        }

        // A final save follows the lazy per-file saves.
        context.SaveChanges(); // update istatus columns

        lock(this.selectionLock)
        {
          // Modification User Track
          if(this.attachedSelection.Length == 1)
          {
            var fi = this.attachedSelection.Single();
            if(changeFiles.Contains(fi.File))
              this.ModificationUser = new ImageCategoryUserTrack(this.AppState, fi.File.FileId, fi.Slot?.SlotNumber, this.CategoryId);
          }
        }
      }, AsyncMode.QueueExecution, DispatcherPriority.Send);
    }
  }
}

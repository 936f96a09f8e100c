/*
 * Attaching a selection: the controller takes over the selected files and derives its state from
 * their current (top, enabled) assignments of this category. A value is selected when every file
 * has it, unselected when none has, mixed otherwise; in single-value mode the shared value becomes
 * ValueIndex (Unset when no file has one, null when they differ). While this runs the setters only
 * store and queue their notifications, which are raised at the end, through the dispatcher when
 * one is given. Runs on the context accessor's thread for a non-empty selection, so the files'
 * assignments load from its context.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{
  public sealed partial class ImageCategoryController
  {
    internal void AttachToSelection(ImmutableArray<FileInformation> selection, Dispatcher dispatcher)
    {
      var delayed = this.delayedNotifications = new HashSet<PropCache<ImageCategoryController>>();
      try
      {
        lock(this.selectionLock)
        {
          this.attachedSelection = selection;
        }

        var counts = new Dictionary<CategoryValue, int>();
        int filesWithValue = 0;
        bool allAutoCreated = true;
        bool allInherited = selection.Length > 0;
        foreach(var fi in selection)
        {
          var rows = fi.File.Categories.Where(ic => ic.SupersededById == null && ic.IsEnabled && ic.CategoryId == this.CategoryId).ToList();
          if(rows.Count > 0)
            filesWithValue++;
          foreach(var row in rows)
          {
            counts.TryGetValue(row.CategoryValue, out var c);
            counts[row.CategoryValue] = c + 1;
            allAutoCreated &= row.AutoCreated;
          }
          allInherited &= fi.File.ParentFolder?.CategoryId == this.CategoryId;
        }

        int total = selection.Length;
        foreach(var scv in this.valueDict.Values)
        {
          counts.TryGetValue(scv.Data, out var c);
          scv.Selected = total > 0 && c == total ? true : c == 0 ? false : (bool?)null;
        }

        bool? isSelected = filesWithValue == 0 ? false : filesWithValue == total ? true : (bool?)null;
        this.DelayNotificationIfAttaching(ref this.isSelected, isSelected, IsSelectedProp, out _);
        if(!this.multiValueMode)
        {
          var shared = counts.Count == 1 && counts.Single().Value == total ? counts.Single().Key : null;
          var valueIndex = filesWithValue == 0 ? UnsetCategoryValue : shared;
          this.DelayNotificationIfAttaching(ref this.valueIndex, valueIndex, ValueIndexProp, out _);
          delayed.Add(ValueStatIndexProp);
        }
        this.DelayNotificationIfAttaching(ref this.isAutoCreated, filesWithValue > 0 && allAutoCreated, IsAutoCreatedProp, out _);
        this.DelayNotificationIfAttaching(ref this.isInherited, allInherited, IsInheritedProp, out _);
        this.DelayNotificationIfAttaching(ref this.isEditable, total > 0, IsEditableProp, out _);

        var single = total == 1 ? selection[0] : null;
        var user = single == null ? null : new ImageCategoryUserTrack(this.AppState, single.File.FileId, single.Slot?.SlotNumber, this.CategoryId);
        this.DelayNotificationIfAttaching(ref this.modificationUser, user, ModificationUserProp, out _);
        delayed.Add(IsAttachedProp);
      }
      finally
      {
        this.delayedNotifications = null;
        if(dispatcher != null)
          dispatcher.InvokeAsync(() => this.FlushPropertyChangedEvents(delayed));
        else
          this.FlushPropertyChangedEvents(delayed);
      }
    }
  }
}

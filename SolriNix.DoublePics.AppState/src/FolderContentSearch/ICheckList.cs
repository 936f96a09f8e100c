/*
 * Links a check list and its items. Each item knows its owning list and has a three-state
 * selection that raises SelectedChanged. The list exposes its mode, its search part and an
 * expansion flag.
 */
using System;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public interface ICheckListItem
   {
      [CanBeNull]
      event EventHandler SelectedChanged;

      ICheckList Owner { get; }

      bool? IsSelected { get; set; }
   }

   public interface ICheckList
   {
      CheckListMode Mode { get; }

      IFolderContentSearch FCS { get; }

      bool IsExpanded { get; set; }

      void NotifyUsageCounterChanged();
   }
}

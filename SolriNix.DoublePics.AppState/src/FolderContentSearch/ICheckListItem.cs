/*
 * Contract for an item that raises an event on selection change, knows its checklist and has a
 * tri-state IsSelected.
 */
using System;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public interface ICheckListItem
    {
        /// <summary>
        /// Event fired when IsSelected value is changed
        /// </summary>
        event EventHandler SelectedChanged;

        /// <summary>
        /// Check list this item belongs to
        /// </summary>
        ICheckList Owner { get; }

        /// <summary>
        /// This item is checked
        /// </summary>
        bool? IsSelected { get; set; }
    }
}

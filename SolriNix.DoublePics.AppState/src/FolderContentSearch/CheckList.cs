/*
 * Holds a list of checkable filter items, each with a tri-state selection: true means include,
 * false means exclude, and null means ignore. A Mode setting decides how the selections filter.
 * Any change to the mode or to an item selection restarts the folder content search through the
 * owner, and bulk changes are wrapped in the owner's bulk-update scope. The list's expanded state
 * is forced open whenever it is filtering. Selections are saved as incl/excl XML elements keyed by
 * primary key, with an optional database-independent key, and restored by matching on those keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public class CheckList<TItem> : PureNotifyPropertyChangedBase, ICheckList where TItem : CheckListItemBase
    {
        /// <summary>
        /// Cached property descriptor used to raise PropertyChanged for UsageCounter when items or
        /// their counts change.
        /// </summary>
        static readonly PropCache<CheckList<TItem>> usageCounterProp =
            Prop<CheckList<TItem>, int?>(() => cl => cl.UsageCounter);

        CheckListMode mode;

        /// <summary>
        ///     An observable collection of checkable items.
        /// </summary>
        readonly ObservableCollection<TItem> items = new ObservableCollection<TItem>();

        bool isExpanded;

        public CheckList(IFolderContentSearch fcs)
        {
            FCS = fcs;
            // Adding or removing items changes the summed UsageCounter, so the change is announced
            // here.
            items.CollectionChanged += ItemsOnCollectionChanged;
            ToggleCommand = new DirectCommand(ToggleItems);
            ResetCommand = new DirectCommand(ResetItems);
        }

        /// <summary>
        /// Indicates that filtering mode has changed
        /// </summary>
        internal event EventHandler ModeChanged;

        public ICommand ToggleCommand { get; }

        public ICommand ResetCommand { get; }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { this.ChangeAndNotify(ref isExpanded, value, cl => cl.IsExpanded); }
        }

        /// <summary>
        /// Mode of filtering. Selects how the filter handles selected values.
        /// </summary>
        public CheckListMode Mode
        {
            get { return mode; }
            set
            {
                // Nothing else happens if the mode did not actually change. A real change notifies
                // ModeChanged listeners and may force the list open.
                if (!ChangePropertyWithReload(this, ref mode, value, cl => cl.Mode))
                    return;
                ModeChanged.Fire(this);
                CheckExpandedForcedState();
            }
        }

        /// <summary>
        ///     Items which are searched for.
        /// </summary>
        public ICollection<TItem> Items => items;

        public int? UsageCounter
        {
            get
            {
                int? sum = Items.Sum(i => i.UsageCounter);
                // Sum skips null counters. For example, counts 3, null and 2 give 5. An empty
                // list, or one with only null or zero counts, gives 0, which is reported as null.
                return sum == 0 ? null : sum;
            }
        }

        public IFolderContentSearch FCS { get; }

        void ICheckList.NotifyUsageCounterChanged() { this.OnPropertyChanged(usageCounterProp); }

        public AppState AppState => FCS.Owner.AppState;

        /// <summary>
        /// Indicates if this CheckList has any filtering enabled
        /// </summary>
        internal bool IsFiltering
        {
            get
            {
                // An empty list never filters. In ExactPattern mode any non-empty list filters,
                // even with nothing selected. Other modes filter only when at least one item is
                // included or excluded.
                if (items.Count > 0)
                {
                    if (Mode != CheckListMode.ExactPattern)
                    {
                        return items.Any(i => i.IsSelected.HasValue);
                    }
                    else
                        return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        ///     Get PKs of selected items
        /// </summary>
        internal HashSet<long> GetSelectedPKs() =>
            new HashSet<long>(Items.Where(item => item.IsSelected == true).Select(item => item.PrimaryKey));

        /// <summary>
        ///     Get PKs of deselected items
        /// </summary>
        [NotNull]
        internal HashSet<long> GetDeselectedPKs() =>
            new HashSet<long>(Items.Where(item => item.IsSelected == false).Select(item => item.PrimaryKey));

        /// <summary>
        ///     Get PKs of items which are not selected
        /// </summary>
        [NotNull]
        internal HashSet<long> GetUnselectedPKs() =>
            new HashSet<long>(Items.Where(item => item.IsSelected != true).Select(item => item.PrimaryKey));

        /// <summary>
        ///     Toggle checking of all items
        /// </summary>
        internal void ToggleItems()
        {
            // The owner may be null here, and the using statement accepts a null scope. A true
            // selection becomes null, while null or false becomes true. For example, the states
            // true, null, false become null, true, true.
            using (FCS.Owner?.StartSearchFilterBulkUpdate())
            {
                foreach (var fci in items)
                    fci.IsSelected = fci.IsSelected == true ? null : true;
            }
            // Runs after the bulk scope ends, so the forced expansion reflects the new selections.
            CheckExpandedForcedState();
        }

        /// <summary>
        /// Reset items to default state
        /// </summary>
        internal void Reset()
        {
            using (FCS.Owner?.StartSearchFilterBulkUpdate())
            {
                // Mode is reset first. ResetItems then clears the selections, and IsExpanded is
                // set false last, because the steps before it may have forced the list open.
                Mode = CheckListMode.AnyOfSelected;
                ResetItems();
                IsExpanded = false;
            }
        }

        /// <summary>
        /// Only items with a non-null selection are written. Ignored items leave no trace, and a
        /// restore treats missing items as null.
        /// </summary>
        internal virtual void CaptureState(XElement storage)
        {
            const string EXCLUDE = "excl";
            const string INCLUDE = "incl";

            storage.Add(new XAttribute("mode", mode));
            foreach (var item in items)
            {
                XElement el;
                if (item.IsSelected != null)
                {
                    el = new XElement(item.IsSelected == true ? INCLUDE : EXCLUDE,
                                      new XAttribute("pk", item.PrimaryKey)
                                     );
                    // The database-independent key is written when present, so a restore can match
                    // an item even when its primary key differs.
                    string ck = item.DbIndependentKey;
                    if (!string.IsNullOrWhiteSpace(ck))
                        el.Add(new XAttribute("ck", ck));
                    storage.Add(el);
                }
            }
        }

        internal virtual void ApplyCapturedState([CanBeNull] XElement storage)
        {
            // With no saved state, the whole list, including its mode, goes back to the defaults.
            if (storage == null)
            {
                Reset();
                return;
            }
            const string EXCLUDE = "excl";
            const string INCLUDE = "incl";

            CheckListMode items_mode;
            // A mode value that cannot be parsed leaves the current mode in place.
            if (Enum.TryParse(storage.Attribute("mode").Value, out items_mode))
                Mode = items_mode;
            // Both lookups are built from the current items before the selections are cleared.
            // Keys in the ck lookup are compared without regard to case.
            var itemsByPk = items.ToDictionary(item => item.PrimaryKey);
            var itemsByCk = items.Where(item => !string.IsNullOrWhiteSpace(item.DbIndependentKey))
                .ToDictionary(item => item.DbIndependentKey, StringComparer.OrdinalIgnoreCase);
            // Clears every selection, so items not listed in storage end up ignored.
            ResetItems();
            foreach (var el in storage.Elements(INCLUDE).Concat(storage.Elements(EXCLUDE)))
            {
                TItem item;
                XAttribute ck = el.Attribute("ck");
                // The ck match is tried first. The primary key is used only when ck is absent or
                // unknown, and the pk cast throws if that attribute is missing.
                if (ck == null || !itemsByCk.TryGetValue(ck.Value, out item))
                {
                    long pk = (long)el.Attribute("pk");
                    itemsByPk.TryGetValue(pk, out item);
                }
                // Entries that match no current item are skipped. Excl elements are applied after
                // incl elements, so an item listed in both ends up excluded.
                if (item != null)
                {
                    item.IsSelected = el.Name == INCLUDE;
                }
            }
        }

        /// <summary>
        /// Restarts the search only when the value actually changed, and reports whether it did.
        /// The last argument to ChangeAndNotify is passed as true.
        /// </summary>
        protected static bool ChangePropertyWithReload<TCaller, TProp>(TCaller caller, ref TProp field, TProp value,
                                                                       System.Linq.Expressions.Expression<Func<TCaller, TProp>>
                                                                           lambda) where TCaller : CheckList<TItem>
        {
            if (!caller.ChangeAndNotify(ref field, value, lambda, true))
                return false;
            caller.FCS.Owner.StartFolderContentSearch();
            return true;
        }

        void ResetItems()
        {
            try
            {
                // When nothing is selected, the bulk update is skipped, but the finally block
                // still runs the expansion check.
                if (items.All(cli => !cli.IsSelected.HasValue))
                    return;
                using (FCS.Owner.StartSearchFilterBulkUpdate())
                {
                    foreach (var cli in items)
                        cli.IsSelected = null;
                }
            }
            finally
            {
                CheckExpandedForcedState();
            }
        }

        void CheckExpandedForcedState()
        {
            // This only ever opens the list. Closing it is left to the user or to Reset.
            if (!IsExpanded)
                IsExpanded = IsFiltering;
        }

        /// <summary>
        /// Any change to the collection is reported as a change to UsageCounter.
        /// </summary>
        void ItemsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { ((ICheckList) this).NotifyUsageCounterChanged(); }
    }
}

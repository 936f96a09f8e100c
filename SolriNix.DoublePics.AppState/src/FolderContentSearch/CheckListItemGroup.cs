/*
 * Groups checklist items under a wrapped group object and shows one combined tri-state selection
 * for them. The group subscribes to each item's SelectedChanged event and re-announces IsSelected.
 * While it is setting the items itself, it suppresses those per-item notices and raises a single
 * notice at the end. Handlers are removed on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SolriNix.Common;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
	public abstract class CheckListItemGroup<TGroup, TItem> : GenericObjectWrapper<TGroup> where TItem : class, ICheckListItem
	{
		static readonly PropCache<CheckListItemGroup<TGroup, TItem>, bool?> IsSelectedProp = Prop<CheckListItemGroup<TGroup, TItem>, bool?>(() => clig => clig.IsSelected);
		static readonly PropCache<CheckListItemGroup<TGroup, TItem>, bool> IsExpandedProp = Prop<CheckListItemGroup<TGroup, TItem>, bool>(() => clig => clig.IsExpanded);
		readonly ObservableCollection<TItem> items;
		/// <summary>
		/// True while the IsSelected setter is writing to the items, so the echoes from each item
		/// are ignored.
		/// </summary>
		bool isChanging;

		bool isExpanded;

		/// <summary>
		/// Outside AllSelected mode, null counts as false. In AllSelected mode, null stays a
		/// distinct state. For example, the states true and null give two keys in both cases, while
		/// false and null give one key only outside AllSelected.
		/// </summary>
		static readonly Func<TItem, bool?> keySelector = item =>
		                                                 {
			                                                 if (item.Owner.Mode != CheckListMode.AllSelected)
				                                                 return item.IsSelected ?? false;
			                                                 return item.IsSelected;
		                                                 };

		protected CheckListItemGroup(TGroup group, List<TItem> items) : base(group)
		{
			this.items = new ObservableCollection<TItem>(items);
			foreach (var item in items)
				item.SelectedChanged += ItemOnSelectedChanged;
		}

		public bool? IsSelected
		{
			get
			{
				if (items.Count == 1)
					return keySelector(items[0]);
				var lookup = items.ToLookup(keySelector);
				// Returns the shared key when every item agrees, and null when they differ. An
				// empty group gives no keys, so it also returns null.
				return lookup.Count == 1 ? lookup.Single().Key : null;
			}
			set
			{
				isChanging = true;
				try
				{
					foreach (var item in items)
					{
						// In AnyOfSelected mode, unchecking the group means ignore (null) rather
						// than exclude.
						if (item.Owner.Mode == CheckListMode.AnyOfSelected)
							item.IsSelected = value == false ? null : value;
						else
							item.IsSelected = value;
					}
				}
				finally
				{
					isChanging = false;
					// Sits in finally, so the combined state is announced once even if setting an
					// item throws.
					this.OnPropertyChanged(IsSelectedProp);
				}
			}
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set { this.ChangeAndNotify(ref isExpanded, value, IsExpandedProp); }
		}

		public IList<TItem> Items => items;

		internal void InvalidateIsSelected() => this.OnPropertyChanged(IsSelectedProp);

		/// <summary>
		/// The handler is attached before the item is added, so the item's first selection change
		/// is already observed.
		/// </summary>
		internal void AddItem(TItem item)
		{
			item.SelectedChanged += ItemOnSelectedChanged;
			items.Add(item);
		}

		protected override void Dispose(bool disposing)
		{
			foreach (var item in items)
				item.SelectedChanged -= ItemOnSelectedChanged;
			base.Dispose(disposing);
		}

		void ItemOnSelectedChanged(object sender, EventArgs e)
		{
			if (isChanging)
				return;
			this.OnPropertyChanged(IsSelectedProp);
		}
	}
}

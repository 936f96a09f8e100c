/*
 * A list item that wraps a fixed value and a selection flag. Changing Selected raises both the
 * property-change notification and a separate SelectedChanged event.
 */
using System;

namespace SolriNix.Common
{
	public class GenericSelectableObject<T> : PureNotifyPropertyChangedBase, IGenericSelectableObject<T>
	{
		private static readonly PropCache<GenericSelectableObject<T>, bool> SelectedProp = Prop<GenericSelectableObject<T>, bool>(() => gso => gso.Selected);

		private bool selected;

		public GenericSelectableObject(T data)
		{
			this.Data = data;
		}

		public event EventHandler SelectedChanged;

		public T Data { get; private set; }

		public bool Selected
		{
			get
			{
				return this.selected;
			}

			set
			{
				// Setting the same value raises no notification and no event.
				if (value != this.selected)
				{
					this.ChangeAndNotify(ref this.selected, value, SelectedProp, true);
					SolriNixNullSafeEventHandlerFireHelper.Fire(this.SelectedChanged, this);
				}
			}
		}
	}
}

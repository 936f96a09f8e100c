/*
 * Base checklist item holding a tri-state selection and its owning list. Setting the selection
 * notifies listeners, restarts the owner's search and, for include or exclude, opens the list.
 * Dispose detaches the owner.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public abstract class CheckListItemBase : PureNotifyPropertyChangedBase, IDisposable, ICheckListItem
    {
        private bool? isSelected;

        protected CheckListItemBase(ICheckList owner, bool? isSelected = default(bool?))
        {
            Owner = owner;
            this.isSelected = isSelected;
        }

        public event EventHandler SelectedChanged;

        internal abstract long PrimaryKey { get; }
        internal abstract int? UsageCounter { get; }

        public ICheckList Owner { get; private set; }

        public bool? IsSelected
        {
            get { return isSelected; }
            set
            {
                // An unchanged value stops here. Otherwise SelectedChanged fires before the search
                // restarts, so groups update first. Only a non-null selection opens the list, and
                // clearing never collapses it.
                if (!this.ChangeAndNotify(ref isSelected, value, IsSelectedExpression))
                    return;
                SelectedChanged.Fire(this);
                Owner.FCS.Owner.StartFolderContentSearch();
                if (value != null)
                    Owner.IsExpanded = true;
            }
        }

        [CanBeNull]
        protected internal virtual string DbIndependentKey => null;

        public virtual void Dispose()
        {
            Owner = null;
        }

        static readonly Expression<Func<CheckListItemBase, bool?>> IsSelectedExpression = fc => fc.IsSelected;

        protected void NotifyUsageCounterChanged() { Owner.NotifyUsageCounterChanged(); }
    }
}

// Stand-in for ICSharpCode.TreeView's SharpTreeNode in the maker's modified form: a tree node with
// children, parent, expansion and selection state, display text and icon, and change notification.
// The PropertyChanged delegate is exposed to subclasses (InternalExposedEventhandler), and changes
// can be raised with SolriNix.Common PropCaches or property lambdas.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using SolriNix.Common;

namespace ICSharpCode.TreeView
{
    public class SharpTreeNode : INotifyPropertyChanged
    {
        private bool isExpanded;
        private bool isSelected;

        public SharpTreeNode()
        {
            Children = new SharpTreeNodeCollection(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on this node and all its ancestors when the nodes shown below it change (a node
        /// was expanded, collapsed, added or removed); SharpTreeView listens on its root.
        /// </summary>
        internal event EventHandler VisibleNodesChanged;

        protected PropertyChangedEventHandler InternalExposedEventhandler => PropertyChanged;

        public SharpTreeNodeCollection Children { get; }

        public SharpTreeNode Parent { get; internal set; }

        public virtual object Text => null;

        public virtual object Icon => null;

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded == value)
                    return;
                isExpanded = value;
                if (!value)
                    OnCollapsing();
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsExpanded)));
                OnVisibleNodesChanged();
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected == value)
                    return;
                isSelected = value;
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        protected virtual object GetModel() => null;

        /// <summary>
        /// The object this node stands for, as GetModel gives it.
        /// </summary>
        public object Model => GetModel();

        /// <summary>
        /// Called after IsExpanded turned false.
        /// </summary>
        protected virtual void OnCollapsing()
        {
        }

        protected void OnPropertyChanged<TSelf>(PropCache<TSelf> property)
        {
            RaisePropertyChanged(property.EventArgs);
        }

        protected void OnPropertyChanged<TSelf, TProp>(Expression<Func<TSelf, TProp>> property)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(default(TSelf).GetPropertyName(property)));
        }

        internal void OnVisibleNodesChanged()
        {
            for (var node = this; node != null; node = node.Parent)
                node.VisibleNodesChanged?.Invoke(node, EventArgs.Empty);
        }

        private void RaisePropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}

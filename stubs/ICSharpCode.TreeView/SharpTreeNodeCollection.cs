// Stand-in for ICSharpCode.TreeView's SharpTreeNodeCollection: the observable children of a node;
// adding a node makes the owner its Parent, removing it clears the Parent.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ICSharpCode.TreeView
{
    public sealed class SharpTreeNodeCollection : ObservableCollection<SharpTreeNode>
    {
        private readonly SharpTreeNode owner;

        internal SharpTreeNodeCollection(SharpTreeNode owner)
        {
            this.owner = owner;
        }

        public void AddRange(IEnumerable<SharpTreeNode> nodes)
        {
            foreach (var node in nodes)
                Add(node);
        }

        /// <summary>
        /// The node is taken as it is. The library throws on a null node or on one that already has
        /// a parent, while this stub just sets Parent to the owner, even if the node is still in
        /// another collection.
        /// </summary>
        protected override void InsertItem(int index, SharpTreeNode item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
            owner.OnVisibleNodesChanged();
        }

        protected override void SetItem(int index, SharpTreeNode item)
        {
            this[index].Parent = null;
            item.Parent = owner;
            base.SetItem(index, item);
            owner.OnVisibleNodesChanged();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
            owner.OnVisibleNodesChanged();
        }

        protected override void ClearItems()
        {
            foreach (var node in this)
                node.Parent = null;
            base.ClearItems();
            owner.OnVisibleNodesChanged();
        }
    }
}

/*
 * Satisfies ITreeViewFixedNodeItem and ITreeViewFixedNodeItemTemplateKey with getters that all
 * throw NotSupportedException. An instance can stand where either type is required, but reading
 * any of its members fails.
 */
using System;
using System.Collections;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// A dummy treeview-fixed-node-item whose members are not supported.
    /// </summary>
    public sealed class DummyTreeViewFixedNodeItem : ITreeViewFixedNodeItem, ITreeViewFixedNodeItemTemplateKey
    {
        /// <summary>
        /// Not supported.
        /// </summary>
        public object TemplateKey
        {
            // Each getter throws unconditionally and the class holds no state, so no member of
            // this instance may be read.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public object Source
        {
            get { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public IEnumerable Items
        {
            get { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public int ItemCount
        {
            get { throw new NotSupportedException(); }
        }
    }
}

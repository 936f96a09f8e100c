/*
 * Implements IGrouping over a read-only view of a list, with Count added so callers need not
 * enumerate to get the size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JetBrains.Annotations;

namespace SolriNix.Common
{
    /// <summary>
    /// simple implementation of the <see cref="IGrouping{TKey,TElement}" /> backed <see cref="ReadOnlyCollection{T}" />
    /// </summary>
    /// <typeparam name="TKey">the type of the key</typeparam>
    /// <typeparam name="TElement">the type of the content</typeparam>
    public class ListBasedGrouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        private readonly TKey key;
        private readonly ReadOnlyCollection<TElement> list;

        /// <summary>
        /// Copies the sequence once with ToList, so later changes to the source are not seen; a
        /// null sequence makes ToList throw ArgumentNullException.
        /// </summary>
        public ListBasedGrouping(TKey key, [NotNull] IEnumerable<TElement> items)
            : this(key, items.ToList())
        {
        }

        /// <summary>
        /// The list is wrapped, not copied, so changes the caller makes to the list stay visible
        /// through the grouping.
        /// </summary>
        public ListBasedGrouping(TKey key, [NotNull] IList<TElement> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            this.key = key;
            this.list = new ReadOnlyCollection<TElement>(list);
        }

        public TKey Key
        {
            get { return this.key; }
        }

        public int Count
        {
            get { return this.list.Count; }
        }

        public IEnumerator<TElement> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}

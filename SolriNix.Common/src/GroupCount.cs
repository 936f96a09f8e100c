/*
 * Pairs a group key with the number of items in that group. The key is exposed both typed and,
 * through the non-generic interface, as object; the debugger shows the pair as "count * key".
 */
using System.Diagnostics;

namespace SolriNix.Common
{
    /// <summary>
    /// A simple structure that handles a count of a group of items.
    /// </summary>
    /// <typeparam name="T">The key type.</typeparam>
    [DebuggerDisplay("{Count} * {Key}")]
    public class GroupCount<T> : IGroupCount<T>, IGroupCount
    {
        /// <summary>
        /// Gets or sets the key item.
        /// </summary>
        public T Key { get; set; }

        /// <summary>
        /// Gets the key item.
        /// </summary>
        object IGroupCount.Key
        {
            get
            {
                // A value-type key is boxed on each read through this non-generic view.
                return Key;
            }
        }

        /// <summary>
        /// Gets or sets the count of all items designating this group.
        /// </summary>
        public int Count { get; set; }
    }
}

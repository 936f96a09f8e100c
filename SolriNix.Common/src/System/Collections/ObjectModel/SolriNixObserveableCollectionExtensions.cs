/*
 * Keeps an ObservableCollection ordered by a key taken from each item, inserting one new item at a
 * time by a linear scan from the front. InsertSorted keeps keys ascending and returns the index it
 * used. InsertSortedDescending keeps them descending and returns nothing. Both assume the
 * collection is already in that order, since the scan stops at the first item found on the far
 * side of the new key.
 */
using System.Collections.Generic;

#region

using System;
using System.Collections.ObjectModel;

#endregion

namespace System.Collections.ObjectModel {
    public static class SolriNixObserveableCollectionExtensions {
        /// <summary>
        ///     Finds the index and inserts one new item to this observable collection sorted by the argument
        /// </summary>
        public static int InsertSorted<TSource, TSortby>(this ObservableCollection<TSource> coll, TSource item,
                                                         Func<TSource, TSortby> keySelector, IComparer<TSortby> comparer = null) {
            // A null comparer falls back to the key type's default ordering.
            if (comparer == null) {
                comparer = Comparer<TSortby>.Default;
            }

            TSortby itemVal = keySelector(item);

            // The test is strict, so a new item goes after existing equal keys: inserting key 2
            // into keys 1,2,3 passes the 1 and the 2, stops at the 3 and lands at index 2.
            for (int counter = 0; counter < coll.Count; counter++) {
                TSortby testItemVal = keySelector(coll[counter]);

                // If this item is less than the current one, insert it into this position.
                if (comparer.Compare(testItemVal, itemVal) > 0) {
                    coll.Insert(counter, item);

                    return counter;
                }
            }

            // If we got to the end of the collection without finding a bigger one, just add it at the end!
            coll.Add(item);
            // This is also the path taken on an empty collection, where the item gets index 0.
            return coll.Count - 1;
        }

        /// <summary>
        ///     Finds the index and inserts one new item to this observable collection sorted by the argument
        /// </summary>
        public static void InsertSortedDescending<TSource, TSortby>(this ObservableCollection<TSource> coll,
                                                                    TSource item, Func<TSource, TSortby> keySelector,
                                                                    IComparer<TSortby> comparer = null) {
            if (comparer == null) {
                comparer = Comparer<TSortby>.Default;
            }

            TSortby itemVal = keySelector(item);

            bool inserted = false;

            // This mirrors the ascending scan: inserting key 2 into 3,2,1 passes the equal 2,
            // stops at the 1 and gives 3,2,2,1.
            for (int counter = 0; counter < coll.Count; counter++) {
                TSortby testItemVal = keySelector(coll[counter]);
                // If this item is greater than the current one, insert it into this position.
                if (comparer.Compare(testItemVal, itemVal) < 0) {
                    coll.Insert(counter, item);
                    inserted = true;
                    break;
                }
            }

            // If we got to the end of the collection without finding a smaller one, just add it at the end!
            if (!inserted) {
                coll.Add(item);
            }
        }
    }
}

/*
 * Offers LINQ helpers for key/value pairs and turns a flat list, whose items name their parent by
 * key, into a forest of nested levels. The two smaller BuildHierarchy overloads lead into the
 * general one. That method groups all items by parent key once, then recurses down from the items
 * whose parent key is null. Leaves get null rather than an empty child list, and the whole result
 * is null when there are no roots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
// ReSharper disable UnusedType.Global
// ReSharper disable UnusedMember.Global

namespace SolriNix.DoublePics
{
	public static class ExtensionMethodsForCommon
	{
		[NotNull]
		public static IEnumerable<TKey> EnumerateAllKeys<TKey, TValue>([NotNull] this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
		{
			// The null check runs at once, while the returned Select runs lazily.
			if (pairs == null)
				throw new ArgumentNullException("pairs");
			return pairs.Select(pairs.GetKeySelector());
		}

		[NotNull]
		public static Func<KeyValuePair<TKey, TValue>, TKey> GetKeySelector<TKey, TValue>([CanBeNull] this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
		{
			// The pairs argument only fixes TKey and TValue for type inference and is never read,
			// so null is allowed.
			return pair => pair.Key;
		}

		[NotNull]
		public static IEnumerable<TValue> EnumerateAllValues<TKey, TValue>([NotNull] this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
		{
			if (pairs == null)
				throw new ArgumentNullException("pairs");
			return pairs.Select(pairs.GetValueSelector());
		}

		[NotNull]
		public static Func<KeyValuePair<TKey, TValue>, TValue> GetValueSelector<TKey, TValue>([CanBeNull] this IEnumerable<KeyValuePair<TKey, TValue>> pairs)
		{
			return pair => pair.Value;
		}

		public static List<HierarchicalData<TItem>> BuildHierarchy<TItem, TKey>(this IEnumerable<TItem> items, Func<TItem, TKey> keyExtractor, Func<TItem, TKey?> parentKeyExtractor)
			where TKey : struct
		{
			return items.BuildHierarchyStrict<TItem, TKey, HierarchicalData<TItem>>(keyExtractor, parentKeyExtractor, (node, children) => new HierarchicalData<TItem> { Node = node, Children = children});
		}

		public static List<TLevel> BuildHierarchyStrict<TItem, TKey, TLevel>(this IEnumerable<TItem> items, Func<TItem, TKey> keyExtractor, Func<TItem, TKey?> parentKeyExtractor, Func<TItem, List<TLevel>, TLevel> levelCreator)
			where TKey : struct
		{
			// The cast holds because the general builder only ever passes a List<TLevel> or null
			// as children.
			return items.BuildHierarchy(keyExtractor, parentKeyExtractor, (node, children) => levelCreator(node, (List<TLevel>) children));
		}

		/// <summary>
		/// Builds a hierarchy
		/// </summary>
		/// <typeparam name="TItem">Copy of the insert data, can have any state, is only used to extract the keys</typeparam>
		/// <typeparam name="TKey">Type of the identifying key of the items</typeparam>
		/// <typeparam name="TLevel">Type of the hierarchical copy to be created</typeparam>
		/// <param name="items">The items to pick from</param>
		/// <param name="keyExtractor">Selector used to get the key of our items</param>
		/// <param name="parentKeyExtractor">Selector that can be used to access the node parent's key</param>
		/// <param name="levelCreator">Instance of a new hierarchy level, void members are set by the algorithm</param>
		/// <returns>A new hierarchical tree forest</returns>
		public static List<TLevel> BuildHierarchy<TItem, TKey, TLevel>(this IEnumerable<TItem> items, Func<TItem, TKey> keyExtractor, Func<TItem, TKey?> parentKeyExtractor, Func<TItem, ICollection, TLevel> levelCreator)
			where TKey : struct
		{
			// Create a cached lookup table (so we don't have to continuously LINQ'ize)
			ILookup<TKey?, TItem> lookup = items.ToLookup(parentKeyExtractor);

			// Define a recursive function which copies the next level
			Func<TKey?, List<TLevel>> hierarchyBuilder = null;
			// Items whose parent key matches no item, and items in a cycle, are never reached from
			// the roots and are dropped. An item that shares its key with another gets the same
			// children under both. For example, A(1, null), B(2, 1), C(3, 1) and D(4, 99) give one
			// root A with children B and C, and D is left out.
			hierarchyBuilder = id =>
			{
				var subset = (ICollection<TItem>)lookup[id];
				// A key missing from the lookup yields an empty group, which ends the recursion at
				// a leaf.
				if (subset.Count == 0)
					return null;
				return subset.Select(sub => levelCreator(sub, hierarchyBuilder(keyExtractor(sub)))).ToList();
			};

			// Run the function
			return hierarchyBuilder(null);
		}

		public class HierarchicalData<T>
		{
			public T Node { get; set; }

			/// <summary>
			/// Holds the List built by BuildHierarchy, or null for a leaf.
			/// </summary>
			public IEnumerable<HierarchicalData<T>> Children { get; set; }
		}
	}
}

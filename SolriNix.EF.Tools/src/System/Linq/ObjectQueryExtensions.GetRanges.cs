/*
 * The piece of ObjectQueryExtensions that GetMissingIDs builds on: it selects the keys of a query,
 * lets the query sort them and joins keys that follow each other by one into ranges; keys 1, 2, 3,
 * 7, 8 give 1..3 and 7..8.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using SolriNix.Public.Basics;

namespace System.Linq
{
	public static partial class ObjectQueryExtensions
	{
		private static IEnumerable<RangeInfo<int>> GetRanges<T>(this IQueryable<T> source, Expression<Func<T, int>> keySelector)
		{
			return source.Select(keySelector).CompressToRanges((current, next) => next == current + 1);
		}

		private static IEnumerable<RangeInfo<long>> GetRanges<T>(this IQueryable<T> source, Expression<Func<T, long>> keySelector)
		{
			return source.Select(keySelector).CompressToRanges((current, next) => next == current + 1);
		}
	}
}

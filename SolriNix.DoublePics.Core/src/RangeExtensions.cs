/*
 * Expands integer ranges into lazy sequences of every value they cover, and formats byte arrays as
 * lowercase hex strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SolriNix.Public.Basics;
using JetBrains.Annotations;

namespace SolriNix
{
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "PureAttributeOnVoidMethod")]
    public static class RangeExtensions
    {
        [Pure]
        [SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Local")]
        [LinqTunnel, NotNull] [ItemNotNull]
        public static IEnumerable<int> Decompress([NotNull] this RangeInfo<int> range)
        {
            // The count comes from RangeInfo.Count. Enumerable.Range throws when that count is
            // negative or the last value would pass int.MaxValue.
            return System.Linq.Enumerable.Range(range.Start, RangeInfo.Count(range));
        }

        [Pure]
        [LinqTunnel, NotNull] [ItemNotNull]
        public static IEnumerable<long> Decompress([NotNull] this RangeInfo<long> range)
        {
            return System.Linq.DotNetFabrikEnumerableExtensions.Range(range.Start, RangeInfo.Count(range));
        }

        [NotNull]
        [Pure]
        public static string ToHexString([NotNull] this byte[] bytes)
        {
            // Two lowercase digits per byte, with the builder pre-sized to match: { 0x0A, 0xFF }
            // gives "0aff", and an empty array gives "".
            return bytes.Aggregate(new System.Text.StringBuilder(bytes.Length * 2), (sb, b) => sb.Append(b.ToString("x2"))).ToString();
        }
    }
}

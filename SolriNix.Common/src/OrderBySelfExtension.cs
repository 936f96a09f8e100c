/*
 * Sorts a sequence by its own elements. It stands in the root namespace SolriNix so that callers
 * anywhere below it (SolriNix.DoublePics.*, SolriNix.WPF.Controls) find it without a using
 * directive.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolriNix
{
    public static class OrderBySelfExtension
    {
        public static IOrderedEnumerable<T> OrderBySelf<T>(this IEnumerable<T> source)
        {
            return source.OrderBy(item => item);
        }
    }
}

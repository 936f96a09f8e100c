/*
 * A shared empty sequence of T, so that callers need not allocate one each time.
 */
using System.Collections.Generic;

namespace SolriNix.Common
{
	public static class IEnumerableHelper<T>
	{
		public static readonly IEnumerable<T> EmptyList = new T[0];
	}
}

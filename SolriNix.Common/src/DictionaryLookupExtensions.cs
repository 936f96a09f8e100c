/*
 * A lookup that does not need an out variable: dict.TryGetValue(key).Value is the stored value, or
 * the default of the value type (null for classes) when the key is absent.
 */
using System.Collections.Generic;

namespace SolriNix.Common
{
	public struct TryGetValueResult<TValue>
	{
		public TryGetValueResult(TValue value)
		{
			this.Value = value;
		}

		public TValue Value { get; }
	}

	public static class DictionaryLookupExtensions
	{
		public static TryGetValueResult<TValue> TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
		{
			TValue value;
			dictionary.TryGetValue(key, out value);
			return new TryGetValueResult<TValue>(value);
		}
	}
}

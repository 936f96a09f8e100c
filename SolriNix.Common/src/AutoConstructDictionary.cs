/*
 * A dictionary whose indexer creates the missing value with the given factory and stores it, so
 * each key's value is built once.
 */
using System;
using System.Collections.Generic;

namespace SolriNix.Common
{
	public class AutoConstructDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IDictionary<TKey, TValue>
	{
		private readonly Func<TKey, TValue> factory;

		public AutoConstructDictionary(Func<TKey, TValue> factory)
		{
			this.factory = factory;
		}

		public new TValue this[TKey key]
		{
			get
			{
				TValue value;
				if (!this.TryGetValue(key, out value))
				{
					value = this.factory(key);
					this.Add(key, value);
				}

				return value;
			}

			set
			{
				base[key] = value;
			}
		}
	}
}

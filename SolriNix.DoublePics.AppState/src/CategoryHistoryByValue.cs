/*
 * Holds one category value's history entries in an array and exposes the first entry's value and
 * enabled flag, plus a shortened leading slice of the entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolriNix.DoublePics.AppState
{
	public class CategoryHistoryByValue
	{
		private readonly StoreModel.ImageCategory[] history;
		private readonly int skipped;

		public CategoryHistoryByValue(IEnumerable<StoreModel.ImageCategory> history)
		{
			this.history = history.ToArray();
			// Five or fewer entries are shown in full; seven entries give skipped 3, so Newest4or5
			// yields 4.
			if (this.history.Length > 5)
				skipped = this.history.Length - 4;
		}

		public StoreModel.CategoryValue CategoryValue
		{
			get
			{
				return history[0].CategoryValue;
			}
		}

		public IEnumerable<StoreModel.ImageCategory> Newest4or5
		{
			get
			{
				return history.Take(history.Length - skipped);
			}
		}

		public int Skipped
		{
			get
			{
				return skipped;
			}
		}

		public bool CurrentlyEnabled
		{
			get
			{
				return history[0].IsEnabled;
			}
		}
	}
}

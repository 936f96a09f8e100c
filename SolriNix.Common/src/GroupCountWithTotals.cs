/*
 * Adds to GroupCount its share of a fixed total, computed as Count / total, which is a fraction:
 * 25 of 200 gives 0.125.
 */
namespace SolriNix.Common
{
	public class GroupCountWithTotals<T> : GroupCount<T>
	{
		private readonly double total;

		public GroupCountWithTotals(double total)
		{
			this.total = total;
		}

		public double PercentOfTotal
		{
			get{return this.Count / this.total;}
		}
	}
}

/*
 * Wraps one category group of hits: the hits are stored as an array, regrouped into suspect slots
 * by their Suspicious value, and given an id and display name, with fixed placeholders when the
 * group has no category.
 */
using System.Collections.Generic;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.CS;

namespace SolriNix.DoublePics.ForensicReports.SearchResult
{
	public sealed class ReportCategory
	{
		internal ReportCategory(IGrouping<XmlCategory, ReportHit> grouping)
		{
			Hits = grouping.ToArray();

			SuspectSlots = Hits.GroupBy(rh => rh.Suspicious).Select(g => new SuspiciousSlotInfo(g)).ToList();

			if (grouping.Key != null)
			{
				XmlId = grouping.Key.Id;

				// An empty name falls back to the id with surrounding brackets trimmed, so "[7]"
				// becomes "7".
				Name = grouping.Key.Name.NullIfEmpty() ?? grouping.Key.Id.Trim('[', ']');
			}
			else
			{
				XmlId = "-";

				Name = "no category";
			}
		}

		public string XmlId { get; }

		public string Name { get; }

		public ReportHit[] Hits { get; }

		public ICollection<SuspiciousSlotInfo> SuspectSlots { get; }

		public int HitCount => Hits.Length;

		public int SuspectSlotCount => SuspectSlots.Count;

		public override string ToString()
		{
			return $"{SuspectSlotCount:n0} x {XmlId} ({Name}) [{HitCount:n0} hits]";
		}
	}
}

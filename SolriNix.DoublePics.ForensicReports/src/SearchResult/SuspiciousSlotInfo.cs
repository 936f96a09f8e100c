/*
 * Summarises all report hits of one suspicious image: how many references it matched, how many of
 * them by file hash, and the spread of their total differences.
 */
using System.Collections.Generic;
using System.Linq;
using SolriNix.DoublePics.CS;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.ForensicReports.SearchResult
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public sealed class SuspiciousSlotInfo
    {
        internal SuspiciousSlotInfo([NotNull] IGrouping<XmlSuspicious, ReportHit> group)
        {
            this.Slot = group.Key;
            this.HitCount = group.Count();
            this.HashMatchCount = group.Count(rh => rh.Reference.FileHashMatch);
            // TotalDiff values 2, 4 and 9 give an average of 5, a minimum of 2 and a maximum of 9.
            // GroupBy never yields an empty group, which would make Average throw.
            var diffs = new List<int>(this.HitCount);
            diffs.AddRange(group.Select(rh => rh.Reference.TotalDiff));
            this.AverageDiff = diffs.Average();
            this.MinDiff = diffs.Min();
            this.MaxDiff = diffs.Max();
            diffs.Clear();
        }

        public XmlSuspicious Slot { get; }

        public double AverageDiff { get; }
        public int MinDiff { get; }
        public int MaxDiff { get; }
        public int HitCount { get; }
        public int HashMatchCount { get; }
    }
}

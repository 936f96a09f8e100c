/*
 * Holds one numbered group of duplicate-file hits and exposes it to the report split into the
 * first hit and the rest.
 */
using System;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.ForensicReports.Properties;
using JetBrains.Annotations;
using System.Collections.Generic;

namespace SolriNix.DoublePics.ForensicReports.HitList
{
    public class ReportGroup
    {
        private static readonly ReportHit[] emptyArray = new ReportHit[0];

        public int GroupNumber { get; set; }

        public ICollection<ReportHit> AllHits { get; set; }

        public int HitCount => this.AllHits?.Count ?? 0;

        public ReportHit FirstHit
        {
            get { return this.AllHits.EmptyIfNull().FirstOrDefault(); }
        }

        /// <summary>
        /// Builds a new list of every hit after the first, so three hits give two; null or a single
        /// hit returns the shared empty array.
        /// </summary>
        public ICollection<ReportHit> RemainingHits
        {
            get
            {
                var hits = AllHits ?? emptyArray;
                if (hits.Count < 2)
                {
                    return emptyArray;
                }
                var result = new List<ReportHit>(hits.Count - 1);
                result.AddRange(hits.Skip(1));
                return result;
            }
        }
    }
}

/*
 * Holds the groups of duplicate files for the hit-list report. The parameterless constructor
 * leaves HitGroups unset, so GroupCount throws until a caller or PrepareDemoData fills it.
 * PrepareDemoData builds 50 to 99 numbered groups of one to nine random hits each.
 */
using System;
using System.Collections.Generic;
using SolriNix.DoublePics.ForensicReports.Properties;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.ForensicReports.HitList
{
    [ReportRoot.ReportDataSource]
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public sealed class ReportRoot : ReportRootBase
    {
        #region basic settings

        [UsedImplicitly]
        public ReportRoot()
        {
        }

        public ICollection<ReportGroup> HitGroups { get; set; }

        public int GroupCount => this.HitGroups.Count;

        #endregion

        #region demo data

        public override void PrepareDemoData(Random random)
        {
            var baseDate = new DateTime(1990, 1, 1);

            var groups = new List<ReportGroup>();
            var groupCount = random.Next(50, 100);
            for (var i = 0; i < groupCount; i++)
            {
                var group = new ReportGroup {
                    GroupNumber = i+1,
                    AllHits = new List<ReportHit>()
                };

                var hitCount = random.Next(1, 10);
                for (var j = 0; j < hitCount; j++)
                {
                    var h = new ReportHit
                    {
                        Id = random.Next(9000000),
                        FileSize = random.Next(),
                        Name = "File " + i + "/" + j,
                        Folder = @"c:\temp\somewhere\",
                        Width = random.Next(200, 10000),
                        Height = random.Next(200, 10000),
                        Created = baseDate.AddDays(random.NextDouble() * 25 * 365.2425)
                    };
                    // Created falls within about 25 years after 1 January 1990, using 365.2425
                    // days per year. Modified follows up to a year later and is never null, since
                    // Created is always set.
                    h.Modified = h.Created?.AddDays(random.NextDouble() * 365.2425);

                    // Only the first hit of each group gets a thumbnail, the one
                    // ReportGroup.FirstHit returns.
                    if (group.AllHits.Count == 0)
                    {
                        h.SetThumbnail(GetSampleBitmap(random));
                    }

                    group.AllHits.Add(h);
                }

                groups.Add(group);
            }

            this.HitGroups = groups;
        }

        #endregion

        /// <summary>
        /// Maps the HitList report type to the embedded HitList_DE design.
        /// </summary>
        private sealed class ReportDataSourceAttribute : ReportDataSourceBaseAttribute
        {
            public override ReportType DataSource => ReportType.HitList;

            public override byte[] FactoryReportDesign => Resources.HitList_DE;
        }
    }
}

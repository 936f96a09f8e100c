/*
 * Builds the data behind the search-result report. The internal constructor turns an XmlReport
 * into category groups of hits, pairing each suspicious image with every reference it matched,
 * while PrepareDemoData fills the same properties with random samples. Both end in
 * RepairReferenceFileIDs, which reads Categories and ReferenceDbInfo and so must run after they
 * are set. The nested attribute ties the class to its report type and design.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.ForensicReports.Properties;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using Category = SolriNix.DoublePics.StoreModel.Category;

namespace SolriNix.DoublePics.ForensicReports.SearchResult
{
    [ReportRoot.ReportDataSource]
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public sealed class ReportRoot : ReportRootBase
    {
        #region basic settings

        /// <summary>
        /// Leaves every property unset; Categories stays null, so CategoryCount throws until
        /// PrepareDemoData or the other constructor has run.
        /// </summary>
        [UsedImplicitly]
        public ReportRoot()
        {
        }

        internal ReportRoot([NotNull] XmlReport root, DatabaseInfo databaseInfo, string caseIdent)
        {
            // Pairs each suspicious image with each of its references, then files the pair under
            // every category GetReferenceCategories returns, so one pair can appear in several
            // groups. Groups sort with null keys last, keys whose Id is "{nil}" after the other
            // keys, then by Id and Name.
            var cats = from suspicious in root.Hits.AsParallel()
                from reference in suspicious.References
                select new { suspicious, reference }
                into g
                from cat in GetReferenceCategories(g.reference)
                group new ReportHit(g.suspicious, g.reference) by cat
                into g
                orderby g.Key == null, g.Key?.Id == "{nil}", g.Key?.Id ?? string.Empty, g.Key?.Name ?? string.Empty
                select new ReportCategory(g);

            Categories = cats.ToList();

            // Counts suspicious images, not grouped hits: an image with two references in three
            // categories each adds six grouped hits but only one here.
            HitCount = root.Hits.Count;

            this.CaseIdent = caseIdent;

            this.ReferenceDbInfo = databaseInfo;

            // A report without compare options gets an object with all three tolerances at -1, so
            // CompareOptions is never null after this constructor.
            this.CompareOptions = root.CompareOptions ??
                                  new SquarePatternCompareOptions {
                                      ColorTolerance = -1, ErrorTolerance = -1, TotalTolerance = -1
                                  };

            this.RepairReferenceFileIDs();
        }

        public string CaseIdent { get; private set; }

        public DatabaseInfo ReferenceDbInfo { get; private set; }

        public SquarePatternCompareOptions CompareOptions { get; private set; }

        public List<ReportCategory> Categories { get; private set; }

        public int CategoryCount => this.Categories.Count;

        public int HitCount { get; private set; }

        #endregion

        #region categorization

        public static readonly XmlCategory HashMatchCategory = new XmlCategory("[HashMatch]", "identische Datei");

        public static readonly XmlCategory UncategorizedCategory =
            new XmlCategory("{NULL}", "uncategorized");

        private static readonly XmlCategory[] uncategorized =
        {
            ReportRoot.UncategorizedCategory
        };

        /// <summary>
        /// Returns the slot's distinct categories plus HashMatchCategory when the file hash
        /// matched. UncategorizedCategory is added only when both give nothing, so the result is
        /// never empty, and a hash match without categories yields only HashMatchCategory.
        /// </summary>
        public static IEnumerable<XmlCategory> GetReferenceCategories(XmlReference reference)
        {
            var result = new HashSet<XmlCategory>(reference.RefSlot.Categories);

            if (reference.FileHashMatch)
            {
                result.Add(ReportRoot.HashMatchCategory);
            }

            if (result.Count == 0)
            {
                result.Add(ReportRoot.UncategorizedCategory);
            }

            return result;
        }

        #endregion

        #region demo data

        public override void PrepareDemoData(Random random)
        {
            // Creates 5 to 19 categories, since Next excludes its upper bound; HitCount likewise
            // ends up between 50 and 199.
            var cats = Enumerable.Range(1, random.Next(5, 20))
                .Select(i => new { i, cat = new Category { Name = "Category " + i } })
                .Select(g => new { g, cv = new CategoryValue { Category = g.cat, XmlId = "cat" + g.i } })
                .Select(g => new XmlCategory(g.cv)).ToList();

            this.HitCount = random.Next(50, 200);

            var scanFolder = new XmlFolderInfo {
                FolderId = 1,
                Path = Environment.CurrentDirectory
            };

            var repoFolder = new XmlFolderInfo {
                FolderId = 1,
                Path = @"\\dp\db"
            };

            // Each hit gets one category picked by GetRandom and one reference, which is a hash
            // match about one time in five. GroupBy keeps first-seen order, not the sort the
            // constructor applies, and categories never picked form no group.
            var hits = Enumerable.Range(1, this.HitCount)
                    .Select(i => new {i, cat = cats.GetRandom(random)})
                    .Select(g => new {g, sus = new XmlSuspicious {
                        File = new XmlFileInfo {
                            Folder = scanFolder,
                            FileId = random.Next(int.MaxValue),
                            Name = "F" + g.i.ToString("d7") + ".jpg",
                            Md5 = Guid.NewGuid(),
                            CreationUtc = DateTime.UtcNow.AddDays(random.NextDouble() * (-100)),
                            ModificationUtc = DateTime.UtcNow,
                            Size = random.Next(10000000)
                        },
                        Index = random.NextDouble() > 0.9 ? random.Next(1, int.MaxValue) : 0,
                        Width = random.Next(100, 1000),
                        Height = random.Next(100, 1000)
                    }})
                    .Select(g => new {g, reference = new XmlReference {
                            FileHashMatch = random.NextDouble() > 0.8,
                            RefSlot = new XmlReferenceSlot {
                                Index = random.NextDouble() > 0.9 ? random.Next(1, int.MaxValue) : 0,
                                File = new XmlFileInfo {
                                    Folder = repoFolder,
                                    Md5 = Guid.NewGuid(),
                                    Size = random.Next(10000000),
                                    Name = random.Next(10000000).ToString("X")
                                }
                            }
                        }})
                    .GroupBy(g => g.g.g.cat, g => new ReportHit(g.g.sus, g.reference))
                    .Select(h => new ReportCategory(h));

            this.Categories = hits.ToList();

            foreach (var rc in this.Categories)
            {
                foreach (var h in rc.Hits)
                {
                    h.Suspicious.SetThumbnail(GetSampleBitmap(random));
                }
            }

            this.CaseIdent = "Case-IDENT";

            // IsAnonymized is true so that RepairReferenceFileIDs runs on the demo references,
            // whose names are random numbers written in hex and so parse back.
            this.ReferenceDbInfo = new DatabaseInfo {
                CategoryCount = 100,
                CategoryWithXmlIdCount = 90,
                FileCount = 123456,
                ImageCount = 234567,
                Ident = Hash.BytesToString(Guid.NewGuid().ToByteArray()) + " / DB-IDENT [" + DateTime.UtcNow.ToString("s") + "Z]",
                IsAnonymized = true
            };

            this.CompareOptions = new SquarePatternCompareOptions();

            this.RepairReferenceFileIDs();
        }

        #endregion

        #region deanonymize

        /// <summary>
        /// Runs only for an anonymized database: it sets each distinct reference file's FileId by
        /// reading its Name as a hexadecimal number, so "1A" gives 26. A name that is not hex makes
        /// long.Parse throw FormatException.
        /// </summary>
        private void RepairReferenceFileIDs()
        {
            if (this.ReferenceDbInfo?.IsAnonymized != true)
            {
                return;
            }

            var allrefs = this.Categories.SelectMany(rc => rc.Hits).Select(rh => rh.Reference.RefSlot.File).Distinct();

            foreach (var r in allrefs)
            {
                r.FileId = long.Parse(r.Name, System.Globalization.NumberStyles.HexNumber);
            }
        }

        #endregion

        /// <summary>
        /// Applied to the class as [ReportRoot.ReportDataSource]; maps the SearchResult report type
        /// to the embedded SearchResult_DE design.
        /// </summary>
        private sealed class ReportDataSourceAttribute : ReportDataSourceBaseAttribute
        {
            public override ReportType DataSource => ReportType.SearchResult;

            public override byte[] FactoryReportDesign => Resources.SearchResult_DE;
        }
    }
}

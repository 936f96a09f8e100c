/*
 * Rebuilds hash links from the FileHashes table. Rows are read sorted by HashId and Value, and
 * each run with the same pair becomes one new Hashes row, with the old HashId used as its source
 * id. The file ids of the run are then linked to that row through To031.CompiledCommands. Progress
 * is cleared afterwards. The V032 script runs only after all rows are copied, and its changes are
 * added to the returned count.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.DoublePics.StoreModel.SchemaScripts;

namespace SolriNix.DoublePics.StoreModel.ComplexUpgrades {
    internal static class To032 {

        public static int Execute(DoublePicsEntities context, ISchemaUpdateProgressCallbacks cpcb) {

            var sw = Stopwatch.StartNew();
            double total = context.Database.SqlQuery<double>("select count(*) from [FileHashes]").Single();

            // Sorting by both columns puts identical (HashId, Value) pairs next to each other, so
            // each pair forms one group.
            var files = context.Database.SqlQuery<FileHash>("select [HashId], [Value], [FileId] from [FileHashes] order by [HashId], [Value]");
            int processed = 0;
            int changes = 0;

            using (var compiled = new To031.CompiledCommands(context)) {
                foreach (var fileGroup in files.GroupBySequentialOccurrence(fh => new GroupKey(fh))) {
                    long hashId = compiled.InsertHash(fileGroup.Key.SourceId, fileGroup.Key.Hash);
                    changes += 1;
                    foreach (var entry in fileGroup) {
                        ++processed;
                        if (sw.ElapsedMilliseconds > 200 && cpcb != null) {
                            cpcb.UpgradeStepProgressPercent = processed / total;
                            sw.Restart();
                        }
                        changes += compiled.InsertFileHash(entry.FileId, hashId);
                    }
                }
            }

            // Setting null tells the callbacks that this step no longer has a percentage.
            if (cpcb != null) {
                cpcb.UpgradeStepProgressPercent = null;
            }

            changes += context.Database.ExecuteSqlCommand(Zip.UpgradeToV032);
            return changes;
        }

        private sealed class FileHash {
            public long HashId { get; set; }

            public byte[] Value { get; set; }

            public long FileId { get; set; }
        }

        /// <summary>
        /// Group key over one row: two keys are equal when their ids match and their byte values
        /// match element by element.
        /// </summary>
        private sealed class GroupKey : IEquatable<GroupKey> {
            private readonly FileHash fh;

            public GroupKey(FileHash fh) : base() {
                this.fh = fh;
            }

            public long SourceId
                => fh.HashId;

            public byte[] Hash
                => fh.Value;

            public bool Equals(GroupKey other)
                => SourceId == other.SourceId && Hash.SequenceEqual(other.Hash);
        }
    }
}

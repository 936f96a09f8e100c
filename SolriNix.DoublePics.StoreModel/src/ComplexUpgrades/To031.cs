/*
 * Moves the per-file MD5 values into shared hash tables. It first runs the V031 script, then
 * inserts one MD5 row into HashSources and keeps its new id. It streams all files that have an
 * Md5, sorted by that value, and writes one Hashes row for each distinct value and one FilesHashes
 * row linking each file to it. Inserts go through CompiledCommands, which prepares two
 * parameterized statements once and rebinds their parameters for every row. To032 reuses the same
 * class. Progress is reported through the optional callbacks, and the returned count adds up all
 * rows the steps changed.
 */
using System;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.DoublePics.StoreModel.SchemaScripts;

namespace SolriNix.DoublePics.StoreModel.ComplexUpgrades {
    internal static class To031 {

        public static int Execute(DoublePicsEntities context, ISchemaUpdateProgressCallbacks cpcb) {
            int changes = 0;

            // The script runs before the inserts below, which write into HashSources, Hashes and
            // FilesHashes.
            changes += context.Database.ExecuteSqlCommand(Zip.UpgradeToV031);

            // Insert and last_insert_rowid run as one statement, so Single() returns the id of the
            // MD5 source just created (128 bits, active).
            long defaultHashSourceId = context.Database.SqlQuery<long>("insert into [HashSources] ([Bits], [Active], [GeneratorAssembly], [GeneratorType], [Acronym]) values ({0}, {1}, {2}, {3}, {4}); SELECT last_insert_rowid()", 128, true, "SolriNix.Common", "SolriNix.Common.Hashing.Md5Generator", "MD5").Single();
            // Counts the one HashSources row inserted above.
            changes += 1;

            var sw = Stopwatch.StartNew();
            // Read as double so that processed / total is a real division; for example, 50 of 200
            // gives 0.25.
            double total = context.Database.SqlQuery<double>("select count(*) from [Files] where [Md5] is not null").Single();

            using (var compiled = new CompiledCommands(context)) {
                // Sorting by Md5 puts equal values next to each other, so each run of identical
                // hashes forms one group and gets a single Hashes row.
                var files = context.Database.SqlQuery<FileMd5>("select [FileId], [Md5] from [Files] where [Md5] is not null order by [Md5]");
                int processed = 0;

                foreach (var fileGroup in files.GroupBySequentialOccurrence(fm => fm.Md5)) {
                    // Guid.ToByteArray yields 16 bytes, matching the 128 bits recorded for the
                    // source.
                    long hashId = compiled.InsertHash(defaultHashSourceId, fileGroup.Key.ToByteArray());
                    changes += 1;
                    foreach (var entry in fileGroup) {
                        ++processed;
                        // Reports at most about once every 200 ms; with no callbacks, nothing is
                        // reported.
                        if (sw.ElapsedMilliseconds > 200 && cpcb != null) {
                            cpcb.UpgradeStepProgressPercent = processed / total;
                            sw.Restart();
                        }
                        changes += compiled.InsertFileHash(entry.FileId, hashId);
                    }
                }
            }
            return changes;
        }

        /// <summary>
        /// Row shape for SqlQuery; the property names must match the selected column names.
        /// </summary>
        private sealed class FileMd5 {
            public long FileId { get; set; }
            public Guid Md5 { get; set; }
        }

        /// <summary>
        /// Holds two prepared commands on the context's SQLite connection, with their parameters
        /// kept as fields and overwritten on each call. One instance therefore serves one caller at
        /// a time, and it must be disposed when done.
        /// </summary>
        internal sealed class CompiledCommands : IDisposable {
            private DbCommand insertHashCommand;
            private SQLiteParameter sourceIdParam;
            private SQLiteParameter valueParam;

            private DbCommand insertFileHashCommand;
            private SQLiteParameter fileIdParam;
            private SQLiteParameter hashIdParam;

            public CompiledCommands(DoublePicsEntities context) {
                SQLiteConnection conn = context.Connection.SQLiteConnection;

                insertHashCommand = conn.CreateCommand();
                // The insert and last_insert_rowid share one command, so ExecuteScalar returns the
                // new Hashes id.
                insertHashCommand.CommandText = "insert into [Hashes] ([SourceId], [Value]) values (:sourceId, :value); SELECT last_insert_rowid()";
                insertHashCommand.Parameters.Add(sourceIdParam = new SQLiteParameter("sourceId", System.Data.DbType.Int64) { IsNullable = false });
                insertHashCommand.Parameters.Add(valueParam = new SQLiteParameter("value", System.Data.DbType.Binary) { IsNullable = false });
                insertHashCommand.Prepare();

                insertFileHashCommand = conn.CreateCommand();
                insertFileHashCommand.CommandText = "insert into [FilesHashes] (FileId, HashId) values (:fileId, :hashId)";
                insertFileHashCommand.Parameters.Add(fileIdParam = new SQLiteParameter("fileId", System.Data.DbType.Int64) { IsNullable = false });
                insertFileHashCommand.Parameters.Add(hashIdParam = new SQLiteParameter("hashId", System.Data.DbType.Int64) { IsNullable = false });
                insertFileHashCommand.Prepare();
            }

            public long InsertHash(long sourceId, byte[] value) {
                sourceIdParam.Value = sourceId;
                valueParam.Value = value;
                return (long)insertHashCommand.ExecuteScalar();
            }

            public int InsertFileHash(long fileId, long hashId) {
                fileIdParam.Value = fileId;
                hashIdParam.Value = hashId;
                return insertFileHashCommand.ExecuteNonQuery();
            }

            /// <summary>
            /// Drops the parameter references and disposes both commands; any Insert call after
            /// this fails because the fields are null.
            /// </summary>
            public void Dispose() {
                sourceIdParam = null;
                valueParam = null;
                DisposableHelpers.DisposeAndSetNull(ref insertHashCommand);

                fileIdParam = null;
                hashIdParam = null;
                DisposableHelpers.DisposeAndSetNull(ref insertFileHashCommand);
            }
        }
    }
}

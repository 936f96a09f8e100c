using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.StoreModel.ComplexUpgrades;
using JetBrains.Annotations;
using NLog;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.StoreModel.Helpers {
   public static class SchemaTools {
      private static readonly Logger logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Page size shared by the connection string builder and by the check in `InitializeContext`,
      /// which only logs a warning when an existing database reports a different size.
      /// </summary>
      [PublicAPI]
      internal const int SQLitePageSize = 16384;

      [NotNull]
      public static String GetSQLiteConnectionString([NotNull] String sqliteFilename, Boolean readOnly, Action<SQLiteConnectionStringBuilder> customizations = null) {
         // Only paths that start with two backslashes (UNC paths) are rewritten; drive-letter and
         // relative paths go into `DataSource` unchanged.
         var fileName = sqliteFilename;
         if (fileName.StartsWith(@"\\")) {
            fileName = @"\\" + fileName;
            // \\\\myserver\\myshare\\folder\\db.sqlite leads to \\myserver\myshare\folder\db.sqlite
         }

         // `FailIfMissing` makes opening fail when the file does not exist, so this string never
         // creates a new database file. `Pooling` is off, so every open gets its own connection,
         // and WAL journaling with Normal sync is set for every caller.
         var builder = new SQLiteConnectionStringBuilder {
            CacheSize = 1000,
            DataSource = fileName,
            DateTimeFormat = SQLiteDateFormats.JulianDay,
            DateTimeKind = DateTimeKind.Utc,
            BinaryGUID = true,
            FailIfMissing = true,
            ForeignKeys = true,
            JournalMode = SQLiteJournalModeEnum.Wal,
            PageSize = SQLitePageSize,
            Pooling = false,
            SyncMode = SynchronizationModes.Normal
         };
         // Read-only is applied only on request; otherwise the builder's default stays.
         if (readOnly) {
            builder.ReadOnly = true;
         }
         // Customizations run last, so they can override any of the defaults set above, including
         // `ReadOnly`.
         if (customizations != null) {
            customizations(builder);
         }
         return builder.ToString();
      }

      [NotNull]
      public static User InitializeContext([NotNull] DoublePicsEntities context, [CanBeNull] ISchemaUpdateProgressCallbacks schemaUpdateProgress) {
         context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, string.Format("PRAGMA wal_autocheckpoint = 64; PRAGMA application_id = {0}; PRAGMA threads = {1}", 1148145769, Environment.ProcessorCount - 1));

         // A mismatch is only logged; nothing here changes the page size of an existing database.
         var actualPageSize = context.Database.SqlQuery<int>("PRAGMA page_size").Single();
         if (actualPageSize != SQLitePageSize) {
            logger.Warn("page size should be migrated ({0} => {1})!", actualPageSize, SQLitePageSize);
         }

         //Hotfix for users who got a DB in transitional state:
         var hasCreationUserId = context.Database.SqlQuery<TableInfo>("PRAGMA table_info([Settings]);").Single(ti => ti.Name.Equals("CreationUserId", StringComparison.OrdinalIgnoreCase)).NotNull;
         if (hasCreationUserId) {
            using (var transaction = context.Database.BeginTransaction()) {
               context.Database.ExecuteSqlCommand(SchemaScripts.Zip.HotfixV26);
               transaction.Commit();
            }
         }

         // For an empty Settings table this returns null, so a database without any settings row
         // makes `InitializeContext` throw below rather than initialize.
         var settingSetting = PerformSchemaUpgradeOrFail(context, schemaUpdateProgress); // this performs schema upgrade, if needed, raising an exception on error (e.g. if DB is too old)
         if (settingSetting == null) {
            throw new InvalidDataException("Settings-schema error (null)!");
         }

         // Runs after the upgrade, so the stat1 rows are checked against the current schema on
         // every start, not only after an upgrade.
         EnsureStat1Valid(context);

         // Settings rows that have no creation user are assigned to the local user. The
         // assignments are only tracked here and are written by the `SaveChanges` call further
         // down.
         var localUser = User.CreateUniqueByLocationIdentity(context);
         var localUserCreatedSettings = context.SettingSet.Where(s => s.CreationUser == null);
         if (localUserCreatedSettings.Any()) {
            foreach (var setting in localUserCreatedSettings) {
               setting.CreationUser = localUser;
            }
         }
         // The indexer creates the DBGUID setting when it is missing. A GUID is generated only
         // when the setting has no value yet, so an existing database keeps its identity.
         var dbGuid = context[DbSetting.DBGUID, createIfMissing: true];
         if (dbGuid.AsString == null) {
            dbGuid.AsGuid = Guid.NewGuid();
         }

         // A single save persists the user assignment, the new settings row (if one was created)
         // and the GUID together.
         context.SaveChanges();

         return localUser;
      }

      /// <summary>
      /// Writes a UTF-8 `BinaryWriter` stream in three sections: files, slots and categories, each
      /// in a fixed sort order so that two dumps of the same data can be compared byte for byte.
      /// The writer is only flushed, never disposed here. `output.Length` is read at the end, so
      /// the stream must support `Length`.
      /// </summary>
      public static void DumpForensicRelevantData([NotNull] DoublePicsEntities context, [NotNull] Stream output, out Int32 fileCount, out Int32 imageCount, out Int32 categoryCount, out Int32 categoryWithXmlIdCount) {
         var writer = new BinaryWriter(output, Encoding.UTF8);

         // Section markers are written as length-prefixed strings by `BinaryWriter.Write(String)`.
         writer.Write("files");
         fileCount = 0;
         var orderedFiles = context.Files.OrderBy(f => f.FileId);
         // File names are hashed in parallel, while `AsOrdered` keeps the FileId order of the
         // database query. `NotBuffered` hands each result to the loop below as soon as it is
         // ready, instead of collecting them all first.
         var hashedFiles = orderedFiles
            .Select(f => new { f.FileId, f.ParentFolder.FolderId, f.Name })
            .AsParallel()
            .AsOrdered()
            .WithMergeOptions(ParallelMergeOptions.NotBuffered)
            .Select(x => {
               // Each name is encoded as UTF-8 and hashed with its own CRC32 instance, so no
               // hashing state is shared between parallel workers.
               var nameHash = Encoding.UTF8.GetBytes(x.Name);
               using (var crc = CRC32.Create()) {
                  nameHash = crc.ComputeHash(nameHash);
               }
               return new { x.FileId, x.FolderId, NameHash = nameHash };
            });
         foreach (var file in hashedFiles) {
            writer.Write(file.FileId);
            writer.Write(file.FolderId);
            // `Write(byte[])` writes the hash bytes raw, with no length prefix, so a reader has to
            // know the hash size.
            writer.Write(file.NameHash);
            fileCount++;
         }

         writer.Write("slots");
         imageCount = 0;
         // Slots are ordered by the primary-key selector and then by Index. This gives a stable
         // order even when several slots share a key value.
         var orderedSlots = context.ImageSlots.OrderBy(PrimaryKeys.ImageSlot).ThenBy(sl => sl.Index);
         foreach (var slot in orderedSlots.Select(sl => new { sl.SlotNumber, sl.Index, sl.FileId, sl.BitsPerPixel, sl.UsageBits })) {
            writer.Write(slot.SlotNumber);
            writer.Write(slot.FileId);
            writer.Write(slot.Index);
            writer.Write(slot.BitsPerPixel);
            writer.Write(slot.UsageBits);
            // Every slot is written, but `imageCount` counts only slots whose `UsageBits` is
            // greater than zero.
            if (slot.UsageBits > 0L) {
               imageCount++;
            }
         }

         categoryCount = 0;
         categoryWithXmlIdCount = 0;
         // Categories are read without change tracking. Each category gets its own "category"
         // marker followed by its id, and its values are then fetched with one query per category.
         foreach (var category in context.Categories.OrderBy(c => c.CategoryId).AsNoTracking()) {
            var catId = category.CategoryId;
            writer.Write("category");
            writer.Write(catId);
            foreach (var categoryValue in context.CategoryValues.Where(cv => cv.CategoryId == catId).OrderBy(cv => cv.Index)) {
               var index = categoryValue.Index;
               // Each value is written as the char '#', then the index, then the XmlId, with null
               // written as an empty string. The char ':' follows, and then the image ids with no
               // count before them.
               writer.Write('#');
               writer.Write(index);
               writer.Write(categoryValue.XmlId ?? String.Empty);
               // Only enabled, top-level assignments with a non-null ImageId are taken. Ids are
               // de-duplicated and sorted, so an image assigned twice to the same value appears
               // once.
               var imageIds = context.ImageCategories.WhereIsEnabledAndTop()
                  .Where(ic => ic.CategoryId == catId && ic.CategoryIndex == index && ic.ImageId != null)
                  .Select(ic => ic.ImageId.Value)
                  .Distinct()
                  .OrderBySelf();
               writer.Write(':');
               foreach (var id in imageIds) {
                  writer.Write(id);
               }
               // Counts category values, not categories: a category with 3 values adds 3 here. The
               // XmlId counter goes up only for values whose XmlId is not blank.
               categoryCount++;
               if (!String.IsNullOrWhiteSpace(categoryValue.XmlId)) {
                  categoryWithXmlIdCount++;
               }
            }
         }

         writer.Flush();
         logger.Info("dumped {0:n0} bytes forensic relevant DB data", output.Length);
      }

      private sealed class TableInfo {
         public String Name { get; set; }

         public Boolean NotNull { get; set; }
      }

      /// <summary>
      /// Keys passed to `AnonymousAppUsageCollector.Track` before and after each upgrade step.
      /// </summary>
      private enum TimingStat {
         UpgradingDb = 0,
         UpgradedDb = 1,
      }

      private static void DumpSchemaComment(SQLiteConnection connection, TextWriter writer, String sql, Int32 wideWidth, params String[] wideColumnNames) {
         using (var command = connection.CreateCommand()) {
            command.CommandText = sql;
            SQLiteDataReader reader;
            // A failure while running the query is written into its own comment block and does not
            // stop the dump; the caller goes on with the next query.
            try {
               reader = command.ExecuteReader();
            } catch (Exception malfunction) {
               writer.Write(@"/* !! ERROR on executing: ");
               writer.WriteLine(sql);
               writer.WriteLine(malfunction);
               writer.WriteLine(@"!! */");
               return; // no .dispose() because exception in execute call => reader is null
            }
            using (reader) {
               if (!reader.HasRows) {
                  return;
               }
               writer.Write(@"/* ");
               writer.WriteLine(sql);
               try {
                  // The names are compared case-insensitively, so "Name" and "name" both pick the
                  // wide width.
                  var wide = new HashSet<String>(wideColumnNames ?? Array.Empty<String>(), StringComparer.OrdinalIgnoreCase);
                  var format = new String[reader.FieldCount];
                  writer.Write(@"  ");
                  for (var i = 0; i < reader.FieldCount; i++) {
                     var colName = reader.GetName(i);

                     // For example, `wideWidth` 32 gives the format "{0,-32} ", and each cell
                     // takes at least 33 characters including the separating space.
                     format[i] = wide.Contains(colName) ? @"{0,-" + wideWidth + @"} " : @"{0,-20} ";
                     writer.Write(format[i], colName);
                  }
                  writer.WriteLine();
                  while (reader.Read()) {
                     writer.Write(@"  ");
                     for (var i = 0; i < reader.FieldCount; i++) {
                        var value = reader[i];
                        var formattedValue = value == null ? @"NuLL" : Convert.ToString(value);
                        writer.Write(format[i], formattedValue);
                     }
                     writer.WriteLine();
                  }
               } catch (Exception malfunction) {
                  writer.WriteLine();
                  writer.WriteLine(malfunction);
               } finally {
                  writer.WriteLine(@"*/");
               }
            }
         }
      }

      public static void DumpSchema(SQLiteConnection connection, String targetFileName, String builderName = null) {
         // The target file is overwritten, not appended to, and the writer is disposed here once
         // the dump is done.
         using (var writer = new StreamWriter(targetFileName, append: false, encoding: Encoding.UTF8)) {
            DumpSchema(connection, writer, builderName);
         }
      }

      public static void DumpSchema([NotNull] SQLiteConnection connection, [NotNull] TextWriter writer, String builderName = null) {
         // The connection is opened, and later closed, here only when it was not already open. A
         // connection that the caller opened is left open.
         var shouldCloseConnection = connection.State == ConnectionState.Open;
         using (var command = connection.CreateCommand()) {
            try {
               if (!shouldCloseConnection) {
                  connection.Open();
               }
               // The header shows the builder name, or the generated build string when the name is
               // null or empty, plus the SQLite and interop versions and compile options.
               writer.WriteLine("/*\r\n\tauto-generated by      : {0}\r\n\t          SQLiteVersion: {1}\r\n\t         InteropVersion: {2}\r\n\t   SQLiteCompileOptions: {3}\r\n\t  InteropCompileOptions: {4}\r\n\t        DefineConstants: {5}\r\n*/",
                  builderName.NullIfEmpty() ?? VersionHolder.BuildGeneratorString(),
                  SQLiteConnection.SQLiteVersion,
                  SQLiteConnection.InteropVersion,
                  SQLiteConnection.SQLiteCompileOptions,
                  SQLiteConnection.InteropCompileOptions,
                  SQLiteConnection.DefineConstants
               );
               writer.WriteLine();

               command.CommandText = "pragma user_version";
               writer.WriteLine("PRAGMA user_version = {0};", command.ExecuteScalar());

               // Within one table name, `type desc` puts view, trigger and table rows before index
               // rows. This way each table's heading and column info come before its indexes.
               command.CommandText = "select tbl_name, type, name, sql from sqlite_master order by tbl_name, type desc, name";
               using (var reader = command.ExecuteReader()) {
                  while (reader.Read()) {
                     var tableName = (String)reader[0];
                     var type = ((String)reader[1]).ToUpperInvariant();
                     var name = (String)reader[2];
                     var insertStatement = reader[3];

                     switch (type) {
                        case @"TABLE":
                        case @"VIEW":
                           writer.WriteLine();
                           writer.WriteLine();
                           writer.Write(@"-- ### ");
                           writer.Write(tableName);
                           writer.WriteLine(@" ###");
                           writer.WriteLine();
                           // Tables and views get a heading and column and foreign-key blocks.
                           // These blocks run on the same connection while the outer reader is
                           // still open.
                           DumpSchemaComment(connection, writer, $"PRAGMA table_info ([{tableName}])", 32, @"name");
                           DumpSchemaComment(connection, writer, $"PRAGMA foreign_key_list ([{tableName}])", 32, @"table", @"from", @"to");
                           break;
                        case @"INDEX":
                           DumpSchemaComment(connection, writer, $"PRAGMA index_xinfo ([{name}])", 70, @"name");
                           break;
                     }
                     // Rows of SQLite's internal `sqlite_` tables are written only inside
                     // comments, so the dump never contains executable statements for them.
                     if (tableName.StartsWith(@"sqlite_", StringComparison.OrdinalIgnoreCase)) {
                        if (insertStatement != DBNull.Value) {
                           writer.Write(@"/* ");
                           writer.Write(insertStatement);
                           writer.WriteLine(@" */");
                        } else {
                           writer.WriteLine(@"-- system table [{0}]", tableName);
                        }
                     } else if (insertStatement != DBNull.Value) {
                        writer.Write(insertStatement);
                        writer.WriteLine(';');
                     } else {
                        writer.WriteLine(@"-- {0} '{1}' for [{2}]", type, name, tableName);
                     }
                     // The index list comes after the CREATE statement, so each table block reads:
                     // columns, foreign keys, DDL, indexes.
                     if (type == @"TABLE" || type == @"VIEW") {
                        DumpSchemaComment(connection, writer, $"PRAGMA index_list ([{tableName}])", 70, @"name");
                     }
                     writer.WriteLine();
                  }
               }
            } finally {
               if (!shouldCloseConnection) {
                  connection.Close();
               }
            }
         }
      }

      /// <summary>
      /// Makes sure that `sqlite_stat1` holds at least as many rows as the script inserts. For
      /// example, a script with 12 INSERT lines and a table with 10 rows runs the whole script
      /// again. A table that already holds 12 or more rows is left alone.
      /// </summary>
      internal static void EnsureStat1Valid([NotNull] DoublePicsEntities context) {
         var stat1Exec = SchemaScripts.Zip.Stat1SampleEntries; // stat1-queries are required in any "final" (v9+) DB -- and only there; older, already upgraded DBs will still need it (even after VACUUM), thus this is always executed!
         var expectedStatEntryCount = stat1Exec.GetAllLines().Count(line => line.StartsWith(@"INSERT INTO [sqlite_stat1] "));
         var currentStatEntryCount = context.Database.SqlQuery<Int32>("SELECT COUNT(*) FROM sqlite_stat1").Single(); // just to be sure there aren't manual entries
         if (currentStatEntryCount < expectedStatEntryCount) {
            context.Database.ExecuteSqlCommand(stat1Exec);
         }
      }

      /// <summary>
      /// Executes an upgrade script against the database.
      /// Remember that the targetVersion is only INTERMEDIARY stage version - the user saw it for a few seconds only (if at all).
      /// </summary>
      internal static Int32 InvokeUpgradeScripts([NotNull] DoublePicsEntities context, Int16 targetVersion, out Int16 minimumOlderVersion, ref Boolean folderTreeNeedsRebuild, [CanBeNull] ISchemaUpdateProgressCallbacks schemaUpdateProgress) {
         // Performs exactly one step, to `targetVersion`, on a transaction the caller has already
         // opened. `minimumOlderVersion` becomes the MinimumVersion of the new settings row. The
         // return value is whatever the script or the upgrade class reports, and a version without
         // a case throws.
         switch (targetVersion) {
            case 2: // Add VolumeGUID & VolumeGUIDSurrogateFolderId
               minimumOlderVersion = 2;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV002);
            case 3: // Add BehaviorOnMissingImages to folders
               minimumOlderVersion = 2; // readonly legacy currently not supported because of database.setting setups
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV003);
            case 4: // trivial cleanup of the new (broken?) session index
               minimumOlderVersion = 2; // readonly legacy currently not supported because of database.setting setups
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV004);
            case 5: // fix wrong complex ix names and replace it with explicit index name setFileFolderName instead of ambiguous iFileFolderName - which collides with index name on Files(FolderId,Name)
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV005);
            case 6:
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV006);
            case 7:
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV007);
            case 8:
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV008);
            case 9: // NOT USED => see V15
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV009);
            case 10:
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV010);
            case 11:
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV011);
            case 12:
               minimumOlderVersion = 5;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV012);
            case 13:
               minimumOlderVersion = 13; // NOT USED => see V15/V16
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV013);
            case 14:
               minimumOlderVersion = 14; // p*n might contain garbage => see V15/16
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV014);
            case 15:
               minimumOlderVersion = 14;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV015);
            case 16:
               minimumOlderVersion = 16;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV016);
            case 17: // Folders.RootPath changes to `parent_path`
               // No script for this step: RootPath is cleared for all folders and the tree is
               // flagged for the rebuild that runs after all steps.
               Int32 v17result = context.Database.ExecuteSqlCommand(@"update Folders set RootPath=null");
               // The flag is only ever set to true, never reset, so one step that sets it causes a
               // rebuild even when later steps do not.
               folderTreeNeedsRebuild = true;
               minimumOlderVersion = 16;
               return v17result;
            case 18:
               minimumOlderVersion = 16;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV018);
            case 19:
               minimumOlderVersion = 16;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV019);
            case 20:
               minimumOlderVersion = 16;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV020);
            case 21:
               minimumOlderVersion = 16;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV021);
            case 22: // Dependent MetaImages aren't deleted anymore
               minimumOlderVersion = 22;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV022);
            case 23: // adds generated (virtual) column for parent_path's hasTrailingSlash, CHECK that folderPath length > 5 -- and Folder.ParentPath written with forward slashes only
               Int32 v23result = context.Database.ExecuteSqlCommand(@"update Folders set RootPath=null");
               folderTreeNeedsRebuild = true;
               minimumOlderVersion = 23;
               return v23result;
            case 24: // first column is new PK, all others just secondary indeces => faster random lookups and `select count(*)` counts faster as well.
               minimumOlderVersion = 23;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV024);
            case 25: // cleans up, renames index 'iFileFolderName' to 'setFileFolderName'
               minimumOlderVersion = 23;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV025);
            case 26:
               minimumOlderVersion = 23;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV026);
            case 27:
               minimumOlderVersion = 23;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV027);
            case 28: // Add a constraint for the File.ParentPath, changes from a relative path (to root) to a path that's an actual path and actually resembles the real world
               minimumOlderVersion = 26;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV028);
            case 29: // Eliminate the FileParentPath index.
               minimumOlderVersion = 26;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV029);
            case 30: // adds an index on (ContainsSurrogate, ContainsEventualSurrogate, CategoryId, CategoryIndex) -- featuring IsEnabled (why not, it's also just one byte...)
               minimumOlderVersion = 26;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV030);
            case 31: // Replace qvl256 (i.e. imgUsage Overlay-Attribute and Length etc.) with a smaller, more efficient (btree) binary encoding (MetaImages)
               minimumOlderVersion = /* v32 => */ 32;
               // Steps 31, 32 and 34 run code-based upgrades instead of a single script, and 31
               // and 32 also get the progress callbacks.
               return To031.Execute(context, schemaUpdateProgress);
            case 32: // Normalizes WITHOUT ROWID-tables => 5 x single-point AppState changes => no iOTA transaction anymore
               minimumOlderVersion = 32;
               return To032.Execute(context, schemaUpdateProgress);
            case 33: // removinng trailing slash requirement -> ensure folder paths match new requirements
               minimumOlderVersion = 32;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV033);
            case 34: // removing Veil's digest index v2 (very old files) and add an (extremely important!) index esiMeta (table:ExtremeInternalStorage)
               minimumOlderVersion = /* v34 => */ 34;
               return To034.Execute(context);
            case 35:
               minimumOlderVersion = /* v35 => */ 35;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV035);
            case 36: // InstanceName = requested by dpmerge
               minimumOlderVersion = /* v36 => */ 36;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV036);
            case 37: // replaces finalSource with hexadecimal analogon to improve user readability
               minimumOlderVersion = /* v37 => */ 37;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV037);
            case 38:
               minimumOlderVersion = /* v38 => */ 37;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV038);
            case 39: // removing ISourceMeta table and Finalizer property
               minimumOlderVersion = /* v39 => */ 37;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV039);
            case 40:
               minimumOlderVersion = /* v40 => */ 37;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV040);
            case 41:
               minimumOlderVersion = /* v41 => */ 41;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV041);
            case 42:
               minimumOlderVersion = /* v42 => */ 42;
               // The old user values are rewritten in memory and saved before the script runs, so
               // the script sees them inside the same transaction.
               User.UpgradeOldValuesToV042(context.Users);
               context.SaveChanges();
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV042);
            case 43:
               minimumOlderVersion = /* v43 => */ 43;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV043);
            case 44:
               minimumOlderVersion = /* v44 => */ 44;
               folderTreeNeedsRebuild = true;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV044);
            case 45:
               minimumOlderVersion = /* v45 => */ 45;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV045);
            case 46: // removing Files.HasExifThumbnail and Index, ModificationTicks
               minimumOlderVersion = /* v46 => */ 46;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV046);
            case 47: // cleanup of finalsource vs. source
               minimumOlderVersion = /* v47 => */ 46;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV047);
            case 48: // removing legacy finalsource - parking
               minimumOlderVersion = /* v48 => */ 46;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV048);
            case 49: // removing legacy finalsource - index removed
               minimumOlderVersion = /* v49 => */ 49;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV049);
            case 50: // source = zero ==> source = null; adds additional trigger for File.Synchronity
               minimumOlderVersion = /* v50 => */ 50;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV050);
            case 51: // fixes `source = minValue ==> null` in order to ensure setting File.LowestIntegrityUnixMillis doesn't interfere with minimum source constraint
               minimumOlderVersion = /* v51 => */ 50;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV051);
            case 52: // adds `Files.LowestIntegrityUnixMillis` column
               minimumOlderVersion = /* v52 => */ 50;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV052);
            case 53: // dump integrity checks for eventual source MAX(marks) file results => more discriminative results as needed value would be 99, not 100
               minimumOlderVersion = /* v53 => */ 50;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV053);
            case 54: // Allow DPGUI (v3.0.0.0) defaults for `Settings.ContainedIteration` and `Settings.MaxFilesize`, file path length >= 7 on windows,
               minimumOlderVersion = /* v54 => */ 54;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV054);
            case 55: // integrity check updates, adds index 'Files (LowestIntegrityUnixMillis)'
               minimumOlderVersion = /* v55 => */ 54;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV055);
            case 56: // removes index (LowestIntegrityUnixMillis) in favor of (Size, LowestIntegrityUnixMillis)
               minimumOlderVersion = /* v56 => */ 54;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV056);
            case 57: // backport for lost index (Meta, Size)
               minimumOlderVersion = /* v57 => */ 54;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV057);
            case 58: // added idx_tip_images, drops idx_events
               minimumOlderVersion = 58;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV058);
            case 59: // added ReviewAction == 0 requirement to idx_tip_images
               minimumOlderVersion = 59;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV059);
            case 60: // refines idx_tip_images to a usable state
               minimumOlderVersion = 59;
               return context.Database.ExecuteSqlCommand(SchemaScripts.Zip.UpgradeToV060);
         }
         throw new ArgumentOutOfRangeException(nameof(targetVersion), targetVersion, @"Unhandled version in switch-case");
      }

      /// <summary>
      /// Returns the v60 settings row, upgrading the database first when it is older. It returns
      /// null only for a database without any settings rows. It throws when the user refuses the
      /// upgrade, when the schema requires a newer program, or when the checks after an upgrade
      /// fail.
      /// </summary>
      internal static Setting PerformSchemaUpgradeOrFail([NotNull] DoublePicsEntities context, [CanBeNull] ISchemaUpdateProgressCallbacks schemaUpdateProgress) {
         Contract.Ensures((Contract.Result<Setting>() != null) || !context.SettingSet.Any());

         IObjectContextAdapter oDb = context;
         // If the highest version is at most 60, the v60 row is looked up; an empty table counts
         // as version 0. A database above v60 yields null here and is handled at the end. With a
         // highest version of 45 the lookup also finds nothing, so the upgrade loop runs.
         var settingSetting = context.SettingSet.Max(s => (Int16?)s.Version).GetValueOrDefault() <= 60 // this should both work with V5 database format as well as on an "empty" DB
            ? context.SettingSet.SingleOrDefault(s => s.Version == 60)
            : null;
         if (settingSetting != null && schemaUpdateProgress != null) {
            schemaUpdateProgress.DbVersion = settingSetting.Version;
         }
         if (settingSetting != null) {
            return settingSetting;
         }
         if (!context.SettingSet.Any()) {
            //DB is just brand new....
            return null;
         }

         Boolean hasUpgraded = false;
         Boolean folderTreeNeedsRebuild = false;

         // The query is deferred, so `First()` reads it again on every loop pass and sees the row
         // saved by the previous step. For example, v57 goes through 58, 59 and 60 in three
         // passes.
         var versions = context.SettingSet.OrderByDescending(s => s.Version).Select(s => s.Version);
         Int16 currentHighestVersion;
         while ((currentHighestVersion = versions.First()) < 60) {
            if (schemaUpdateProgress != null) {
               schemaUpdateProgress.DbVersion = currentHighestVersion;
            }
            // Without callbacks the upgrade goes ahead; only an explicit false from the callback
            // stops it, before any change is made for this step.
            if (schemaUpdateProgress?.QueryAllowUpgrade(currentHighestVersion, 60, 59 /* lowest supported (non-readonly) */) == false) {
               throw new WarningException(@"DB upgrade denied by user.");
            }
            try {
               context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, @"PRAGMA foreign_keys=OFF;"); // outside of the transaction because: (a) needed here (b) no effect inside the tran
               context.Database.SqlQuery<Int32>(@"PRAGMA foreign_keys;").Single();
               using (var transaction = context.Database.BeginTransaction()) {
                  var nextVersion = (Int16)(currentHighestVersion + 1);
                  AnonymousAppUsageCollector.Track(TimingStat.UpgradingDb, 1, "v{0} -> v{1}", currentHighestVersion, nextVersion);
                  logger.Warn("upgrading DB away from v{0} to v{1}", currentHighestVersion, nextVersion);
                  if (schemaUpdateProgress != null) {
                     schemaUpdateProgress.UpgradingToVersion = nextVersion;
                  }

                  // apply the upgrade
                  Int16 minimumOlderVersion;
                  var sddlCommandsExecuted = InvokeUpgradeScripts(context, nextVersion, out minimumOlderVersion, ref folderTreeNeedsRebuild, schemaUpdateProgress);

                  // The SlotSource of the version being left is carried into the row for the new
                  // version.
                  var currentSlotSource = context.SettingSet.Where(s => s.Version == currentHighestVersion).Select(s => s.SlotSource).Single();

                  // upgrade done -- just adjust the db version
                  Setting setting;
                  settingSetting = setting = context.CreateAndAddSetting(null, currentSlotSource, nextVersion, minimumOlderVersion);
                  // Saving with `SaveOptions.None` writes the row but keeps it pending in the
                  // context. It is accepted only after the commit, so a failed commit does not
                  // leave the context marking unsaved rows as stored.
                  oDb.ObjectContext.SaveChanges(SaveOptions.None);

                  // The stat1 rows are inserted only on the step that reaches v60, inside the same
                  // transaction.
                  if (nextVersion == 60) {
                     context.Database.ExecuteSqlCommand(SchemaScripts.Zip.Stat1SampleEntries);
                  }
                  // `user_version` follows the settings version on every step, so both record the
                  // same version after each commit.
                  context.Database.ExecuteSqlCommand($"PRAGMA user_version = {nextVersion}");

                  transaction.Commit();
                  oDb.ObjectContext.AcceptAllChanges();

                  AnonymousAppUsageCollector.Track(TimingStat.UpgradedDb, 1, sddlCommandsExecuted);

                  logger.Info(@"successfully converted DB to v" + setting.Version);
                  if (schemaUpdateProgress != null) {
                     schemaUpdateProgress.UpgradingToVersion = null;
                     schemaUpdateProgress.DbVersion = setting.Version;
                  }
                  hasUpgraded = true;
               }
            } finally {
               context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, @"PRAGMA foreign_keys=ON;"); // outside of the transaction because: (a) needed here (b) no effect inside the tran
               context.Database.SqlQuery<Int32>(@"PRAGMA foreign_keys;").Single();
            }
         }

         // The checks below run only when at least one step was done in this call. Negative
         // `UpgradingToVersion` values tell the callback which phase is running: -1 folder
         // rebuild, -2 foreign-key check, -3 integrity check.
         if (hasUpgraded) {
            // post upgrade changes (complex changes to DB data goes here, i.e. NOT inside the schema upgrade function => index setting by version)
            if (folderTreeNeedsRebuild) {
               try {
                  if (schemaUpdateProgress != null) {
                     schemaUpdateProgress.UpgradingToVersion = -1;
                  }
                  context.EnsureFullFolderTreeIntact(CancellationToken.None, reload: true);
               } finally {
                  if (schemaUpdateProgress != null) {
                     schemaUpdateProgress.UpgradingToVersion = null;
                  }
               }
            }

            // check for broken foreign keys constraints and for database corruption
            try {
               if (schemaUpdateProgress != null) {
                  schemaUpdateProgress.UpgradingToVersion = -2;
               }
               // Any row at all returned by `foreign_key_check` means a broken reference and makes
               // the call fail.
               var foreignKeyErrors = context.Database.SqlQuery<Object>(@"PRAGMA foreign_key_check");
               if (foreignKeyErrors.Any()) {
                  throw new WarningException(@"Database has broken foreign keys -- it should be repaired as soon as possible!");
               }
            } finally {
               if (schemaUpdateProgress != null) {
                  schemaUpdateProgress.UpgradingToVersion = null;
               }
            }
            try {
               if (schemaUpdateProgress != null) {
                  schemaUpdateProgress.UpgradingToVersion = -3;
               }
               // `integrity_check(1)` reports at most one problem; anything other than "ok" makes
               // the call fail.
               var integrityResult = context.Database.SqlQuery<String>(@"PRAGMA integrity_check(1)").Single();
               if (!String.Equals(integrityResult, @"ok", StringComparison.OrdinalIgnoreCase)) {
                  throw new WarningException(@"Database fails integrity check -- it should be repaired as soon as possible!");
               }
            } finally {
               if (schemaUpdateProgress != null) {
                  schemaUpdateProgress.UpgradingToVersion = null;
               }
            }
         }

         // ensure the settings-record for the connection string is existent...
         if (settingSetting == null) {
            var dbVersion = context.SettingSet.Where(s => s.Version == currentHighestVersion).Select(s => new { s.SlotSource, s.MinimumVersion }).Single();
            if (dbVersion.MinimumVersion > 60) {
               throw new WarningException($"Cannot use this database. It uses schema v{currentHighestVersion} which is backwards compatible up to v{dbVersion.MinimumVersion}, but this version (v{60}) is too old.\r\n" + "You need a newer version of DoublePics to open this database.");
            }

            // A newer database that still accepts v60 gets a v60 row here, created with the
            // SlotSource of the highest version when it is missing. The new row is saved later by
            // `InitializeContext`.
            settingSetting = context.SettingSet.SingleOrDefault(s => s.Version == 60);
            if (settingSetting == null) {
               settingSetting = context.CreateAndAddSetting(null, dbVersion.SlotSource);
            }
         }

         return settingSetting;
      }
   }
}

/*
 * Inserts hashes, hash-set entries and their category links into SQLite through three prepared
 * statements, each built on first use over one shared connection. Every public method writes its
 * arguments into parameter objects held in fields and bound to its command once, then executes, so
 * the command always reads the latest values. Because of that shared state, calls on one instance
 * must not overlap. Each statement uses INSERT OR IGNORE, and the first two then read the stored
 * row back, so a repeated insert returns what is already there. Dispose releases only the commands
 * that were created and leaves the connection to its owner.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.StoreModel.Helpers
{
    public sealed class CompiledSqliteCommands : IDisposable
    {
        /// <summary>
        /// Used only to create the commands; it is never closed or disposed here.
        /// </summary>
        private readonly SQLiteConnection connection;

        /// <summary>
        /// Each command is created and prepared on the first access of Value, so a statement that
        /// is never used costs nothing and is never disposed.
        /// </summary>
        private Lazy<IDbCommand> insertHashCommand;
        private Lazy<IDbCommand> insertHashSetEntryCommand;
        private Lazy<IDbCommand> insertHashSetEntryCategoryCommand;

        internal CompiledSqliteCommands(SQLiteConnection connection)
        {
            this.connection = connection;

            insertHashCommand = new Lazy<IDbCommand>(CreateInsertHashCommand);
            insertHashSetEntryCommand = new Lazy<IDbCommand>(CreateInsertHashSetEntryCommand);
            insertHashSetEntryCategoryCommand = new Lazy<IDbCommand>(CreateInsertHashSetEntryCategoryCommand);
        }

        #region private fields: insertion into Hashes

        /// <summary>
        /// These parameter objects are added to their command once; setting Value before each
        /// execution is how arguments reach the prepared statement.
        /// </summary>
        private IDbDataParameter ihpSourceId = new SQLiteParameter("ihpSourceId", DbType.Int64)
        {
            IsNullable = false
        };

        private IDbDataParameter ihpValue = new SQLiteParameter("ihpValue", DbType.Binary)
        {
            IsNullable = false
        };

        #endregion

        #region private fields: insertion into HashSetEntries

        /// <summary>
        /// The names repeat those of the category parameters, which is fine since each set belongs
        /// to a different command.
        /// </summary>
        private IDbDataParameter ihsepHashSetId = new SQLiteParameter("hashSetId", DbType.Int64)
        {
            IsNullable = false
        };

        private IDbDataParameter ihsepHashId = new SQLiteParameter("hashId", DbType.Int64)
        {
            IsNullable = false
        };

        /// <summary>
        /// The only nullable parameter, because an entry may be inserted without a known size.
        /// </summary>
        private IDbDataParameter ihsepFileSize = new SQLiteParameter("fileSize", DbType.Int64)
        {
            IsNullable = true
        };

        #endregion

        #region private fields: insertion into HashSetEntryCategories

        private IDbDataParameter ihsecpHashSetId = new SQLiteParameter("hashSetId", DbType.Int64)
        {
            IsNullable = false
        };

        private IDbDataParameter ihsecpHashid = new SQLiteParameter("hashId", DbType.Int64)
        {
            IsNullable = false
        };

        private IDbDataParameter ihsecpCategoryId = new SQLiteParameter("categoryId", DbType.Int64)
        {
            IsNullable = false
        };

        /// <summary>
        /// Bound as Int16 to match the short categoryIndex argument.
        /// </summary>
        private IDbDataParameter ihsecpCategoryIndex = new SQLiteParameter("categoryIndex", DbType.Int16)
        {
            IsNullable = false
        };

        #endregion

        #region public methods

        /// <summary>
        /// Returns the Id of the hash row for this source and value, whether this call inserted it
        /// or it already existed; the cast expects the SELECT to find a row.
        /// </summary>
        public long TryInsertHash(long hashSourceId, [NotNull] byte[] hash)
        {
            ihpSourceId.Value = hashSourceId;
            ihpValue.Value = hash;

            return (long)insertHashCommand.Value.ExecuteScalar();
        }

        /// <summary>
        ///     Sets the size of inserted <paramref name="hashId" /> into <paramref name="hashSetId" /> associating table,
        ///     or retrieves  the already stored size value.
        /// </summary>
        /// <param name="fileSize">Size to store; receives the stored size value.</param>
        public void TryInsertHashSetEntry(long hashSetId, long hashId,
            [CanBeNull] ref long? fileSize)
        {
            ihsepHashSetId.Value = hashSetId;
            ihsepHashId.Value = hashId;
            ihsepFileSize.Value = fileSize;

            // The SELECT reads the stored size back, so an existing entry wins: a stored 1200 with
            // 5000 passed in leaves fileSize at 1200.
            fileSize = insertHashSetEntryCommand.Value.ExecuteNullableScalar<long>();
        }

        /// <exception cref="InvalidOperationException">Unexpected number of affected rows.</exception>
        public bool TryInsertHashSetEntryCategory(long hashSetId, long hashId,
            long categoryId, short categoryIndex)
        {
            ihsecpHashSetId.Value = hashSetId;
            ihsecpHashid.Value = hashId;
            ihsecpCategoryId.Value = categoryId;
            ihsecpCategoryIndex.Value = categoryIndex;

            // With INSERT OR IGNORE the count is 1 for a new row and 0 when the insert was
            // ignored, which the switch maps to true and false.
            int affRowCount = insertHashSetEntryCategoryCommand.Value.ExecuteNonQuery();

            switch (affRowCount)
            {
                case 0:
                    return false;

                case 1:
                    return true;
            }

            throw new InvalidOperationException(
                "Single insert (or ignore) command should only affect 0 or 1 rows, but not: " + affRowCount);
        }

        /// <summary>
        /// Nulls the parameter fields and disposes the created commands, so the instance cannot be
        /// used afterwards; the connection stays open.
        /// </summary>
        public void Dispose()
        {
            ihpSourceId = null;
            ihpValue = null;

            DisposeCommand(ref insertHashCommand);

            ihsepHashSetId = null;
            ihsepHashId = null;
            ihsepFileSize = null;

            DisposeCommand(ref insertHashSetEntryCommand);

            ihsecpHashSetId = null;
            ihsecpHashid = null;
            ihsecpCategoryId = null;
            ihsecpCategoryIndex = null;

            DisposeCommand(ref insertHashSetEntryCategoryCommand);
        }

        #endregion

        private static void DisposeCommand(ref Lazy<IDbCommand> commandHolder)
        {
            // Skips holders that are null or never created, so disposal does not force Lazy to
            // build a command just to dispose it.
            if (commandHolder?.IsValueCreated != true)
            {
                return;
            }

            commandHolder.Value.Dispose();
            commandHolder = null;
        }

        #region CreateCommand() helpers

        private SQLiteCommand CreateInsertHashCommand()
        {
            SQLiteCommand cmd = connection.CreateCommand();
            // Table and column names come from nameof on the entity types, and parameters are
            // referenced by their ParameterName, so both halves of the batch stay in step with the
            // fields; the SELECT matches the same SourceId and Value that were inserted.
            cmd.CommandText =
                $"INSERT OR IGNORE INTO [{nameof(DoublePicsEntities.Hashes)}] " +
                $"([{nameof(Hash.SourceId)}],[{nameof(Hash.Value)}]) " +
                $"VALUES (:{ihpSourceId.ParameterName},:{ihpValue.ParameterName});\r\n" +
                $"SELECT [{nameof(Hash.Id)}] " +
                $"FROM [{nameof(DoublePicsEntities.Hashes)}] " +
                $"WHERE [{nameof(Hash.SourceId)}]=:{ihpSourceId.ParameterName} AND [{nameof(Hash.Value)}]=:{ihpValue.ParameterName}";

            cmd.Parameters.Add(ihpSourceId);
            cmd.Parameters.Add(ihpValue);

            // Prepare compiles the statement once, so later executions only rebind the parameter
            // values.
            cmd.Prepare();

            return cmd;
        }

        private SQLiteCommand CreateInsertHashSetEntryCommand()
        {
            SQLiteCommand cmd = connection.CreateCommand();
            cmd.CommandText =
                $"INSERT OR IGNORE INTO [{nameof(DoublePicsEntities.HashSetEntries)}] " +
                $"([{nameof(HashSetEntry.HashSetId)}],[{nameof(HashSetEntry.HashId)}],[{nameof(HashSetEntry.FileSize)}]) " +
                $"VALUES (:{ihsepHashSetId.ParameterName},:{ihsepHashId.ParameterName},:{ihsepFileSize.ParameterName});\r\n" +
                $"SELECT [{nameof(HashSetEntry.FileSize)}] " +
                $"FROM [{nameof(DoublePicsEntities.HashSetEntries)}] " +
                $"WHERE [{nameof(HashSetEntry.HashSetId)}]=:{ihsepHashSetId.ParameterName} " +
                $"AND [{nameof(HashSetEntry.HashId)}]=:{ihsepHashId.ParameterName}";

            cmd.Parameters.Add(ihsepHashSetId);
            cmd.Parameters.Add(ihsepHashId);
            cmd.Parameters.Add(ihsepFileSize);

            cmd.Prepare();

            return cmd;
        }

        private SQLiteCommand CreateInsertHashSetEntryCategoryCommand()
        {
            SQLiteCommand cmd = connection.CreateCommand();
            // There is no read-back here; the caller learns the outcome from the affected row
            // count instead.
            cmd.CommandText =
                $"INSERT OR IGNORE INTO [{nameof(DoublePicsEntities.HashSetEntryCategories)}] " +
                $"([{nameof(HashSetEntryCategory.HashSetId)}],[{nameof(HashSetEntryCategory.HashId)}],[{nameof(HashSetEntryCategory.CategoryId)}],[{nameof(HashSetEntryCategory.CategoryIndex)}]) " +
                $"VALUES (:{ihsecpHashSetId.ParameterName},:{ihsecpHashid.ParameterName},:{ihsecpCategoryId.ParameterName},:{ihsecpCategoryIndex.ParameterName})";

            cmd.Parameters.Add(ihsecpHashSetId);
            cmd.Parameters.Add(ihsecpHashid);
            cmd.Parameters.Add(ihsecpCategoryId);
            cmd.Parameters.Add(ihsecpCategoryIndex);

            cmd.Prepare();

            return cmd;
        }

        #endregion
    }
}

/*
 * Exposes a list of 64-bit ids to SQLite as a virtual table with one integer column, so a query
 * can join against the set. A caller hands over the next list with SetNextList; when SQLite opens
 * a cursor, Open copies that list into a buffer the base enumerable module iterates, and Close
 * empties the buffer again. Each list is consumed by exactly one Open, so every query pass needs a
 * fresh SetNextList call first. Nearly all other module callbacks pass straight to the base class,
 * and each method's result code is logged at debug level.
 */
namespace SolriNix.DoublePics.StoreModel.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Data.SQLite.Generic;

    using NLog;

    using _ISQLiteNativeModule = System.Data.SQLite.ISQLiteNativeModule;

    /// <summary>
    /// Single-column virtual table module over longs; the base class enumerates the same List
    /// instance this class refills, so rows come from whatever buffer holds when a cursor is
    /// opened.
    /// </summary>
    internal sealed class PurePrimaryKeyVirtualTable : SQLiteModuleEnumerable<long>
    {
        #region static

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion


        /// <summary>
        /// Same List object given to the base constructor; it is cleared and refilled in place,
        /// never replaced, so the base always sees the current contents.
        /// </summary>
        private readonly List<long> buffer;

        /// <summary>
        /// List waiting for the next Open, held by reference: changes the caller makes to it before
        /// Open are still picked up. Null means nothing is queued.
        /// </summary>
        private ICollection<long> pending;

        /// <summary>
        /// Private so instances come only from Create, which supplies a fresh list that only this
        /// instance and its base hold.
        /// </summary>
        private PurePrimaryKeyVirtualTable(List<long> buffer) : base(nameof(PurePrimaryKeyVirtualTable), buffer)
        {
            this.buffer = buffer;
        }

        /// <summary>
        /// listCapacity only presizes the buffer; AddRange in Open still grows it if a longer list
        /// arrives.
        /// </summary>
        public static PurePrimaryKeyVirtualTable Create(int listCapacity) =>
            new PurePrimaryKeyVirtualTable(new List<long>(listCapacity));

        /// <summary>
        /// Queues the ids for the next cursor; with throwIfNotIdle false an earlier unconsumed list
        /// is silently replaced.
        /// </summary>
        public void SetNextList(ICollection<long> list, bool throwIfNotIdle)
        {
            if (throwIfNotIdle)
            {
                CheckNoPendingList();
            }

            this.pending = list;
        }

        /// <summary>
        /// Idle means no list is queued and the buffer was emptied by Close; either condition left
        /// over means an earlier pass was not fully opened and closed.
        /// </summary>
        public void CheckNoPendingList()
        {
            if (this.pending != null)
            {
                throw new Exception("pending next list exists");
            }

            if (this.buffer.Count > 0)
            {
                throw new Exception("buffer is not empty");
            }
        }

        #region SQLiteModuleNoop (sorted by SQLite documentation)

        /// <summary>
        /// Consumes the queued list: a second Open without a new SetNextList throws, because
        /// pending is reset to null here.
        /// </summary>
        public override SQLiteErrorCode Open(SQLiteVirtualTable table, ref SQLiteVirtualTableCursor cursor)
        {
            if (this.pending == null)
            {
                throw new InvalidOperationException($"No data has been given by {nameof(this.SetNextList)}!");
            }

            // Clearing first drops ids from an earlier pass whose Close did not run, so rows never
            // mix between lists.
            this.buffer.Clear();

            // Example: a queued {3, 7, 9} becomes buffer [3, 7, 9], and the cursor created by
            // base.Open then yields 3, 7 and 9 in that order.
            this.buffer.AddRange(this.pending);

            // Reset before base.Open, so the list counts as used even if the base call fails.
            this.pending = null;

            return base.Open(table, ref cursor);
        }

        /// <summary>
        /// Emptying the buffer after each cursor lets CheckNoPendingList pass before the next
        /// SetNextList.
        /// </summary>
        public override SQLiteErrorCode Close(SQLiteVirtualTableCursor cursor)
        {
            this.buffer.Clear();

            return base.Close(cursor);
        }

        /// <summary>
        /// The table has only the id column, so index is ignored and every column read returns the
        /// current id.
        /// </summary>
        public override SQLiteErrorCode Column(SQLiteVirtualTableCursor cursor, SQLiteContext context, int index)
        {
            // Rows are only readable through the base's enumerator cursor; any other cursor type
            // is reported as a mismatch rather than read.
            var enumerator = cursor as SQLiteVirtualTableCursorEnumerator<long>;

            if (enumerator == null)
            {
                return this.CursorTypeMismatchError(cursor, typeof(SQLiteVirtualTableCursorEnumerator));
            }

            // Reading past the last element is reported through the base error path instead of
            // touching Current.
            if (enumerator.EndOfEnumerator)
            {
                return this.CursorEndOfEnumeratorError(cursor);
            }

            // Current goes out as a 64-bit integer, matching the integer primary key declared for
            // the table.
            context.SetInt64(((IEnumerator<long>)enumerator).Current);

            return SQLiteErrorCode.Ok;
        }

        /// <summary>
        /// This and the callbacks below pass through unchanged, so table creation, planning,
        /// scanning, row ids and transactions all follow the base module.
        /// </summary>
        public override SQLiteErrorCode Connect(
            SQLiteConnection connection, IntPtr pClientData, string[] arguments, ref SQLiteVirtualTable table, ref string error)
        {
            return base.Connect(connection, pClientData, arguments, ref table, ref error);
        }

        public override SQLiteErrorCode BestIndex(SQLiteVirtualTable table, SQLiteIndex index)
        {
            return base.BestIndex(table, index);
        }

        public override SQLiteErrorCode Disconnect(SQLiteVirtualTable table)
        {
            return base.Disconnect(table);
        }

        public override SQLiteErrorCode Destroy(SQLiteVirtualTable table)
        {
            return base.Destroy(table);
        }

        /// <summary>
        /// Filter ignores the constraints; the base restarts the scan over the whole buffer, and
        /// SQLite applies any WHERE terms itself.
        /// </summary>
        public override SQLiteErrorCode Filter(
            SQLiteVirtualTableCursor cursor, int indexNumber, string indexString, SQLiteValue[] values)
        {
            return base.Filter(cursor, indexNumber, indexString, values);
        }

        public override SQLiteErrorCode Next(SQLiteVirtualTableCursor cursor)
        {
            return base.Next(cursor);
        }

        public override bool Eof(SQLiteVirtualTableCursor cursor)
        {
            return base.Eof(cursor);
        }

        public override SQLiteErrorCode RowId(SQLiteVirtualTableCursor cursor, ref long rowId)
        {
            return base.RowId(cursor, ref rowId);
        }

        /// <summary>
        /// Update keeps base behaviour; the buffer is only ever written by Open and Close.
        /// </summary>
        public override SQLiteErrorCode Update(SQLiteVirtualTable table, SQLiteValue[] values, ref long rowId)
        {
            return base.Update(table, values, ref rowId);
        }

        public override SQLiteErrorCode Rename(SQLiteVirtualTable table, string newName)
        {
            return base.Rename(table, newName);
        }

        public override SQLiteErrorCode Create(
            SQLiteConnection connection, IntPtr pClientData, string[] arguments, ref SQLiteVirtualTable table, ref string error)
        {
            return base.Create(connection, pClientData, arguments, ref table, ref error);
        }

        /// <summary>
        /// Transaction and savepoint callbacks do nothing here, since the buffer lives only for one
        /// cursor and needs no undo.
        /// </summary>
        public override SQLiteErrorCode Begin(SQLiteVirtualTable table)
        {
            return base.Begin(table);
        }

        public override SQLiteErrorCode Sync(SQLiteVirtualTable table)
        {
            return base.Sync(table);
        }

        public override SQLiteErrorCode Commit(SQLiteVirtualTable table)
        {
            return base.Commit(table);
        }

        public override SQLiteErrorCode Rollback(SQLiteVirtualTable table)
        {
            return base.Rollback(table);
        }

        public override bool FindFunction(
            SQLiteVirtualTable table, int argumentCount, string name, ref SQLiteFunction function, ref IntPtr pClientData)
        {
            return base.FindFunction(table, argumentCount, name, ref function, ref pClientData);
        }

        public override SQLiteErrorCode Savepoint(SQLiteVirtualTable table, int savepoint)
        {
            return base.Savepoint(table, savepoint);
        }

        public override SQLiteErrorCode Release(SQLiteVirtualTable table, int savepoint)
        {
            return base.Release(table, savepoint);
        }

        public override SQLiteErrorCode RollbackTo(SQLiteVirtualTable table, int savepoint)
        {
            return base.RollbackTo(table, savepoint);
        }

        #endregion

        /// <summary>
        /// Schema SQLite uses for this table: one integer primary key column named id, which
        /// queries join on.
        /// </summary>
        protected override string GetSqlForDeclareTable()
        {
            // Integer primary key lets SQLite treat id as the rowid-style key when planning joins.
            return "create table PurePrimaryKeyVirtualTable (id integer primary key)";
        }

        /// <summary>
        /// Every callback's result code is looked up here, so this one override logs the outcome of
        /// each module method by name.
        /// </summary>
        protected override SQLiteErrorCode GetMethodResultCode(string methodName)
        {
            var resultCode = base.GetMethodResultCode(methodName);

            logger.Debug("{0} -> {1}", methodName, resultCode);

            return resultCode;
        }

        // ReSharper disable RedundantOverridenMember
        protected override SQLiteErrorCode CursorEndOfEnumeratorError(SQLiteVirtualTableCursor cursor)
        {
            // The remaining overrides only delegate to the base and add no behaviour.
            return base.CursorEndOfEnumeratorError(cursor);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposal is left to the base; the buffer and pending list are not touched here.
            base.Dispose(disposing);
        }

        protected override SQLiteErrorCode CursorTypeMismatchError(SQLiteVirtualTableCursor cursor, Type type)
        {
            return base.CursorTypeMismatchError(cursor, type);
        }

        protected override string GetStringFromObject(SQLiteVirtualTableCursor cursor, object value)
        {
            return base.GetStringFromObject(cursor, value);
        }

        protected override long MakeRowId(int rowIndex, int hashCode)
        {
            // Row ids come from the base's index and hash scheme, not from the id values
            // themselves.
            return base.MakeRowId(rowIndex, hashCode);
        }

        protected override long GetRowIdFromObject(SQLiteVirtualTableCursor cursor, object value)
        {
            return base.GetRowIdFromObject(cursor, value);
        }

        protected override SQLiteErrorCode GetDefaultResultCode()
        {
            return base.GetDefaultResultCode();
        }

        protected override bool ResultCodeToEofResult(SQLiteErrorCode resultCode)
        {
            return base.ResultCodeToEofResult(resultCode);
        }

        protected override bool ResultCodeToFindFunctionResult(SQLiteErrorCode resultCode)
        {
            return base.ResultCodeToFindFunctionResult(resultCode);
        }

        protected override bool SetMethodResultCode(string methodName, SQLiteErrorCode resultCode)
        {
            return base.SetMethodResultCode(methodName, resultCode);
        }

        protected override _ISQLiteNativeModule GetNativeModuleImpl()
        {
            // Native module wiring, memory for tables and cursors, and the pointer lookups below
            // all stay with the base class.
            return base.GetNativeModuleImpl();
        }

        protected override _ISQLiteNativeModule CreateNativeModuleImpl()
        {
            return base.CreateNativeModuleImpl();
        }

        protected override IntPtr AllocateTable()
        {
            return base.AllocateTable();
        }

        protected override void ZeroTable(IntPtr pVtab)
        {
            base.ZeroTable(pVtab);
        }

        protected override void FreeTable(IntPtr pVtab)
        {
            base.FreeTable(pVtab);
        }

        protected override IntPtr AllocateCursor()
        {
            return base.AllocateCursor();
        }

        protected override void FreeCursor(IntPtr pCursor)
        {
            base.FreeCursor(pCursor);
        }

        protected override IntPtr TableFromCursor(IntPtr pCursor)
        {
            return base.TableFromCursor(pCursor);
        }

        protected override SQLiteVirtualTable TableFromIntPtr(IntPtr pVtab)
        {
            return base.TableFromIntPtr(pVtab);
        }

        protected override IntPtr TableToIntPtr(SQLiteVirtualTable table)
        {
            return base.TableToIntPtr(table);
        }

        protected override SQLiteVirtualTableCursor CursorFromIntPtr(IntPtr pVtab, IntPtr pCursor)
        {
            return base.CursorFromIntPtr(pVtab, pCursor);
        }

        protected override IntPtr CursorToIntPtr(SQLiteVirtualTableCursor cursor)
        {
            return base.CursorToIntPtr(cursor);
        }

        protected override string GetFunctionKey(int argumentCount, string name, SQLiteFunction function)
        {
            return base.GetFunctionKey(argumentCount, name, function);
        }

        protected override SQLiteErrorCode DeclareTable(SQLiteConnection connection, string sql, ref string error)
        {
            // Declaring the table runs the SQL from GetSqlForDeclareTable through the base
            // unchanged.
            return base.DeclareTable(connection, sql, ref error);
        }

        protected override SQLiteErrorCode DeclareFunction(
            SQLiteConnection connection, int argumentCount, string name, ref string error)
        {
            return base.DeclareFunction(connection, argumentCount, name, ref error);
        }

        protected override bool SetTableError(IntPtr pVtab, string error)
        {
            return base.SetTableError(pVtab, error);
        }

        protected override bool SetTableError(SQLiteVirtualTable table, string error)
        {
            return base.SetTableError(table, error);
        }

        protected override bool SetCursorError(SQLiteVirtualTableCursor cursor, string error)
        {
            return base.SetCursorError(cursor, error);
        }

        /// <summary>
        /// Cost and row estimates keep the base defaults; the buffer size is not passed to the
        /// planner.
        /// </summary>
        protected override bool SetEstimatedCost(SQLiteIndex index, double? estimatedCost)
        {
            return base.SetEstimatedCost(index, estimatedCost);
        }

        protected override bool SetEstimatedCost(SQLiteIndex index)
        {
            return base.SetEstimatedCost(index);
        }

        protected override bool SetEstimatedRows(SQLiteIndex index, long? estimatedRows)
        {
            return base.SetEstimatedRows(index, estimatedRows);
        }

        protected override bool SetEstimatedRows(SQLiteIndex index)
        {
            return base.SetEstimatedRows(index);
        }

        // ReSharper enable RedundantOverridenMember
    }
}

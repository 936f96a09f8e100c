/*
 * Stored counters on a per-hash-family view model are written only from inside the assembly, and
 * each write raises a change notification through a cached property descriptor. Derived
 * differences and fractions have no backing field and are recomputed on every read, so whoever
 * updates the counters must call InvalidateCalculatedValues to refresh their bindings.
 * ResetStatistics returns everything to null, meaning "not yet known". Each command property hands
 * out a fresh DirectCommand that routes to UserFeedback dialogs and progress runs. Database writes
 * go through the owner's context accessor or a supplied work context, and CSV entries are
 * committed in transactions of 5000.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.AppState
{
    /// <summary>
    ///     Each hashing family in use is loaded into its own instant of this class.
    /// </summary>
    public class HashSourceInfo : PureNotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Back-reference set by the constructor and cleared by Dispose, after which AppState
        /// returns null.
        /// </summary>
        private AppState owner;
        /// <summary>
        /// Backing fields for the stored statistics; null means the value has not been computed yet
        /// or was cleared by ResetStatistics.
        /// </summary>
        private int? hashCount;
        private int? filesCount;
        private int? noFilesCount;
        private int? hashSetEntryCount;
        private int? noSetsCount;
        private int? orphanedCount;
        private int? dupesCount;
        private int? dupeFilesCount;
        private int? collisionCount;
        private double? filesPercent;
        /// <summary>
        /// Per-hash-set breakdown, replaced as a whole array rather than edited in place, so a
        /// single notification covers it.
        /// </summary>
        private GroupCountWithTotals<HashSetInfo>[] hashSetDetails;

        #region Statistics (values, that never be null once they are set)

        /// <summary>
        /// Internal, so instances are created only from within this assembly, one per HashSource
        /// passed in.
        /// </summary>
        internal HashSourceInfo(AppState owner, HashSource hashSource)
        {
            this.owner = owner;
            HashSource = hashSource;
        }

        public AppState AppState => owner;

        /// <summary>
        ///     The id of the hash family
        /// </summary>
        public HashSource HashSource { get; set; }

        /// <summary>
        ///     Whether or not this hash type is used for analysis
        /// </summary>
        public bool IsActivated => HashSource.Active;

        /// <summary>
        ///     For GUI data binding: toggle activation state
        /// </summary>
        public ICommand ToggleActivatedCommand
        {
            get
            {
                // A new command object is built on every read of the property, so its can-execute
                // state is evaluated by whichever instance the binding currently holds.
                return new DirectCommand(
                    delegate { ToggleActivated(); },
                    ToggleActivatedOnCanExecuteHandler);
            }
        }

        /// <summary>
        ///     For GUI data binding: Import from CSV
        /// </summary>
        public ICommand ImportCsvCommand
        {
            // Routes to ImportCsvExecuted, which passes this instance as the import target instead
            // of the MD5 default.
            get { return new DirectCommand(ImportCsvExecuted); }
        }

        /// <summary>
        ///     For GUI data binding: Export from DB
        /// </summary>
        public ICommand ExportCommand
        {
            get { return new DirectCommand(ExportExecuted); }
        }

        /// <summary>
        ///     Count of all hashes in this hashSource
        /// </summary>
        public int? HashCount
        {
            get => hashCount;
            // Other values depend on this one, so InvalidateCalculatedValues must be called after
            // it changes; the setter notifies only HashCount itself.
            internal set => this.ChangeAndNotify(ref hashCount, value, HashCountProp);
        }

        /// <summary>
        ///     Count of all files with this hashSource
        /// </summary>
        public int? FilesCount
        {
            get => filesCount;
            internal set => this.ChangeAndNotify(ref filesCount, value, FilesCountProp);
        }

        /// <summary>
        ///     Percent of all files with this hashSource base on all hashes
        /// </summary>
        public double? FilesPercent
        {
            get => filesPercent;
            internal set => this.ChangeAndNotify(ref filesPercent, value, FilesPercentProp);
        }

        /// <summary>
        ///     Count of all set entries with this hashSource
        /// </summary>
        public int? HashSetEntryCount
        {
            get => hashSetEntryCount;
            internal set => this.ChangeAndNotify(ref hashSetEntryCount, value, HashSetEntryCountProp);
        }


        /// <summary>
        ///     Statistics about hashsets
        /// </summary>
        public GroupCountWithTotals<HashSetInfo>[] HashSetDetails
        {
            get => hashSetDetails;
            internal set => this.ChangeAndNotify(ref hashSetDetails, value, HashSetDetailsProp);
        }

        /// <summary>
        ///     Count of all files that do have a file related to this hash (= HashCount - NoFilesCount)
        /// </summary>
        [DependsOn("HashCount")]
        [DependsOn("NoFilesCount")]
        public int? WithFilesCount
        {
            // Difference of two stored counters; null whenever either is null. Example: HashCount
            // 1000, NoFilesCount 150 gives 850.
            get
            {
                int? hc = HashCount;
                int? nfc = NoFilesCount;
                return hc.HasValue && nfc.HasValue ? hc.Value - nfc.Value : (int?) null;
            }
        }

        /// <summary>
        ///     Percent of all files with this hashSource based on all hashes
        /// </summary>
        [DependsOn("WithFilesCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? WithFilesPercent => CalculatePercent(WithFilesCount);

        /// <summary>
        ///     Count of all hashes that belong to identical file families
        /// </summary>
        public int? DupesCount
        {
            get => dupesCount;
            internal set => this.ChangeAndNotify(ref dupesCount, value, DupesCountProp);
        }

        /// <summary>
        ///     All files that belong to identical file families
        /// </summary>
        public int? DupeFilesCount
        {
            get => dupeFilesCount;
            internal set => this.ChangeAndNotify(ref dupeFilesCount, value, DupeFilesCountProp);
        }

        /// <summary>
        ///     All dupe files, that are identical a least once (= DupeFilesCount - DupesCount)
        /// </summary>
        [DependsOn("DupeFilesCount")]
        [DependsOn("DupesCount")]
        public int? RedundantFilesCount
        {
            // Null unless both inputs are set. Example: DupeFilesCount 30 and DupesCount 10 give
            // 20 redundant files.
            get
            {
                int? dfc = DupeFilesCount;
                int? dc = DupesCount;
                return dfc.HasValue && dc.HasValue ? dfc.Value - dc.Value : (int?) null;
            }
        }

        /// <summary>
        ///     Count of all hashes that do not have a management tree for the underlaying files (usually created by very old
        ///     versions of
        ///     this application)
        /// </summary>
        public int? NoFilesCount
        {
            get => noFilesCount;
            internal set => this.ChangeAndNotify(ref noFilesCount, value, NoFilesCountProp);
        }

        /// <summary>
        ///     Stupid shortcut for data binding
        /// </summary>
        [DependsOn("NoFilesCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? NoFilesPercent => CalculatePercent(NoFilesCount);

        /// <summary>
        ///     The opposite of NoSetsCount
        /// </summary>
        [DependsOn("WithSetsCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? WithSetsPercent => CalculatePercent(WithSetsCount);

        /// <summary>
        ///     Count of all hashes, that belong to at lease on hash set
        /// </summary>
        [DependsOn("NoFilesCount")]
        [DependsOn("NoSetsCount")]
        public int? WithSetsCount
        {
            // Computed as HashCount minus NoSetsCount, e.g. 1000 - 300 = 700.
            get
            {
                int? hf = HashCount;
                int? nsc = NoSetsCount;
                return hf.HasValue && nsc.HasValue ? hf.Value - nsc.Value : (int?) null;
            }
        }

        /// <summary>
        ///     Count of all hashes that do not belong to a hash set
        /// </summary>
        public int? NoSetsCount
        {
            get => noSetsCount;
            internal set => this.ChangeAndNotify(ref noSetsCount, value, NoSetsCountProp);
        }

        /// <summary>
        ///     Stupid shortcut for data binding
        /// </summary>
        [DependsOn("NoSetsCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? NoSetsPercent => CalculatePercent(NoSetsCount);

        /// <summary>
        ///     Count of all hashes that belong to at least on file (= HashCount - OrphanedCount)
        /// </summary>
        [DependsOn("HashCount")]
        [DependsOn("OrphanedCount")]
        public int? InUseCount
        {
            // Null unless both inputs are set. Example: HashCount 1000, OrphanedCount 40 gives
            // 960, and InUsePercent then gives 0.96.
            get
            {
                int? hc = HashCount;
                int? oc = OrphanedCount;
                return hc.HasValue && oc.HasValue ? hc.Value - oc.Value : (int?) null;
            }
        }

        /// <summary>
        ///     Stupid shortcut for data binding
        /// </summary>
        [DependsOn("InUseCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? InUsePercent => CalculatePercent(InUseCount);

        /// <summary>
        ///     Count of all hashes, that do not belong to a file
        /// </summary>
        public int? OrphanedCount
        {
            get => orphanedCount;
            internal set => this.ChangeAndNotify(ref orphanedCount, value, OrphanedCountProp);
        }

        /// <summary>
        ///     Stupid shortcut for data binding
        /// </summary>
        [DependsOn("OrphanedCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? OrphanedPercent => CalculatePercent(OrphanedCount);

        /// <summary>
        ///     Count of all hashes that were invalidated by collisions
        /// </summary>
        public int? CollisionCount
        {
            get => collisionCount;
            internal set => this.ChangeAndNotify(ref collisionCount, value, CollisionCountProp);
        }

        /// <summary>
        ///     Stupid shortcut for data binding
        /// </summary>
        [DependsOn("CollisionCount")]
        [DependsOn("HashCount")]
        // ReSharper disable once ArrangeStaticMemberQualifier
        public double? CollisionPercent => CalculatePercent(CollisionCount);

        #endregion

        #region User interface handling

        /// <summary>
        ///     Imports CSV-lists of hashSets
        /// </summary>
        public static void ImportCsv(AppState appState, HashSourceInfo hashType = null)
        {
            // Without an explicit target, the import goes to the application's MD5 hash source.
            var data = new UserFeedback.HashSetImport(appState) {Target = hashType ?? appState.Md5HashSource};

            // The import runs only when the preparation step returns true; otherwise nothing is
            // written and no message is shown.
            if (appState.UserFeedback.PrepareHashSetCsvImport(data))
            {
                int entries = 0;
                // entries is assigned inside the progress callback; the message box reports
                // whatever value it holds once RunWithProgress returns, so zero if the callback
                // did not assign it.
                appState.UserFeedback.RunWithProgress(pcb => { entries = data.Execute(pcb); },
                    TitleOrCaption.HashSetCsvImport);
                appState.UserFeedback.ShowInfoMessageBox(TitleOrCaption.HashSetCsvImport,
                    Message.HashSetCsvImportDone, entries);
            }
        }

        #endregion
        #region IDisposable Support

        /// <summary>
        /// Implemented explicitly, so it can be reached only through an IDisposable reference; it
        /// drops the owner link and releases nothing else.
        /// </summary>
        void IDisposable.Dispose() { owner = null; }

        #endregion

        /// <summary>
        ///     Used to import CSVs
        /// </summary>
        public int ImportHashSetEntries(IEnumerable<HashSetEntryImportData> data,
            ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
            IProgressCallback pcb)
        {
            // Expected length of each imported hash in bytes, e.g. a 128-bit source expects 16
            // bytes per entry.
            int byteCount = HashSource.Bits / 8;
            int lineNo = 0;
            // Entries are processed in blocks of 5000, each in its own transaction, so blocks
            // committed before a cancel or an error stay in the database.
            foreach (List<HashSetEntryImportData> chunk in data.ToChunks(5000))
            {
                using (DbContextTransaction transaction = wc.DB.Database.BeginTransaction())
                {
                    // Checked right after a transaction is opened; breaking here disposes that
                    // transaction unused, so the block is skipped entirely.
                    if (pcb.IsCanceled)
                        break;
                    foreach (HashSetEntryImportData item in chunk)
                    {
                        // Cancelling mid-block leaves the inner loop only, so the progress text
                        // and Commit below still run and the entries already handled in this block
                        // are kept.
                        if (pcb.IsCanceled)
                            break;
                        // Running 1-based count over all blocks; it is both the position shown in
                        // the error message and the method's result.
                        ++lineNo;
                        if (item.Bytes.Length != byteCount)
                        {
                            // Throwing leaves the using block without Commit, so this block's
                            // earlier entries are not committed, while previous blocks remain
                            // committed and the exception reaches the caller.
                            throw new InvalidDataException("Invalid line #" + lineNo + ": Should contain " + byteCount +
                                                           " bytes but has " + item.Bytes.Length);
                        }
                        // Each entry is written against this source's HashId through the work
                        // context's database.
                        item.CreateOrRefine(wc.DB, HashSource.HashId);
                    }
                    pcb.SetProgressText("{0:n0} hashes", lineNo);
                    transaction.Commit();
                }
            }
            // On success or cancel, returns how many entries were processed, including those in a
            // block that was cut short.
            return lineNo;
        }

        /// <summary>
        /// Derived properties have no setters, so their bindings update only through these explicit
        /// notifications. The fast group depends on HashCount, NoFilesCount, DupeFilesCount and
        /// DupesCount; the slow group covers values built from NoSetsCount, OrphanedCount and
        /// CollisionCount.
        /// </summary>
        internal void InvalidateCalculatedValues(bool basedOnFast = true, bool basedOnSlow = true)
        {
            if (basedOnFast)
            {
                OnPropertyChanged(WithFilesCountProp);
                OnPropertyChanged(WithFilesPercentProp);
                OnPropertyChanged(NoFilesPercentProp);
                OnPropertyChanged(RedundantFilesCountProp);
            }
            // When only the fast group is requested, the slow-group notifications are skipped
            // entirely.
            if (!basedOnSlow)
                return;
            OnPropertyChanged(WithSetsCountProp);
            OnPropertyChanged(WithSetsPercentProp);
            OnPropertyChanged(NoSetsPercentProp);
            OnPropertyChanged(InUseCountProp);
            OnPropertyChanged(InUsePercentProp);
            OnPropertyChanged(OrphanedPercentProp);
            OnPropertyChanged(CollisionPercentProp);
        }

        /// <summary>
        /// Clears every stored counter to null, which makes every derived value null as well, and
        /// then notifies both derived groups so bindings show the cleared state.
        /// </summary>
        internal void ResetStatistics()
        {
            HashCount = null;
            FilesCount = null;
            FilesPercent = null;
            HashSetEntryCount = null;
            HashSetDetails = null;
            DupesCount = null;
            DupeFilesCount = null;
            NoFilesCount = null;
            NoSetsCount = null;
            OrphanedCount = null;
            CollisionCount = null;
            InvalidateCalculatedValues();
        }

        /// <summary>
        /// Returns counter divided by HashCount as a fraction. A HashCount of 0 gives null instead
        /// of a division by zero; a null HashCount or a null counter also gives null through
        /// nullable arithmetic. Example: 25 of 200 gives 0.125.
        /// </summary>
        private double? CalculatePercent(int? counter)
        {
            return hashCount != 0 ? counter / (double?) hashCount : (double?) null;
        }

        private void ToggleActivated()
        {
            // The new state is taken before the work is queued, so it reflects the value at the
            // moment the command ran.
            bool newValue = !HashSource.Active;
            // Queued asynchronously at normal dispatcher priority; the entity is changed, saved
            // and announced inside the callback, so IsActivated keeps its old value until it runs.
            AppState.ContextAccessor.ExecuteAgainstContext(
                $"Toggle HashSource enabled state",
                context =>
                {
                    HashSource.Active = newValue;
                    context.DB.SaveChanges();
                    OnPropertyChanged(IsActivatedProp);
                },
                AsyncMode.Asynchronous,
                DispatcherPriority.Normal);
        }

        /// <summary>
        /// The export runs only when the preparation step returns true.
        /// </summary>
        private void ExportExecuted()
        {
            var export = new UserFeedback.HashSourceExport(this);
            if (AppState.UserFeedback.PrepareHashSourceExport(export))
            {
                AppState.UserFeedback.RunWithProgress(export.Execute);
            }
        }

        private void ImportCsvExecuted() { ImportCsv(AppState, this); }

        /// <summary>
        /// Enabling is always allowed. Disabling is refused for the source whose acronym is exactly
        /// "MD5" (case-sensitive), and for the source whose acronym matches
        /// HashTreeStorage.HashAcronym, ignoring case, while the owner has a HashTreeStorage.
        /// </summary>
        private bool ToggleActivatedOnCanExecuteHandler(object obj)
        {
            if (!HashSource.Active)
                return true;
            if (HashSource.Acronym == "MD5")
                return false;
            if (owner.HashTreeStorage != null
                && HashSource.Acronym.Equals(HashTreeStorage.HashAcronym, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        #region Variables

        /// <summary>
        /// Descriptors built once per type from property expressions and used by ChangeAndNotify
        /// and OnPropertyChanged; the typed ones serve settable properties.
        /// </summary>
        private static readonly PropCache<HashSourceInfo, int?> HashCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.HashCount));

        private static readonly PropCache<HashSourceInfo, int?> FilesCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.FilesCount));

        private static readonly PropCache<HashSourceInfo, int?> NoFilesCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.NoFilesCount));

        private static readonly PropCache<HashSourceInfo, int?> HashSetEntryCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.HashSetEntryCount));

        private static readonly PropCache<HashSourceInfo, int?> DupesCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.DupesCount));

        private static readonly PropCache<HashSourceInfo, int?> DupeFilesCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.DupeFilesCount));

        private static readonly PropCache<HashSourceInfo, int?> NoSetsCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.NoSetsCount));

        private static readonly PropCache<HashSourceInfo, int?> OrphanedCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.OrphanedCount));

        private static readonly PropCache<HashSourceInfo, int?> CollisionCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.CollisionCount));

        private static readonly PropCache<HashSourceInfo, double?> FilesPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.FilesPercent));

        private static readonly PropCache<HashSourceInfo, GroupCountWithTotals<HashSetInfo>[]> HashSetDetailsProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, GroupCountWithTotals<HashSetInfo>[]>>)((hsi) => hsi.HashSetDetails));

        /// <summary>
        /// Untyped descriptors for the derived read-only properties, used only to raise
        /// notifications from InvalidateCalculatedValues.
        /// </summary>
        private static readonly PropCache<HashSourceInfo> WithFilesCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.WithFilesCount));

        private static readonly PropCache<HashSourceInfo> WithFilesPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.WithFilesPercent));

        private static readonly PropCache<HashSourceInfo> NoFilesPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.NoFilesPercent));

        private static readonly PropCache<HashSourceInfo> WithSetsCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.WithSetsCount));

        private static readonly PropCache<HashSourceInfo> WithSetsPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.WithSetsPercent));

        private static readonly PropCache<HashSourceInfo> NoSetsPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.NoSetsPercent));

        private static readonly PropCache<HashSourceInfo> InUseCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>) ((hsi) => hsi.InUseCount));

        private static readonly PropCache<HashSourceInfo> InUsePercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.InUsePercent));

        private static readonly PropCache<HashSourceInfo> OrphanedPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.OrphanedPercent));

        private static readonly PropCache<HashSourceInfo> CollisionPercentProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, double?>>) ((hsi) => hsi.CollisionPercent));

        private static readonly PropCache<HashSourceInfo> RedundantFilesCountProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, int?>>)((hsi) => hsi.RedundantFilesCount));

        /// <summary>
        /// Raised by ToggleActivated after the save, because IsActivated has no backing field of
        /// its own.
        /// </summary>
        private static readonly PropCache<HashSourceInfo> IsActivatedProp =
            Prop(() => (System.Linq.Expressions.Expression<Func<HashSourceInfo, bool>>) ((hsi) => hsi.IsActivated));

        #endregion
    }
}

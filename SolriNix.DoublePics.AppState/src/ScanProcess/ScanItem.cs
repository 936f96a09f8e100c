/*
 * Runs one queued scan of a folder tree and exposes its settings, progress and results as
 * change-notifying properties. Process first finds or creates the root medium and folder in the
 * database inside a transaction. It then walks the folder tree, optionally recursive and filtered
 * by SubDirFilter. For each folder it builds statistics, lists the folder in PreviousFolders and
 * queues its files on the run context. Each folder's done callback adds that folder's counts to
 * this item's totals and moves it into the recent and failed lists. PercentDone, HasStarted and
 * LocalCanceled together decide IsDone, HasToBeProcessed and CanReuse.
 */
#region + Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Threading;
using Alphaleonis.Win32.Filesystem;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using SolriNix.VirtualFileSystem.Interop.Xceed;
using JetBrains.Annotations;
using NLog;
using DecoderFlags = SolriNix.DoublePics.StoreModel.DecoderFlags;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

#endregion

namespace SolriNix.DoublePics.AppState.ScanProcess
{
    [UsedImplicitly(ImplicitUseTargetFlags.Members)]
    public partial class ScanItem : PureNotifyPropertyChangedBase, IFolderCounters
    {
        /// <summary>
        /// Default pattern for naming movie frames, with named groups root, frame and maxframe; its
        /// literal marker text is the same as DefaultMovieFramesSubDir.
        /// </summary>
        public const string DefaultMovieFramesRegex = "(?<root>.+)_\\[\\[\\[VSD\\]\\]\\]_(?<frame>\\d{1,9})F?-(?<maxframe>\\d{1,9})_\\d+";
        /// <summary>
        /// Folders with this name are always skipped by SubDirFilter, whatever MovieDetection is
        /// set to.
        /// </summary>
        public const string DefaultMovieFramesSubDir = "[[[VSD]]]";
        /// <summary>
        /// These cached expression trees are reused for the counters that are raised often; an
        /// inline lambda would build a new expression tree on every call.
        /// </summary>
        private static readonly Expression<Func<ScanItem, double>> PercentDoneExpression = si => si.PercentDone;
        private static readonly Expression<Func<ScanItem, string>> StatusTextExpression = si => si.StatusText;
        private static readonly Expression<Func<ScanItem, int>> TotalFoldersExpression = si => si.TotalFolders;
        private static readonly Expression<Func<ScanItem, int>> ActiveFoldersExpression = si => si.ActiveFolders;
        private static readonly Expression<Func<ScanItem, int>> FoldersDoneExpression = si => si.FoldersDone;
        private static readonly Expression<Func<ScanItem, int>> TotalFilesExpression = si => si.TotalFiles;
        private static readonly Expression<Func<ScanItem, int>> SkippedUnchangedExpression = si => si.SkippedUnchanged;
        private static readonly Expression<Func<ScanItem, int>> UnknownFilesExpression = si => si.UnknownFiles;
        private static readonly Expression<Func<ScanItem, int>> FailedProbesExpression = si => si.FailedProbes;
        private static readonly Expression<Func<ScanItem, int>> DataFilesExpression = si => si.DataFiles;
        private static readonly Expression<Func<ScanItem, int>> QueuedFilesExpression = si => si.QueuedFiles;
        private static readonly Expression<Func<ScanItem, int>> ProcessedFilesExpression = si => si.ProcessedFiles;
        private static readonly Expression<Func<ScanItem, int>> ProcessingErrorsExpression = si => si.ProcessingErrors;
        private static readonly Expression<Func<ScanItem, int>> CancelledProcessingExpression = si => si.CancelledProcessing;
        private static readonly Expression<Func<ScanItem, bool>> IsLoadingDirectoryExpression = si => si.IsLoadingDirectory;
        private static readonly Expression<Func<ScanItem, bool>> IsLoadingSubsExpression = si => si.IsLoadingSubs;
        private static readonly Expression<Func<ScanItem, bool>> ForcedExpanderExpandedExpression = si => si.ForcedExpanderExpanded;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region + Private sub-classes

        /// <summary>
        /// Pairs a folder with the folder it was enumerated from, so a path can still be built and
        /// shown when the folder's own parent lookup throws PathTooLongException.
        /// </summary>
        private sealed class VfsFolderWrapper : GenericObjectWrapper<IVfsFolder>
        {
            /// <summary>
            /// Comes from the enumeration, not from the folder itself; BuildFullPathViaParent and
            /// the error log use it.
            /// </summary>
            private readonly IVfsFolder parent;

            public VfsFolderWrapper([NotNull] IVfsFolder di, [NotNull] IVfsFolder parent) : base(di)
            {
                this.parent = parent;
            }


            /// <summary>
            /// Set by SubDirFilter or SubEnumeratorExceptionHandler; Process copies it into the
            /// folder's statistics as SubDirRetrievalError.
            /// </summary>
            public Exception SubDirEnumerationError { get; private set; }

            /// <summary>
            /// Falls back to parent path plus name when the folder's own parent lookup throws, so
            /// logging and display never hit the exception.
            /// </summary>
            public override string ToString()
            {
                PathTooLongException detail;
                if (IsPathTooLong(out detail))
                    return BuildFullPathViaParent();

                return DataObj.ToString();
            }

            /// <summary>
            /// Stores the exception for Process to pick up and logs it with the folder name and
            /// parent; it does not rethrow, so the walk goes on.
            /// </summary>
            internal void SetSubDirEnumerationError(string logText, Exception ex)
            {
                this.SubDirEnumerationError = ex;
                logger.Error(ex, "{0} '{1}' in '{2}': {3}", logText, DataObj.Name, this.parent, ex.Message);
            }


            /// <summary>
            /// Probes by reading ParentFolder; a PathTooLongException from that read means true and
            /// is handed out in detail, and any other exception passes through to the caller.
            /// </summary>
            internal bool IsPathTooLong(out PathTooLongException detail)
            {
                try
                {
                    var parentDir = DataObj.ParentFolder;
                    detail = null;
                    return false;
                }
                catch (PathTooLongException pathException)
                {
                    detail = pathException;
                    return true;
                }
            }

            /// <summary>
            /// Joins the parent's file system path with this folder's name, without asking the
            /// folder for its own parent.
            /// </summary>
            internal string BuildFullPathViaParent()
            {
                return Alphaleonis.Win32.Filesystem.Path.Combine(this.parent.GetFileSystemPath(), this.DataObj.Name);
            }
        }

        #endregion

        #region + Instance fields / ctor

        /// <summary>
        /// Newest entries first; live FolderStatistics are later swapped for pure clones or removed
        /// by FolderDoneCallback, and the list is trimmed by LimitVisiblePreviousFolders.
        /// </summary>
        private readonly ObservableCollection<FolderCounters> previousFolders = new ObservableCollection<FolderCounters>();
        /// <summary>
        /// Gets too-long-path placeholders and the finished folders that had errors, or had data
        /// files when TreatDataFilesAsError is set.
        /// </summary>
        private readonly ObservableCollection<FolderCounters> failedFolders = new ObservableCollection<FolderCounters>();
        /// <summary>
        /// Created per Process run, linked to the outer token; it stays null until the first run,
        /// so CancelItem does nothing before then.
        /// </summary>
        private CancellationTokenSource localCancellationSource;
        private double percentDone;
        private string statusText;
        /// <summary>
        /// The counter fields have no setters; ResetCounters zeroes them, and only Process
        /// (totalFolders) and the two folder callbacks change them, each raising its own
        /// notifications.
        /// </summary>
        private int totalFolders;
        private int activeFolders;
        private int foldersDone;
        private int totalFiles;
        private int skippedUnchanged;
        private int unknownFiles;
        private int failedProbes;
        private int dataFiles;
        private int queuedFiles;
        private int processedFiles;
        private int processingErrors;
        private int cancelledProcessing;
        private bool recursive;
        /// <summary>
        /// Setting it through the property also recomputes HasToBeProcessed; Process sets it when
        /// an exception ends the scan.
        /// </summary>
        private bool localCanceled;
        private bool subdirsFirst;
        private bool scanHiddenFolders;
        private bool scanSystemFolders;
        private bool scanReparsePointFolders;
        private bool hashNonImages;
        private bool ignoreNewFiles;
        private bool analyzeImages;
        private bool treatDataFilesAsError;
        private ReanalyzeMode reanalyzeMode;
        private MovieDetectionMode movieDetection;
        private bool backupToHashTreeStorage;
        private bool createFastPreviewCache;
        /// <summary>
        /// Zero or less turns off trimming of PreviousFolders in both LimitVisiblePreviousFolders
        /// and FolderDoneCallback.
        /// </summary>
        private int maxPreviousFolders;
        private bool forcedExpanderExpanded;
        private bool hasStarted;
        private DateTime? startTime;
        private DateTime? stopTime;
        private bool isLoadingDirectory;
        private bool isLoadingSubs;
        private Exception scanException;


        /// <summary>
        /// Starts recursive, subfolders first, with image analysis and hashing of non-images on,
        /// and changed files re-analyzed.
        /// </summary>
        internal ScanItem([NotNull] string path, [NotNull] ScanState owner)
        {
            this.Owner = owner;
            // The path is made absolute once here, with no medium; Process resolves the medium
            // from its root.
            this.Path = new LongPathVfsFolder(Alphaleonis.Win32.Filesystem.Path.GetFullPath(path), (IVfsMedium) null);

            this.recursive = true;
            this.subdirsFirst = true;
            this.analyzeImages = true;
            this.hashNonImages = true;
            this.reanalyzeMode = ReanalyzeMode.ChangedFiles;
            this.movieDetection = MovieDetectionMode.Internal;
            MovieFramesRegex = DefaultMovieFramesRegex;
            MovieFramesSubDir = DefaultMovieFramesSubDir;
            this.maxPreviousFolders = 10;
            // With nothing started, done or cancelled, this makes HasToBeProcessed true and opens
            // the expander.
            UpdateHasToBeProcessed();
        }

        #endregion


        [NotNull]
        public ScanState Owner { get; }

        [NotNull]
        public IVfsFolder Path { get; }

        [NotNull]
        public string MovieFramesRegex { get; set; }

        [NotNull]
        public string MovieFramesSubDir { get; set; }


        /// <summary>
        /// UpdateHasToBeProcessed overwrites this with HasToBeProcessed each time that flag is
        /// recomputed, so a value set by hand only lasts until the next state change.
        /// </summary>
        public bool ForcedExpanderExpanded
        {
            get { return this.forcedExpanderExpanded; }
            set { this.ChangeAndNotify(ref this.forcedExpanderExpanded, value, ForcedExpanderExpandedExpression); }
        }

        public bool Recursive
        {
            get { return this.recursive; }
            set { this.ChangeAndNotify(ref this.recursive, value, si => si.Recursive); }
        }

        public bool SubdirsFirst
        {
            get { return this.subdirsFirst; }
            set { this.ChangeAndNotify(ref this.subdirsFirst, value, si => si.SubdirsFirst); }
        }

        public bool ScanHiddenFolders
        {
            get { return this.scanHiddenFolders; }
            set { this.ChangeAndNotify(ref this.scanHiddenFolders, value, si => si.ScanHiddenFolders); }
        }

        public bool ScanSystemFolders
        {
            get { return this.scanSystemFolders; }
            set { this.ChangeAndNotify(ref this.scanSystemFolders, value, si => si.ScanSystemFolders); }
        }

        public bool ScanReparsePointFolders
        {
            get { return this.scanReparsePointFolders; }
            set { this.ChangeAndNotify(ref this.scanReparsePointFolders, value, si => si.ScanReparsePointFolders); }
        }

        public bool HashNonImages
        {
            get { return this.hashNonImages; }
            set { this.ChangeAndNotify(ref this.hashNonImages, value, si => si.HashNonImages); }
        }

        public bool IgnoreNewFiles
        {
            get { return this.ignoreNewFiles; }
            set { this.ChangeAndNotify(ref this.ignoreNewFiles, value, si => si.IgnoreNewFiles); }
        }

        public bool AnalyzeImages
        {
            get { return this.analyzeImages; }
            set { this.ChangeAndNotify(ref this.analyzeImages, value, si => si.AnalyzeImages); }
        }

        public bool TreatDataFilesAsError
        {
            get { return this.treatDataFilesAsError; }
            set { this.ChangeAndNotify(ref this.treatDataFilesAsError, value, si => si.TreatDataFilesAsError); }
        }

        public ReanalyzeMode ReanalyzeMode
        {
            get { return this.reanalyzeMode; }
            set { this.ChangeAndNotify(ref this.reanalyzeMode, value, si => si.ReanalyzeMode); }
        }

        public MovieDetectionMode MovieDetection
        {
            get { return this.movieDetection; }
            set { this.ChangeAndNotify(ref this.movieDetection, value, si => si.MovieDetection); }
        }

        /// <summary>
        /// Plain auto-property: unlike the other settings, a change raises no notification.
        /// </summary>
        public bool SkipExternalImageFrameCache { get; set; }

        public bool BackupToHashTreeStorage
        {
            get { return this.backupToHashTreeStorage; }
            set { this.ChangeAndNotify(ref this.backupToHashTreeStorage, value, si => si.BackupToHashTreeStorage); }
        }

        public bool CreateFastPreviewCache
        {
            get { return this.createFastPreviewCache; }
            set { this.ChangeAndNotify(ref this.createFastPreviewCache, value, si => si.CreateFastPreviewCache); }
        }

        public int MaxPreviousFolders
        {
            get { return this.maxPreviousFolders; }
            set { this.ChangeAndNotify(ref this.maxPreviousFolders, value, si => si.MaxPreviousFolders); }
        }

        /// <summary>
        /// The setter also resets PercentDone to 0, so any done state is cleared on both start and
        /// stop. A start stamps StartTime and clears StopTime; a stop stamps StopTime.
        /// </summary>
        public bool HasStarted
        {
            get { return this.hasStarted; }
            internal set
            {
                this.ChangeAndNotify(ref this.hasStarted, value, si => si.HasStarted);
                // Runs before PercentDone is reset; the reset to 0 recomputes the flag again
                // afterwards.
                UpdateHasToBeProcessed();
                this.PercentDone = 0.0;

                if (value)
                {
                    StartTime = DateTime.Now;
                    StopTime = null;
                }
                else
                {
                    StopTime = DateTime.Now;
                }
            }
        }


        public DateTime? StartTime
        {
            get { return this.startTime; }
            private set { this.ChangeAndNotify(ref this.startTime, value, si => si.StartTime); }
        }

        /// <summary>
        /// Also raises Duration, which is derived from both timestamps and is usually final once
        /// StopTime is set.
        /// </summary>
        public DateTime? StopTime
        {
            get { return this.stopTime; }
            private set
            {
                this.stopTime = value;
                this.OnPropertyChanged(si => si.StopTime);
                this.OnPropertyChanged(si => si.Duration);
            }
        }

        /// <summary>
        /// Null while either timestamp is null, through lifted nullable subtraction; otherwise
        /// rounded up to whole seconds, for example 2.1 s becomes 3 s.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                var elapsed = StopTime - StartTime;
                return elapsed.HasValue
                    ? TimeSpan.FromSeconds(Math.Ceiling(elapsed.Value.TotalSeconds))
                    : (TimeSpan?) null;
            }
        }

        /// <summary>
        /// 101 is the done marker and 0 the reset; only these two exact values re-raise IsDone and
        /// recompute HasToBeProcessed, so ordinary progress values never change those flags.
        /// </summary>
        public double PercentDone
        {
            get { return this.percentDone; }
            internal set
            {
                this.ChangeAndNotify(ref this.percentDone, value, PercentDoneExpression);
                // display DONE for 101
                // hide IsDone for 0
                if ((value == 101) || (value == 0))
                {
                    this.OnPropertyChanged(si => si.IsDone);
                    UpdateHasToBeProcessed();
                }
            }
        }


        public string StatusText
        {
            get { return this.statusText; }
            private set { this.ChangeAndNotify(ref this.statusText, value, StatusTextExpression); }
        }

        public bool IsLoadingDirectory
        {
            get { return this.isLoadingDirectory; }
            private set { this.ChangeAndNotify(ref this.isLoadingDirectory, value, IsLoadingDirectoryExpression); }
        }

        public bool IsLoadingSubs
        {
            get { return this.isLoadingSubs; }
            private set { this.ChangeAndNotify(ref this.isLoadingSubs, value, IsLoadingSubsExpression); }
        }

        public ICollection<FolderCounters> PreviousFolders
        {
            [NotNull]
            get { return this.previousFolders; }
        }

        public ICollection<FolderCounters> FailedFolders
        {
            [NotNull]
            get { return this.failedFolders; }
        }


        public int TotalFolders
        {
            get { return this.totalFolders; }
        }

        public int ActiveFolders
        {
            get { return this.activeFolders; }
        }

        public int FoldersDone
        {
            get { return this.foldersDone; }
        }

        public int TotalFiles
        {
            get { return this.totalFiles; }
        }

        public int SkippedUnchanged
        {
            get { return this.skippedUnchanged; }
        }

        public int UnknownFiles
        {
            get { return this.unknownFiles; }
        }

        public int FailedProbes
        {
            get { return this.failedProbes; }
        }

        public int DataFiles
        {
            get { return this.dataFiles; }
        }

        public int QueuedFiles
        {
            get { return this.queuedFiles; }
        }

        public int ProcessedFiles
        {
            get { return this.processedFiles; }
        }

        public int ProcessingErrors
        {
            get { return this.processingErrors; }
        }

        public int CancelledProcessing
        {
            get { return this.cancelledProcessing; }
        }

        public bool HasCancelledProcessing
        {
            get { return CancelledProcessing > 0; }
        }

        /// <summary>
        /// Needs both the 101 marker and a stopped run; setting HasStarted afterwards resets
        /// PercentDone and so clears this.
        /// </summary>
        public bool IsDone
        {
            get { return (PercentDone == 101) && !HasStarted; }
        }

        /// <summary>
        /// True only for an item that has not run, is not running and was not cancelled;
        /// UpdateHasToBeProcessed is the only place that sets it.
        /// </summary>
        public bool HasToBeProcessed { get; private set; }


        /// <summary>
        /// Set before the token is cancelled by CancelItem, on an exception in Process, and cleared
        /// by Reuse; each change recomputes HasToBeProcessed.
        /// </summary>
        public bool LocalCanceled
        {
            get { return this.localCanceled; }
            internal set
            {
                this.localCanceled = value;
                UpdateHasToBeProcessed();
                this.OnPropertyChanged(si => si.LocalCanceled);
            }
        }

        /// <summary>
        /// Holds the exception that ended the folder walk in Process; the final step turns it into
        /// a cancelled state with a prefixed status.
        /// </summary>
        public Exception ScanException
        {
            get { return this.scanException; }
            private set
            {
                this.scanException = value;
                this.OnPropertyChanged(si => si.ScanException);
            }
        }

        /// <summary>
        /// True once finished or cancelled and all folder callbacks have come in, since
        /// ActiveFolders drops only in FolderDoneCallback.
        /// </summary>
        public bool CanReuse => (IsDone || LocalCanceled) && (ActiveFolders == 0);

        /// <summary>
        /// Does nothing before the first Process call. Otherwise it marks the item cancelled and
        /// cancels the linked token, which the folder walk and ProbeAndHash check.
        /// </summary>
        public void CancelItem()
        {
            if (this.localCancellationSource == null)
                return;

            LocalCanceled = true;
            this.localCancellationSource.Cancel();
        }

        /// <summary>
        /// Ignored while running or while folders are still active. It clears the done marker,
        /// cancel flag, timestamps, error and lists, but leaves the counters for the next Process
        /// to reset.
        /// </summary>
        public void Reuse()
        {
            if (HasStarted || ActiveFolders > 0)
                return;

            PercentDone = 0.0;
            LocalCanceled = false;
            StartTime = null;
            StopTime = null;
            ScanException = null;
            this.previousFolders.Clear();
            this.failedFolders.Clear();
        }


        /// <summary>
        /// Runs the whole scan on the calling thread. UI-bound lists and notifications go through
        /// ScanState.SynchronizeIfNeeded, and the outer finally always leaves a stopped, final
        /// state.
        /// </summary>
        internal void Process(ScanRunContext scanRunContext, CancellationToken outerCancellationToken)
        {
            AnonymousAppUsageCollector.Track(TimingStat.ScanBatch, 2,
                "AI:{0} BTHTS:{1} HNI:{2} IN:{3} MD:{4} RA:{5} r:{6} HF:{7} RPF:{8} SF:{9} SDF:{10} TDE:{11}", AnalyzeImages, BackupToHashTreeStorage, HashNonImages,
                IgnoreNewFiles, MovieDetection, ReanalyzeMode, Recursive, ScanHiddenFolders, ScanReparsePointFolders, ScanSystemFolders, SubdirsFirst,
                TreatDataFilesAsError);

            // Cancels when either the outer token fires or CancelItem is called on this item
            // alone.
            this.localCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(outerCancellationToken);
            try
            {
                logger.Debug(this);
                ResetCounters();

                // The lists are cleared through the owner's synchronization helper, like every
                // other list change in Process, instead of directly like the counters.
                scanRunContext.AppState.ScanState.SynchronizeIfNeeded(() =>
                {
                    this.previousFolders.Clear();
                    this.failedFolders.Clear();
                }, true, DispatcherPriority.Background);

                // Folder entity part

                Folder rootFolder = null;

                // Resolves the medium for the root of Path. A null result ends the scan as
                // cancelled further down.
                Medium rootDBMedium = scanRunContext.ContextAccessor.ExecuteAgainstContext(
                    DbMessage.GetMedium.Translate2FS(VfsFolderExtensions.GetRoot(this.Path)),
                    context =>
                    {
                        // Folder creations are only collected when a folder tree snapshot exists,
                        // so they can be reported to it after saving.
                        Action<Folder> logFolderCreation = null;
                        List<Folder> createdFolders = null;
                        FolderTreeSnapshot currentFolderTreeSnapshot = scanRunContext.AppState.FolderTreeController.CurrentSnapshot;
                        if (currentFolderTreeSnapshot != null)
                        {
                            createdFolders = new List<Folder>();
                            logFolderCreation = createdFolders.Add;
                        }
                        using (var rootTx = context.DB.Database.BeginTransaction())
                        {
                            Medium medium = MediaManager.FindOrCreateMedium(context.DB, this.Path, out rootFolder, logFolderCreation);

                            // A root folder in the Added state was just created by
                            // FindOrCreateMedium, so the tree statistics are flagged outdated and
                            // the new rows saved.
                            if (context.DB.Entry(rootFolder).State == System.Data.Entity.EntityState.Added)
                            {
                                FolderTreeSnapshot snapshot = scanRunContext.AppState.FolderTreeController.CurrentSnapshot;
                                if (snapshot != null)
                                    snapshot.StatisticsAreOutdated = true;

                                // Saving twice is needed: the first save assigns keys,
                                // EnsureRootPathIsSet uses them, and the second save stores the
                                // root path.
                                context.DB.SaveChanges();
                                rootFolder.EnsureRootPathIsSet(); // needs autoid of containing Media instance when not re-using
                                context.DB.SaveChanges();

                                if (createdFolders != null)
                                    foreach (var folder in createdFolders)
                                    {
                                        // Reports the new folders only after both saves, so they
                                        // carry their keys.
                                        currentFolderTreeSnapshot.TrackNewFolderCreation(folder);
                                    }
                            }
                            // Both saves commit together; an exception before this leaves the
                            // transaction uncommitted when the using block ends.
                            rootTx.Commit();
                            return medium;
                        }
                    }
                    ,
                    DispatcherPriority.Normal);

                // The outer finally still runs, stopping the item and setting the status.
                if (rootDBMedium == null)
                {
                    CancelItem();
                    return;
                }

                // IVfsFolder part

                var source = Enumerable.Repeat(new VfsFolderWrapper(Path, Path.ParentFolder), 1);

                if (Recursive)
                {
                    // SubDirFilter picks and wraps the children, SubdirsFirst sets the visit
                    // order, and the handler records enumeration failures on the wrapper instead
                    // of ending the walk.
                    source = source.GetRecursive(SubDirFilter, SubdirsFirst, SubEnumeratorExceptionHandler);
                }

                // pending keeps the previous folder's statistics alive until the next folder's
                // statistics are built; finally disposes whatever is still held.
                FolderStatistics achieved = null;
                FolderStatistics pending = null;

                try
                {
                    var cnt = 0;
                    // Each wrapper is disposed at the end of its iteration by the using block,
                    // including on continue and break.
                    foreach (var dirWrapper in source.AsAsyncPreloaded(1))
                    using (dirWrapper)
                    {
                        // Checked once per folder, so a cancel stops the walk before the next
                        // folder is loaded.
                        if (this.localCancellationSource.IsCancellationRequested)
                            break;

                        // Counts every folder visited, including too-long-path folders that get no
                        // statistics; cnt numbers the folder in status text and counters.
                        cnt++;
                        StatusText = Message.MessageScanStatus_LoadingDirText.Translate(cnt, dirWrapper.DataObj.Name);
                        PathTooLongException pathException;
                        try
                        {
                            IsLoadingDirectory = true;
                            // Such a folder cannot be read normally. It is shown as a failed
                            // counters entry built from the parent-joined path, and its files and
                            // subfolders are skipped.
                            if (dirWrapper.IsPathTooLong(out pathException))
                            {
                                var fullPath = dirWrapper.BuildFullPathViaParent();
                                var xfolder = new XceedVfsFolder(new Xceed.FileSystem.DiskFolder(fullPath), (XceedVfsMedium) null);
                                var fake = new FolderCounters(cnt, xfolder) { FilesRetrievalError = pathException, SubDirRetrievalError = pathException };
                                scanRunContext.AppState.ScanState.SynchronizeIfNeeded(() =>
                                {
                                    failedFolders.Add(fake);
                                    previousFolders.Insert(0, fake);
                                    LimitVisiblePreviousFolders();
                                }, false, DispatcherPriority.Background);
                                continue;
                            }

                            // now acquire folder's statistics and update visible UI
                            achieved = FolderStatistics.Create(rootDBMedium, dirWrapper.DataObj, scanRunContext, this, cnt, this.localCancellationSource.Token);
                            // Create returns null only when cancelled here; the walk stops, and
                            // finally disposes pending.
                            if (achieved == null)
                                break; // cancelled

                            // The new folder's statistics exist now, so the previous folder's
                            // statistics are released.
                            DisposableHelpers.DisposeAndSetNull(ref pending);
                        }
                        finally
                        {
                            IsLoadingDirectory = false;
                        }

                        StatusText = Message.MessageScanStatus_FilesFound.Translate(cnt, dirWrapper.DataObj.Name);
                        // Copied because achieved is set to null at the end of this iteration,
                        // while the queued AddProcessFolder runs later.
                        var closureForasync = achieved;

                        // Incremented at walk time; FoldersDone and the other counters only grow
                        // in FolderDoneCallback.
                        this.totalFolders++;
                        scanRunContext.AppState.ScanState.SynchronizeIfNeeded(() => this.OnPropertyChanged(TotalFoldersExpression), false, DispatcherPriority.Input);
                        scanRunContext.AppState.ScanState.SynchronizeIfNeeded(() => AddProcessFolder(closureForasync), false, DispatcherPriority.Background);

                        // Each item returned is counted as queued; when the run context refuses
                        // it, the folder counts it as cancelled processing instead.
                        var processedFiles =
                            ProcessFolder(scanRunContext, dirWrapper, achieved);

                        foreach (var pd in processedFiles)
                        {
                            achieved.IncQueuedFiles();

                            if (scanRunContext.Enqueue(pd) == false)
                                achieved.IncProcessingCancelled();
                        }

                        // Carries over a failure recorded on this wrapper while its subfolders
                        // were enumerated.
                        if (dirWrapper.SubDirEnumerationError != null)
                            achieved.SubDirRetrievalError = dirWrapper.SubDirEnumerationError;

                        pending = achieved;
                        achieved = null;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the walk ends it; the outer finally turns this into a
                    // cancelled, prefixed status.
                    ScanException = ex;
                }
                finally
                {
                    DisposableHelpers.DisposeAndSetNull(ref pending);
                    DisposableHelpers.DisposeAndSetNull(ref achieved);
                }
            }
            finally
            {
                // Must come first: stopping resets PercentDone to 0, so the 101 set below survives
                // and IsDone turns true.
                HasStarted = false;
                if (ScanException != null)
                {
                    // An exception counts as a cancel, so the item is not done but CanReuse allows
                    // it again once its folders finish.
                    LocalCanceled = true;
                    StatusText = @"Exception @ " + StatusText;
                }
                else if (!this.localCancellationSource.IsCancellationRequested)
                {
                    PercentDone = 101;
                    StatusText = Message.MessageScanStatus_DoneText.Translate();
                }
                else
                    StatusText = Message.MessageScanStatus_CancelledText.Translate();

                // The result counters are read through the IFolderCounters view of this item for
                // the usage report.
                IFolderCounters counterAccess = this;
                AnonymousAppUsageCollector.Track(TimingStat.ScanBatchResult, 1, "LC:{0} Fo:{1} Fi:{2} Sk:{3} Unk:{4} Dat:{5} FP:{6}", LocalCanceled, FoldersDone,
                    counterAccess.TotalFiles, counterAccess.SkippedUnchanged, counterAccess.UnknownFiles, counterAccess.DataFiles, counterAccess.FailedProbes);

                // The source is disposed through the synchronized task factory, not inline; after
                // that the field is null and CancelItem returns early.
                scanRunContext.AppState.SynchronizedTaskFactory.StartNew(() => DisposableHelpers.DisposeAndSetNull(ref this.localCancellationSource));
            }
        }


        /// <summary>
        /// Returns null with cancelled true if the item was cancelled before starting. Without an
        /// extractor, ipd is always disposed and set to null, and the result says whether the image
        /// was valid. With an extractor, ipd is kept for the caller unless hashing was cancelled.
        /// </summary>
        internal FolderCounters.ProbeProblem? ProbeAndHash(FolderStatistics folder, ref FileProcessingData ipd, out bool cancelled)
        {
            if (this.localCancellationSource.IsCancellationRequested)
            {
                cancelled = true;
                return null;
            }

            // Zero when image analysis is off, so the recorded scan status carries no decoder
            // flags.
            DecoderFlags decoderFlags;
            if (AnalyzeImages)
                ipd.ProbeImage(this, out decoderFlags);
            else
                decoderFlags = 0;

            // requires stream rewinding ComputeHashes()
            if ((ipd.Extractor != null) || HashNonImages)
                cancelled = ipd.Stream != null && ipd.ComputeHashes(this.localCancellationSource.Token) == null;
            else
                cancelled = false;

            // A probe exception makes the result ProcessingError, and that wins over InvalidImage
            // below.
            bool hasProbeException = ipd.ImageProbeException != null;
            FolderCounters.ProbeProblem? problem = null;

            // This branch always ends with ipd disposed and nulled by finally, whatever it
            // returns.
            if (ipd.Extractor == null)
            {
                try
                {
                    if (hasProbeException)
                        problem = FolderCounters.ProbeProblem.ProcessingError;

                    if (AnalyzeImages)
                    {
                        // No index info means the image gave no analyzable data. For example,
                        // empty index info with no probe exception gives InvalidImage, and with a
                        // probe exception gives ProcessingError.
                        if ((ipd.File.IndexInfo == null) || (ipd.File.IndexInfo.Count == 0))
                        {
                            if (!hasProbeException)
                                problem = FolderCounters.ProbeProblem.InvalidImage;

                            folder.SetScanStatus(ipd.File, decoderFlags, ipd.ImageProbeException);
                            return problem;
                        }
                    }

                    // Reached when analysis is off or index info exists but the probe still threw;
                    // the error is recorded on the folder.
                    if (hasProbeException)
                    {
                        folder.SetScanStatus(ipd.File, decoderFlags, ipd.ImageProbeException);
                        return problem;
                    }

                    problem = FolderCounters.ProbeProblem.NoProblem;
                }
                finally
                {
                    DisposableHelpers.DisposeAndSetNull(ref ipd);
                }
            }
            else
            {
                folder.SetScanStatus(ipd.File, decoderFlags, null);
                if (cancelled)
                {
                    DisposableHelpers.DisposeAndSetNull(ref ipd);
                    problem = FolderCounters.ProbeProblem.NoProblem;
                }
            }

            return problem;
        }


        /// <summary>
        /// A failure of the EnumerateFiles call is logged and gives an empty list, so the folder
        /// counts as having no files instead of ending the scan.
        /// </summary>
        private static IEnumerable<IVfsFile> TryEnumerateFiles(IVfsFolder dir)
        {
            try
            {
                 return dir.EnumerateFiles();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "enumerate files of folder '{0}' in '{1}' failed", dir.Name, dir.ParentFolder);
                return Enumerable.Empty<IVfsFile>();
            }
        }

        /// <summary>
        /// Builds the child wrappers of a folder. Folders named like DefaultMovieFramesSubDir are
        /// always skipped, and hidden, system and reparse-point folders are skipped unless their
        /// settings allow them. In RegEx movie mode a custom MovieFramesSubDir is skipped too.
        /// </summary>
        private IEnumerable<VfsFolderWrapper> SubDirFilter(VfsFolderWrapper parent)
        {
            IEnumerable<IVfsFolder> dirInfo;
            try
            {
                // The Where filters are lazy, so exceptions raised while the walker iterates them
                // escape this try and reach SubEnumeratorExceptionHandler.
                dirInfo = parent.DataObj.EnumerateFolders().Where(di => !di.Name.Equals(DefaultMovieFramesSubDir, StringComparison.OrdinalIgnoreCase));

                if (!ScanHiddenFolders)
                    dirInfo = dirInfo.Where(di => !di.IsHiddenNode);

                if (!ScanSystemFolders)
                    dirInfo = dirInfo.Where(di => !di.IsSystemNode);

                if (!ScanReparsePointFolders)
                    dirInfo = dirInfo.Where(di => !di.IsReparsePoint);

                // The default name is already excluded above, so only a non-blank custom name adds
                // a second filter.
                if ((this.movieDetection == MovieDetectionMode.RegEx) && !string.IsNullOrWhiteSpace(MovieFramesSubDir) && (MovieFramesSubDir != DefaultMovieFramesSubDir))
                    dirInfo = dirInfo.Where(di => !di.Name.Equals(MovieFramesSubDir, StringComparison.OrdinalIgnoreCase));

                return dirInfo.Select(di => new VfsFolderWrapper(di, parent.DataObj));
            }
            catch (Exception ex)
            {
                parent.SetSubDirEnumerationError("querying subdirs of", ex);
                // The error is stored on the parent for Process to copy into its statistics.
                return null;
            }
        }

        /// <summary>
        /// Records the failure on the parent folder and marks it handled, so the walk goes on with
        /// the other folders.
        /// </summary>
        private void SubEnumeratorExceptionHandler(VfsFolderWrapper parent, Exception exception, out bool handled)
        {
            parent.SetSubDirEnumerationError("Enumerator IVfsFolder.EnumerateFolders() failed", exception);
            handled = true;
        }


        /// <summary>
        /// Zeroes the fields directly and then raises every counter at once through the null diff.
        /// </summary>
        private void ResetCounters()
        {
            ScanException = null;
            this.totalFolders = 0;
            this.activeFolders = 0;
            this.foldersDone = 0;
            this.totalFiles = 0;
            this.skippedUnchanged = 0;
            this.unknownFiles = 0;
            this.failedProbes = 0;
            this.dataFiles = 0;
            this.queuedFiles = 0;
            this.processedFiles = 0;
            this.processingErrors = 0;
            this.cancelledProcessing = 0;
            NotifyCountersChanged(null);
            this.OnPropertyChanged(si => si.HasCancelledProcessing);
        }

        /// <summary>
        /// A null diff raises every counter; otherwise only those that grew, with ActiveFolders and
        /// FoldersDone always raised. TotalFolders is never raised here.
        /// </summary>
        private void NotifyCountersChanged([CanBeNull] IFolderCounters diff)
        {
            var force = diff == null;

            this.OnPropertyChanged(ActiveFoldersExpression);
            this.OnPropertyChanged(FoldersDoneExpression);
            if (force || (diff.TotalFiles > 0))
                this.OnPropertyChanged(TotalFilesExpression);
            if (force || (diff.SkippedUnchanged > 0))
                this.OnPropertyChanged(SkippedUnchangedExpression);
            if (force || (diff.UnknownFiles > 0))
                this.OnPropertyChanged(UnknownFilesExpression);
            if (force || (diff.FailedProbes > 0))
                this.OnPropertyChanged(FailedProbesExpression);
            if (force || (diff.DataFiles > 0))
                this.OnPropertyChanged(DataFilesExpression);
            if (force || (diff.QueuedFiles > 0))
                this.OnPropertyChanged(QueuedFilesExpression);
            if (force || (diff.ProcessedFiles > 0))
                this.OnPropertyChanged(ProcessedFilesExpression);
            if (force || (diff.ProcessingErrors > 0))
                this.OnPropertyChanged(ProcessingErrorsExpression);
            if (force || (diff.CancelledProcessing > 0))
                this.OnPropertyChanged(CancelledProcessingExpression);
        }

        /// <summary>
        /// Called from HasStarted, PercentDone, LocalCanceled and the constructor, so it always
        /// sees the latest values of all three flags.
        /// </summary>
        private void UpdateHasToBeProcessed()
        {
            HasToBeProcessed = !IsDone && !HasStarted && !LocalCanceled;
            // Keeps the expander open exactly while the item still waits to run.
            ForcedExpanderExpanded = HasToBeProcessed;
            this.OnPropertyChanged(si => si.HasToBeProcessed);
        }


        /// <summary>
        /// Runs through the synchronization helper. The folder is counted active until its done
        /// callback, which the registration wires up.
        /// </summary>
        private void AddProcessFolder(FolderStatistics folder)
        {
            this.previousFolders.Insert(0, folder);
            this.activeFolders++;
            this.OnPropertyChanged(ActiveFoldersExpression);
            LimitVisiblePreviousFolders();
            folder.RegisterDoneCallback(FolderDoneCallback);
        }

        /// <summary>
        /// Walks from the oldest entry toward the newest and removes finished entries until the
        /// list fits. Active entries are kept, each raising the limit by one. For example, with
        /// limit 3 and five entries whose oldest is active, the limit becomes 4, the next oldest is
        /// removed, and the walk stops at four.
        /// </summary>
        private void LimitVisiblePreviousFolders()
        {
            var maxItems = MaxPreviousFolders;
            if (maxItems <= 0)
                return;

            for (var cnt = this.previousFolders.Count - 1; cnt > -1; cnt--)
            {
                if (this.previousFolders.Count <= maxItems)
                    break;

                if (this.previousFolders[cnt].StillActive)
                    maxItems++;
                else
                    this.previousFolders.RemoveAt(cnt);
            }
        }

        /// <summary>
        /// Adds a finished folder's counts to the totals and replaces its live entry in
        /// PreviousFolders with a pure statistics clone.
        /// </summary>
        private void FolderDoneCallback([NotNull] FolderStatistics folder)
        {
            // A done run whose later folders turn out to have cancelled work loses the 101 marker,
            // so IsDone turns false again.
            if (folder.ScanRunContext.IsCancellationRequested && (PercentDone == 101) && folder.CancelledProcessing > 0)
                PercentDone = 0.0;

            var oldCancelled = cancelledProcessing;

            this.foldersDone++;
            this.activeFolders--;

            this.totalFiles += folder.TotalFiles;
            this.skippedUnchanged += folder.SkippedUnchanged;
            this.unknownFiles += folder.UnknownFiles;
            this.failedProbes += folder.FailedProbes;
            this.dataFiles += folder.DataFiles;
            this.queuedFiles += folder.QueuedFiles;
            this.processedFiles += folder.ProcessedFiles;
            this.processingErrors += folder.ProcessingErrors;
            this.cancelledProcessing += folder.CancelledProcessing;
            NotifyCountersChanged(folder);

            // Raised only when cancelled processing first goes from zero to above zero.
            if ((oldCancelled == 0) && (this.cancelledProcessing > 0))
            {
                this.OnPropertyChanged(si => si.HasCancelledProcessing);
            }

            // find in list of previous folder
            int index = this.previousFolders.IndexOf(folder);

            var newFolder = folder.CreatePureStatisticsClone();
            folder = null;

            // Data files count as an error only when TreatDataFilesAsError is set; for example,
            // two data files with no other error add the folder to FailedFolders only then.
            var detectedError = (newFolder.HasAnyError) || (this.TreatDataFilesAsError && (newFolder.DataFiles > 0));

            if (index > -1)
            {
                // When the list is over its limit, a finished folder with no cancelled work is
                // dropped instead of replaced; folders with cancelled work always stay visible.
                if (MaxPreviousFolders > 0 && this.previousFolders.Count > MaxPreviousFolders && newFolder.CancelledProcessing == 0)
                    this.previousFolders.RemoveAt(index);
                else
                    this.previousFolders[index] = newFolder;
            }

            if (detectedError)
                this.failedFolders.Add(newFolder);

            // Cancelled processing is logged per folder as a warning with the count and path.
            if (newFolder.CancelledProcessing > 0)
            {
                logger.Warn("{0} files cancelled for {1}", newFolder.CancelledProcessing, newFolder.FullPath);
            }
        }
    }
}

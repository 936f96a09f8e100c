 /*
  * Builds the whole-database root of the folder tree and loads per-folder statistics for it in the
  * background. The constructor starts the folder load, either blocking or as a task.
  * LoadStatistics then queries statistics off the UI thread, posts them to the UI thread, and
  * switches LoadingStatus to FullyLoaded. Cheaper statistics come first so the tree is usable
  * early, and slower hash and export queries follow. All background work checks the shared cts,
  * which CancelStatisticsLoading and Dispose cancel. Sorting, conditional expansion and
  * drive-change handling only act on the folder indexes once they are filled.
  */
 using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CSTypes;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;
using ICSharpCode.TreeView;
using JetBrains.Annotations;
using LinqKit;
using NLog;
using Message = SolriNix.DoublePics.Core.Message;

namespace SolriNix.DoublePics.AppState
{
    [CLSCompliant(false)]

    public sealed partial class FolderTreeSnapshot : FolderTreeItem, IFolderStatProvider, IFolderFilterProvider, IDisposable
    {
        public enum Status
        {
            LoadingFolders,
            LoadingStatistics,
            FullyLoaded,
            ReApplyOrdering,
            InLoadingPhaseI = LoadingFolders,
        }

        #region Fields

        /// <summary>
        /// Number of steps in each statistics group, used as totals in progress messages;
        /// TotalHashSetStatistics is passed as both step and total for the last hash set query.
        /// </summary>
        private const int TotalHashAlgorithmStatistics = 5;
        private const int TotalHashSetStatistics = 4;
        private const int TotalCategoryStatistics = 1;
        private const int TotalServerExportStatistics = 3;

        // ReSharper disable NotAccessedField.Local
        private readonly bool skipLoadingOfStatistics;
        // ReSharper restore NotAccessedField.Local
        private readonly Stopwatch sw=Stopwatch.StartNew();
        /// <summary>
        /// Id of the owner's selected folder when the snapshot was created; stays null when that
        /// selection is not a FolderInformation or has no Folder.
        /// </summary>
        private readonly long? folderToSelect;
        
        /// <summary>
        /// Shared by every background step; each loop polls it and returns early, so one Cancel
        /// stops statistics loading at the next check.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        private ServerExportsCollection serverExports;
        private Task<bool> foldersTask;
        private Task statisticsTask;
        /// <summary>
        /// Two indexes over the loaded folders, one by entity and one by id; Dispose disposes the
        /// values through folderDictionary and only clears folderByIdDictionary.
        /// </summary>
        private Dictionary<Folder, FolderInformation> folderDictionary;
        private Dictionary<long, FolderInformation> folderByIdDictionary;
        private FolderStatistics statistics;
        private Status loadingStatus;
        private double? loadingProgress;
        private double? statisticsProgress;
        private int? expectedTotalFolders;
        private string statisticsProgressText;
        private bool statisticsAreOutdated;
        private bool isLoadingStatistics;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion
        #region Constructors

        public FolderTreeSnapshot(FolderTreeController owner, bool blockingWithoutStatistics)
        {
            Owner = owner;
            IsExpanded = true;
            var contextAccessor = owner.AppState.ContextAccessor;

            skipLoadingOfStatistics = blockingWithoutStatistics;

            var selectedFolder = (owner.SelectedFolder as FolderInformation)?.Folder;
            if (selectedFolder != null)
                folderToSelect = selectedFolder.FolderId;

            // Runs on the context accessor's worker with its own DB context; the bool that Load
            // returns becomes the result of foldersTask.
            var loadAction = new Func<ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext, bool>(context =>
            {
                return Load(context.DB);
            });

            // The blocking path runs Load synchronously and returns, so foldersTask stays null and
            // no crash continuation is attached.
            if (blockingWithoutStatistics)
            {
                contextAccessor.ExecuteAgainstContext(DbMessage.LoadingFolders.Translate2FS(), loadAction, DispatcherPriority.Send);
                return;
            }
            foldersTask = contextAccessor.ExecuteAgainstContextAsync(DbMessage.LoadingFolders.Translate2FS(), loadAction, true, DispatcherPriority.Send);
            owner.AppState.CatchFireAndForgetTaskException(foldersTask, "loading folders");

            // inform use about crash
            foldersTask.ContinueWith(task =>
            {
                throw new Exception("Exception while loading folders", task.Exception);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, owner.AppState.SynchronizedTaskScheduler);
        }

        #endregion
        #region Public and overridden Properties

        public FolderTreeController Owner { get; private set; }
        public AppState AppState { get { return Owner?.AppState; } }
        [CanBeNull]
        public ICommand CancelStatisticsLoadingCommand { get { return new DirectCommand(CancelStatisticsLoading); } }
        [CanBeNull]
        public ICommand ExpandFoldersWithCategorizationCommand { get { return new DirectCommand(ExpandFoldersWithCategorization); } }
        [CanBeNull]
        public ICommand ExpandFoldersWithErrorsCommand { get { return new DirectCommand(ExpandFoldersWithErrors); } }
        [CanBeNull]
        public ICommand ExpandFoldersWithProcessingFlagsCommand { get { return new DirectCommand(ExpandFoldersWithProcessingFlags); } }
        [CanBeNull]
        public ICommand ExpandFoldersWithServerExportsCommand { get { return new DirectCommand(ExpandFoldersWithServerExports); } }
        [CanBeNull]
        public ICommand ExpandFoldersWithIntegrationJobsCommand { get { return new DirectCommand(ExpandFoldersWithIntegrationJobs); } }
        public override bool IsEntireDb => true;

        /// <summary>
        /// Falls back to 0 once Owner has been cleared by Dispose, because AppState is then null.
        /// </summary>
        int IFolderStatProvider.RecursiveFileFlagCounter => AppState?.FlaggedFilesCount ?? 0;

        #endregion
        #region Public Autoproperties

        public FolderStatistics Statistics
        {
            get { return statistics; }
            private set { this.ChangeAndNotify(ref statistics, value, ftss => ftss.Statistics); }
        }

        public bool StatisticsAreOutdated
        {
            get { return statisticsAreOutdated; }
            internal set { this.ChangeAndNotify(ref statisticsAreOutdated, value, StatisticsAreOutdatedExpression); }
        }

        public string FullPathString => Message.B_Database.Translate();

        #endregion
        #region Public Trivial Properties

        /// <summary>
        /// Hidden as null while folders are still loading, even if exports have already been added.
        /// </summary>
        public ServerExportsCollection ServerExports => (LoadingStatus != Status.LoadingFolders ? serverExports : null);
        public bool HasRoots => Children.Count > 0;
        public ICollection<FolderInformation> AllFolders => folderDictionary?.Values.ToList();
        public ICollection<Folder> AllRealFolders => folderDictionary?.Keys.ToList();
        /// <summary>
        /// A tree that is still loading is never reported as empty, so only a finished load with no
        /// media counts as empty.
        /// </summary>
        public bool IsEmpty => !(LoadingStatus == Status.LoadingFolders || Children.Count > 0);
        public Status LoadingStatus
        {
            get { return loadingStatus; }
            private set { this.ChangeAndNotify(ref loadingStatus, value, ftss => ftss.LoadingStatus); }
        }
        public double? LoadingProgress
        {
            get { return loadingProgress; }
            private set { this.ChangeAndNotify(ref loadingProgress, value, LoadingProgressExpression); }
        }

        public bool IsLoadingStatistics
        {
            get { return isLoadingStatistics; }
            private set { this.ChangeAndNotify(ref isLoadingStatistics, value, IsLoadingStatisticsProp); }
        }
        /// <summary>
        /// Cached property expressions, built once per type and handed to ChangeAndNotify on every
        /// set instead of a fresh lambda.
        /// </summary>
        private static readonly PropCache<FolderTreeSnapshot, bool> IsLoadingStatisticsProp = new PropCache<FolderTreeSnapshot, bool>(() => ftss => ftss.IsLoadingStatistics);


        public double? StatisticsProgress
        {
            get { return statisticsProgress; }
            private set { this.ChangeAndNotify(ref statisticsProgress, value, StatisticsProgressExpression); }
        }

        public string StatisticsProgressText
        {
            get { return statisticsProgressText; }
            private set
            {
                // Logs only when ChangeAndNotify reports a change; the timestamp comes from sw,
                // which runs from construction.
                if (this.ChangeAndNotify(ref statisticsProgressText, value, StatisticsProgressTextExpression))
                {
                    logger.Debug("Status '{0}' @ {1:n2}s", value, sw.Elapsed.TotalSeconds);
                }
            }
        }

        public int? ExpectedTotalFolders
        {
            get { return expectedTotalFolders; }
            private set { this.ChangeAndNotify(ref expectedTotalFolders, value, ftss => ftss.ExpectedTotalFolders); }
        }

        #endregion
        #region Private and protected overriden Properties

        private static readonly PropCache<FolderTreeSnapshot, double?> LoadingProgressExpression = new PropCache<FolderTreeSnapshot, double?>(
            () => ftss => ftss.LoadingProgress);
        private static readonly PropCache<FolderTreeSnapshot, double?> StatisticsProgressExpression = new PropCache<FolderTreeSnapshot, double?>(
            () => ftss => ftss.StatisticsProgress);
        private static readonly PropCache<FolderTreeSnapshot, string> StatisticsProgressTextExpression = new PropCache<FolderTreeSnapshot, string>(
            () => ftss => ftss.StatisticsProgressText);
        private static readonly PropCache<FolderTreeSnapshot, bool> StatisticsAreOutdatedExpression = new PropCache<FolderTreeSnapshot, bool>(
            () => ftss => ftss.StatisticsAreOutdated);

        protected override FolderTreeSnapshot SnapShot => this;
        protected override NodeIcon? IconSource => NodeIcon.Database;

        #endregion
        #region IFolderFilterProvider

        /// <summary>
        /// The snapshot stands for the entire database, so the filter accepts every folder whatever
        /// the value of recursive.
        /// </summary>
        public Expression<Func<Folder, bool>> GetFolderFilter(bool recursive) { return PredicateBuilder.True<Folder>(); }

        #endregion
        #region IDisposable

        public void Dispose()
        {
            // The handler is detached on every call, before the cts guard below ends repeated
            // calls early.
            MediaManager.LogicalDisksChanged -= MediaManagerOnLogicalDisksChanged;
            if (cts == null)
                return;

            // Cancel first so the background loops see the request and finish, then wait; failures
            // are logged rather than rethrown from Dispose.
            cts.Cancel();
            try
            {
                foldersTask?.Wait();
            }
            catch (Exception e)
            {
                logger.Fatal(e, "FoldersTask crashed: {0}", e.Message);
            }
            try
            {
                statisticsTask?.Wait();
            }
            catch (Exception e)
            {
                logger.Fatal(e, "StatisticsTask crashed: {0}", e.Message);
            }
            // Clearing Owner before disposing makes the UI callback posted by LoadStatistics
            // return without attaching statistics to a disposed snapshot.
            Owner = null;

            DisposableHelpers.DisposeAndSetNull(ref foldersTask);
            DisposableHelpers.DisposeAndSetNull(ref statisticsTask);
            DisposableHelpers.DisposeAndSetNull(ref cts);
            DisposableHelpers.DisposeAndSetNull(ref serverExports);
            if (folderDictionary != null)
            {
                folderDictionary.Values.DisposeAll();
                folderDictionary.Clear();
            }
            folderByIdDictionary?.Clear();
        }

        #endregion
        #region Public Methods

        public ServerExportInfo AddServerExport(ServerExport export)
        {
            // Created lazily on the first export; the notification tells bindings that
            // ServerExports changed from null.
            if (serverExports == null)
            {
                serverExports = new ServerExportsCollection(AppState, null);
                this.OnPropertyChanged(ftss => ftss.ServerExports);
            }
            return serverExports.Add(export);
        }

        public FolderInformation TryGetFolder(long id)
        {
            return folderByIdDictionary.TryGetValue(id).Value;
        }

        [UsedImplicitly]
        public void ExpandFoldersWithProcessingFlags()
        {
            ExpandFoldersRecursivlyWithCondition(fo => fo.HasRecursiveFileFlags);
        }

        [UsedImplicitly]
        public void ExpandFoldersWithErrors()
        {
            ExpandFoldersRecursivlyWithCondition(fo => fo.Statistics.HasRecursiveErrors);
        }

        [UsedImplicitly]
        public void ExpandFoldersWithServerExports()
        {
            ExpandFoldersRecursivlyWithDirectCondition(fo => fo.ServerExports != null && fo.ServerExports.Items.Count > 0);
        }

        [UsedImplicitly]
        public void ExpandFoldersWithIntegrationJobs()
        {
            ExpandFoldersRecursivlyWithDirectCondition(fo => fo.IntegrationStatus != IntegrationStatus.NotUsed);
        }

        [UsedImplicitly]
        public void ExpandFoldersWithCategorization()
        {
            ExpandFoldersRecursivlyWithDirectCondition(fo => fo.CategoryValueID.HasValue);
        }

        public ICollection<FolderInformation> SearchAllVirtualRoots()
        {
            var list = new List<FolderInformation>();
            foreach (var medium in SubFolders)
                SearchVirtualRoots(medium, list);

            return list;
        }

        public override string ToString()
        {
            return "FolderTreeSnapshot";
        }

        #endregion

        #region Internal Methods

        internal IEnumerable<FolderInformation> ApplyFolderSort(IEnumerable<FolderInformation> folders)
        {
            if (folders == null)
                return Enumerable.Empty<FolderInformation>();

            var comparer = StringComparer.CurrentCultureIgnoreCase;
            // Before statistics exist the owner's mode is ignored and name order is used, because
            // the other modes read fi.Statistics.
            switch (Statistics == null ? FolderSortMode.Name : Owner.FolderSortMode)
            {
                case FolderSortMode.Name:
                    return folders.OrderBy(FolderNameWithPathFallback, comparer);
                case FolderSortMode.ImageAmountThenFileAmountThenName:
                    return folders.OrderByDescending(fi => fi.Statistics.RecursiveFrameSizePercent)
                        .ThenByDescending(fi => fi.Statistics.RecursiveFileSizePercent)
                        .ThenBy(FolderNameWithPathFallback, comparer);
                case FolderSortMode.RecursiveSubDirCount:
                    return folders.OrderByDescending(fi => fi.Statistics.RecursiveSubDirCount).ThenBy(FolderNameWithPathFallback, comparer);
                case FolderSortMode.CategorizationStatus:
                    // Folders with a category value come first; then, for example, Categorized (3)
                    // sorts before PartlyCategorized (2) before Uncategorized (1), and ties fall
                    // back to the case-insensitive name.
                    return folders.OrderByDescending(fi => fi.CategoryValueID.HasValue)
                        .ThenByDescending(fi => CategorizationStatusOrder(fi.Statistics.RecursiveCategoryState))
                        .ThenByDescending(fi => CategorizationStatusOrder(fi.Statistics.CategoryState))
                        .ThenBy(FolderNameWithPathFallback, comparer);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        private static string FolderNameWithPathFallback(FolderInformation folder) { return folder.NameWithPathFallback; }

        internal void ChangeFolderFlagCounter(long folderId, int delta)
        {
            FolderInformation folderInformation;
            // Ids not in the index are ignored without error.
            if (!folderByIdDictionary.TryGetValue(folderId, out folderInformation))
                return;

            folderInformation.ChangeFileFlagCounter(delta);
        }

        internal void ResetFolderFlagCounters()
        {
            foreach (var folderInformation in folderDictionary.Values)
            {
                folderInformation.ResetFileFlagCounter();
            }
        }

        internal async void ReApplyOrdering()
        {
            // Runs only after a full load; while a sort is running the status is ReApplyOrdering,
            // so a second call returns here instead of sorting concurrently.
            if (LoadingStatus != Status.FullyLoaded)
                return;

            // necessary in case folders are reselected automatically
            var lastSelection = Owner.SelectedFolderTreeItem as IFolderStatProvider;
            try
            {
                LoadingStatus = Status.ReApplyOrdering;
                var localStopWatch = Stopwatch.StartNew();
                // Async void: the caller does not wait, and the finally block restores FullyLoaded
                // even if sorting throws.
                await ApplySortOrder();
                logger.Debug("ReApplyOrdering took {0:n1} ms", localStopWatch.Elapsed.TotalMilliseconds);
                // Re-sorting can change the selection, so the item captured before sorting is
                // selected again.
                Owner.ChangeFolderSelectionByEngine(lastSelection, false);
            }
            finally
            {
                LoadingStatus = Status.FullyLoaded;
            }
        }

        internal void RefreshOutdatedFolderStatistics(DoublePicsEntities context)
        {
        }

        internal void TrackNewFolderCreation(Folder folder)
        {
        }

        #endregion
        #region Private Methods

        internal void CancelStatisticsLoading()
        {
            // Only cancels when a statistics task was started; the token is shared, so the slow
            // hash and export queries stop too.
            if (statisticsTask != null)
                cts.Cancel();
        }

        private static int CategorizationStatusOrder(FolderCategoryState status)
        {
            switch (status)
            {
                case FolderCategoryState.NothingToCategorize:
                    return 0;
                case FolderCategoryState.Uncategorized:
                    return 1;
                case FolderCategoryState.PartlyCategorized:
                    return 2;
                case FolderCategoryState.Categorized:
                    return 3;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status));
            }
        }

        /// <summary>
        /// Descends through folders that have no files yet and stops at the first
        /// VirtualRootWithFiles on each path, so a root below another root is not collected; any
        /// other VirtualRoot value throws.
        /// </summary>
        private static void SearchVirtualRoots(FolderInformation folder, List<FolderInformation> result)
        {
            switch (folder.VirtualRoot)
            {
                case FolderVirtualRoot.NoFilesYet:
                    foreach (var subFolder in folder.SubFolders)
                    {
                        SearchVirtualRoots(subFolder, result);
                    }
                    break;
                case FolderVirtualRoot.VirtualRootWithFiles:
                    result.Add(folder);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override void OnCollapsing()
        {
            // Collapsing the database node also collapses every medium under it.
            foreach (var medium in Children)
                medium.IsExpanded = false;
        }

        private void ExpandFoldersRecursivlyWithCondition(Func<FolderInformation, bool> condition)
        {
            // Count instead of Any makes every medium evaluate its condition and expand, because
            // Any would stop at the first match; the root stays expanded only if at least one
            // medium matched.
            IsExpanded = SubFolders.Count(medium => medium.ExpandFoldersRecursivlyWithRecursiveCondition(condition)) > 0;
        }

        private void ExpandFoldersRecursivlyWithDirectCondition(Func<FolderInformation, bool> condition)
        {
            IsExpanded = SubFolders.Count(medium => medium.ExpandFoldersRecursivlyWithDirectCondition(condition)) > 0;
        }

        /// <summary>
        /// Executes partial file system checks.
        /// </summary>
        private void MediaManagerOnLogicalDisksChanged(object sender, EventArgs e)
        {
            // Collects ids from every medium whose existence changed, so one notification covers
            // all of them.
            var foldersToUpdate = new HashSet<long>();

            foreach (var medium in SubFolders)
            {
                // A root that is not a Medium or has not checked existence yet is skipped, and the
                // remaining roots are still examined.
                if (!(medium.Folder?.RootDetails is Medium) || !medium.HasCheckedExists)
                    continue;

                // Exists is cached, so the old value is read before the reset and compared with
                // the freshly computed one.
                var oldValue = medium.Exists;
                medium.ResetCachedExistsValue();

                if (medium.Exists != oldValue)
                {
                    medium.InvalidateSubFolders(false, foldersToUpdate);
                }
            }

            if (foldersToUpdate.Count > 0)
                AppState.NotifyFolderStatusChanged(foldersToUpdate);
        }

        private void LoadSlowHashSetStatistics(DoublePicsEntities context, ref Dictionary<long, HashSetInfo> dict)
        {
            if (dict == null || cts.IsCancellationRequested)
                return;

            // Counts hashes that belong to exactly one hash set, grouped by set; a hash in sets A
            // and B counts for neither, a hash only in A adds 1 to A's exclusive count.
            var slowHashSetInfoStat = context.Hashes.Where(h => h.HashSetEntries.Count == 1)
                .SelectMany(h => h.HashSetEntries)
                .GetGroupCount(hse => hse.HashSetId);

            StatisticsProgressText = Message.R_GroupCountStats.Translate(Message.R_HashSetExclusiveCounts.Translate(), TotalHashSetStatistics, TotalHashSetStatistics);
            foreach (var grp in slowHashSetInfoStat)
            {
                if (cts.IsCancellationRequested)
                    return;

                HashSetInfo hsi;
                if (dict.TryGetValue(grp.Key, out hsi))
                    hsi.ExclusiveCount = grp.Count;
            }

            // Sets with no exclusive hashes get 0 instead of staying unknown; a cancellation
            // inside the loop above returns before this.
            foreach (var hsi in dict.Values)
            {
                if (!hsi.ExclusiveCount.HasValue)
                    hsi.ExclusiveCount = 0;
            }
            // Clears the dictionary and nulls the caller's variable through ref, so the lookup is
            // not kept after the last slow step.
            dict.Clear();
            dict = null;
        }

        private void LoadStatistics(DoublePicsEntities context, IList<FolderInformation> rootFolders,
            ILookup<long, long> treeByIds)
        {
            if (cts.IsCancellationRequested)
                return;

            logger.Debug("loading statistics @ {0}", sw.Elapsed);
            Stopwatch updateSw = Stopwatch.StartNew();

            // Counts folders already flagged as having files; this total only appears in progress
            // text and usage tracking.
            var expectedFoldersWithFiles = folderDictionary.Values.Count(fi => fi.HasFiles);
            LoadFastCategoryStatistics(context);
            var fastServerExportInfoStat = LoadFastServerExportStatistics(context);

            StatisticsProgressText = Message.R_ExpectingFileAmount.Translate();

            var expectedFiles = context.Files.Count();
            logger.Debug("expected: {0:n0} files (in {1:n0} folders) @ {2}", expectedFiles, expectedFoldersWithFiles,
                sw.Elapsed);

            StatisticsProgressText = Message.R_ExpectingImageAmount.Translate();
            var expectedImages = context.ImageSlots.Count();

            logger.Debug("expecting {0:n0} images @ {1}", expectedImages, sw.Elapsed);
            StatisticsProgressText = Message.R_FolderStatsQueryPreparation.Translate();

            // Progress is (loadedFiles + loadedImages) / expectedThings; with 3000 files and 1000
            // images, 1500 files and 500 images loaded give 0.5.
            var expectedThings = expectedFiles + expectedImages;
            var statDict = new Dictionary<long, FolderStatistics>(folderDictionary.Count);
            if (cts.IsCancellationRequested)
                return;
            logger.Debug("folderStatQuery-start @ {0}", sw.Elapsed);
            Func<int, int, bool, bool> progressUpdate = (loadedFiles, loadedImages, finished) =>
            {
                if (finished)
                    AnonymousAppUsageCollector.Track(TimingStat.LoadingFolderStats, 1, "Fo:{0} Fi:{1} I:{2}", statDict.Count, loadedFiles, loadedImages);
                // Throttled to one update per 200 ms, but always shown for the first file and at
                // the end so the bar appears at once and finishes cleanly.
                if (updateSw.ElapsedMilliseconds > 200 || finished || loadedFiles == 1)
                {
                    var value = (loadedFiles + loadedImages) / (double)expectedThings;
                    StatisticsProgress = value;
                    StatisticsProgressText = Message.R_FolderStatsQuery.Translate(expectedFoldersWithFiles, loadedFiles,
                        loadedImages, value);
                    updateSw.Restart();
                }
                // The return value tells FolderStatistics.Load whether to continue, so
                // cancellation also stops the query enumeration.
                return !cts.IsCancellationRequested;
            };
            AnonymousAppUsageCollector.Track(TimingStat.BeginLoadingFolderStats, 1, "Fo:{0} Fi:{1} I:{2}", expectedFoldersWithFiles, expectedFiles, expectedImages);

            foreach (var tuple in FolderStatistics.Load(context, progressUpdate, AppState.FeatureSet.FeatureCategories && Owner.Categories.Count > 0))
            {
                if (cts.IsCancellationRequested)
                    return;
                var stat = tuple.Item1;
                var idsWithProcessingFlags = tuple.Item2;

                // Every loaded statistic must carry a FolderId; Value throws otherwise.
                var folderId = stat.FolderId.Value;

                // Processing flags are pruned even for folders that are not in the index and are
                // skipped below.
                AppState.RemoveObsoleteProcessingFlags(folderId, idsWithProcessingFlags);

                FolderInformation fi;
                if (!folderByIdDictionary.TryGetValue(folderId, out fi)) continue;
                stat.HasParent = fi.Folder.ParentFolder != null;

                // Add throws if the same folder id is delivered twice.
                statDict.Add(folderId, stat);
            }
            StatisticsProgress = null;

            StatisticsProgressText = Message.R_PrepareFolderStats.Translate();
            // Folders without any loaded statistics get an empty entry, so every indexed id has a
            // statDict entry for the lookups below and for the UI attach.
            foreach (var folderId in folderByIdDictionary.Keys.Except(statDict.Keys))
            {
                AppState.RemoveObsoleteProcessingFlags(folderId, null);
                var emptyFolderStatistics = new FolderStatistics
                {
                    FolderId = folderId,
                    HasParent = folderByIdDictionary[folderId].Folder.ParentFolder != null
                };
                statDict.Add(folderId, emptyFolderStatistics);
            }

            // load totals
            var totalStat = new FolderStatistics();

            var rootFolderStats = new FolderStatistics[rootFolders.Count];
            for (var index = 0; index < rootFolders.Count; index++)
            {
                rootFolderStats[index] = statDict[rootFolders[index].Folder.FolderId];
            }
            // The total node has no FolderId, so its children are the root stats; a folder's
            // children come from treeByIds, and an id with no children yields an empty sequence
            // from the lookup.
            totalStat.CalculateRecursiveStats(fi => fi.FolderId.HasValue ?
                treeByIds[fi.FolderId.Value].Select(id => statDict[id]).ToArray() : rootFolderStats);

            // Statistics are attached on the UI synchronization context because the property
            // changes drive bindings; the slow queries below continue on this thread meanwhile.
            AppState.SynchronizationContext.Post(_ =>
            {
                if (Owner == null)
                    return;
                Stopwatch swz = Stopwatch.StartNew();
                foreach (var stat in folderByIdDictionary)
                {
                    stat.Value.Statistics = statDict[stat.Key];
                }

                Statistics = totalStat;

                // The +1 counts the database total alongside the folders.
                logger.Debug("attached {0:n0} folder statistics in {1:n1} ms", folderByIdDictionary.Count + 1,
                    swz.Elapsed.TotalMilliseconds);
                // FullyLoaded must be set before ReApplyOrdering, which returns early in any other
                // status; folders were ordered by name while Statistics was null, so another mode
                // needs a re-sort.
                LoadingStatus = Status.FullyLoaded;

                if (Owner.FolderSortMode != FolderSortMode.Name)
                    ReApplyOrdering();
            }, null);

            // slow queries
            var hashSourceDict = AppState.HashSources.ToDictionary(hsi => hsi.HashSource.HashId);
            var fastHashSetStat = LoadFastHashSetStatistics(context, hashSourceDict);
            LoadFastHashSourceStatistics(context, expectedFiles, hashSourceDict);
            LoadSlowServerExportStatistics(context, ref fastServerExportInfoStat);
            LoadSlowHashSetStatistics(context, ref fastHashSetStat);
            LoadSlowHashSourceStatistics(context, ref hashSourceDict);
        }

        #endregion

    }
}

/*
 * Wraps one catalogue Folder entity as a node in a FolderTreeSnapshot (Owner), lazily caching its
 * existence on disk, its categorization and its virtual path. Changes spread to parent nodes
 * through Owner.TryGetFolder and to child nodes through SubFolders. Initialize must run first: it
 * sets Owner, adds the child nodes and subscribes to the folder's StatisticsGotOutdated event,
 * which Dispose later unsubscribes. CalculateVirtualRootAndRecursiveFileExistence then walks the
 * tree to set VirtualRoot, HasRecursiveFiles, the recursive flag counts and the default expansion.
 * Database work runs through AppState.ContextAccessor, and change notifications use the static
 * PropCache fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.CSTypes;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST.Types.Files;
using SolriNix.Public.DoublePics.REST.Types.Folders;
using SolriNix.VirtualFileSystem;

using ICSharpCode.TreeView;

using JetBrains.Annotations;

using NLog;

using EntityTypedWorkContext = SolriNix.EF.Tools46.ThreadedContextAccessor<SolriNix.DoublePics.StoreModel.DoublePicsEntities, SolriNix.DoublePics.LogicalModel.DoublePicsDb>.WorkContext;

namespace SolriNix.DoublePics.AppState {

    [CLSCompliant(false)] // EF usage
    public class FolderInformation : FolderTreeItem, IFolderStatProvider, IFolderFilterProvider, IFileFilterProvider, IComparable, IDisposable {

        /// <summary>
        /// Folder name with control characters replaced by MediaManager, or null once Dispose has
        /// cleared Folder; CompareTo uses it to sort siblings.
        /// </summary>
        public string NormalizedName {
            get {
                if (Folder != null)
                    return MediaManager.ReplaceControlCharacters(Folder.NonNullName);
                return null;
            }
        }

        public FolderVirtualRoot VirtualRoot { get; internal set; }

        public override bool IsEntireDb { get { return false; } }

        #region statistics

        public FolderStatistics Statistics {
            get { return statistics; }
            internal set { this.ChangeAndNotify(ref statistics, value, StatisticsProp); }
        }

        private static readonly PropCache<FolderInformation, FolderStatistics> StatisticsProp =
            new PropCache<FolderInformation, FolderStatistics>(() => fi => fi.Statistics);

        public bool StatisticsAreOutdated {
            get { return statisticsAreOutdated; }
            private set { this.ChangeAndNotify(ref statisticsAreOutdated, value, StatisticsAreOutdatedProp); }
        }

        private static readonly PropCache<FolderInformation, bool> StatisticsAreOutdatedProp =
            new PropCache<FolderInformation, bool>(() => fi => fi.StatisticsAreOutdated);

        #endregion statistics

        #region file flag counters

        /// <summary>
        /// Asks AppState for the current flagged list on every read, so the value is never cached;
        /// -1 means the node has no owner yet or has been disposed.
        /// </summary>
        public int FileFlagCounter {
            get {
                if (AppState != null && Folder != null)
                    return AppState.GetFlaggedForProcessingInFolder(Folder.FolderId).Count;
                return -1;
            }
        }

        public int RecursiveFileFlagCounter {
            get { return recursiveFileFlagCounter; }
            // Raises HasRecursiveFileFlags only when that derived value flips, e.g. with
            // FileFlagCounter 3 a change from 3 (false) to 5 (true).
            private set {
                if (value == recursiveFileFlagCounter)
                    return;

                bool hadRecursiveFileFlagsBefore = HasRecursiveFileFlags;
                recursiveFileFlagCounter = value;
                OnPropertyChanged(RecursiveFileFlagCounterProp);
                if (HasRecursiveFileFlags != hadRecursiveFileFlagsBefore)
                    OnPropertyChanged(HasRecursiveFileFlagsProp);
            }
        }

        /// <summary>
        /// True when descendants hold flags beyond this folder's own, e.g. recursive 5 against
        /// direct 3.
        /// </summary>
        public bool HasRecursiveFileFlags { get { return RecursiveFileFlagCounter > FileFlagCounter; } }

        private static readonly PropCache<FolderInformation, bool> HasRecursiveFileFlagsProp =
            new PropCache<FolderInformation, bool>(() => fi => fi.HasRecursiveFileFlags);

        private static readonly PropCache<FolderInformation, int> FileFlagCounterProp =
            new PropCache<FolderInformation, int>(() => fi => fi.FileFlagCounter);

        private static readonly PropCache<FolderInformation, int> RecursiveFileFlagCounterProp =
            new PropCache<FolderInformation, int>(() => fi => fi.RecursiveFileFlagCounter);

        #endregion file flag counters

        private static readonly PropCache<FolderInformation, IEnumerable<FolderInformation>> SubFoldersProp =
            new PropCache<FolderInformation, IEnumerable<FolderInformation>>(() => fi => fi.SubFolders);

        #region physical existence

        /// <summary>
        /// Non-blocking read. Before queuing a disk check it copies a definite result from the
        /// parent, but only when the parent has no ContainerDetails; reading the parent's
        /// ExistsAsync may in turn queue the parent's own check, up the chain. If nothing is known
        /// yet, DoCheckExists is queued and NotQueried is returned; the real value arrives later
        /// through the ExistsAsync change notification.
        /// </summary>
        public FileSystemExistence ExistsAsync {
            get {
                if (existsCache == FileSystemExistence.NotQueried) {
                    long? parentFolderId = Folder?.ParentFolderId;
                    if (parentFolderId.HasValue) {
                        FolderInformation parentInfo = Owner.TryGetFolder(parentFolderId.Value);
                        if (parentInfo != null && parentInfo.Folder?.ContainerDetails == null) {
                            FileSystemExistence parentState = parentInfo.ExistsAsync;
                            if (parentState != FileSystemExistence.NotQueried && parentState != FileSystemExistence.Unknown)
                                existsCache = parentState;
                        }
                    }
                }
                if (existsCache == FileSystemExistence.NotQueried)
                    AsyncLoaderStack.AddWeakReferencedToDiskLoaderQueue(this, DoCheckExists);
                return existsCache;
            }
        }

        /// <summary>
        /// Blocking variant that runs the disk check on the calling thread; it still returns
        /// NotQueried when Folder is null.
        /// </summary>
        public FileSystemExistence Exists {
            get {
                if (existsCache == FileSystemExistence.NotQueried)
                    DoCheckExists();

                return existsCache;
            }
        }

        public bool HasCheckedExists { get { return existsCache != FileSystemExistence.NotQueried; } }

        private static readonly PropCache<FolderInformation, FileSystemExistence> ExistsAsyncProp =
            new PropCache<FolderInformation, FileSystemExistence>(() => fi => fi.ExistsAsync);

        /// <summary>
        /// Static adapter, so the queued delegate has no target instance; the node is handed to it
        /// separately.
        /// </summary>
        private static void DoCheckExists(FolderInformation fo) {
            fo.DoCheckExists();
        }

        private void DoCheckExists() {
            Folder folder = Folder;
            // Returns early when the cache was already filled, e.g. by parent inheritance or the
            // blocking Exists, so a late queued check does no disk work.
            if (existsCache != FileSystemExistence.NotQueried || folder == null)
                return;

            existsCache = MediaManager.Exists(folder);
            // Children may have copied or can now copy this value in ExistsAsync, so the whole
            // subtree is notified.
            NotifyExistsAsyncChangedRecursively();
        }

        private void NotifyExistsAsyncChangedRecursively() {
            OnPropertyChanged(ExistsAsyncProp);
            foreach (FolderInformation sub in SubFolders)
                sub.NotifyExistsAsyncChangedRecursively();
        }

        /// <summary>
        /// Always drops the cached VFS path, but resets and notifies existence only when a value
        /// was cached; the notification makes bound readers call ExistsAsync again, which queues a
        /// fresh check.
        /// </summary>
        internal void ResetCachedExistsValue() {
            vfsFolderCache.SetTarget(null);
            if (existsCache == FileSystemExistence.NotQueried)
                return;

            existsCache = FileSystemExistence.NotQueried;
            OnPropertyChanged(ExistsAsyncProp);
        }

        #endregion physical existence

        /// <summary>
        /// Weakly held, so the VFS folder can be collected and is rebuilt on demand by FullPath.
        /// </summary>
        private readonly WeakReference<IVfsFolder> vfsFolderCache = new WeakReference<IVfsFolder>(null);
        private FileSystemExistence existsCache;
        private int recursiveFileFlagCounter;
        private FolderStatistics statistics;
        private bool statisticsAreOutdated;

        public long FolderId { get; internal set; }

        [CanBeNull]
        public Folder Folder { get; internal set; }

        public bool HasFiles { get; internal set; }

        public bool HasRecursiveFiles { get; private set; }

        public int SubDirCount { get { return Children.Count; } }

        public string NameWithPathFallback {
            get {
                if (Folder != null)
                    return Folder.NonNullName;
                return "!disposed!";
            }
        }

        /// <summary>
        /// Needs both no parent and RootDetails; HasRootDetails alone can also hold for a nested
        /// folder.
        /// </summary>
        public bool IsRootFolder { get { return Folder?.ParentFolderId == null && Folder?.RootDetails != null; } }

        public bool HasRootDetails { get { return Folder?.RootDetails != null; } }

        /// <summary>
        /// Rebuilds from Folder.ToVfs whenever the weak target was collected or reset; after
        /// Dispose this returns null.
        /// </summary>
        public IVfsFolder FullPath {
            get {
                IVfsFolder folder;
                if (!vfsFolderCache.TryGetTarget(out folder)) {
                    vfsFolderCache.SetTarget(folder = Folder?.ToVfs());
                }
                return folder;
            }
        }

        public string FullPathString {
            get {
                // Never throws: any error while building or formatting the path becomes "message
                // [ExceptionType]", so ToString and logging can always use it.
                try { return FullPath?.ToString() ?? "!disposed!"; }
                catch (Exception ex) { return string.Format("{0} [{1}]", ex.Message, ex.GetType().Name); }
            }
        }

        private static readonly PropCache<FolderInformation> FullPathProp = new PropCache<FolderInformation, IVfsFolder>(() => fi => fi.FullPath);
        private static readonly PropCache<FolderInformation> FullPathStringProp = new PropCache<FolderInformation, string>(() => fi => fi.FullPathString);

        #region categorization

        private FolderCategorization? categorizationCache;

        public FolderCategorization Categorization {
            // Computed once and kept until InvalidateFolderCategorization clears the nullable
            // cache.
            get { return categorizationCache ?? (categorizationCache = CalculateCategorization()).Value; }
        }

        /// <summary>
        /// Direct when this folder has its own category value; otherwise Inherited if the parent's
        /// Categorization is not None, which asks further up the chain and caches at each level.
        /// Example: grandparent Direct, parent without value gives Inherited, so this node is
        /// Inherited too; a root without a value is None.
        /// </summary>
        private FolderCategorization CalculateCategorization() {
            if (CategoryValueID.HasValue)
                return FolderCategorization.Direct;

            long? parentFolderId = Folder?.ParentFolderId;
            if (!parentFolderId.HasValue)
                return FolderCategorization.None;

            if (Owner.TryGetFolder(parentFolderId.Value).Categorization != FolderCategorization.None)
                return FolderCategorization.Inherited;
            return FolderCategorization.None;
        }

        private TaskMonitor<List<Tuple<CategoryValue, FolderInformation, bool>>> folderCategoriesLoader;

        /// <summary>
        /// Starts one background query per cache lifetime and reuses the returned monitor until
        /// InvalidateFolderCategorization drops it. Each entry pairs a category value with the tree
        /// node of the folder that carries it and whether that node is this one; Folder.Depth only
        /// sizes the list.
        /// </summary>
        public TaskMonitor<List<Tuple<CategoryValue, FolderInformation, bool>>> FolderCategories {
            get {
                if (folderCategoriesLoader != null)
                    return folderCategoriesLoader;
                var funcTask = AppState.ContextAccessor.ExecuteAgainstContextAsync(FormattableStringFactory.Create("get (inherited) folder categories for: {0}", this),
                                                                                    (EntityTypedWorkContext wc) => {
                            var list = new List<Tuple<CategoryValue, FolderInformation, bool>>(Folder.Depth);
                            foreach (var kvp in Folder.EnumerateFolderCategories()) {
                                FolderInformation info = Owner.TryGetFolder(kvp.Value.FolderId);
                                list.Add(Tuple.Create(kvp.Key, info, info == this));
                            }
                            return list;
                        },
                                                                                    true);
                return folderCategoriesLoader = funcTask.CreateMonitor();
            }
        }

        private static readonly PropCache<FolderInformation, TaskMonitor<List<Tuple<CategoryValue, FolderInformation, bool>>>> FolderCategoriesProp =
            new PropCache<FolderInformation, TaskMonitor<List<Tuple<CategoryValue, FolderInformation, bool>>>>(() => fi => fi.FolderCategories);

        private static readonly PropCache<FolderInformation, FolderCategorization> CategorizationProp =
            new PropCache<FolderInformation, FolderCategorization>(() => fi => fi.Categorization);

        private long? categoryValueId;

        public long? CategoryValueID {
            get { return categoryValueId; }
            set {
                // Only a real change continues, judged by ChangeAndNotify's result. Before
                // Initialize has set Owner, the value is kept locally and nothing is written to
                // the database.
                if (!this.ChangeAndNotify(ref categoryValueId, value, CategoryValueIDProp))
                    return;

                if (Owner == null)
                    return;

                ApplyCategoryValue(value);
            }
        }

        /// <summary>
        /// The setter does not wait for this. Single throws if no category value has the id. Only
        /// after the save finishes are this subtree's categorization caches cleared and AppState
        /// told that categories changed.
        /// </summary>
        private async void ApplyCategoryValue(long? value) {
            logger.Debug("changing CategoryValueID of Folder '{0}' to: {1}", this, value);
            await AppState.ContextAccessor.ExecuteAgainstContextAsync(FormattableStringFactory.Create("Apply folder category value"), (EntityTypedWorkContext context) => {
                                                                            Folder.CategoryValue = value.HasValue ? context.DB.CategoryValues.Single(cv => cv.CategoryValueId == value) : null;
                                                                            return context.DB.SaveChanges();
                                                                        });
            InvalidateFolderCategorization();
            AppState?.NotifyImageCategoriesChanged(null, this);
        }

        private static readonly PropCache<FolderInformation, long?> CategoryValueIDProp =
            new PropCache<FolderInformation, long?>(() => fi => fi.CategoryValueID);

        public ServerExportsCollection ServerExports { get { return serverExports; } }

        private ServerExportsCollection serverExports;

        /// <summary>
        /// Clears and notifies only caches that were filled, then recurses into every child,
        /// because their Inherited state and category lists derive from this node.
        /// </summary>
        internal void InvalidateFolderCategorization() {
            if (categorizationCache != null) {
                categorizationCache = null;
                OnPropertyChanged(CategorizationProp);
            }
            if (folderCategoriesLoader != null) {
                folderCategoriesLoader = null;
                OnPropertyChanged(FolderCategoriesProp);
            }
            foreach (FolderInformation sub in SubFolders)
                sub.InvalidateFolderCategorization();
        }

        #endregion categorization

        public IntegrationStatus IntegrationStatus { get { return Folder?.IntegrationStatus ?? IntegrationStatus.NotUsed; } }

        bool IFileFilterProvider.SupportsRecursive { get { return true; } }

        public override string ToString() {
            return "FoI for " + FullPath;
        }

        public FolderTreeSnapshot Owner { get; private set; }

        public AppState AppState { get { return Owner?.AppState; } }

        protected override FolderTreeSnapshot SnapShot { get { return Owner; } }

        protected override NodeIcon? IconSource {
            get {
                if (Folder == null)
                    return null;

                if (Folder.IntegrationCategoryId.HasValue)
                    return NodeIcon.IntegrationPoint;
                if (IsRootFolder && Folder.VirtualizationState == FolderVirtualizationState.Medium)
                    return NodeIcon.Medium;
                if (Folder.VirtualizationState == FolderVirtualizationState.Medium && !HasRootDetails)
                    return null;

                switch (Folder.VirtualizationState) {
                    case FolderVirtualizationState.None:
                        return null;
                    case FolderVirtualizationState.Medium:
                        return NodeIcon.Medium;
                    case FolderVirtualizationState.JuncPoint:
                        return NodeIcon.VirtualRoot;
                    case FolderVirtualizationState.Aliased:
                        return NodeIcon.VirtualSub;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Non-FolderInformation objects sort first (returns 1). The same FolderId counts as equal
        /// even for different instances. Siblings sort by NormalizedName in the current culture,
        /// parentless nodes sort before all others, and remaining pairs defer to Folder's own
        /// comparison.
        /// </summary>
        int IComparable.CompareTo(object obj) {
            FolderInformation other = obj as FolderInformation;
            if (other == null)
                return 1;
            if (this == other || FolderId == other.FolderId)
                return 0;
            long? thisParentFolderId = Folder?.ParentFolderId;
            long? otherParentFolderId = other.Folder?.ParentFolderId;
            if (thisParentFolderId == otherParentFolderId)
                return string.Compare(NormalizedName, other.NormalizedName, StringComparison.CurrentCulture);
            if (thisParentFolderId == null)
                return -1;
            if (otherParentFolderId == null)
                return 1;
            return ((IComparable)Folder).CompareTo(other.Folder);
        }

        /// <summary>
        /// Unsubscribes before clearing Folder so the entity keeps no reference to this node, and
        /// decrements the container file's usage counter. Afterwards Folder-based members return
        /// their fallbacks: null names, "!disposed!" and -1.
        /// </summary>
        void IDisposable.Dispose() {
            if (Folder != null) {
                Folder.StatisticsGotOutdated -= StatisticsGotOutdated;
                Folder.ContainerDetails?.File?.ChangeUsageCounter(UsageChange.Decrement, "dispose FolderInformation for CFF");
            }

            Owner = null;
            Folder = null;
            statistics = null;
            DisposableHelpers.DisposeAndSetNull(ref serverExports);
        }

        Expression<Func<Folder, bool>> IFolderFilterProvider.GetFolderFilter(bool recursive) {
            return ((IFolderFilterProvider)Folder).GetFolderFilter(recursive);
        }

        /// <summary>
        /// Returns a per-context factory; its predicate matches files whose FolderId belongs to any
        /// folder passing this node's folder filter, expressed as a subquery on db.Folders.
        /// </summary>
        Func<DoublePicsEntities, Expression<Func<File, bool>>> IFileFilterProvider.GetFileFilter(bool recursive) {
            IFolderFilterProvider ffp = this;
            return db => {
                Expression<Func<Folder, bool>> folderFilter = ffp.GetFolderFilter(recursive);
                return f => db.Folders.Where(folderFilter).Any(fo => fo.FolderId == f.FolderId);
            };
        }

        /// <summary>
        /// Maps this node into a new snapshot by FolderId, returning whatever that snapshot's
        /// TryGetFolder gives.
        /// </summary>
        public IFileFilterProvider HandleFolderTreeSnapshotChange(FolderTreeSnapshot newSnapShot) {
            return newSnapShot.TryGetFolder(this.FolderId);
        }

        public ServerExportInfo AddServerExport(ServerExport export) {
            // Created on the first export, with one notification so bindings see ServerExports
            // become non-null.
            if (serverExports == null) {
                serverExports = new ServerExportsCollection(AppState, null);
                OnPropertyChanged((FolderInformation fi) => fi.ServerExports);
            }
            return serverExports.Add(export);
        }

        internal void NotifyIntegrationStatusChanged() {
            OnPropertyChanged((FolderInformation fi) => fi.IntegrationStatus);
        }

        public void EnsureExpanded(bool collapseOtherChildren) {
            EnsureExpanded(null, collapseOtherChildren);
        }

        public void RelocateTo(IVfsFolder targetDir) {
            AppState.ContextAccessor.ExecuteAgainstContext(FormattableStringFactory.Create("Relocate Folder '{0}' -> '{1}'", Folder.GetFullPathString(), targetDir),
                                                           context => MediaManager.RelocateFolder(context.DB, Folder, targetDir));
        }

        internal void Initialize(FolderTreeSnapshot owner, IEnumerable<FolderInformation> subs, ICollection<ServerExportInfo> serverExportInfos) {
            Owner = owner;
            // Roots start expanded. serverExportInfos must not be null; an empty collection leaves
            // serverExports null until AddServerExport. The event subscription pairs with the
            // unsubscribe in Dispose.
            IsExpanded = IsRootFolder;
            Children.AddRange(subs);
            if (serverExportInfos.Count > 0)
                serverExports = new ServerExportsCollection(AppState, serverExportInfos);
            Folder.StatisticsGotOutdated += StatisticsGotOutdated;
        }

        /// <summary>
        /// A move or rename changes every path below, so existence and VFS path caches are reset
        /// depth-first through the subtree before this node raises its own path notifications;
        /// affected ids are collected when a set is passed.
        /// </summary>
        internal void InvalidateSubFolders(bool reorder, HashSet<long> affectedFolderIds = null) {
            ResetCachedExistsValue();

            foreach (FolderInformation sub in SubFolders)
                sub.InvalidateSubFolders(reorder, affectedFolderIds);

            if (reorder)
                OnPropertyChanged(SubFoldersProp);
            OnPropertyChanged(FullPathProp);
            OnPropertyChanged(FullPathStringProp);
            affectedFolderIds?.Add(FolderId);
        }

        /// <summary>
        /// The direct count is read live, so it only needs a notification; the recursive counter is
        /// adjusted on this node and then on every ancestor up to the root. Example: delta +2 on a
        /// folder two levels below a root raises the counters of that folder, its parent and the
        /// root by 2.
        /// </summary>
        internal void ChangeFileFlagCounter(int delta) {
            OnPropertyChanged(FileFlagCounterProp);

            RecursiveFileFlagCounter += delta;
            FolderInformation cur = this;
            while (cur.Folder.ParentFolderId != null) {
                cur = Owner.TryGetFolder(cur.Folder.ParentFolderId.Value);
                cur.RecursiveFileFlagCounter += delta;
            }
        }

        /// <summary>
        /// Touches only this node's own counters.
        /// </summary>
        internal void ResetFileFlagCounter() {
            OnPropertyChanged(FileFlagCounterProp);
            RecursiveFileFlagCounter = 0;
        }

        internal bool ExpandFoldersRecursivlyWithDirectCondition(Func<FolderInformation, bool> condition) {
            // Count, unlike Any, visits every child, so the expansion of the whole subtree is set.
            // A node expands only when some descendant matched and reports true if it or a
            // descendant matched; a matching leaf therefore stays collapsed while its parent
            // expands.
            bool subFolderIsIntrested = SubFolders.Count(sub => sub.ExpandFoldersRecursivlyWithDirectCondition(condition)) > 0;
            IsExpanded = subFolderIsIntrested;
            return subFolderIsIntrested || condition(this);
        }

        /// <summary>
        /// Top-down: where the condition fails the node collapses and the walk stops, leaving
        /// deeper nodes' IsExpanded unchanged.
        /// </summary>
        internal bool ExpandFoldersRecursivlyWithRecursiveCondition(Func<FolderInformation, bool> condition) {
            IsExpanded = condition(this);
            if (IsExpanded)
                foreach (FolderInformation sub in SubFolders)
                    sub.ExpandFoldersRecursivlyWithRecursiveCondition(condition);
            return IsExpanded;
        }

        /// <summary>
        /// VirtualRoot flows top-down while file existence and flag sums flow bottom-up. Under
        /// NoFilesYet, a node becomes VirtualRootWithFiles if it has files or at least two children
        /// have files directly. Example: no files and only one child with files keeps NoFilesYet,
        /// and that child becomes VirtualRootWithFiles; every node below a non-NoFilesYet parent
        /// becomes SubOfVirtualRoot.
        /// </summary>
        internal void CalculateVirtualRootAndRecursiveFileExistence(FolderVirtualRoot parentVirtualRoot) {
            FolderInformation[] array = SubFolders.ToArray();
            if (parentVirtualRoot == FolderVirtualRoot.NoFilesYet) {
                if (HasFiles || array.Where(sub => sub.HasFiles).Count(2) > 1)
                    VirtualRoot = FolderVirtualRoot.VirtualRootWithFiles;
                else
                    VirtualRoot = FolderVirtualRoot.NoFilesYet;
            } else {
                VirtualRoot = FolderVirtualRoot.SubOfVirtualRoot;
            }

            HasRecursiveFiles = HasFiles;
            int subFileFlagSum = 0;
            foreach (FolderInformation fo in array) {
                fo.CalculateVirtualRootAndRecursiveFileExistence(VirtualRoot);
                subFileFlagSum += fo.RecursiveFileFlagCounter;
                if (!HasRecursiveFiles && fo.HasRecursiveFiles)
                    HasRecursiveFiles = true;
            }

            // Written to the field, not the property, so the initial calculation raises no change
            // notifications.
            recursiveFileFlagCounter = FileFlagCounter + subFileFlagSum;

            RecalcExpanded();
        }

        protected override void OnCollapsing() {
            // Collapses direct children so that expanding this node again shows them closed.
            foreach (SharpTreeNode child in Children)
                child.IsExpanded = false;
        }

        private void RecalcExpanded() {
            // Default expansion: roots, or folders with files somewhere below that lie under the
            // first virtual root with files and have fewer than 30 children.
            IsExpanded = IsRootFolder || (HasRecursiveFiles && VirtualRoot != FolderVirtualRoot.NoFilesYet && SubDirCount < 30);
        }

        /// <summary>
        /// Expands the chain up to the root first. Then, when collapseOtherChildren is set, each
        /// node resets its other children to their default expansion rather than forcing them
        /// closed; at the starting node callingChild is null, so all its children are reset.
        /// </summary>
        private void EnsureExpanded(FolderInformation callingChild, bool collapseOtherChildren) {
            IsExpanded = true;
            long? parentFolderId = Folder?.ParentFolderId;
            if (parentFolderId != null) {
                FolderInformation parent = Owner.TryGetFolder(parentFolderId.Value);
                parent.EnsureExpanded(this, collapseOtherChildren);
            }

            if (collapseOtherChildren)
                foreach (FolderInformation sub in SubFolders) {
                    if (sub == callingChild)
                        continue;
                    sub.RecalcExpanded();
                }
        }

        /// <summary>
        /// Marks this node and its ancestors, stopping at the first one already marked, since its
        /// ancestors were marked with it. Owner is flagged only when the walk passes the root, so
        /// an outdated node always has outdated ancestors and snapshot.
        /// </summary>
        private void StatisticsGotOutdated() {
            FolderInformation fo = this;
            do {
                if (fo.StatisticsAreOutdated)
                    return;
                fo.StatisticsAreOutdated = true;
                fo = fo.Folder?.ParentFolderId == null ? null : Owner.TryGetFolder(fo.Folder.ParentFolderId.Value);
            } while (fo != null);
            Owner.StatisticsAreOutdated = true;
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }

}

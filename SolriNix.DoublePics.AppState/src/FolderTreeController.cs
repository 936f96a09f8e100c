/*
 * Keeps the folder tree snapshot, the selected folder, file and multi-selection, and the set of
 * file filters, and turns changes to any of them into a folder content search. Selection and
 * filter setters call StartFolderContentSearch, which throws away the current result and schedules
 * DeferredFolderContentSearchStart through a DeferredAction. A shared counter,
 * skipStartFolderContentSearch, blocks these starts during bulk filter updates, and closing the
 * outermost bulk scope starts one search. Reload swaps in a new snapshot and selects it as the
 * root. The filter state moves around as XML: it feeds the recent-filters list on reset, stored
 * filters in the database, applied filters, and Entity Framework expressions for stored filters.
 */
using SolriNix.Basal;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.AppState.FolderContentSearch.Fragments;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Windows.Input;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState
{
    public sealed class FolderTreeController : PureNotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Delay in milliseconds before searching after a folder is selected. Filter changes use
        /// the 400 ms default of StartFolderContentSearch, and the whole database without recursion
        /// uses 0.
        /// </summary>
        const int NormalFolderSelectDelay = 50;

        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cached property accessors, so change notifications don't rebuild the lambda expression
        /// each time.
        /// </summary>
        static readonly PropCache<FolderTreeController, IFolderStatProvider> SelectedFolderProp = Prop<FolderTreeController, IFolderStatProvider>(() => ftc => ftc.SelectedFolder);
        static readonly PropCache<FolderTreeController, FolderContentSearchResult> FolderContentSearchResultProp = Prop<FolderTreeController, FolderContentSearchResult>(() => ftc => ftc.FolderContentSearchResult);
        static readonly PropCache<FolderTreeController, FileInformation> SelectedFileProp = Prop<FolderTreeController, FileInformation>(() => ftc => ftc.SelectedFile);
        static readonly PropCache<FolderTreeController, bool> IsMultiSelectionProp = Prop<FolderTreeController, bool>(() => ftc => ftc.IsMultiSelection);

        /// <summary>
        /// Baseline filter state: the XML of freshly reset filters plus recursive="false". A reset
        /// whose captured state deep-equals this baseline is not added to the recent list.
        /// </summary>
        readonly XElement unfiltered;
        readonly ObservableCollection<RecentlyUsedFilter> recentSearchFilters = new ObservableCollection<RecentlyUsedFilter>();
        FolderContentSearchCollection folderContentSearchFilters;
        FolderTreeItem selectedFolder;
        FileInformation selectedFile;
        FolderSortMode folderSortMode;
        ObservableCollection<object> multiSelection;
        FolderContentSearchResult folderContentSearchResult;
        bool loadRecursive;
        bool loadFlaggedFilesOnly;
        FolderTreeSnapshot currentSnapshot;
        /// <summary>
        /// While above zero, StartFolderContentSearch returns at once. Bulk updates and
        /// GetFileExpressionForStoredFilter raise it with Interlocked, so nested scopes add up and
        /// only the last one to end starts a search.
        /// </summary>
        int skipStartFolderContentSearch;
        /// <summary>
        /// Stays null when AppState has no Dispatcher, and is set to null on Dispose. While it is
        /// null, no content search is ever started and ResetFolderContentSearchFilters(bool) does
        /// nothing.
        /// </summary>
        DeferredAction deferredFolderSearchStartAction;

        readonly AppState appState;

        internal FolderTreeController(AppState appState)
        {
            // Filters are built and reset before the baseline is captured, so the baseline holds
            // the default state and not whatever the filters were built with.
            this.appState = appState;
            this.Categories = new ImageCategoriesController(appState);
            if (appState.Dispatcher != null)
                this.deferredFolderSearchStartAction = DeferredAction.Create(this.DeferredFolderContentSearchStart);
            this.folderContentSearchFilters = this.BuildFolderContentSearchCollection();
            this.ResetFolderContentSearchFilters(false);
            this.unfiltered = this.CaptureFolderContentFilterState();
            // Reset captures also get this attribute, so they can be compared to the baseline with
            // XNode.DeepEquals.
            this.unfiltered.Add(new XAttribute("recursive", false));
        }

        public event EventHandler Reloading;
        [CLSCompliant(false)]
        public event GenericObjectEventHandler<FolderTreeSnapshot> Reloaded;

        /// <summary>
        /// Each of these getters returns a new command instance. Raising PropertyChanged for
        /// CreateServerUpdateJobCommand therefore makes bindings fetch a fresh command and ask
        /// CanExecute again.
        /// </summary>
        public ICommand ReloadOutdatedStatisticsOnlyCommand => new DirectCommand(this.ReloadOutdatedStatisticsOnly);
        public ICommand ResetFiltersCommand => new DirectCommand(this.ResetFolderContentSearchFilters);
        /// <summary>
        /// The argument "1" switches recursion on. Anything else, null included, switches it off.
        /// </summary>
        public ICommand SetRecursiveCommand => new DirectCommand(arg => this.LoadRecursive = "1".Equals(arg));
        public ICommand SaveFilterCommand => new DirectCommand(this.SaveCurrentFilter);
        /// <summary>
        /// Only enabled when the stored filter carries non-empty XML data, so XElement.Parse in
        /// ApplyStoredFilter gets input.
        /// </summary>
        public ICommand ApplyStoredFilterCommand => DirectCommand.Create<StoredFilterInfo>(this.ApplyStoredFilter, sfi => !string.IsNullOrEmpty(sfi?.DataObj.Data));
        public ICommand UseAsScanSourceCommand => new DirectCommand(() => this.UseAsFilesSource(this.AppState.SearchPreparation.ScanSource));
        public ICommand UseAsRepoSourceCommand => new DirectCommand(() => this.UseAsFilesSource(this.AppState.SearchPreparation.RepoSource));
        public ICommand CreateServerUpdateJobCommand => new DirectCommand(this.ExecuteCreateServerUpdateJob, this.CanExecuteCreateServerUpdateJob);

        public FolderSortMode FolderSortMode
        {
            get => this.folderSortMode;
            set
            {
                this.folderSortMode = value;
                // The order is only applied again to a fully loaded snapshot. Setting the mode
                // during loading just stores the value.
                if (this.CurrentSnapshot != null && this.CurrentSnapshot.LoadingStatus == FolderTreeSnapshot.Status.FullyLoaded)
                    this.CurrentSnapshot.ReApplyOrdering();
            }
        }

        [CLSCompliant(false)]
        public FolderTreeSnapshot CurrentSnapshot
        {
            get => this.currentSnapshot;
            private set
            {
                // The old snapshot is disposed only when the value really changes. Setting the
                // same snapshot again does not dispose the live one.
                FolderTreeSnapshot obj2Dispose = this.currentSnapshot;
                if (!this.ChangeAndNotify(ref this.currentSnapshot, value, ftc => ftc.CurrentSnapshot))
                    return;
                obj2Dispose?.Dispose();
            }
        }

        public IFolderStatProvider SelectedFolder
        {
            get => (IFolderStatProvider)this.selectedFolder;
            set
            {
                // Selection changes that arrive while the snapshot is applying its order again are
                // dropped, so the current selection stays as it is.
                if (this.CurrentSnapshot?.LoadingStatus == FolderTreeSnapshot.Status.ReApplyOrdering)
                    return;
                FolderTreeItem oldValue = this.selectedFolder;
                // Null falls back to the snapshot itself, the root of the tree. When
                // CurrentSnapshot is also null, the selection becomes null. A provider that is not
                // a FolderTreeItem makes the cast throw.
                FolderTreeItem newValue = (FolderTreeItem) value ?? this.CurrentSnapshot;
                bool changed = newValue != oldValue;
                logger.Debug("try.prop.set.{0} SelectedFolder: {1} [before:{2}]", changed, newValue, oldValue);
                if (!changed)
                    return;
                this.selectedFolder = newValue;
                logger.Info("prop.set SelectedFolder: {0}", this.selectedFolder);
                this.OnPropertyChanged(SelectedFolderProp);
                // Selecting the whole database without recursion searches at once (0 ms). Any
                // other folder waits 50 ms.
                bool skipDelay = newValue != null && newValue.IsEntireDb && !this.LoadRecursive;
                this.StartFolderContentSearch(skipDelay ? 0 : NormalFolderSelectDelay);
            }
        }

        public FolderContentSearchCollection FolderContentSearchFilters => this.folderContentSearchFilters;

        public ReadOnlyObservableCollection<RecentlyUsedFilter> RecentSearchFilters => new ReadOnlyObservableCollection<RecentlyUsedFilter>(this.recentSearchFilters);

        public FolderContentSearchResult FolderContentSearchResult
        {
            get => this.folderContentSearchResult;
            private set
            {
                // As with CurrentSnapshot, the replaced search result is disposed only after a
                // real change has been notified.
                FolderContentSearchResult obj2Dispose = this.folderContentSearchResult;
                if (!this.ChangeAndNotify(ref this.folderContentSearchResult, value, FolderContentSearchResultProp))
                    return;
                obj2Dispose?.Dispose();
            }
        }

        public FileInformation SelectedFile
        {
            get => this.selectedFile;
            set
            {
                // Only the null-to-null case is skipped. Setting the same non-null file again
                // still raises PropertyChanged.
                if (value == null && this.selectedFile == null)
                    return;
                logger.Debug("setting SelectedFile: " + value);
                this.selectedFile = value;
                this.OnPropertyChanged(SelectedFileProp);
            }
        }

        public ObservableCollection<object> MultiSelection
        {
            get => this.multiSelection;

            set
            {
                if (value == this.multiSelection)
                    return;
                // Replacing the whole collection notifies both properties. Changes inside the
                // collection are reported through MultiSelectionOnCollectionChanged instead.
                this.multiSelection = value;
                this.OnPropertyChanged(ftc => ftc.MultiSelection);
                this.OnPropertyChanged(IsMultiSelectionProp);
            }
        }

        /// <summary>
        /// A null collection yields false, because a lifted comparison with null is false.
        /// </summary>
        public bool IsMultiSelection => this.multiSelection?.Count > 1;

        /// <exception cref="NotSupportedException"> Set <c>true</c> while unlicensed! </exception>
        public bool LoadRecursive
        {
            get => this.loadRecursive;
            set
            {
                // Only switching recursion on is checked against the license. Switching it off
                // always works.
                if (value && !this.AppState.FeatureSet.FeatureRecursiveFilter)
                    throw new NotSupportedException("Your license does not include this feature!");
                // No search starts when the value is unchanged or no folder is selected.
                if (!this.ChangeAndNotify(ref this.loadRecursive, value, ftc => ftc.LoadRecursive) || this.SelectedFolder == null)
                    return;
                // Read as (on while the root placeholder is shown) or (off while the whole
                // database is selected). Both cases search at once. Any other change uses the
                // default 400 ms delay.
                if (value && (this.FolderContentSearchResult?.IsRootPlaceholder ?? false) || (this.SelectedFolder?.IsEntireDb ?? false) && !value)
                    this.StartFolderContentSearch(0);
                else
                    this.StartFolderContentSearch();
            }
        }

        public bool LoadFlaggedFilesOnly
        {
            get => this.loadFlaggedFilesOnly;
            set
            {
                if (!this.ChangeAndNotify(ref this.loadFlaggedFilesOnly, value, ftc => ftc.LoadFlaggedFilesOnly))
                    return;
                this.StartFolderContentSearch();
            }
        }

        public ImageCategoriesController Categories { get; }

        public AppState AppState
        {
            [DebuggerStepThrough] get { return this.appState; }
        }

        internal FolderTreeItem SelectedFolderTreeItem => this.selectedFolder;

        /// <summary>
        /// Nulling the deferred action and the filter collection makes later
        /// StartFolderContentSearch and ResetFolderContentSearchFilters(bool) calls return early.
        /// Disconnect also checks the filters for null.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.SelectedFile = null;
            this.Categories.AttachToSelection(null);
            this.Categories.DisconnectFromEvents();
            DisposableHelpers.DisposeAndSetNull(ref this.deferredFolderSearchStartAction);
            DisposableHelpers.DisposeAndSetNull(ref this.folderContentSearchFilters);
        }

        public void ReloadFull() { this.Reload(blockingWithoutStatistics: false, quickRefresh: false); }

        public void ReloadOutdatedStatisticsOnly() { this.Reload(blockingWithoutStatistics: false, quickRefresh: true); }

        /// <summary>
        /// Records the current filter state in the recent list, unless it equals the baseline, and
        /// then resets the filters. The StringBuilder collects a readable description that ends in
        /// "recursive" or "non-recursive".
        /// </summary>
        public void ResetFolderContentSearchFilters()
        {
            StringBuilder sb = new StringBuilder();
            XElement storage = this.CaptureFolderContentFilterState(sb);
            storage.Add(new XAttribute("recursive", this.LoadRecursive));
            if (!this.LoadRecursive)
                sb.Append("non-");
            sb.Append("recursive");
            if (!XNode.DeepEquals(storage, this.unfiltered))
            {
                // Matching is by deep XML equality, so re-recording a state moves its existing
                // entry to the front. For example, resetting states A, B and then A gives the list
                // [A, B], with the newer A entry on top.
                Func<RecentlyUsedFilter, bool> predicate = f => XNode.DeepEquals(f.Storage, storage);
                RecentlyUsedFilter rsf = new RecentlyUsedFilter(this, storage, sb.ToString());
                Action updateRecentFilters = () =>
                                             {
                                                 // Earlier updates never leave two equal entries, so
                                                 // SingleOrDefault finds at most one match to remove.
                                                 recentSearchFilters.SingleOrDefault(predicate)?.Let(f => recentSearchFilters.Remove(f));
                                                 recentSearchFilters.Insert(0, rsf);
                                                 // The list is capped at 10 entries by dropping the
                                                 // oldest ones from the end.
                                                 while (this.recentSearchFilters.Count > 10)
                                                     this.recentSearchFilters.RemoveAt(this.recentSearchFilters.Count - 1);
                                             };
                // The ObservableCollection is bound to the UI, so it is changed through the
                // dispatcher when there is one. With no dispatcher the change runs inline.
                if (this.AppState.Dispatcher != null)
                    this.AppState.Dispatcher.InvokeAsync(updateRecentFilters);
                else
                    updateRecentFilters();
            }

            this.ResetFolderContentSearchFilters(false);
        }

        /// <summary>
        /// The whole reset runs in one bulk scope. The setters and filter resets inside it don't
        /// start searches, and one search starts when the scope ends.
        /// </summary>
        public void ResetFolderContentSearchFilters(bool alsoResetSelectedFolderToRoot)
        {
            if (this.deferredFolderSearchStartAction == null)
                return;
            using (this.StartSearchFilterBulkUpdate())
            {
                this.LoadRecursive = false;
                this.LoadFlaggedFilesOnly = false;
                foreach (IFolderContentSearch filterItem in this.FolderContentSearchFilters)
                    filterItem.Reset();
                if (alsoResetSelectedFolderToRoot)
                    this.SelectedFolder = null;
            }
        }

        /// <summary>
        /// XElement.Parse throws on malformed or null Data.
        /// </summary>
        public Expression<Func<File, bool>> GetFileExpressionForStoredFilter(StoredFilter storedFilter, DoublePicsEntities context)
        {
            return this.GetFileExpressionForStoredFilter(XElement.Parse(storedFilter.Data), context);
        }

        public Expression<Func<File, bool>> GetFileExpressionForStoredFilter(XElement storage, DoublePicsEntities context)
        {
            // A throwaway filter collection is filled with the stored state, so the live filters
            // the user sees are not changed. It is disposed once the expression is built.
            using (var tmpFolderContentSearchFilters = this.BuildFolderContentSearchCollection())
            {
                // Any StartFolderContentSearch call made while the temporary filters are being
                // filled is ignored.
                Interlocked.Increment(ref this.skipStartFolderContentSearch);
                try
                {
                    // Storage with no child elements leaves the temporary filters at their
                    // defaults. The expression then reflects only those defaults.
                    if (storage != null && storage.Elements().Any())
                        tmpFolderContentSearchFilters.ApplyContentFilterState(storage); // NOTE: 'FolderContentSearchFilters.LoadRecursive' must not be applied! (ignored)
                    // A null folder means the capture is not limited to a selected folder.
                    return tmpFolderContentSearchFilters.CreateCapture(null).BuildFileFilter(context, true);
                }
                finally
                {
                    Interlocked.Decrement(ref this.skipStartFolderContentSearch);
                }
            }
        }

        public void MultiSelectionOnCollectionChanged(IEnumerable<FileInformationBase> removedItems, IEnumerable<FileInformationBase> addedItems)
        {
            // The removed and added items are only counted for the trace log.
            logger.Trace("MultiSelectionOnCollectionChanged: -{0} / +{1}", removedItems?.Count() ?? 0, addedItems?.Count() ?? 0);
            this.OnPropertyChanged(IsMultiSelectionProp);
            // Hands the categories controller a fixed ImmutableArray of the selected
            // FileInformation items, or null when nothing is selected. Later changes to the
            // observable selection don't change the array it holds.
            this.Categories.AttachToSelection(this.multiSelection?.Count > 0 ? this.multiSelection.OfType<FileInformation>().Let(us => { var b = ImmutableArray.CreateBuilder<FileInformation>(this.multiSelection.Count); b.AddRange(us); return b; }).ToImmutable() : (ImmutableArray<FileInformation>?)null);
        }

        /// <summary>
        /// Applies XML filter state to the live filters inside a bulk scope, so many filter changes
        /// lead to a single search.
        /// </summary>
        public void ApplyCapturedFolderContentFilterState([NotNull] XElement storage)
        {
            using (this.StartSearchFilterBulkUpdate())
            {
                this.FolderContentSearchFilters.ApplyContentFilterState(storage);
            }
        }

        /// <summary>
        /// Combines the current filters with the selected folder. It feeds the scan and repository
        /// sources.
        /// </summary>
        public SearchCapture CreateSearchCapture() { return this.FolderContentSearchFilters.CreateCapture(this.SelectedFolder); }

        /// <summary>
        /// Opens a bulk scope. Disposing the returned object ends it. Scopes may nest, and only the
        /// outermost one to end starts a search.
        /// </summary>
        internal IDisposable StartSearchFilterBulkUpdate()
        {
            Action onEnd = () =>
                           {
                               if (Interlocked.Decrement(ref this.skipStartFolderContentSearch) == 0)
                                   this.StartFolderContentSearch();
                           };
            Interlocked.Increment(ref this.skipStartFolderContentSearch);
            // Pushes any already scheduled search a day ahead, so it cannot fire while the bulk
            // update runs. The closing StartFolderContentSearch schedules it again with its normal
            // delay.
            this.deferredFolderSearchStartAction?.Defer(TimeSpan.FromDays(1));
            return DisposableHelpers.RunOnDispose(onEnd, false);
        }

        internal void Reload(bool blockingWithoutStatistics, bool quickRefresh)
        {
            // Makes bindings fetch the command again, so its CanExecute reflects the current
            // connection state.
            this.OnPropertyChanged(ftc => ftc.CreateServerUpdateJobCommand);
            SolriNixNullSafeEventHandlerFireHelper.Fire(this.Reloading, this);
            FolderTreeSnapshot fts = new FolderTreeSnapshot(this, blockingWithoutStatistics);
            // The old snapshot is disposed before the new one is stored. In between, selecting the
            // new snapshot starts the folder search with its short delay.
            this.CurrentSnapshot = null; // release ASAP
            // Happens while CurrentSnapshot is null, so the check for the ordering state in the
            // setter cannot block this selection.
            this.SelectedFolder  = fts;
            this.CurrentSnapshot = fts;
        }

        internal void NotifySnapshotLoaded(FolderTreeSnapshot snapshot)
        {
            // A snapshot that was replaced while it loaded is ignored, and Reloaded fires only for
            // the current one.
            if (snapshot != this.CurrentSnapshot) // outdated snapshot?
                return;
            SolriNixNullSafeEventHandlerFireHelper.Fire(this.Reloaded, this, snapshot);
        }

        /// <summary>
        /// Takes the controller back to an unconnected state. Clearing the snapshot disposes it,
        /// and SelectedFolder then falls back to the now-null snapshot, so it becomes null.
        /// </summary>
        internal void Disconnect()
        {
            this.SelectedFile = null;
            this.CurrentSnapshot = null;
            this.SelectedFolder = null;
            this.FolderContentSearchResult?.Dispose();
            this.OnPropertyChanged(ftc => ftc.CreateServerUpdateJobCommand);
            if (this.FolderContentSearchFilters == null)
                return;
            // The recording overload is used, so the filter state in use at disconnect is kept in
            // the recent list before each filter is disconnected.
            this.ResetFolderContentSearchFilters();
            foreach (IFolderContentSearch filterItem in this.FolderContentSearchFilters)
                filterItem.Disconnect();
        }

        internal void StartFolderContentSearch(double deferredMilliseconds = 400)
        {
            if (this.deferredFolderSearchStartAction == null)
                return;
            if (this.skipStartFolderContentSearch > 0)
                return;
            // When the root placeholder is already shown for the whole database without recursion,
            // a new search would only show the same thing, so the result is kept.
            if (this.FolderContentSearchResult?.IsRootPlaceholder ?? false)
            {
                if ((this.SelectedFolder?.IsEntireDb ?? false) && !this.LoadRecursive)
                {
                    logger.Trace("this.FolderContentSearchResult?.IsRootPlaceholder == true && this.SelectedFolder?.IsEntireDb == true && !this.LoadRecursive");
                    return;
                }
            }

            // The old result is disposed at once, before the delayed start replaces it.
            // FolderContentSearchResult keeps pointing to it until then.
            this.FolderContentSearchResult?.Dispose();
            this.deferredFolderSearchStartAction.Defer(TimeSpan.FromMilliseconds(deferredMilliseconds));
        }

        internal XElement CaptureFolderContentFilterState([CanBeNull] StringBuilder sb = null) {
            return this.FolderContentSearchFilters.CaptureFolderContentFilterState(sb);
        }

        /// <summary>
        /// Null is ignored. Otherwise the selection is set through AppState's task factory and then
        /// scrolled into view. SelectedFolderTreeItem is read after the set, so it shows the folder
        /// that actually got selected.
        /// </summary>
        internal void ChangeFolderSelectionByEngine(IFolderStatProvider fti, bool activated)
        {
            if (fti == null)
                return;
            this.AppState.SynchronizedTaskFactory.StartNew(() =>
                                                           {
                                                               logger.Debug("ChangeFolderSelectionByEngine [activated:{1}]: {0}", fti, activated);
                                                               this.SelectedFolder = fti;
                                                               this.AppState.UserFeedback.ScrollIntoView(this.SelectedFolderTreeItem, activated);
                                                           });
        }

        void DeferredFolderContentSearchStart()
        {
            FolderContentSearchResult fcsr = null;
            if (this.SelectedFolder != null && this.AppState?.ContextAccessor != null && this.CurrentSnapshot != null && this.CurrentSnapshot.LoadingStatus != FolderTreeSnapshot.Status.InLoadingPhaseI)
                fcsr = new FolderContentSearchResult(this, this.LoadRecursive, this.LoadFlaggedFilesOnly);
            fcsr?.StartLoading();
            this.FolderContentSearchResult = fcsr;
        }

        /// <summary>
        /// Builds a new collection with the default filters, owned by this controller. It is used
        /// for the live filters and for the temporary ones in GetFileExpressionForStoredFilter.
        /// </summary>
        FolderContentSearchCollection BuildFolderContentSearchCollection()
        {
            FolderContentSearchCollection fcsc = new FolderContentSearchCollection();
            fcsc.AddDefaultFilters(this);
            return fcsc;
        }

        void SaveCurrentFilter()
        {
            const string feedbackStr = "Save filter";
            StringBuilder sb  = new StringBuilder();
            // The filter state is captured once, before the name prompt, so the saved state
            // doesn't change while the dialog is open. Unlike reset captures, no recursive
            // attribute is added.
            XElement      xml = this.CaptureFolderContentFilterState(sb);
            string        name = string.Empty;
            StoredFilter  filter = null;
            // The callback runs against the database and returns null when the current user
            // already owns a filter with this name. Because it captures the name variable, each
            // retry checks the name just entered.
            Func<ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext, StoredFilter> callback = wc =>
                                                                                                                 {
                                                                                                                     User user = wc.Accessor.ConnectionData.CurrentUser;
                                                                                                                     if (wc.DB.Entry(user).Collection(u => u.Filters).Query().Any(x => x.Name == name))
                                                                                                                         return null;
                                                                                                                     StoredFilter newFilter = wc.DB.StoredFilters.Create()
                                                                                                                                                .Tee(sf =>
                                                                                                                                                     {
                                                                                                                                                         sf.Data = xml.ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);
                                                                                                                                                         sf.Description = sb.ToString();
                                                                                                                                                         sf.Name = name;
                                                                                                                                                         sf.User = user;
                                                                                                                                                         // Saved filters are marked visible to all users.
                                                                                                                                                         sf.VisibleForAll = true;
                                                                                                                                                     });
                                                                                                                     wc.DB.StoredFilters.Add(newFilter);
                                                                                                                     wc.DB.SaveChanges();
                                                                                                                     return newFilter;
                                                                                                                 };
            // Asks for a name again until an unused one is saved. Cancelling the prompt or the
            // progress run returns without saving. The ref name keeps the last entry in the box.
            while (true)
            {
                if (!this.AppState.UserFeedback.SimpleTextInputBox(feedbackStr, "Under which name should the filter be stored:", ref name))
                    return;
                if (!this.AppState.UserFeedback.RunWithProgress(pcb => this.AppState.ContextAccessor.ExecuteAgainstContext(pcb, out filter, callback)))
                    return;
                if (filter != null)
                    break;
                // Reached only when the name is already taken.
                this.AppState.UserFeedback.ShowInfoMessageBox(TitleOrCaption.Heading2, "This name is already in use.");
            }
            this.AppState.AddStoredFilter(new StoredFilterInfo(filter, this));
        }

        void UseAsFilesSource(FilesSource filesSource)
        {
            // The license check throws a WarningException when filtered search input is not
            // permitted.
            if (!this.AppState.FeatureSet.FeatureFilteredSearchInput)
                throw new WarningException("Not permitted by license!");
            // The selected folder and filters are captured now. Later changes in the tree don't
            // affect this source.
            filesSource.FilterProvider = this.CreateSearchCapture();
            this.AppState.UserFeedback.EnsureFilesSourcesVisible();
        }

        void ApplyRecentlyUsedFilter(RecentlyUsedFilter filter)
        {
            XElement storage = filter.Storage;
            // Both the filter state and recursion are applied inside one outer scope, so only one
            // search starts. The explicit bool cast needs the "recursive" attribute that every
            // reset capture adds.
            using (this.StartSearchFilterBulkUpdate())
            {
                this.ApplyCapturedFolderContentFilterState(storage);
                this.LoadRecursive = (bool)storage.Attribute("recursive");
            }
        }

        /// <summary>
        /// Stored filters have no recursive attribute, so the current recursion setting stays as it
        /// is.
        /// </summary>
        void ApplyStoredFilter(StoredFilterInfo filter)
        {
            XElement storage = XElement.Parse(filter.DataObj.Data);
            this.ApplyCapturedFolderContentFilterState(storage);
        }

        /// <summary>
        /// Needs both a live connection and the server-connection feature.
        /// </summary>
        bool CanExecuteCreateServerUpdateJob(object dummy) { return this.AppState.IsConnected && this.AppState.FeatureSet.FeatureServerConnection; }

        /// <summary>
        /// Builds a new server update job named after AppState.ForensicIdent, hands it to the
        /// user-feedback layer to prepare and runs it when accepted.
        /// </summary>
        void ExecuteCreateServerUpdateJob(object dummy)
        {
            NewServerDbUpdate job = new NewServerDbUpdate(this.AppState, null) {Name = this.AppState.ForensicIdent, DoObfuscate = true};
            if (this.AppState.UserFeedback.PrepareServerUpdateJob(job))
            {
                job.ExecuteDbUpdate();
            }
        }

        /// <summary>
        /// A snapshot of the filter state taken at a reset. It implements ICommand so that list
        /// entries can be bound directly as commands, and executing one applies the state through
        /// its owner.
        /// </summary>
        public sealed class RecentlyUsedFilter : ICommand
        {
            readonly FolderTreeController owner;
            /// <summary>
            /// Set when the entry is created. ToString shows it as a time of day.
            /// </summary>
            readonly DateTimeOffset timestamp = DateTimeOffset.Now;
            public RecentlyUsedFilter(FolderTreeController owner, XElement storage, string description)
            {
                this.owner = owner;
                this.Storage = storage;
                this.Description = description;
            }
            /// <summary>
            /// CanExecute is always true, so the event is never raised and handlers are not stored.
            /// </summary>
            event EventHandler ICommand.CanExecuteChanged
            {
                add { }
                remove { }
            }

            public string Description { get; }
            internal XElement Storage { get; }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter) { this.owner.ApplyRecentlyUsedFilter(this); }
            public override string ToString() { return $"filter state before reset @ {this.timestamp:T}"; }
        }
    }
}

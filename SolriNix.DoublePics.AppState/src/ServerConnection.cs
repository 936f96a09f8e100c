/*
 * Keeps one client-side link to the image-analysis server and turns what the server reports into
 * local state. A one-shot timer triggers ReloadStatus every 30 seconds, and the refresh command
 * can trigger it as well. ReloadStatus fetches server and job status and hands finished
 * integration partials to PrepareJobStatus, which writes outcomes to folders through TrackAsDone.
 * It then passes the mail-pickup list to the export objects. The doneJobs dictionary remembers the
 * last outcome applied per reference so that repeated reports cause no repeated writes, and it
 * doubles as the lock that guards the timer. The class also syncs stored filters, answers
 * integration-category lookups and implements IHashTreeStorage against the server.
 */
using SolriNix.Basal;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.CS.JobStatus;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST.Types.Categories;
using RestCategoryInfo = SolriNix.Public.DoublePics.REST.Types.Categories.CategoryInfo;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.Public.DoublePics.REST.Types.Status;
using SolriNix.VirtualFileSystem;
using SolriNix.WPF.Controls;
using LinqKit;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolriNix.DoublePics.AppState {
    public sealed partial class ServerConnection : PureNotifyPropertyChangedBase, IDisposable, IHashTreeStorage {
        /// <summary>
        /// Cached property accessor passed to ChangeAndNotify for IsLoadingStatus, which is set on
        /// every reload.
        /// </summary>
        private static readonly PropCache<ServerConnection, bool> IsLoadingStatusProp = Prop<ServerConnection, bool>(() => (ServerConnection sc) => sc.IsLoadingStatus);
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Last applied integration outcome per job reference, keyed "I:" plus a folder id, or
        /// "I:*" for the configuration-wide status; all access and all timer changes happen under a
        /// lock on this instance.
        /// </summary>
        private readonly Dictionary<string, IntegrationStatus> doneJobs = new Dictionary<string, IntegrationStatus>();
        /// <summary>
        /// Server-side description per local category; lookups below treat a missing entry or a
        /// null value as "not an integration category".
        /// </summary>
        private readonly Dictionary<Category, RestCategoryInfo> serverCategories = new Dictionary<Category, RestCategoryInfo>();
        /// <summary>
        /// Maps a category value's XmlId to the node path of the integration point it was created
        /// on.
        /// </summary>
        private readonly Dictionary<string, string> integrationPointNames = new Dictionary<string, string>();
        private Timer autoRefreshTimer;
        private StatusResult status;
        private Exception error;
        private ICollection<JobDirBySourceMachine> jobStatus;
        private bool isLoadingStatus;
        private DateTimeOffset? statusTimeStamp;
        /// <summary>
        /// If the communicator cannot be built, the error is kept in Error and the constructor
        /// returns early, so no outcomes are seeded and no timer is started.
        /// </summary>
        public ServerConnection(AppState appState, DoublePicsEntities context) {
            this.AppState = appState;
            try {
                this.Communicator = CreateCommunicator(appState.Configuration);
                this.RefreshStatusCommand = new DirectCommand(this.ExecuteReloadStatus, obj => !this.IsLoadingStatus);
            } catch (Exception ex) {
                logger.Error(ex, "ServerCommunicator-Setup failed: {0}", ex.Message);
                this.error = ex;
                this.Communicator = null;
            }
            if (this.Communicator == null) {
                return;
            }
            // Seeding from folders whose outcome is already stored means the first job report for
            // them matches doneJobs and is skipped instead of written again.
            foreach (long fId in context.Folders.Where(Folder.SuccessIntegrationExpression).Select(PrimaryKeys.Folder)) {
                this.doneJobs.Add("I:" + fId, IntegrationStatus.Success);
            }
            foreach (long fId in context.Folders.Where(Folder.FailedIntegrationExpression).Select(PrimaryKeys.Folder)) {
                this.doneJobs.Add("I:" + fId, IntegrationStatus.Failure);
            }
            var integrationStatus = appState.Configuration.IntegrationStatus.Value;
            if (integrationStatus == IntegrationStatus.Success || integrationStatus == IntegrationStatus.Failure) {
                this.doneJobs.Add("I:*", integrationStatus);
            }
            // The period is infinite, so the timer fires once after 30 seconds; TimerCallback
            // re-arms it after each reload, which prevents overlapping timer-driven reloads.
            this.autoRefreshTimer = new Timer(this.TimerCallback, this.Communicator.BaseUri, TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
        }
        public DirectCommand RefreshStatusCommand { get; }
        /// <summary>
        /// Every read returns a new command instance.
        /// </summary>
        public ICommand ResyncCategoriesCommand => new DirectCommand(this.ExecuteResyncCategories);
        public AppState AppState { get; }
        public bool IsLoadingStatus {
            get => this.isLoadingStatus;
            private set => this.ChangeAndNotify(ref this.isLoadingStatus, value, IsLoadingStatusProp);
        }
        public Exception Error {
            get => this.error;
            private set {
                // ChangeAndNotify reports whether the value actually changed, so HasError is
                // notified only on a real transition.
                if (this.ChangeAndNotify(ref this.error, value, (ServerConnection sc) => sc.Error)) {
                    this.OnPropertyChanged((ServerConnection sc) => sc.HasError);
                }
            }
        }
        public bool HasError => this.Error != null;
        public DateTimeOffset? StatusTimeStamp {
            get => this.statusTimeStamp;
            private set => this.ChangeAndNotify(ref this.statusTimeStamp, value, (ServerConnection sc) => sc.StatusTimeStamp);
        }
        public StatusResult Status {
            get => this.status;
            private set => this.ChangeAndNotify(ref this.status, value, (ServerConnection sc) => sc.Status);
        }
        public ICollection<JobDirBySourceMachine> JobStatus {
            get => this.jobStatus;
            private set => this.ChangeAndNotify(ref this.jobStatus, value, (ServerConnection sc) => sc.JobStatus);
        }
        internal NonPublicServerCommunicator Communicator { get; }
        public static NonPublicServerCommunicator CreateCommunicator(ConfigurationManager configuration) {
            NetworkCredential credential = null;
            if (!string.IsNullOrWhiteSpace(configuration.ServerUser.Value) && !string.IsNullOrWhiteSpace(configuration.ServerPassword.Value)) {
                credential = new NetworkCredential(configuration.ServerUser.Value, configuration.ServerPassword.Value);
            }
            return new NonPublicServerCommunicator(configuration.ServerUri.Value, LicenseInformation.Default?.VersionHolder) { Credentials = credential };
        }
        public void DumpCategoryContent(CatValInfo cvi, bool tryUseIntegrationManager = true) {
            this.DumpCategoryContent(cvi.XmlId, cvi.Category, cvi.Value, tryUseIntegrationManager);
        }
        public void DumpCategoryContent(CategoryValue cv, bool tryUseIntegrationManager = true) {
            this.DumpCategoryContent(cv.XmlId, cv.Category.Name, cv.Value, tryUseIntegrationManager);
        }
        /// <summary>
        /// A value tracked as an integration point opens the single remote integration category
        /// focused on that value; Single throws unless exactly one such category exists. Any other
        /// value falls through to the lazy server listing.
        /// </summary>
        public void DumpCategoryContent(string xmlId, string category, string value, bool tryUseIntegrationManager = true) {
            var appState = this.AppState;
            var ufb = appState.UserFeedback;
            if (tryUseIntegrationManager && this.integrationPointNames.ContainsKey(xmlId)) {
                var integrationCategory = appState.CategoryController.Categories.Single(ci => ci.IsRemoteIntegrationCategory);
                ufb.ManageIntegrationCategory(integrationCategory).FocusValue(xmlId);
                return;
            }
            // If fetching the slot ranges faults, reading rangesTask.Result rethrows inside the
            // continuation, so lazyFileLoader itself ends up faulted.
            var lazyFileLoader = this.Communicator.GetSlotRangesAsync(xmlId, null)
                .ContinueWith(rangesTask => ServerFileInfoLoader.BuildCollection(appState, rangesTask.Result));
            ufb.ShowLazyLoadingFileInfoDump(lazyFileLoader, $"Category: [{category}] {value}");
        }
        /// <summary>
        /// Taking the same lock as TimerCallback means the timer is never disposed in the middle of
        /// a Change call; after this runs, the field is null and the callback's null-conditional
        /// calls do nothing.
        /// </summary>
        public void Dispose() {
            lock (this.doneJobs) {
                DisposableHelpers.DisposeAndSetNull(ref this.autoRefreshTimer);
            }
        }
        #region IHashTreeStorage
        /// <summary>
        /// Any exception while resolving the storage name is swallowed and reported as "no storage
        /// file" by returning null.
        /// </summary>
        IHashStorageFile IHashTreeStorage.GetStorageFile(Byte[] hash) {
            string storageFilename;
            try {
                storageFilename = this.Communicator.GetHashTreeName(hash);
            } catch {
                return null;
            }
            return new ServerConnectedHashStorageFile(this.Communicator, storageFilename, hash);
        }
        /// <summary>
        /// The hash is passed by reference so the communicator can fill it in; the result is null
        /// when no hash comes back or the server gives an empty storage name.
        /// </summary>
        IHashStorageFile IHashTreeStorage.IntegrateAndReturnStorageLocation(StreamWithVfsSource input, bool move, ref Byte[] hash, params HashStorageSourceReference[] references) {
            if (references != null && references.Length != 0) {
                throw new ArgumentException("References not supported for REST-HashTree!");
            }
            string storageFilename = this.Communicator.IntegrateIntoHashTree(input, input.Source.Name, ref hash);
            if (hash != null && !string.IsNullOrEmpty(storageFilename)) {
                return new ServerConnectedHashStorageFile(this.Communicator, storageFilename, hash);
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Forgetting the reference makes the next report for it count as new, so its outcome is
        /// written again even if unchanged.
        /// </summary>
        internal void ResetIntegrationStatus(string refId) {
            lock (this.doneJobs) {
                this.doneJobs.Remove(refId);
            }
        }
        /// <summary>
        /// Test-and-set of IsLoadingStatus happens under a lock on the command, so a timer tick and
        /// a manual refresh cannot both reload; the later caller just returns. A null activeContext
        /// makes job outcomes go through ContextAccessor.
        /// </summary>
        internal void ReloadStatus(DoublePicsEntities activeContext) {
            this.CheckCommunicatorSet();
            lock (this.RefreshStatusCommand) {
                if (this.IsLoadingStatus) {
                    return;
                }
                this.IsLoadingStatus = true;
            }
            StatusResult newStatus = null;
            List<JobDirBySourceMachine> newStatusJobs = null;
            Stopwatch sw = Stopwatch.StartNew();
            try {
                this.RefreshStatusCommand.OnCanExecuteChanged(this.AppState.Dispatcher);
                // Expansion state is captured from the previous job list so that the UI keeps
                // expanded nodes after the reload; duplicate Source values would throw here and
                // end up in Error.
                var expandedCache = this.jobStatus.EmptyIfNull().ToDictionary(j => j.Source, j => j.IsExpanded);
                this.Error = null;
                newStatus = this.Communicator.GetStatus();
                try {
                    // A protocol mismatch is shown as a WarningException and stops the reload
                    // before job status is read, but the finally block still publishes newStatus
                    // together with a null job list.
                    newStatus?.CheckProtocolVersion();
                } catch (Exception ex) {
                    this.Error = new WarningException(ex.Message, ex);
                    return;
                }
                var status = this.Communicator.GetJobStatus();
                newStatusJobs = status?.Jobs;
                this.PrepareJobStatus(newStatusJobs, expandedCache, activeContext);
                this.TryImportServerExportResults(status?.MailPickup);
            } catch (Exception ex) {
                logger.Error(ex, "ReloadStatus failed: {0}", ex.Message);
                this.Error = ex;
            } finally {
                // Status and JobStatus are assigned even after a failure, so a failed reload
                // clears the job list and, if GetStatus itself failed, the status too.
                this.StatusTimeStamp = DateTimeOffset.Now;
                this.IsLoadingStatus = false;
                this.RefreshStatusCommand.OnCanExecuteChanged(this.AppState.Dispatcher);
                this.Status = newStatus;
                this.JobStatus = newStatusJobs;
                logger.Debug("reloaded in {0:n1} ms", sw.Elapsed.TotalMilliseconds);
            }
        }
        /// <summary>
        /// Requires a status with a named PrimaryDb. Server filters are matched to the current
        /// user's local filters by name, ignoring case; missing ones are created, and description
        /// and data are overwritten. Local filters absent on the server are left alone, and nothing
        /// is saved when the server returns no filters.
        /// </summary>
        internal void SynchronizeFilters(DoublePicsEntities context) {
            this.CheckPrimaryDbSet();
            var locUser = this.AppState.Connection.CurrentUser;
            var userId = locUser.UserId;
            var knownLocalFilters = context.StoredFilters.Where(sf => sf.UserId == userId).ToDictionary(sf => sf.Name, sf => sf, StringComparer.CurrentCultureIgnoreCase);
            var filters = this.Communicator.GetFilters(this.status.PrimaryDb);
            foreach (var filter in filters) {
                if (!knownLocalFilters.TryGetValue(filter.Name, out StoredFilter locFilter)) {
                    locFilter = context.StoredFilters.Create();
                    locFilter.Name = filter.Name;
                    locFilter.User = locUser;
                    // Adding the new filter to the lookup keeps a second server filter with the
                    // same name, differing only in case, from creating a duplicate local row.
                    knownLocalFilters.Add(filter.Name, locFilter);
                }
                locFilter.Description = filter.Description;
                locFilter.Data = filter.Definition.ToString();
            }
            if (filters.Count > 0) {
                context.SaveChanges();
            }
        }
        internal bool IsIntegrationCategory(Category category) {
            return this.serverCategories.TryGetValue(category, out var ci) && ci?.HasIntegrationPoints == true;
        }
        internal bool CategoryBuildsIntegrationPath(Category category) {
            return this.serverCategories.TryGetValue(category, out var ci) && ci?.BuildsIntegrationPath == true;
        }
        /// <summary>
        /// Throws KeyNotFoundException for a category with no server entry, so callers should check
        /// IsIntegrationCategory first.
        /// </summary>
        internal long GetIntegrationCategoryServerId(Category category) {
            return this.serverCategories[category].Id;
        }
        internal string GetIntegrationPointPath(string xmlId) {
            return this.integrationPointNames.TryGetValue(xmlId, out var path) ? path : null;
        }
        /// <summary>
        /// Passing a null point removes the mapping, so DumpCategoryContent will no longer route
        /// that value to the integration manager.
        /// </summary>
        internal void TrackCategoryValueCreatedOnIntegrationPoint(string xmlId, IntegrationPoint point) {
            if (point != null) {
                this.integrationPointNames[xmlId] = point.GetNodePath();
            } else {
                this.integrationPointNames.Remove(xmlId);
            }
        }
        /// <summary>
        /// The first error is stored as is, and the second is wrapped together with it. Later ones
        /// are appended to the existing aggregate, e.g. A, then B gives Aggregate(A, B), then C
        /// gives Aggregate(A, B, C).
        /// </summary>
        internal void TrackAdditionalError(Exception ex) {
            if (this.error == null) {
                this.Error = ex;
            } else if (!(this.error is AggregateException e)) {
                this.Error = new AggregateException(this.error, ex);
            } else {
                this.Error = new AggregateException(e.InnerExceptions.ConcatItem(ex));
            }
        }
        /// <summary>
        /// Copies the server category's settings onto a newly created entity, which this method
        /// does not add to the set. Categories with integration points always get ForceSpecific
        /// set.
        /// </summary>
        private static Category TransformCategory(RestCategoryInfo missingCategory, IDbSet<Category> categorySet) {
            var cat = categorySet.Create();
            cat.UniqueId = missingCategory.UniqueId;
            cat.Name = missingCategory.Name;
            cat.AllowMultiple = missingCategory.AllowMultiple;
            cat.Color = missingCategory.Color;
            cat.ForceSpecific = missingCategory.ForceSpecific || missingCategory.HasIntegrationPoints;
            cat.FreeTextInput = missingCategory.FreeTextInput;
            cat.NumpadToggle = missingCategory.NumpadToggle;
            cat.SortOrder = missingCategory.SortOrder;
            return cat;
        }
        private void ExecuteReloadStatus(object obj) {
            // Runs on the thread pool with no context, so any outcome writes go through
            // ContextAccessor.
            Task.Run(() => this.ReloadStatus(null));
        }
        /// <summary>
        /// Category sync and the controller reload share one context under a progress display, so
        /// the controller sees the synced rows.
        /// </summary>
        private void ExecuteResyncCategories() {
            this.AppState.UserFeedback.RunWithProgress(pcb =>
                this.AppState.ContextAccessor.ExecuteAgainstContext(pcb, wc => {
                    var context = wc.DB;
                    this.SynchronizeCategories(context);
                    this.AppState.CategoryController.Reload(context);
                }, DispatcherPriority.Normal));
        }
        /// <summary>
        /// Restores or defaults expansion per source machine (its own machine starts expanded) and
        /// links parents. It then applies finished integration partials that came from this
        /// database, in timestamp order.
        /// </summary>
        private void PrepareJobStatus(IReadOnlyCollection<JobDirBySourceMachine> jobs, Dictionary<string, bool> expandedCache, DoublePicsEntities activeContext) {
            if (jobs == null) {
                return;
            }
            foreach (var s in jobs) {
                if (!expandedCache.TryGetValue(s.Source, out bool isExpanded)) {
                    isExpanded = s.IsSelf;
                }
                s.IsExpanded = isExpanded;
                s.ConnectParents();
                // The final sort is by partial timestamp; because LINQ ordering is stable, ties
                // keep the job order from the first sort. Later outcomes for the same reference
                // therefore overwrite earlier ones.
                var orderedJobs = s.Jobs.OrderBy(ji => ji.NewestTimestamp).SelectMany(j => j.JobPartials).OrderBy(p => p.Timestamp);
                foreach (var j in orderedJobs) {
                    if ((j.IsDone || j.IsError) && j.SourceDbGuid != null && j.SourceDbGuid == this.AppState.DbGuid && j.SourceDbRef?.StartsWith("I:") == true) {
                        var newIntegrationStatus = j.IsDone ? IntegrationStatus.Success : IntegrationStatus.Failure;
                        lock (this.doneJobs) {
                            if (!this.doneJobs.TryGetValue(j.SourceDbRef, out IntegrationStatus trackedDoneJob)) {
                                trackedDoneJob = IntegrationStatus.Undefined;
                            }
                            // Unchanged outcomes are skipped, which is what keeps a 30-second poll
                            // from rewriting the database each time.
                            if (trackedDoneJob == newIntegrationStatus) {
                                continue;
                            }
                            // Stripping the "I:" prefix leaves a folder id such as "42" or the "*"
                            // marker that TrackAsDone expects; e.g. "I:42" reported done while
                            // tracked as Failure writes Success to folder 42 and then records it.
                            var id = j.SourceDbRef.Substring(2);
                            logger.Debug("tracking integration '{0}' as done ({1} -> {2}).", id, trackedDoneJob, newIntegrationStatus);
                            if (activeContext == null) {
                                this.AppState.ContextAccessor.ExecuteAgainstContext(FormattableStringFactory.Create("tracking {0} as done", j.SourceDbRef),
                                    wc => this.TrackAsDone(wc.DB, id, newIntegrationStatus),
                                    AsyncMode.CompleteLocally, DispatcherPriority.Normal);
                            } else {
                                this.TrackAsDone(activeContext, id, newIntegrationStatus);
                            }
                            // Recorded only after the write has been issued, still under the lock,
                            // so a concurrent reload cannot apply the same change twice.
                            this.doneJobs[j.SourceDbRef] = newIntegrationStatus;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Without a pickup list nothing happens. Otherwise the export list is read as a snapshot
        /// through the synchronized task factory and waited on, and each export receives a loader.
        /// The loader maps its expected job name to a pickup Guid and downloads that result.
        /// </summary>
        private void TryImportServerExportResults(IReadOnlyDictionary<string, Guid> mailPickup) {
            if (mailPickup == null) {
                return;
            }
            var exports = this.AppState.SynchronizedTaskFactory.StartNew(() => this.AppState.ServerExports?.ToArray()).Result;
            // The loader returns null when the job is not listed, when the download throws (only
            // logged), or when it returns no bytes; it never passes on an exception.
            Func<string, Tuple<byte[], Action>> jobLoader = expectedJobName => {
                if (!mailPickup.TryGetValue(expectedJobName, out var jobGuid)) {
                    return null;
                }
                byte[] raw;
                try {
                    raw = this.Communicator.GetJobResultZip(jobGuid);
                } catch (Exception ex) {
                    logger.Error(ex, "GetJobResultZip failed");
                    raw = null;
                }
                if (raw != null) {
                    return Tuple.Create<byte[], Action>(raw, null);
                }
                return null;
            };
            foreach (var e in exports.EmptyIfNull()) {
                e.Refresh(jobLoader);
            }
        }
        /// <summary>
        /// Stops the timer, reloads, then re-arms it for 30 seconds in finally, so a failing reload
        /// still schedules the next one; both timer calls share the lock with Dispose.
        /// </summary>
        private void TimerCallback(object state) {
            logger.Trace("timer callback in T#{0}", Environment.CurrentManagedThreadId);
            try {
                lock (this.doneJobs) {
                    this.autoRefreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
                this.ReloadStatus(null);
            } finally {
                lock (this.doneJobs) {
                    this.autoRefreshTimer?.Change(TimeSpan.FromSeconds(30), Timeout.InfiniteTimeSpan);
                }
            }
        }
        /// <summary>
        /// With "*" the configuration-wide status is set and all folders are affected. Otherwise
        /// the id is parsed as a folder key, where non-numeric input throws, and an unknown folder
        /// ends the method without touching any files. In both cases the HasServerSearchResult flag
        /// is then cleared on the affected files.
        /// </summary>
        private void TrackAsDone(DoublePicsEntities context, string id, IntegrationStatus integrationStatus) {
            IFolderFilterProvider folderFilterProvider;
            if (id != "*") {
                var locFolderId = long.Parse(id);
                var fo = context.Folders.SingleOrDefault(f => f.FolderId == locFolderId);
                if (fo == null) {
                    return;
                }
                folderFilterProvider = fo;
                fo.IntegrationStatus = integrationStatus;
                // Updates the loaded folder tree node so that the UI shows the new status without
                // a reload.
                this.AppState.FolderTreeController.CurrentSnapshot?.TryGetFolder(locFolderId)?.NotifyIntegrationStatusChanged();
            } else {
                this.AppState.Configuration.IntegrationStatus.Value = integrationStatus;
                folderFilterProvider = null;
            }
            var folderFilter = folderFilterProvider?.GetFolderFilter(true) ?? PredicateBuilder.True<Folder>();
            var hsrfFiles = context.Folders.Where(folderFilter).SelectMany(fo => fo.Files).Where(File.HasServerSearchResultFlagExpression);
            logger.Info("resetting HasServerSearchResult for {0:n0} files", hsrfFiles.Count());
            // Clears flags in batches of 1000 and saves after each batch. The query re-runs each
            // pass and only sees still-flagged files, and the loop ends once a save changes
            // nothing. For example, 2500 flagged files take passes of 1000, 1000 and 500, then an
            // empty pass that saves 0.
            do {
                foreach (var fi in hsrfFiles.Take(1000)) {
                    fi.HasServerSearchResult = false;
                }
            } while (context.SaveChanges() > 0);
        }
        private void CheckCommunicatorSet() {
            if (this.Communicator == null) {
                throw new InvalidOperationException("Communicator is null!");
            }
        }
        /// <summary>
        /// Beyond the presence checks, this rethrows a protocol-version mismatch, so filter sync
        /// never runs against an incompatible server.
        /// </summary>
        private void CheckPrimaryDbSet() {
            this.CheckCommunicatorSet();
            if (this.status == null) {
                throw new InvalidOperationException("There is no status to use!");
            }
            this.status.CheckProtocolVersion();
            if (string.IsNullOrEmpty(this.status.PrimaryDb?.Name)) {
                throw new InvalidOperationException("There is no PrimaryDb to use!");
            }
        }
        /// <summary>
        /// Fetches the integration point roots for the category from the primary database and walks
        /// them recursively, skipping nodes without a point. It returns folder id to node path; a
        /// null response gives an empty dictionary, and a repeated folder id would throw.
        /// </summary>
        private async Task<Dictionary<long, string>> LoadIntegrationPointPathsAsync(RestCategoryInfo category) {
            var pointRoots = await this.Communicator.GetIntegrationPointsAsync(category.Id, false, this.status.PrimaryDb).ConfigureAwait(false);
            return pointRoots.EmptyIfNull().GetRecursive(x => x.Children).Select(x => x.Point).NonNull().ToDictionary(p => p.FolderId, p => p.GetNodePath());
        }
    }
}

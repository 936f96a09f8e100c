/*
 * Keeps one process-wide set of search providers, found once by MEF composition, and runs searches
 * on behalf of one AppState. On first enumeration, each provider whose Controller is still null is
 * connected to this controller together with its export metadata. Every search started here gets a
 * token linked to a controller-wide source, so it can be cancelled alone or together with all
 * others. Running searches are tracked until a continuation on the synchronized scheduler removes
 * them, raises change notification and fires their completion event. Disconnect cancels and waits
 * for all searches before it disconnects the providers and both file sources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.ResultGenerators;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.Search
{
    [CLSCompliant(false)]
    public sealed partial class Controller : PureNotifyPropertyChangedBase, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static StaticInformation staticInformation;

        private SearchSetupBase selectedSearchProvider;

        /// <summary>
        /// Maps each running search to its linked token source and task; RunningSearches reports
        /// the count, and the continuation in StartNewSearch removes the entry when the task ends.
        /// </summary>
        private readonly IDictionary<SearchBase, Tuple<CancellationTokenSource, Task>> runningSearches = new Dictionary<SearchBase, Tuple<CancellationTokenSource, Task>>(); 

        /// <summary>
        /// Parent of every per-search token source; CancelAllRunningSearches cancels it and then
        /// replaces it, so that searches started later get a token that is not already cancelled.
        /// </summary>
        private CancellationTokenSource cancelAllRunning = new CancellationTokenSource();

        internal Controller(AppState appState)
        {
            this.AppState = appState;
            this.ScanSource = new FilesSource(this);
            this.RepoSource = new FilesSourceWithExclusion(this, this.ScanSource);
        }

        public IEnumerable<SearchSetupBase> AllSearchProviders
        {
            get
            {
                EnsureStaticInformation();
                foreach (var searchProvider in staticInformation.SearchProviders)
                {
                    if (searchProvider.Controller == null)
                    {
                        // The metadata comes from the same dictionary the providers were read
                        // from, so every provider has an entry.
                        searchProvider.ConnectToController(this, staticInformation.Dictionary[searchProvider]);
                    }
                }
                return staticInformation.SearchProviders;
            }
        }

        /// <summary>
        /// Cached once so that each RunningSearches change notification reuses the same expression.
        /// </summary>
        private static readonly System.Linq.Expressions.Expression<Func<Controller, int>> RunningSearchesExpression =
            c => c.RunningSearches;

        /// <summary>
        /// Falls back to the first provider in OrderPriority order; if no provider is exported at
        /// all, First throws InvalidOperationException.
        /// </summary>
        public SearchSetupBase SelectedSearchProvider
        {
            // never null
            get { return this.selectedSearchProvider ?? (this.selectedSearchProvider = this.AllSearchProviders.First()); }
            set { this.ChangeAndNotify(ref this.selectedSearchProvider, value, c => c.SelectedSearchProvider, true); }
        }

        public FilesSource ScanSource { get; }
        public FilesSourceWithExclusion RepoSource { get; }

        public AppState AppState { get; }

        public int RunningSearches
        {
            get { return this.runningSearches.Count; }
        }

        /// <summary>
        /// Composes a fresh StaticInformation from the given assemblies and only then publishes it,
        /// so readers never see a half-filled instance; calling it again replaces all provider
        /// instances.
        /// </summary>
        public static void Initialize(params Assembly[] assemblies)
        {
            using (var catalog = new AggregateCatalog(assemblies.Select(assembly => new AssemblyCatalog(assembly))))
            {
                using (var container = new CompositionContainer(catalog))
                {
                    var information = new StaticInformation();
                    // The ImportMany setter reads every Lazy.Value, so all providers are created
                    // here, before the container is disposed.
                    AttributedModelServices.ComposeParts(container, information);
                    staticInformation = information;
                }
            }
        }

        /// <summary>
        /// Disconnect ends by creating a new cancelAllRunning, and that new source is the one
        /// disposed here; afterwards the field is null.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Disconnect();
            DisposableHelpers.DisposeAndSetNull(ref this.cancelAllRunning);
        }

        internal Task StartNewSearch(SearchBase search)
        {
            // A linked source is cancelled either by RequestCancellation for this search or by
            // cancelAllRunning, which covers all searches.
            var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancelAllRunning.Token);
            var task = search.StartSearchAsync(cancelTokenSource.Token);
            // Dictionary.Add throws ArgumentException if the same search object is still running,
            // and by then its task has already started.
            this.runningSearches.Add(search, Tuple.Create(cancelTokenSource, task));
            this.OnPropertyChanged(RunningSearchesExpression);
            task.ContinueWith(
                tsk =>
                {
                    this.runningSearches.Remove(search);
                    this.OnPropertyChanged(RunningSearchesExpression);
                    // IsCompleted is also true for cancelled and faulted tasks, hence the extra
                    // checks; a task that ran to its end after cancellation was requested still
                    // reports false.
                    search.FireSearchCompleteEvent(tsk.IsCompleted && !tsk.IsCanceled && !tsk.IsFaulted && !cancelTokenSource.IsCancellationRequested);
                    // The source is disposed only after the completion state has been read from
                    // it.
                    DisposableHelpers.DisposeAndSetNull(ref cancelTokenSource);
                }, this.AppState.SynchronizedTaskScheduler);
            return task;
        }

        /// <summary>
        /// Does nothing for a search that is not running; with wait set it blocks the caller, and
        /// Task.Wait rethrows as AggregateException if the task was cancelled or faulted.
        /// </summary>
        internal void RequestCancellation(SearchBase searchBase, bool wait = false)
        {
            Tuple<CancellationTokenSource, Task> item;
            if (this.runningSearches.TryGetValue(searchBase, out item))
            {
                item.Item1.Cancel();
                if (wait)
                {
                    logger.Warn("waiting for canceled search: " + searchBase);
                    item.Item2.Wait();
                }
            }
        }

        internal void CancelAllRunningSearches()
        {
            // The field is null only after Dispose, so the null-conditional covers a call made
            // after that.
            this.cancelAllRunning?.Cancel();

            // Taken as an array so the wait does not depend on the dictionary, which the
            // continuations change as tasks finish.
            var tasksToAwait = this.runningSearches.Values.Select(x => x.Item2).ToArray();
            if (tasksToAwait.Length != 0)
            {
                logger.Info("waiting for " + tasksToAwait.Length + " cancelled tasks");
                try
                {
                    Task.WaitAll(tasksToAwait);
                }
                catch (AggregateException ex)
                {
                    // Searches that end cancelled or faulted are over all the same.
                    logger.Info(ex, "cancelled tasks ended with errors");
                }
            }
            DisposableHelpers.DisposeAndSetNull(ref this.cancelAllRunning);
            this.cancelAllRunning = new CancellationTokenSource();
        }

        internal void Disconnect()
        {
            // Searches are stopped first so that no running search still uses a provider or source
            // when they disconnect.
            this.CancelAllRunningSearches();
            foreach (var searchProvider in this.AllSearchProviders)
            {
                searchProvider.Disconnect();
            }
            this.ScanSource.Disconnect();
            this.RepoSource.Disconnect();
        }

        internal void Reload(DoublePicsEntities context)
        {
            foreach (var searchProvider in this.AllSearchProviders)
            {
                searchProvider.Reload(context);
            }
        }

        /// <summary>
        /// The static logger serves as a process-wide lock, so concurrent first uses compose only
        /// once; a direct call to Initialize does not take this lock.
        /// </summary>
        private static void EnsureStaticInformation()
        {
            lock (logger)
            {
                if (staticInformation == null)
                {
                    Initialize(Assembly.GetExecutingAssembly());
                }
            }
        }

        /// <summary>
        /// For each deleted id, removes the first StoredImageSearch whose Storage.SearchId matches;
        /// entries of other types are passed over.
        /// </summary>
        private void RemoveDeletedSearchResultsFromReloadableList(List<long> deletedImageSearchIds)
        {
            foreach (var prov in this.AllSearchProviders.OfType<ImageBasedSearchSetup>())
            {
                var list = prov.ReloadableSearchResults;
                if (list == null || list.Count == 0)
                    continue;
                foreach (long searchId in deletedImageSearchIds)
                {
                    var indexOf = -1;
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (!(list[i] is StoredImageSearch))
                            continue;
                        var ss = ((StoredImageSearch)list[i]).Storage;
                        if (ss.SearchId == searchId)
                        {
                            indexOf = i;
                            break;
                        }
                    }
                    if (indexOf >= 0)
                    {
                        list.RemoveAt(indexOf);
                    }
                }
            }
        }

        /// <summary>
        /// the composite container does not know about Export(SearchSetupBase)
        /// so we import stuff needed to set that info via reflection later
        /// </summary>
        private sealed class StaticInformation
        {
            /// <summary>
            /// Keys are the provider instances created during composition, and the values are their
            /// export metadata.
            /// </summary>
            public Dictionary<SearchSetupBase, ISearchExportMetaData> Dictionary { get; private set; }

            public IEnumerable<SearchSetupBase> SearchProviders
            {
                get
                {
                    // Sorted ascending by OrderPriority on every enumeration, so a provider with
                    // priority 1 comes before one with priority 5.
                    return this.Dictionary
                        .OrderBy(kv => kv.Value.OrderPriority)
                        .Select(kv => kv.Key);
                }
            }

            /// <summary>
            /// Write-only property that MEF fills with the ImportMany result; it exists only to
            /// build Dictionary.
            /// </summary>
            [ImportMany]
            [UsedImplicitly]
            [SuppressMessage("ReSharper", "UnusedMember.Local")]
            private IEnumerable<Lazy<SearchSetupBase, ISearchExportMetaData>> MefConnector
            {
                set
                {
                    this.Dictionary = value.ToDictionary(lazy => lazy.Value, lazy => lazy.Metadata);
                }
            }
        }
    }
}

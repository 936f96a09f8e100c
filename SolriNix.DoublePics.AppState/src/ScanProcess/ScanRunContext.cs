/*
 * Coordinates one scan run. The constructor links the caller's cancellation token, starts database
 * initialization on the context accessor, builds a bounded work queue and one worker per degree of
 * parallelism, and launches the video-probing and scene-detection helper processes. Producers call
 * Enqueue; each worker drains GetWorkQueueConsumingEnumerable and calls ProcessItemTask with its
 * bound scene-detection service. activeFolders and seenFolders let a caller wait for a folder that
 * is still in use, and ProcessDelayedItems commits per-folder bulk changes asynchronously, then
 * releases those waiters. Dispose completes the queue, stops the workers, and counts and disposes
 * items that were never taken.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Common.Hashing;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.VSD.ExternalProcess;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess {
	/// <summary>
	/// ContextAccessor operations ALLWAYS running syncronously, because many depend on each other and we do not want to create hopeless
	/// chaos with timestamp mixing.
	/// </summary>
	internal sealed class ScanRunContext : ScanProgress, IDisposable, IWorkerWithRespawningClientService<VideoProbingService, IVideoProbingServiceCallback, ScanRunContext> {
	    private readonly AppState appState;
		private readonly Guid uniqueId = Guid.NewGuid();
        private readonly object delayLock = new object();
		private readonly CancellationToken cancellationToken;

		/// <summary>
		/// Worker count comes from the license's DegreeOfParallelism, or from the processor count
		/// when there is no license info. It also sets the queue capacity (ten per worker) and the
		/// scene-detection process pool.
		/// </summary>
		private ScanWorkerThread[] workers = new ScanWorkerThread[LicenseInformation.Default == null ? Environment.ProcessorCount : LicenseInformation.Default.DegreeOfParallelism];
		/// <summary>
		/// A linked source lets SetCanceled cancel just this run, while cancelling the caller's
		/// token still stops it too.
		/// </summary>
		private CancellationTokenSource cancellation;

		// independent, as we need it while disposing the context!
		RespawnManager<VideoProbingService, IVideoProbingService, IVideoProbingServiceCallback, ScanRunContext> videoProbingRespawnManager;
		/// <summary>
		/// This manager receives the workers array, so each ScanWorkerThread is a client with its
		/// own connection. It is disposed last in Dispose.
		/// </summary>
		RespawnManager<SceneDetectionService, ISceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread> sceneDetectionRespawnManager;

		/// <summary>
		/// Set by ConnectionChanged and null while the probing service is disconnected.
		/// </summary>
		private IVideoProbingServiceCallback videoProbingServiceCallback;

		/// <summary>
		/// Bounded at workers × 10 (40 for 4 workers). Add blocks producers once it is full, which
		/// keeps them from running ahead of the workers.
		/// </summary>
		private BlockingCollection<FileProcessingData> workQueue;
		/// <summary>
		/// A null value means the folder is in use but nobody waits yet. The first waiter creates
		/// the event, and SetFolderDone sets it. Every access locks on this dictionary, which also
		/// guards seenFolders.
		/// </summary>
		private Dictionary<Folder, ManualResetEventSlim> activeFolders;
		/// <summary>
		/// Ids of every folder passed to SetFolderInUse during this run; entries are never removed.
		/// </summary>
		private HashSet<long> seenFolders;

        /// <summary>
        /// Items in delayed bulks that have been posted but not yet finished. It uses Interlocked
        /// because the async database callback decrements it on another thread.
        /// </summary>
        private int activeDelayedQueues;
        private int cancelledEnqueumentCounter;
		private int delayedItemsCount;

		/// <summary>
		/// HashSources, ExpectedFullHashBits, Patterns and ExpectedFullUsageBits are only set once
		/// Initialize has run, so callers must await dbInitializationTask before relying on them.
		/// Its result is the folder count.
		/// </summary>
		public ScanRunContext(AppState appState, CancellationToken cancelToken, out Task<int> dbInitializationTask) {
			// track amount and time of threads/processes, but only here, because in this case measurement is sufficiently high
			AnonymousAppUsageCollector.Track(TimingStat.ScanDuration, 1, workers.Length);

			cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
			cancellationToken = cancellation.Token;
			this.appState = appState;
			dbInitializationTask = ContextAccessor.ExecuteAgainstContextAsync(DbMessage.InitializingContext.Translate2FS(), Initialize, true, DispatcherPriority.Normal);
			workQueue = new BlockingCollection<FileProcessingData>(workers.Length * 10);
			activeFolders = new Dictionary<Folder, ManualResetEventSlim>();
			seenFolders = new HashSet<long>();
			for (int i = 0; i < workers.Length; i++) {
                workers[i] = new ScanWorkerThread(this, i + 1);
            }
            videoProbingRespawnManager = new RespawnManager<VideoProbingService, IVideoProbingService, IVideoProbingServiceCallback, ScanRunContext>("DoublePics", VersionHolder.InternalInstance.Version, this);
			videoProbingRespawnManager.StartRespawningProcesses(ProcessPriorityClass.AboveNormal);

            sceneDetectionRespawnManager = new RespawnManager<SceneDetectionService, ISceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread>("DoublePics", workers, VersionHolder.InternalInstance.Version);
			sceneDetectionRespawnManager.StartRespawningProcesses(ProcessPriorityClass.BelowNormal);
		}

		public override ICollection<ScanWorkerInfo> Workers => workers;

		// Propagation Accessors

		public ContextAccessor ContextAccessor => AppState.ContextAccessor;

		public AppState AppState => appState;

		public ReadOnlyCollection<Tuple<HashSource, IHashGenerator>> HashSources { get; private set; }

		public long ExpectedFullHashBits { get; private set; }

		public ICollection<KeyValuePair<Pattern, PatternInformation>> Patterns { get; private set; }

		public long ExpectedFullUsageBits { get; private set; }

		public bool IsCancellationRequested => cancellationToken.IsCancellationRequested;

		Guid IWorkerWithRespawningClientService<VideoProbingService, IVideoProbingServiceCallback, ScanRunContext>.UniqueId => uniqueId;

		/// <summary>
		/// Waits up to 30 seconds for the probing connection. It throws only when the run is not
		/// cancelled, so during cancellation it can return null.
		/// </summary>
		internal IVideoProbingServiceCallback VideoProbingServiceCallback {
			get {
				if (!videoProbingRespawnManager.WaitForConnection(this, TimeSpan.FromMinutes(0.5), cancellationToken) || videoProbingServiceCallback == null) {
					if (!cancellationToken.IsCancellationRequested) {
						throw new NullReferenceException("Could not get VideoProbingServiceCallback!");
					}
				}
				return videoProbingServiceCallback;
			}
		}

		internal int ActiveFolderCount {
			get {
				lock (activeFolders) {
					return activeFolders.Count;
				}
			}
		}

		/// <summary>
		/// A null workQueue marks an already disposed context, so a second call does nothing.
		/// CompleteAdding comes first so the workers' consuming loops end once the queue is empty;
		/// otherwise disposing the workers would block forever.
		/// </summary>
		void IDisposable.Dispose() {
			if (workQueue == null) {
				return;
			}

			workQueue.CompleteAdding();

			DisposableHelpers.DisposeAndSetNull(ref videoProbingRespawnManager);
			workers.DisposeAll();
			workers = null;
			this.OnPropertyChanged(src => src.Workers);

			// as we (respectively the workers) continue to change properties the housekeeping has to be done after we disposed the worker threads!
			ItemsPending = 0;

			// Whatever is still queued after the workers stop was never taken. Each item is
			// counted as cancelled in both the run and its folder counters, then disposed.
			IncCancellationCounter(workQueue.Count);
			foreach (var ipd in workQueue) {
				logger.Info("disposing unprocessed ipd: {0}", ipd.LongName);
				ipd.Folder.IncProcessingCancelled();
				ipd.DisposeExplicitly();
			}

			DisposableHelpers.DisposeAndSetNull(ref workQueue);
			DisposableHelpers.DisposeAndSetNull(ref cancellation);

			DisposableHelpers.DisposeAndSetNull(ref sceneDetectionRespawnManager);

			// logging tracking-messages in reverse order works better
			var pg = this;
			AnonymousAppUsageCollector.Track(TimingStat.ScanStatistics, 1, "P: {0} Q: {1} D:{2} I:{3} F:{4} C:{5}", pg.TotalProbed, pg.TotalQueued, pg.ItemsCompleted, pg.FramesExtracted, pg.ItemsFailed, pg.ItemsCanceled);
		}

		/// <summary>
		/// Pending is incremented before Add, so an item blocked on a full queue is already
		/// counted. On cancellation it is moved to the cancelled count and disposed, and false is
		/// returned; the caller must not use the item afterwards.
		/// </summary>
		public bool Enqueue(FileProcessingData ipd) {
			IncrementPending();
			try {
	    		workQueue.Add(ipd, cancellationToken);
	    		return true;
			} catch (OperationCanceledException) {
				IncCancellationCounter(1);
				logger.Info("disposing non-queuable ipd: {0}", ipd.LongName);
				ipd.DisposeExplicitly();
				Interlocked.Increment(ref cancelledEnqueumentCounter);
				return false;
			}
		}

		public void SetCanceled() {
			cancellation.Cancel();
		}

		public long GetNextFreeSlot(SlotNumberSource usage) {
			return AppState.Connection.GetNextFreeSlot(usage);
		}

		/// <summary>
		/// Only one bulk per call is handled. An empty bulk just marks completion. Otherwise the
		/// pending counter is raised and the bulk is posted under delayLock, so the increment and
		/// the post happen as one step relative to other workers.
		/// </summary>
		public void ProcessDelayedItems(DelayedChangeItemsForFolder bulk) {
			// ASSERTION: called by workerthread
			var count = bulk.ItemsCount;
			var folder = bulk.Folder;			
			Interlocked.Add(ref delayedItemsCount, count);
			
			// return after counting to be sure to update state afterwards
			if (count == 0) {
				if (bulk.FolderIsComplete) {
					SetFolderDone(bulk.Folder);
				}
				return;
			}

			int queued;
			lock (delayLock) {
				queued = Interlocked.Add(ref activeDelayedQueues, count);
				ContextAccessor.ExecuteAgainstContext(DbMessage.DelayedScanFolderHandling.Translate2FS(bulk.FolderIsComplete ? "done" : "active", count, folder.FolderId, folder.Name), wc => {
					try {
						// Each bulk runs in its own transaction and is committed only if Process
						// completes without throwing.
						using (var transaction = wc.DB.Database.BeginTransaction()) {
							bulk.Process(wc);
							transaction.Commit();
						}
						if (wc.DB.ShouldRebuildEntireContext(0)) {
							// The rebuild runs under a GUI update lock, so the UI is not refreshed
							// from a half-rebuilt context.
							using (AppState.CreateGuiUpdateLock("RebuildEntireContext (" + nameof(ProcessDelayedItems) + ")")) {
								wc.RebuildEntireContext();
							}
						}
					} finally {
						// Because this runs in finally, the counter is always restored and the
						// folder always released, even if Process or Commit throws, so waiters on
						// the folder are not left blocked.
						Interlocked.Add(ref activeDelayedQueues, -count);
						if (bulk.FolderIsComplete) {
							SetFolderDone(folder);
						}
					}
				}, AsyncMode.Async, DispatcherPriority.DataBind);
			}

			// Throttle on the total returned by Interlocked.Add. For example, 9,500 pending items
			// plus a bulk of 600 gives 10,100, which logs "10100 [9500+600]" and blocks this
			// worker until the accessor is idle at DataBind priority.
			if (queued >= 10000) {
				logger.Warn("too much active delayed queues ({0} [{1}+{2}]), waiting for all to complete...", queued, queued - count, count);
				ContextAccessor.WaitForIdle(DispatcherPriority.DataBind);
				logger.Info("... all pending delayed queues processed");
			}
		}

		/// <summary>
		/// The folder must be in activeFolders, because the indexer throws KeyNotFoundException
		/// otherwise. A null awaiter means nobody was waiting, so nothing is signalled.
		/// </summary>
		private void SetFolderDone(Folder folder) {
			ManualResetEventSlim awaiter;
			lock (activeFolders) {
				awaiter = activeFolders[folder];
				activeFolders.Remove(folder);
			}
			if (awaiter != null) {
				logger.Info("releasing awaiter for: {0}", folder);
				awaiter.Set();
			}
		}

		#region IWorkerWithRespawningClientService<VideoProbingService, IVideoProbingServiceCallback, ScanWorker>

		void IWorkerWithRespawningClientService<VideoProbingService, IVideoProbingServiceCallback, ScanRunContext>.ConnectionChanged(VideoProbingService boundService) {
			// Storing null on disconnect lets the VideoProbingServiceCallback getter detect the
			// missing connection.
			videoProbingServiceCallback = boundService == null ? null : boundService.Callback;
		}

		void IWorkerWithRespawningClientService<VideoProbingService, IVideoProbingServiceCallback, ScanRunContext>.ProcessDied(Exception exception) {
			logger.Error(exception, "VideoProbingService process crashed: {0}", exception.Message);
		}

		#endregion

		/// <summary>
		/// The two waits run one after the other, so the worst case is twice the given seconds.
		/// </summary>
		internal bool WaitForRespawningServicesConnected(int seconds) {
			logger.Debug("videoProbingRespawnManager.WaitAllForConnection");
			var videoProbingConnected = videoProbingRespawnManager.WaitAllForConnection(TimeSpan.FromSeconds(seconds));
			logger.Debug("sceneDetectionRespawnManager.WaitAllForConnection");
            var sceneDetectionConnected = sceneDetectionRespawnManager.WaitAllForConnection(TimeSpan.FromSeconds(seconds));

			return videoProbingConnected && sceneDetectionConnected;
		}

		/// <summary>
		/// Supplies this run's linked token, so processing stops on SetCanceled as well as on the
		/// caller's cancellation.
		/// </summary>
		internal void ProcessItemTask(FileProcessingData ipd, SceneDetectionService sds) {
			ProcessItemTask(ipd, sds, cancellationToken);
		}

		/// <summary>
		/// Each item goes to exactly one consuming worker. The enumeration blocks while the queue
		/// is empty and ends after CompleteAdding, once the queue is drained.
		/// </summary>
		internal IEnumerable<FileProcessingData> GetWorkQueueConsumingEnumerable() {
			return workQueue.GetConsumingEnumerable();
		}

		/// <summary>
		/// Pending changes are saved first. MD5 is always included, and other active sources only
		/// with the additional-hashes feature; sources without a generator are dropped. Summing the
		/// bitmasks gives the combined mask only while each is a distinct bit, e.g. 1 + 4 = 5.
		/// </summary>
		private int Initialize(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc) {
			wc.DB.SaveChanges();

			// allow to configure additional hashes (after the first one/MD5)
			var dbHashSources = (AppState.FeatureSet.FeatureAdditionalHashes ? wc.DB.HashSources.Where(hs => hs.Active || hs.Acronym == "MD5") : wc.DB.HashSources.Where(hs => hs.Acronym == "MD5"))
				.AsEnumerable()
				.Select(hs => Tuple.Create(hs, HashGenerators.GetHashGenerator(hs.Acronym)))
				.Where(t => t.Item2 != null)
				.ToList();

			HashSources = dbHashSources.AsReadOnly();
			ExpectedFullHashBits = dbHashSources.Sum(t => t.Item1.BitMask);

			var patterns = AppState.PatternsWithHandlers.ToArray();
			ExpectedFullUsageBits = patterns.Sum(kv => (long) kv.Key.BitMask);
			Patterns = patterns;

			Stopwatch watch = Stopwatch.StartNew();
			int totalFolders = wc.DB.Folders.Count();
			logger.Debug("found {0:n0} folders in DB [{1:n1} ms]", totalFolders, watch.Elapsed.TotalMilliseconds);

			watch.Restart();
			int existingCount = wc.DB.ChangeTracker.Entries<Folder>().Count();
			logger.Debug("{0:n0} folders already loaded [{1:n1} ms]", existingCount, watch.Elapsed.TotalMilliseconds);

			// If fewer folders are tracked than exist, all folders are loaded and JustExecute's
			// result is returned; otherwise the count is returned unchanged.
			if (existingCount != totalFolders) {
				return wc.DB.Folders.JustExecute(cancellationToken);
			}
			return totalFolders;
		}

	    internal bool WaitForSceneDetectionServiceCallbackReady(ScanWorkerThread worker) {
			return sceneDetectionRespawnManager.WaitForConnection(worker, TimeSpan.FromMinutes(0.5), cancellationToken);
		}

		/// <summary>
		/// Returns null when the folder is not active, so the caller may proceed. Otherwise the
		/// event is created by the first waiter and shared by all later waiters. seenBefore stays
		/// true even after the folder is done.
		/// </summary>
		internal ManualResetEventSlim CheckFolderInUse(Folder folder, out bool seenBefore) {
			ManualResetEventSlim awaiter;
			lock (activeFolders) {
				seenBefore = seenFolders.Contains(folder.FolderId);
				if (!activeFolders.TryGetValue(folder, out awaiter)) {
					return null;
				}
				if (awaiter == null) {
					// folder already in use, but noone waits for it, so retrieve the current wait handle for folder and start waiting 
					activeFolders[folder] = awaiter = new ManualResetEventSlim();
				}
			}
			return awaiter;
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException if the folder is already active, so a folder
		/// must be released before it is set in use again.
		/// </summary>
		internal void SetFolderInUse(Folder folder) {
			lock (activeFolders) {
				seenFolders.Add(folder.FolderId);
				// assign null-awaiter as long as no session is waiting
				activeFolders.Add(folder, null);
			}
		}

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}

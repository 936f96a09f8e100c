/*
 * Runs one duplicate-image search and turns its raw pair matches into stored and displayed groups.
 * A dedicated thread builds one SlotLoop per scan slot, listing the repo slots it must be compared
 * against. Several low-priority threads run the pattern comparisons. The consumer in
 * GenerateGroups receives the finished loops back in their original sequence order. Each loop's
 * hit group is written to the ImageSearchGroups table and, in live view, is also turned into an
 * ImageGroup and dispatched in batches. SlotLoop objects are pooled through a concurrent stack and
 * recycled by BackToCache once the consumer has taken their hit group.
 */
using DispatcherWatcher;
using DispatcherWatcher.Tools;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Customer;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Patterns;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Comparison;
using SolriNix.DoublePics.Core.DataModel;
using SolriNix.DoublePics.Core.Patterns;
using SolriNix.DoublePics.Core.Repo;
using SolriNix.DoublePics.CSTypes;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	/// <seealso cref="SolriNix.DoublePics.AppState.Search.ResultGenerators.ImageSearchResultGenerator{SolriNix.DoublePics.AppState.Search.Storage.StoredImageSearch}" />
	[CLSCompliant(false)]
	public partial class ImageSearchResultRun : ImageSearchResultGenerator<StoredImageSearch>
	{
		/// <summary>The <see cref="LoadedScanSlots" /> property key.</summary>
		private static readonly PropCache<ImageSearchResultRun, int?> LoadedScanSlotsProp = PureNotifyPropertyChangedBase.Prop<ImageSearchResultRun, int?>(() => isrr => isrr.LoadedScanSlots);

		/// <summary>The <see cref="LoadedRepoSlots" /> property key.</summary>
		private static readonly PropCache<ImageSearchResultRun, int?> LoadedRepoSlotsProp = PureNotifyPropertyChangedBase.Prop<ImageSearchResultRun, int?>(() => isrr => isrr.LoadedRepoSlots);

		/// <summary>The <see cref="ComparisonCount" /> property key.</summary>
		private static readonly PropCache<ImageSearchResultRun, long?> ComparisonCountProp = PureNotifyPropertyChangedBase.Prop<ImageSearchResultRun, long?>(() => isrr => isrr.ComparisonCount);

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Options copied from the setup at construction, so later changes to the setup do not
		/// affect a running search.
		/// </summary>
		private readonly bool skipFalsePositiveMistakes;
		private readonly bool skipFalsePositiveSeries;
		private readonly bool skipMd5EqualFiles;
		private readonly bool compareImagesInSameFile;
		private readonly bool ignoreNonexistingFiles;
		/// <summary>
		/// Captured scan and repo scopes; GenerateGroups must call Initialize on it before
		/// ScanScope or RepoScope are read.
		/// </summary>
		private readonly ScanRepoCapture src;
		/// <summary>
		/// True when the optimizer is a ThumbDiffQueryOptimizer. This inverts the meaning of a
		/// comparison result, disables the false-positive lookup and the MD5 and same-file filters,
		/// and remaps TwoEquals3 hit scopes when hits are stored.
		/// </summary>
		private readonly bool thumbDiffMode;
		/// <summary>
		/// Translated format text used as the description of each false-positive database query,
		/// with scan and repo slot numbers as its two arguments.
		/// </summary>
		private readonly string falsePositiveContextAccessorFormatString;
		/// <summary>
		/// Collects the primary slot number of every group created by CreateDispatchableImageGroup.
		/// </summary>
		private readonly HashSet<long> sequentialPrimarySlots;
		/// <summary>
		/// Backing fields stay null until the scan or repo list is loaded, or until the first batch
		/// reports a comparison count.
		/// </summary>
		private int? loadedScanSlots;
		private int? loadedRepoSlots;
		private long? comparisonCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="ImageSearchResultRun" /> class.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <param name="setup">The setup.</param>
		/// <param name="options">The options.</param>
		/// <param name="optionsXml">The options XML.</param>
		/// <param name="sis">The sis.</param>
		internal ImageSearchResultRun(ImageBasedSearch target, ImageBasedSearchSetup setup, StoredOptions options, [NotNull] string optionsXml, StoredImageSearch sis) : base(target, sis)
		{
			// All setup values are copied before the asynchronous entity creation starts, so the
			// closure below only reads fields of this instance.
			StoreDescription = setup.StoreDescription;
			IsLiveView = setup.LiveView;
			skipFalsePositiveMistakes = setup.SkipFalsePositiveMistakes;
			skipFalsePositiveSeries = setup.SkipFalsePositiveSeries;
			skipMd5EqualFiles = setup.SkipMd5EqualFiles;
			compareImagesInSameFile = setup.CompareImagesInSameFile;
			ignoreNonexistingFiles = setup.IgnoreNonexistingFiles;
			src = setup.CaptureScanRepo();
			CurrentOptions = options;
			// Translated once here rather than once per compared pair in IsFalsePositive.
			falsePositiveContextAccessorFormatString = DbMessage.DbGetFalsePositiveKind.Translate();
			sequentialPrimarySlots = new HashSet<long>();
			// Thumb-diff mode is derived from the optimizer's runtime type, not from a setup flag.
			thumbDiffMode = options.Optimizer is ThumbDiffQueryOptimizer;

			// start async creation of DB entity
			AppState.ContextAccessor.ExecuteAgainstContextAsync(FormattableStringFactory.Create("create ImageSearch entity"), context =>
			{
				// Runs asynchronously at Send priority. The continuation stores the saved
				// ImageSearch entity in sis.Storage, where the group-writing and completion code
				// later reads it through Storage.
				var newEntity = context.DB.ImageSearches.Create();
				newEntity.Description = StoreDescription;
				newEntity.Started = DateTime.UtcNow;
				newEntity.User = AppState.Connection.CurrentUser;
				newEntity.OptionsXml = optionsXml;
				context.DB.ImageSearches.Add(newEntity);
				context.DB.SaveChanges();
				return newEntity;
			}, false, DispatcherPriority.Send).ContinueWith(task => sis.Storage = task.Result);
		}

		public override string StoreDescription { get; }

		/// <summary>
		/// Gets a value indicating whether this instance can pause.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance can pause; otherwise, <c>false</c>.
		/// </value>
		public override bool CanPause => true;

		public override bool IsLiveView { get; }

		/// <summary>
		/// Gets the scan slot count.
		/// </summary>
		public int? LoadedScanSlots
		{
			get => loadedScanSlots;
			// Setters go through ChangeAndNotify with the static property keys above, so bound
			// views observe count changes made during loading.
			private set => this.ChangeAndNotify(ref loadedScanSlots, value, LoadedScanSlotsProp);
		}

		/// <summary>
		/// Gets the repo slot count.
		/// </summary>
		public int? LoadedRepoSlots
		{
			get => loadedRepoSlots;
			private set => this.ChangeAndNotify(ref loadedRepoSlots, value, LoadedRepoSlotsProp);
		}

		/// <summary>
		/// Gets the overall comparison count.
		/// </summary>
		public long? ComparisonCount
		{
			get => comparisonCount;
			private set => this.ChangeAndNotify(ref comparisonCount, value, ComparisonCountProp);
		}

		public override StoredOptions CurrentOptions { get; }

		/// <summary>
		/// Generates the groups.
		/// </summary>
		public override void GenerateGroups()
		{
			// prepare descriptor for MemoryAccessor storing
			src.Initialize(AppState, CancelToken);
			// The false-positive table is only checked when something will use it: live view shows
			// the false-positive kind, and the skip options filter on it. Thumb-diff mode never
			// checks it.
			var anyFalsePositiveMode = skipFalsePositiveMistakes || skipFalsePositiveSeries;

			// check if there could be false positive entries in search results, only create MemoryAccessors if necessary
			if ((IsLiveView || anyFalsePositiveMode) && !thumbDiffMode)
			{
				// The result decides whether IsFalsePositive queries the database for every
				// matching pair; when it stays false, no per-pair query is made.
				Target.CouldContainFalsePositives = AppState.ContextAccessor.ExecuteAgainstContext($"determine CouldContainFalsePositives", context =>
				{
					Func<DoublePicsEntities, Expression<Func<File, bool>>> scanScope = src.ScanScope;
					// Without an explicit repo scope, the unexcluded repo scope is checked
					// instead.
					Func<DoublePicsEntities, Expression<Func<File, bool>>> repoScope = src.RepoScope ?? src.UnexcludedRepoScope;
					// cover repo scope because IsSameSearch must differ based CouldContainFalsePositives in repo search
					var result = CheckForFalsePositives(context.DB, scanScope);
					// The repo scope is only checked when the scan scope had no false positives
					// and is a different delegate; the same delegate would give the same answer.
					if (!result && repoScope != scanScope)
						result = CheckForFalsePositives(context.DB, repoScope);
					return result;
				}, DispatcherPriority.Normal);
			}

			var success = false;
			// groupNr is passed by reference into CreateDispatchableImageGroup and counts only
			// groups that were actually written, not every slot loop that had a hit.
			var groupNr = 0; // stores actual number of valid groups produced
			var hitCount = 0; // stores actual number of valid hits produced
			long totalCompareCount = 0;
			// Pool of reusable SlotLoop objects. The producer pops from it through TryPop, and
			// BackToCache pushes loops back after the consumer has read them.
			var preparedSlotLoops = new ConcurrentStack<SlotLoop>();
			try
			{
				var lastCatch = Stopwatch.StartNew();
				var hitGroups = new List<ImageGroup>(64);
				var hitsInBlock = 0;

				// this iterator does parallel processing in CompareThread and TemplateThread, bt always returns results in SlotLoop.SequentialNumber order
				// when iterating big part was already processed => enum value will arrive relatively fast
				var compareCounterMultiplicator = CurrentOptions.Options.GetCompareCounterMultiplicator();
				// Loops arrive strictly by SequentialNumber even though they are compared in
				// parallel, so groups are numbered in scan-slot order.
				foreach (var slotLoop in GetParallelProcessedSlotLoops(preparedSlotLoops.TryPop, preparedSlotLoops.Push))
				{
					if (slotLoop == null)
						break; // not interested in main loop canceled in producer thread

					// Raw pair comparisons are scaled by the options' multiplier before being
					// summed for display and statistics.
					totalCompareCount += slotLoop.CompareCount * compareCounterMultiplicator;
					// A batch is flushed when it is older than 750 ms, holds more than 128 hits,
					// or holds 64 groups. For example, 64 two-image groups reach the group limit
					// before the hit limit. Progress and comparison count are only published at
					// flush time.
					if (lastCatch.ElapsedMilliseconds > 750 || hitsInBlock > 128 || hitGroups.Count == 64)
					{
						// repaint of Grid and SearchGroupList should not occur faster than 2x per second, by measuring lastBlockDispatching time the dispatched block can be kept within some ms range
						Target.DispatchHitGroups(hitGroups);
						hitGroups = new List<ImageGroup>(64);
						hitsInBlock = 0;
						TargetBase.ProgressPercent = slotLoop.ProgressPercent;
						ComparisonCount = totalCompareCount;
						lastCatch.Restart();
					}

					// The hit group is read before BackToCache, because BackToCache sets HitGroup
					// to null and returns the loop to the pool.
					var hg = slotLoop.HitGroup;
					slotLoop.BackToCache();
					// When more than 5000 idle loops have piled up in the pool, it is emptied so
					// they can be collected; the producer then creates new SlotLoop objects when
					// the pool is empty.
					if (preparedSlotLoops.Count > 5000) preparedSlotLoops.Clear(); // cleanup period, normally backToCacheProc will push each hit item to mainStack

					// special case: some directly false positive (uncutted corners detected as "2") matches are useful for checking search options, but should not be stored in DB
					if (hg == null)
						continue;

					// The single-pass block lets a null group end this loop's work with break
					// without leaving the enclosing foreach.
					do
					{
						var ig = CreateDispatchableImageGroup(hg, ref groupNr);
						if (ig == null)
							break;

						hitGroups.Add(ig);
						var cnt = ig.InternalList.Count;
						hitsInBlock += cnt;
						hitCount += cnt;
					}
					while (false);
				}

				// The final count is published even when the run was cancelled, but the last
				// partial batch is only dispatched on success.
				ComparisonCount = totalCompareCount;
				success = !CancelToken.IsCancellationRequested;
				// save results collected so far
				if (success)
					Target.DispatchHitGroups(hitGroups);

				// set late because far in the past there were some cases where Progressbar did not complete to 100% (QueryPerformanceCounter bug?)
				TargetBase.ProgressPercent = 1;
			}
			catch (OperationCanceledException oce)
			{
				// Cancellation thrown from the consumer or from the iterator ends the run with
				// success still false; the finally block still records completion.
				logger.Warn(oce, "canceled foreach by ex: {0}", oce.Message);
			}
			finally
			{
				// usage statistics
				AnonymousAppUsageCollector.Track(TimingStat.SearchRunGenerateGroups, 1, "#{0} (s:{1}) G:{2} H:{3} TC:{4}", TargetBase.InstanceNumber, success, groupNr, hitCount, totalCompareCount);

				// quit all CompareThreads
				preparedSlotLoops.Clear();  // empty concurrent stack enabling quick stop of all sub threads

				// The optimizer is told the run has ended, whether or not it succeeded.
				if (CurrentOptions.Optimizer != null)
					CurrentOptions.Optimizer.NotifySearchCompleted();

				// save information about success
				var storedSearch = Storage;
				// Writes the outcome, the end time, and clears RunningSearch on the stored search.
				// This runs in finally, so a cancelled or failed run is also marked as ended.
				AppState.ContextAccessor.ExecuteAgainstContext(DbMessage.DbMarkAsCompleted.Translate2FS(storedSearch.Storage.Description), context => { storedSearch.Storage.CompletedSuccessfully = success; storedSearch.Storage.Ended = DateTime.UtcNow; storedSearch.RunningSearch = null; context.DB.SaveChanges(); }, default(AsyncMode), DispatcherPriority.Normal);
			}
		}

		/// <summary>
		/// Adds the usage statistics start information.
		/// </summary>
		/// <param name="sb">The sb.</param>
		protected internal override void AddUsageStatisticsStartInfo(StringBuilder sb)
		{
			// {0}: compareImagesInSameFile, {1}: skipFalsePositiveMistakes, {2}: skipFalsePositiveSeries, {3}: skipMd5EqualFiles, {4}: IsLiveView, {5}: ignoreNonexistingFiles
			sb.AppendFormat("LV:{4} ChFiEx:{5} CoImgISaFi:{0} SkFaPoMi:{1} SkFaPoSe:{2} SkMd5Eq:{3} ", compareImagesInSameFile, skipFalsePositiveMistakes, skipFalsePositiveSeries, skipMd5EqualFiles, IsLiveView, ignoreNonexistingFiles);
			// The subclass flags are appended before the base class information; the format
			// placeholders are ordered so that LV appears first.
			base.AddUsageStatisticsStartInfo(sb);
		}

		/// <summary>
		/// Creates dispatchable image group by collecting data from DB. This method must be called in AppState.InvokeAsync context.
		/// </summary>
		/// <param name="hg">The hit group without missing slot attributes.</param>
		/// <param name="groupNumber">The group number (set value is increased and returned only if a new group is created)</param>
		/// <returns><see cref="ImageGroup" /> to post to UI thread, if created on a background task or null if searched was canceled.</returns>
		private ImageGroup CreateDispatchableImageGroup(InternalHitGroup hg, ref int groupNumber)
		{
			// return from this fullfilled request
			if (TargetBase.WaitIfPausedReturnCancelstate())
				return null;

			// abort evaluation if dongle has been removed
			var lic = LicenseInformation.Default?.License;
			// A dongle-bound license whose dongle is no longer present ends the whole run. The
			// exception leaves the consumer loop in GenerateGroups, and the finally block there
			// still runs.
			if (lic != null && lic.IsDongled() && !lic.CheckDonglePresent())
				throw new DongleRemovedException(string.Format("{0}", lic.DongleID), "License dongle has been removed!") { Source = "DONGLE" };

			// because of the various kinds of empty group definitions, pre-checking the number of hit slots is important
			var patternHitOnly = ((hg.Count == 2) && (hg[1].HitScope == HitScope.Flippable));

			// Distinct slot numbers. A group of the scan entry plus one Flippable hit contains the
			// same slot twice, so it has one distinct slot and is only kept through
			// patternHitOnly.
			var allSlots = new HashSet<long>(hg.Select(ih => ih.SlotNumber));
			if (allSlots.Count < 2 && !patternHitOnly)
				return null;

			// if there are more than 2 difference slots (as there are 0..n false positives in AllFiles, it may be not expanded to 3 members)
			var groupNr = ++groupNumber;
			// load image and file descriptors from database and write group entities to DB
			var imageSlots = AppState.ContextAccessor.ExecuteAgainstContext(DbMessage.DbCreateGroupDescriptors.Translate2FS(groupNr), context =>
			{
				// create search group entity collection to be stored in DB
				var search = Storage; // keep TableLock time in DB interaction thread low by using local (closure) value which has been loaded by search
				// Running index across all chunks, so IndexInGroup goes 0, 1, 2 … over the whole
				// group. Its final value is the member count passed to IncStatistics.
				var indexInGroup = 0;
				// Rows are saved every 1000 hits, and ToChunks receives the cancel token, so very
				// large groups are written in parts.
				foreach (var chunk in hg.ToChunks(1000, CancelToken))
				{
					foreach (var hit in chunk)
					{
						if (!allSlots.Contains(hit.SlotNumber))
							continue;

						var isg = context.DB.ImageSearchGroups.Create();
						isg.GroupNumber = groupNr;
						isg.SlotNumber = hit.SlotNumber;
						// In thumb-diff mode, TwoEquals3 is stored as
						// FlippableIgnoredInThumbDiffMode; the same mapping is applied to the
						// ImageHit below, so database and view agree.
						isg.HitScope = (thumbDiffMode && hit.HitScope == HitScope.TwoEquals3) ? HitScope.FlippableIgnoredInThumbDiffMode : hit.HitScope;
						isg.IndexInGroup = indexInGroup++;
						isg.TotalDifference = hit.TotalDifference;
						isg.Orientation = hit.Orientation;
						search.Storage.Groups.Add(isg);
					}
					context.DB.SaveChanges();
				}

				// statistics in header
				search.IncStatistics(indexInGroup, 1);

				// Outside live view, the group rows are already saved; the first hit's slot is
				// recorded and null is returned, so no ImageGroup is built. The group number has
				// still been used.
				if (!IsLiveView) // live view -> slots will be loaded by output window, so this thread just returns flag for output image conten creation
				{
					sequentialPrimarySlots.Add(hg[0].SlotNumber);
					return null;
				}

				// prepare output collection
				var loadedSlots = TargetBase.LoadImagesAndFiles(context.DB, allSlots, CancelToken, ignoreNonexistingFiles);
				// In live view, the images and files of all distinct slots are loaded in the same
				// database context. A cancel during loading yields null, which ends group
				// creation.
				return CancelToken.IsCancellationRequested ? null : loadedSlots;
			}, DispatcherPriority.DataBind);

			// Slots that could not be loaded, for example missing files when
			// ignoreNonexistingFiles is set, can leave fewer than two images; such a group is not
			// dispatched even though its rows were saved.
			if (imageSlots == null || (imageSlots.Count < 2 && !patternHitOnly))
				return null;

			// now transform to Search Hits
			// asynchron dispatching to UI thread: create hit entities with container references
			var lookup = imageSlots.ToDictionary(slot => slot.SlotNumber);
			var searchHitGroup = new ImageGroup(imageSlots.Count, groupNumber, Target);
			// Only the first hit in hg is added to sequentialPrimarySlots.
			var primaryPending = true; // QueryOptimizers sort internal collection so first one does not mean scan slot

			foreach (var hit in hg)
			{
				if (primaryPending)
				{
					sequentialPrimarySlots.Add(hit.SlotNumber);
					primaryPending = false;
				}
				if (lookup.TryGetValue(hit.SlotNumber, out var slot))
				{
					// Reading Result blocks until that pair's false-positive query has finished. A
					// hit without a query task gets FalsePositiveKind.None. Hits whose slot was
					// not loaded are dropped from the view group.
					var newImageHit = new ImageHit(Target, (thumbDiffMode && hit.HitScope == HitScope.TwoEquals3) ? HitScope.FlippableIgnoredInThumbDiffMode : hit.HitScope, slot, searchHitGroup, hit.TotalDifference, hit.Orientation, hit.FalsePositiveKind?.Result ?? FalsePositiveKind.None);
					searchHitGroup.InternalList.Add(newImageHit);
				}

				// set in all cases because item is already created
				hit.Dispose();
			}

			// Called only after every hit has been added to the group.
			searchHitGroup.EnsurePrimaryFileAssigned(true);

			return searchHitGroup;
		}

		/// <summary>
		/// Loads the slot loops <see cref="SlotLoop" /> and compares the scan slot to all hit candidates in repo slot loop parallel.
		/// </summary>
		/// <param name="slotLoopCache">Supplies pooled instances of slot loop objects for internal usage.</param>
		/// <param name="backToCacheProc">Callback procedure used to store reusable <see cref="SlotLoop" /> objects.</param>
		/// <returns>
		/// processed <see cref="SlotLoop" />s in sequential order or
		///   null (loop should be finished by consumer)
		/// </returns>
		/// <exception cref="System.OperationCanceledException">canceled compareThread</exception>
		private IEnumerable<SlotLoop> GetParallelProcessedSlotLoops(ProducerTryGet<SlotLoop> slotLoopCache, Action<SlotLoop> backToCacheProc)
		{
			// Without license information, two compare threads run. The bounded queues hold 64
			// loops per thread, for example 128 with the default of two, which limits how far the
			// producer can run ahead.
			var degreeOfParallelism = LicenseInformation.Default?.DegreeOfParallelism ?? 2;
			var preparedLoopsCounter = degreeOfParallelism * 64;
			var preparedLoops = new BlockingCollection<SlotLoop>(preparedLoopsCounter);
			var stopThreads = CancellationTokenSource.CreateLinkedTokenSource(CancelToken);

			#region start loopsPrepareProducer task
			// collecting slot loops and RepoLoopItems in slot sequence order as basis for parallel processing
			var loopPrepareThread = new Thread(() =>
			 {
				 try
				 {
					 var count = 0;
					 // Producer thread: it pulls slot loops from CreateSlotLoops and blocks on
					 // TryAdd while the queue is full, until space frees up or the token is
					 // cancelled.
					 foreach (var slotLoop in CreateSlotLoops(slotLoopCache, backToCacheProc))
					 {
						 if (slotLoop == null)
							 break; // cancel signal

						 // TryAdd with timeout -1 waits without limit, but it still throws
						 // OperationCanceledException when the token is cancelled; the catch below
						 // handles that.
						 if (CancelToken.IsCancellationRequested || !preparedLoops.TryAdd(slotLoop, -1, stopThreads.Token))
							 break;

						 count++;
					 }
					 logger.Info("IBS#{0}: all slot loops ({1}) prepared and added to queue", InstanceNumber, count);
				 }
				 catch (OperationCanceledException)
				 {
					 // CompleteAdding in the finally block is what lets the compare threads'
					 // consuming loops end, whether the producer finished, broke off or was
					 // cancelled.
					 logger.Info("canceled loopPrepareThread#{0} by OperationCanceledException", InstanceNumber);
				 }
				 finally { preparedLoops.CompleteAdding(); }
			 })
			{ Name = "LoopPrepare#" + InstanceNumber, Priority = ThreadPriority.AboveNormal };

			loopPrepareThread.Start();
			#endregion start loopsPrepareProducer task

			try
			{
				#region start loopsCompareProducer task
				// doing the real pattern comparison in parallel
				var compareResults = new BlockingCollection<SlotLoop>(preparedLoopsCounter);

				// for statistics
				int activeThreads = 0;
				long totalCompares = 0;
				long totalCompareTicks = 0;

				// Body shared by all compare threads: each takes prepared loops from the shared
				// queue, compares them, and adds the processed loop to compareResults.
				void compareThreadProc()
				{
					var sw = new Stopwatch();
					Interlocked.Increment(ref activeThreads);
					try
					{
						foreach (var preparedLoop in preparedLoops.GetConsumingEnumerable(stopThreads.Token))
						{
							sw.Start();
							var item = DoComparison(preparedLoop);
							sw.Stop();
							// A null result means the search was cancelled while paused; the loop
							// was already returned to the pool and this thread stops.
							if (item == null)
								break;

							if (CancelToken.IsCancellationRequested)
								break;

							// Counts pair comparisons for the rate that is logged when the last
							// thread finishes.
							Interlocked.Add(ref totalCompares, item.CompareCount);
							if (!compareResults.TryAdd(item, -1, stopThreads.Token))
								break;
						}
					}
					catch (OperationCanceledException) { logger.Info("canceled compareThread '{0}' by OperationCanceledException", Thread.CurrentThread.Name); }
					finally
					{
						// Each thread adds its own measured time, so the logged compare time is
						// the sum of CPU time across threads, not wall-clock time.
						Interlocked.Add(ref totalCompareTicks, sw.Elapsed.Ticks);
						// Only the last thread to finish closes compareResults; an earlier close
						// would drop results still being produced by the other threads.
						if (Interlocked.Decrement(ref activeThreads) == 0)
						{
							compareResults.CompleteAdding();
							Interlocked.MemoryBarrier(); // ensure that every threads notes do not overlap
							var totalCompareTime = TimeSpan.FromTicks(totalCompareTicks).TotalSeconds;
							logger.Info("IBS#{0}: all prepared slot loops have been processed to results queue: {1:n0} slot-slot-compares in {2:n1}s => {3:n1} compares/s", InstanceNumber, totalCompares, totalCompareTime, totalCompares / totalCompareTime);
						}
					}
				}

				// One thread per degree of parallelism, at lowest priority so that the UI and the
				// producer thread stay responsive.
				var compareThreads = Enumerable.Range(1, degreeOfParallelism).Select(id =>
				{
					var compareThread = new Thread(compareThreadProc);
					compareThread.Name = "IBS#" + InstanceNumber + "-T#" + id;
					compareThread.Priority = ThreadPriority.Lowest;
					return compareThread;
				}).ToArray();

				foreach (var thread in compareThreads)
					thread.Start();
				#endregion start loopsCompareProducer task

				try
				{
					// make results consumable in exactly the same order (race condition handling: resync by sequence number)
					var expectedSeq = 1;
					var outOfOrder = new Dictionary<int, SlotLoop>(degreeOfParallelism * 4);
					foreach (var item in compareResults.GetConsumingEnumerable(CancelToken))
					{
						if (item == null || item.SequentialNumber <= expectedSeq)
						{
							yield return item; expectedSeq++;
							while (outOfOrder.TryGetValue(expectedSeq, out SlotLoop resyncedItem))
							{
								outOfOrder.Remove(expectedSeq);
								yield return resyncedItem; expectedSeq++;
							}
						}
						else
							// wait for slower thread by saving item result
							outOfOrder.Add(item.SequentialNumber, item);
					}

					// Anything still parked after the queue has closed is yielded unordered, so
					// its hits are not lost.
					if (outOfOrder.Count > 0)
					{
						logger.Error("finished loop but still {0} items in outOfOrder-Queue", outOfOrder.Count);
						foreach (var item in outOfOrder.Values)
							yield return item;
					}
				}
				finally
				{
					// The finally blocks run when the consumer finishes or disposes the
					// enumerator; they stop and wait for all compare threads and then for the
					// producer thread before the iterator completes.
					stopThreads.Cancel();
					foreach (var thread in compareThreads)
						thread.Join();
				}
			}
			finally
			{
				stopThreads.Cancel();
				loopPrepareThread.Join();
				stopThreads.Dispose();
			}
		}

		/// <summary>
		/// Enumerates all slot loops which contain the information which of the repo view slots should be compared with scan view slot.
		/// </summary>
		/// <param name="slotLoopCache">Supplies pooled instances of slot loop objects for internal usage.</param>
		/// <param name="backToCacheProc">Callback procedure used to store reusable <see cref="SlotLoop" /> objects.</param>
		/// <returns>Enumerator object</returns>
		[MustDisposeResource(false)]
		private IEnumerable<SlotLoop> CreateSlotLoops(ProducerTryGet<SlotLoop> slotLoopCache, Action<SlotLoop> backToCacheProc)
		{
			// A NoOptimizer counts as no optimizer at all, which allows the smart-loop path below.
			IImageSearchQueryOptimizer queryOptimizer = CurrentOptions.Optimizer;
			if (queryOptimizer is NoOptimizer)
				queryOptimizer = null;

			// create runtime information used by producer loop to execute pattern handler and prepare all slotloops
			var contextAccessor = AppState.ContextAccessor;
			var icsOptions = CurrentOptions.Options;
			logger.Info("loading 'scan' slotnumbers...");

			// Loads the slot list of the scan scope. ScopeToList receives a callback that assigns
			// LoadedScanSlots; the final count is assigned afterwards.
			var scanTinySlots = contextAccessor.ExecuteAgainstContext(DbMessage.DbLoadTinySlotInfo.Translate2FS("SCAN", StoreDescription), context => ScopeToList(context.DB, src.ScanScope, false, i => LoadedScanSlots = i), DispatcherPriority.Normal);
			logger.Debug($"... got {scanTinySlots.Count}");
			LoadedScanSlots = scanTinySlots.Count;
			if (scanTinySlots.Count == 0)
			{
				// because there are no scan images
				yield break;
			}

			List<TinySlotInfo> repoTinySlots;
			var repoMode = queryOptimizer?.RepoMode ?? default(OptimizerRepoMode);
			// The scan list is reused as the repo list when the optimizer requires it, or when
			// both scopes are the same delegate and the optimizer does not force a separate load.
			// Later ReferenceEquals checks depend on both variables then pointing at the same list
			// object.
			if (repoMode == OptimizerRepoMode.MustEqualScan || (src.ScanScope == src.RepoScope && repoMode != OptimizerRepoMode.ForceRepoLoad))
			{
				logger.Info("repo = scan");
				repoTinySlots = scanTinySlots;
				if (queryOptimizer != null)
					queryOptimizer.ScanAndRepoUseSameList = true;
			}
			else
			{
				logger.Info("loading 'repo' slotnumbers");
				repoTinySlots = contextAccessor.ExecuteAgainstContext(DbMessage.DbLoadTinySlotInfo.Translate2FS("REPO", StoreDescription), context => ScopeToList(context.DB, src.RepoScope, true, i => LoadedRepoSlots = i), DispatcherPriority.Normal);
				logger.Debug($"... got {repoTinySlots.Count}");
			}

			LoadedRepoSlots = repoTinySlots.Count;
			if (repoTinySlots.Count == 0)
			{
				// because there are no repo images
				yield break;
			}

			// optimizization for comparing "scan" against "scan" when same pattern handler instance is used to rotate used as both scan and repo context
			var scanSlotsLookup = new HashSet<long>(scanTinySlots.Select(tsi => tsi.Slotnumber));

			// filling repo pictures pool to make SlotLoop record ready to use by Compare
			var repoLoopItems = new RepoLoopItem[repoTinySlots.Count];
			for (int i = 0; i < repoLoopItems.Length; i++)
			{
				var repoTinySlotInfo = repoTinySlots[i];
				// A repo slot that is also a scan slot gets TwoEquals3, otherwise TwoEquals2.
				// DoComparison uses TwoEquals3 to drop the mirrored pair.
				var hitScope = !scanSlotsLookup.Contains(repoTinySlotInfo.Slotnumber) ? HitScope.TwoEquals2 : HitScope.TwoEquals3; // double occurance of pic which also exist as scan pic 
				repoLoopItems[i] = new RepoLoopItem(repoTinySlotInfo, hitScope);
			}

			// for "break scan loop" optimization: filter all scan slots which also exist in repo list
			var repoSlotNumbersReduceHitScopeLookup = ReferenceEquals(repoTinySlots, scanTinySlots) ? null : new HashSet<long>(repoTinySlots.Select(tsi => tsi.Slotnumber));

			double comparesCompleted = 0, comparesForEta = 0;

			// optimizing not competible with findModifiedAndUnmodifiedDuplicates because comparisonCount must be the same
			var useSmartLoop = ReferenceEquals(repoTinySlots, scanTinySlots) && queryOptimizer == null;
			if (useSmartLoop)
				comparesForEta = (Math.Pow(repoTinySlots.Count, 2) - repoTinySlots.Count) / 2.0;
			else
			{
				logger.Debug("not using SmartLoop");
			}

			AnonymousAppUsageCollector.Track(TimingStat.SearchRunCreateSlotLoops, 1, "#{0} S:{1} R:{2} USL:{3}", InstanceNumber, scanTinySlots.Count, repoTinySlots.Count, useSmartLoop);
			(queryOptimizer as IAdvancedImageSearchQueryOptimizer)?.PrepareForRun(scanTinySlots, repoTinySlots, icsOptions, Target);

			TargetBase.ProgressPercent = 0;
			var slotLoopSeqNr = 0;
			var emittedLoopCount = 0;
			foreach (var scanTinySlot in scanTinySlots)
			{
				slotLoopSeqNr++;
				if (useSmartLoop)
					comparesCompleted += scanTinySlots.Count - slotLoopSeqNr; // that way value is in decreasing order which results in linear growing

				if (CancelToken.IsCancellationRequested)
					yield break;

				// Smart loop skips the first slotLoopSeqNr repo items, which excludes the scan
				// slot itself and all slots before it. Otherwise the full repo array is used, or
				// the subset chosen by the optimizer.
				IEnumerable<RepoLoopItem> innerLoopItems = useSmartLoop ? repoLoopItems.Skip(slotLoopSeqNr) : queryOptimizer == null ? repoLoopItems : queryOptimizer.GetInnerLoop(scanTinySlot, repoLoopItems, slotLoopSeqNr);

				var progressPercent = slotLoopSeqNr / (double)scanTinySlots.Count;
				var progressForEta = useSmartLoop ? comparesCompleted / comparesForEta : progressPercent;

				// A null inner loop from the optimizer skips this scan slot entirely, without
				// creating a SlotLoop.
				if (innerLoopItems == null)
					continue;

				// provide preprocessed slot to be compared by preprepares compare threads
				if (!slotLoopCache(out var slotLoop))
					slotLoop = new SlotLoop(backToCacheProc); // create object for first time

				// With separate lists, a scan slot absent from the repo list gets TwoEquals and
				// one present in it gets TwoEquals3. With a shared list, the lookup is null, null
				// == false is false, and TwoEquals3 is used.
				var scanSlotHitScope = repoSlotNumbersReduceHitScopeLookup?.Contains(scanTinySlot.Slotnumber) == false ? HitScope.TwoEquals : HitScope.TwoEquals3;
				// emittedLoopCount only increments for loops that are actually emitted, so sequence
				// numbers stay gapless even when slots are skipped. The reordering consumer would
				// otherwise wait for numbers that never arrive.
				slotLoop.Initialize(++emittedLoopCount, scanTinySlot, scanSlotHitScope, innerLoopItems, progressForEta);

				yield return slotLoop;
			}

			logger.Info("done creating {0:n0} loops", slotLoopSeqNr);
		}

		/// <summary>
		/// Does the pattern handler comparison by using a data unit which contains the repo and scan data.
		/// </summary>
		/// <param name="sl">The slot loop.</param>
		/// <returns>The processed slot loop or <c>null</c> if the search was canceled.</returns>
		private SlotLoop DoComparison(SlotLoop sl)
		{
			// Blocks while the search is paused. If the search is then cancelled, the loop goes
			// back to the pool and null tells the calling compare thread to stop.
			if (TargetBase.WaitIfPausedReturnCancelstate())
			{
				sl.BackToCache();
				return null;
			}

			var ph = CurrentOptions.Pattern;
			ph.PatternHandlerBase.PrepareSlotLoop();
			// read this "scanImage" and "scanImageDefinition" only
			var scanSlotnumber = sl.ScanSlot.Slotnumber;

			// collect information about all preconditions
			var skipMd5EqCheck = skipMd5EqualFiles && !thumbDiffMode; // thumbDiffMode => ignore flag, justify with old BSH version where the whole slot loop was skipped
			// The same-file filter applies only when images in the same file must not be compared,
			// and never in thumb-diff mode.
			var forceSameFileCheck = !compareImagesInSameFile && !thumbDiffMode; // scan slot was checked in other search mode
			// Mirror-pair suppression is only used without an optimizer, because an optimizer's
			// inner loop may not contain the reverse pair.
			var hitScopeCheck = sl.ScanHitScope == HitScope.TwoEquals3 && CurrentOptions.Optimizer is NoOptimizer;
			var cancel = CancelToken; // harden loop against parallel cancel impact
			var comparedImageCounter = 0; 
			// Locks the scan slot's data once for the whole loop; the repo handle is reused for
			// every repo item, and both are released by the using blocks.
			using (var scanMemSlot = ph.GetLockedSlotHandle(scanSlotnumber))
			using (var repoMemSlot = ph.GetLockedSlotHandle())
			{
				// Find and add hit candidates: twins which are
				// - do not refer to lower slotnumber with twoequals3
				// - have not same md5
				// - if detected in different files (and compareImagesInSameFile == false)
				foreach (var repoItem in sl.RepoItems)
				{
					// stop main loop if it was canceled
					if (cancel.IsCancellationRequested)
						break;

					// preconditions which required access to previous comparisons
					var repoSlotnumber = repoItem.RepoSlotnumber;
					if (repoSlotnumber == scanSlotnumber) // no match with own slot
						continue;

					// For two slots both in scan and repo, only the comparison from the lower slot
					// number is kept. For example, scan 7 against repo 3 is skipped because scan 3
					// against repo 7 produces the same match.
					if (hitScopeCheck && repoItem.HitScope == HitScope.TwoEquals3 && repoSlotnumber < scanSlotnumber) // the other one will create same match in reverse
						continue;

					if (skipMd5EqCheck && repoItem.HasSameMd5(sl.ScanSlot)) // this twin was removed
						continue;

					if (forceSameFileCheck && sl.ScanSlot.FileId == repoItem.FileId) // this twins will be checked in G ambigous: n:m search mode
						continue;

					// do compare 2 slots
					if (thumbDiffMode ^ ph.CompareTwoSlots(scanMemSlot, repoSlotnumber, repoMemSlot, out var totalDifference, out var orientation, ref comparedImageCounter))
						if (!IsFalsePositive(scanSlotnumber, repoSlotnumber, out var fpk))
							sl.AddHit(repoItem, totalDifference, orientation, fpk);
				}
			}

			// Stored on the loop so the consumer can add it to the running total after the ordered
			// hand-back.
			sl.CompareCount = comparedImageCounter;
			return sl;
		}

		private bool IsFalsePositive(long scanSlotnumber, long repoSlotnumber, out Task<FalsePositiveKind> fpk)
		{
			// When no false positives can exist in the scopes, no query is made, and the hit
			// carries a null task, which later becomes FalsePositiveKind.None.
			if (thumbDiffMode || !Target.CouldContainFalsePositives) // thumbview simply is not affected by false positive entries without load any data from DB
			{
				fpk = null;
				return false;
			}

			// load false positive
			fpk = AppState.ContextAccessor.ExecuteAgainstContextAsync(FormattableStringFactory.Create(falsePositiveContextAccessorFormatString, scanSlotnumber, repoSlotnumber), context => StoreQueries.GetFalsePositiveKind(context.DB, scanSlotnumber, repoSlotnumber), false, DispatcherPriority.Render);

			// evaluate
			var returnValue = (skipFalsePositiveMistakes && fpk.Result == FalsePositiveKind.FalsePositiveMistake) || (skipFalsePositiveSeries && fpk.Result == FalsePositiveKind.FalsePositiveSeries);
			// dispose false postive query handle
			if (returnValue) fpk.Dispose();
			return returnValue;
		}

		#region internal classes
		/// <summary>
		/// Just the group definition
		/// </summary>
		private sealed class InternalHitGroup : List<InternalHit>
		{

		}

		/// <summary>
		/// One member of a hit group. It owns the optional false-positive query task until Dispose
		/// releases it and sets the field to null.
		/// </summary>
		private sealed class InternalHit : IDisposable
		{
			private Task<FalsePositiveKind> falsePositiveKind;

			/// <summary>
			/// Initializes a new instance of the <see cref="InternalHit"/> class.
			/// </summary>
			/// <param name="slotNumber">The digital search slot</param>
			/// <param name="hitScope">The Hit scope.</param>
			/// <param name="totalDifference">The total difference.</param>
			/// <param name="orientation">The orientation.</param>
			/// <param name="falsePositiveKind">Kind of the false positive.</param>
			public InternalHit(long slotNumber, HitScope hitScope, int totalDifference, ImageOrientation orientation, [CanBeNull] Task<FalsePositiveKind> falsePositiveKind)
			{
				SlotNumber = slotNumber;
				HitScope = hitScope;
				TotalDifference = totalDifference;
				Orientation = orientation;
				FalsePositiveKind = falsePositiveKind;
			}

			public long SlotNumber { get; }

			public HitScope HitScope { get; }

			public int TotalDifference { get; }

			public ImageOrientation Orientation { get; }

			/// <summary>
			/// Gets the kind of the false positive.
			/// </summary>
			/// <value>
			/// The kind of the false positive.
			/// </value>
			[CanBeNull]
			public Task<FalsePositiveKind> FalsePositiveKind
			{
				get => falsePositiveKind;
				private set => falsePositiveKind = value;
			}

			/// <summary>
			/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
			/// </summary>
			public void Dispose()
			{
				DisposableHelpers.DisposeAndSetNull(ref falsePositiveKind);
			}
		}


		/// <summary>
		/// Loop data managed in concurrent stack
		/// </summary>
		private sealed class SlotLoop
		{
			/// <summary>
			/// One completed task shared by every group's scan entry, so the scan slot needs no
			/// database query. Its value is fixed in the static constructor.
			/// </summary>
			private static readonly Task<FalsePositiveKind> falsePositiveKindMaster;
			private readonly Action<SlotLoop> backToCacheProc;

			static SlotLoop()
			{
				var tcs = new TaskCompletionSource<FalsePositiveKind>();
				tcs.SetResult(FalsePositiveKind.Master);
				falsePositiveKindMaster = tcs.Task;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="SlotLoop"/> class.
			/// </summary>
			/// <param name="backToCacheProc">The back to cache proc.</param>
			public SlotLoop(Action<SlotLoop> backToCacheProc)
			{
				this.backToCacheProc = backToCacheProc;
			}

			public int SequentialNumber { get; private set; }

			public TinySlotInfo ScanSlot { get; private set; }

			public HitScope ScanHitScope { get; private set; }

			public IEnumerable<RepoLoopItem> RepoItems { get; private set; }

			public double ProgressPercent { get; private set; }

			public InternalHitGroup HitGroup { get; private set; }

			public int CompareCount { get; internal set; }

			/// <summary>
			/// Resets every per-use field except HitGroup and CompareCount; BackToCache has already
			/// cleared those to null and -1.
			/// </summary>
			public void Initialize(int sequentialNumber, TinySlotInfo scanSlot, HitScope scanHitScope, IEnumerable<RepoLoopItem> repoItems, double progressPercent)
			{
				SequentialNumber = sequentialNumber;
				ScanSlot = scanSlot;
				ScanHitScope = scanHitScope;
				RepoItems = repoItems;
				ProgressPercent = progressPercent;
			}

			public void BackToCache()
			{
				// Clears the loop so that no data from the previous scan slot is carried over when
				// the object is taken from the pool again, then hands it to the pool callback.
				HitGroup = null;
				CompareCount = -1;
				SequentialNumber = 0;
				ScanSlot = null;
				ScanHitScope = HitScope.UndefinedZero;
				RepoItems = null;
				ProgressPercent = -1;
				backToCacheProc(this);
			}

			/// <summary>
			/// Adds the hit.
			/// </summary>
			/// <param name="item">The item.</param>
			/// <param name="totalDifference">The total difference.</param>
			/// <param name="orientation">The orientation.</param>
			/// <param name="falsePositiveKind">Kind of the false positive.</param>
			public void AddHit(RepoLoopItem item, int totalDifference, ImageOrientation orientation, [CanBeNull] Task<FalsePositiveKind> falsePositiveKind)
			{
				// The first hit creates the group, with the scan slot as entry 0: difference 0,
				// Rotate0 and the shared completed task. A loop without hits keeps HitGroup null
				// and is skipped by the consumer.
				if (HitGroup == null)
				{
					var scanEntry = new InternalHit(ScanSlot.Slotnumber, ScanHitScope, 0, ImageOrientation.Rotate0, falsePositiveKindMaster);
					HitGroup = new InternalHitGroup { scanEntry };
				}

				InternalHit hit;

				// A Flippable hit records the scan slot's own number, which produces the
				// two-entry, one-slot group that CreateDispatchableImageGroup accepts as
				// patternHitOnly.
				if (item.HitScope == HitScope.Flippable)
				{
					hit = new InternalHit(ScanSlot.Slotnumber, item.HitScope, totalDifference, orientation, falsePositiveKind);
				}
				else
				{
					hit = new InternalHit(item.RepoSlotnumber, item.HitScope, totalDifference, orientation, falsePositiveKind);
				}

				HitGroup.Add(hit);
			}
		}
		#endregion internal classes
	}
}

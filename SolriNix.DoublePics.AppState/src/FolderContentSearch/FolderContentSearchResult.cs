/*
 * Collects the files matching the selected folder and filter, loads them in pieces and releases
 * them again on dispose. A prepare step runs once on the database thread and returns the matching
 * file IDs in lists of up to 10,000. The base class then loads FileInformation entries through the
 * shared context accessor, in pieces of 2,000. As each loaded piece reaches the GUI thread, values
 * of remote-integration categories found on its files are added to those categories' favourites.
 * On dispose, a prepare step still in the queue is cancelled; otherwise a lazy work item waits for
 * the load to end and then releases every loaded entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;
using NLog;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
	public sealed partial class FolderContentSearchResult : FolderContentSearchResult<FileInformation, long>
	{
		/// <summary>
		/// Returned as LoaderChunkSize, the piece size the base loader works with.
		/// </summary>
		private const int MiniChunkSize = 2000;
		private const int ChunkSplit = 5; // must *not* exceed MiniChunkSize!
		/// <summary>
		/// Maximum number of file IDs per list that ToChunks builds in GetAffectedFileIDs.
		/// </summary>
		private const int ChunkSize = 10000;
		/// <summary>
		/// Shared by every instance: the number of chunk-detach work items queued and not yet
		/// finished. While it is above zero, the whole-context rebuild in DisposeAsync declines, so
		/// the two ways of releasing entities do not overlap.
		/// </summary>
		private static int pendingDetachChunks;
		private readonly FolderTreeController parent;
		private readonly IFolderStatProvider root;
		/// <summary>
		/// Built once per result, according to the additional-hashes feature, and handed to every
		/// LoadChunk call.
		/// </summary>
		private readonly Expression<Func<File, FileStatistics>> statisticsExpression;
		private bool isWaitingForContextAccessor;
		/// <summary>
		/// Work item of the queued prepare query, assigned through the out parameter in
		/// GetAffectedIDsAsync, so that Dispose can cancel it while it is still pending.
		/// </summary>
		private ContextAccessorWorkItem prepareTaskWorkItem;

		public FolderContentSearchResult(FolderTreeController parent, bool recursive, bool flaggedFilesOnly) : base(parent.AppState)
		{
			this.parent = parent;
			this.root = parent.SelectedFolder;
			if (this.root == null)
			{
				throw new InvalidOperationException("IFolderStatProvider must be selected (root cannot be NULL)!");
			}
			this.statisticsExpression = FileStatistics.BuildExpression(this.AppState.FeatureSet.FeatureAdditionalHashes);
			this.FlaggedFilesOnly = flaggedFilesOnly;
			this.Recursive = recursive;
			this.SearchCapture = parent.CreateSearchCapture();
			// The root placeholder (entire database, not recursive) never counts as filtered,
			// because it loads nothing.
			this.IsFiltered = (flaggedFilesOnly || this.SearchCapture.IsFiltered) && !this.IsRootPlaceholder;
			if (this.IsFiltered)
			{
				// Produces, for example, the capture description, a line break, "flagged files
				// only", then "recursive: True".
				StringBuilder sb = new StringBuilder(this.SearchCapture.Description);
				sb.AppendLine();
				if (flaggedFilesOnly)
				{
					sb.AppendLine("flagged files only");
				}
				sb.AppendFormat("recursive: {0}", recursive);
				this.FilterDescriptionText = sb.ToString();
				AnonymousAppUsageCollector.Track(TimingStat.LoadFilteredResult, 1, this.FilterDescriptionText);
			}
			else
			{
				this.FilterDescriptionText = "-/-";
			}
		}

		public bool Recursive { get; }

		public bool FlaggedFilesOnly { get; }
		public SearchCapture SearchCapture { get; }

		public bool IsFiltered { get; }

		/// <summary>
		/// When true, GetAffectedIDsAsync returns null without touching the database.
		/// </summary>
		public bool IsRootPlaceholder => this.root.IsEntireDb && !this.Recursive;

		public bool IsGlobalSearch => this.root.IsEntireDb && this.Recursive;

		public string FilterDescriptionText { get; }

		/// <summary>
		/// Set when the prepare query is queued and cleared as soon as PrepareLoadFiles starts, or
		/// at once for the root placeholder.
		/// </summary>
		public bool IsWaitingForContextAccessor
		{
			get => this.isWaitingForContextAccessor;
			private set => this.ChangeAndNotify(ref this.isWaitingForContextAccessor, value, fcsr => fcsr.IsWaitingForContextAccessor, true);
		}

		/// <summary>
		/// A new command is created on every get. It can execute only when the simple-reports
		/// feature is enabled.
		/// </summary>
		public ICommand PreviewReportCommand
		{
			get
			{
				return new DirectCommand(
					 _ =>
					 {
						 this.ShowReport();
					 },
					 _ => this.AppState.FeatureSet.FeatureSimpleReports
					);
			}
		}

		protected override int LoaderChunkSize => MiniChunkSize;

		/// <summary>
		/// If no prepare item was queued, or it was cancelled before it ran, nothing was loaded and
		/// nothing remains to release. Otherwise DisposeAsync is scheduled lazily at idle priority.
		/// </summary>
		protected override void Dispose(bool isDisposing)
		{
			base.Dispose(isDisposing);
			if (this.prepareTaskWorkItem != null && !this.prepareTaskWorkItem.CancelIfPendingInQueue())
			{
				this.AppState.ContextAccessor?.ExecuteAgainstContext(DbMessage.DescribeCFileIDResultAsyncDispose.Translate2FS(this.SearchCapture.FullPath), DisposeAsync, AsyncMode.Lazy, DispatcherPriority.ApplicationIdle);
			}
		}

		[Obfuscation]
		private sealed class SlotInfo
		{
			public static readonly Expression<Func<ImageSlot, SlotInfo>> TransformExpression = sl =>
			 new SlotInfo
			 {
				 Slot = sl,
				 EIF = sl.ExternalImageFrame,
				 MD = sl.Metadata
			 };

			public ImageSlot Slot { get; set; }

			public ExternalImageFrame EIF { get; set; }

			public ImageMetadata MD { get; set; }

			/// <summary>
			/// Single throws unless exactly one slot has this file ID and index.
			/// </summary>
			public static SlotInfo Load(DoublePicsEntities context, long fileId, int index)
			{
				return context.ImageSlots
				 .Where(sl => sl.FileId == fileId && sl.Index == index)
				 .Select(TransformExpression)
				 .Single();
			}
		}

		/// <summary>
		/// For each remote-integration category, the links come from the file's slot if it has one,
		/// else from the file-level links (those without ImageId). A value is made a favourite only
		/// if its link is enabled and not superseded and the value is selectable. The seen set
		/// starts with the current favourites, so each value is passed to EnsurePartOfFavorites at
		/// most once per piece.
		/// </summary>
		protected override void DispatchResultChunkInGuiThread(List<FileInformation> chunk)
		{
			base.DispatchResultChunkInGuiThread(chunk);
			if (chunk.Count == 0)
			{
				return;
			}
			List<ImageCategoryController> remoteIntegrationControllers = this.AppState.FolderTreeController.Categories.Where(icc => icc.Source.IsRemoteIntegrationCategory).ToList();
			if (remoteIntegrationControllers.Count == 0)
			{
				return;
			}
			foreach (ImageCategoryController controller in remoteIntegrationControllers)
			{
				Dictionary<CategoryValue, ImageCategoryController.SelectableCategoryValue> all = controller.SelectableValues.ToDictionary(scv => scv.Data);
				HashSet<CategoryValue> seen = new HashSet<CategoryValue>(controller.FavoriteSelectableValues.Select(scv => scv.Data));
				long categoryId = controller.CategoryId;
				foreach (FileInformation fileInformation in chunk)
				{
					IEnumerable<ImageCategory> links = fileInformation.Slot?.ImageCategories ?? fileInformation.File.Categories.Where(ic => !ic.ImageId.HasValue);
					foreach (ImageCategory ic in links)
					{
						if (ic.CategoryId == categoryId)
						{
							ImageCategoryController.SelectableCategoryValue scv;
							if (!ic.SupersededById.HasValue && ic.IsEnabled && all.TryGetValue(ic.CategoryValue, out scv) && seen.Add(ic.CategoryValue))
							{
								controller.EnsurePartOfFavorites(scv);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds one report group per loaded file that has a slot, each holding a single hit with
		/// a thumbnail.
		/// </summary>
		private void ShowReport()
		{
			if (!this.AppState.FeatureSet.FeatureSimpleReports)
			{
				throw new WarningException("Wrong edition/disabled feature!");
			}
			if (this.IsLoading)
			{
				throw new WarningException("Is still loading. Retry when loaded or aborted.");
			}
			var data = new
			{
				images = new List<FileInformation>(this.Files.Count),
				groups = new List<ReportGroup>(this.Files.Count)
			};
			data.images.AddRange(this.Files.Where(fi => fi.HasSlot));
			using (var cache = new BitmapCollectionCache())
			{
				// This query is lazy, so its thumbnails are built in parallel only while the
				// progress loop below enumerates it. AsOrdered keeps the file order, so group
				// numbers follow the list.
				var transform = data.images.AsParallel().AsOrdered().WithMergeOptions(ParallelMergeOptions.AutoBuffered).Select(
				 fi =>
				 {
					 ReportHit hit = new ReportHit()
					 {
						 Id = fi.Slot.SlotNumber,
						 Index = fi.Slot.Index,
						 Width = fi.Slot.Width,
						 Height = fi.Slot.Height,
						 FileSize = fi.File.Size,
						 Name = fi.File.Name,
						 Folder = fi.File.ParentFolder.GetFullPathString(),
						 Created = fi.File.CreatedUtc.ToLocalTime(),
						 Modified = fi.File.ModifiedUtc.ToLocalTime()
					 };
					 hit.SetThumbnail(fi.AddImageResizedToReportBitmapCache(cache, 400, 400));
					 return new ReportGroup
					 {
						 AllHits = new List<ReportHit>
						 {
							 hit
						 }
					 };
				 }
				);
				this.AppState.UserFeedback.RunWithProgress(pcb =>
				{
					int counter = 0;
					foreach (ReportGroup reportGroup in transform)
					{
						// Progress is set before the cancel check, so the group of the item being
						// handled when the user cancels is dropped. The groups done before it are
						// still shown.
						pcb.SetProgress(++counter, data.images.Count);
						if (pcb.IsCanceled)
						{
							return;
						}
						reportGroup.GroupNumber = counter;
						data.groups.Add(reportGroup);
					}
				}, "creating thumbnails");
				// Called only after the enumeration, once every thumbnail has been appended to the
				// cache.
				cache.FinishedAppendingPrepareForBitmapCreation();
				// Reached when no file has a slot, or when the user cancelled before the first
				// group.
				if (data.groups.Count == 0)
				{
					throw new PureInformativeException("There are no images to show");
				}
				var root = new ReportRoot
				{
					HitGroups = data.groups
				};
				UserDefinedReports.PreviewReport(new[]
				{
					root
				});
			}
		}

		/// <summary>
		/// Waits for the load task. A cancelled load yields null and nothing is released. First
		/// tries to release everything at once by rebuilding the whole context; if that declines,
		/// it queues one detach work item per chunk.
		/// </summary>
		private void DisposeAsync(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext workContext)
		{
			Task<List<List<FileInformation>>> task = this.LoadTask.ContinueWith(t => t.IsCanceled ? null : t.Result, TaskContinuationOptions.ExecuteSynchronously);
			List<List<FileInformation>> chunks = task.Result;
			if (chunks == null || chunks.Count == 0)
			{
				return;
			}
			int count = chunks.Sum(chunk => chunk.Count);
			// The rebuild declines while chunk detaches are pending, when
			// ShouldRebuildEntireContext rejects the count of files whose counter is exactly 1, or
			// when there are unsaved changes. On success it sets the captured chunks variable to
			// null, which makes the check below skip the per-chunk path.
			workContext.Accessor.ExecuteAgainstContext(DbMessage.DescribeCFileIDResultDetachAll.Translate2FS(count, this.SearchCapture.FullPath), context =>
			{
				if (Interlocked.CompareExchange(ref pendingDetachChunks, 0, 0) > 0)
				{
					return false;
				}
				int singled = chunks.SelectMany().Count(fi => fi.File.DetachPreventingUsageCounter == 1);
				if (!context.DB.ShouldRebuildEntireContext(singled))
				{
					return false;
				}
				if (context.DB.ChangeTracker.HasChanges())
				{
					return false;
				}
				foreach (List<FileInformation> chunk in chunks)
				{
					foreach (FileInformation fileInformation in chunk)
					{
						fileInformation.File.ChangeUsageCounter(UsageChange.Decrement, "FTC: new FISF");
					}
					chunk.Clear();
				}
				chunks.Clear();
				// a disaster may be waiting around the corner, if multiple open searches are closed simultaneously ...
				using (this.AppState.CreateGuiUpdateLock("RebuildEntireContext (detach FCSR-C)"))
				{
					context.RebuildEntireContext();
				}
				chunks = null;
				return true;
			}, DispatcherPriority.Background);
			if (chunks == null)
			{
				return;
			}
			// The counter is raised once for every chunk before any work item is queued. Until the
			// last of them finishes, any whole-context rebuild, including one from another result,
			// declines.
			foreach (List<FileInformation> _ in chunks)
			{
				Interlocked.Increment(ref pendingDetachChunks);
			}
			// Chunks are detached in reverse load order, last loaded first.
			chunks.Reverse();
			foreach (List<FileInformation> chunk in chunks)
			{
				// Each work item gets its own reference to one chunk.
				List<FileInformation> list = chunk;
				workContext.Accessor.ExecuteAgainstContext(DbMessage.DescribeCFileIDResultDetachChunk.Translate2FS(list.Count, this.SearchCapture.FullPath), detachContext =>
				{
					foreach (FileInformation fileInformation in list)
					{
						fileInformation.File.ChangeUsageCounter(UsageChange.Decrement, "FTC: new FISF");
					}
					bool more = detachContext.SaveChangesLazy(list.Count);
					list.Clear();
					// Only the work item that brings the counter to zero may rebuild, and only
					// when SaveChangesLazy returned true and ShouldRebuildEntireContext(0) agrees.
					if (Interlocked.Decrement(ref pendingDetachChunks) == 0 && more && detachContext.DB.ShouldRebuildEntireContext(0))
					{
						// a disaster may be waiting around the corner, if multiple open searches are closed simultaneously ...
						using (this.AppState.CreateGuiUpdateLock("RebuildEntireContext (detach FCSR-J)"))
						{
							detachContext.RebuildEntireContext();
						}
					}
				}, AsyncMode.Lazy, DispatcherPriority.Background);
			}
			// Empties only the outer list. The queued work items still hold their own chunks.
			chunks.Clear();
		}

		/// <summary>
		/// A licence check guards recursive searches. The prepare query is queued on the context
		/// accessor, and its work item is kept for Dispose.
		/// </summary>
		protected override Task<LinkedList<List<long>>> GetAffectedIDsAsync()
		{
			if (this.IsRootPlaceholder)
			{
				Logger.Debug("skip nonrecursive FolderTreeSnapshot");
				this.IsWaitingForContextAccessor = false;
				return null;
			}

			if (this.Recursive && !this.AppState.FeatureSet.FeatureRecursiveFilter)
			{
				throw new NotSupportedException("Your license does not include this feature!");
			}
			this.IsWaitingForContextAccessor = true;
			return this.AppState.ContextAccessor.ExecuteAgainstContextAsync(DbMessage.DescribeCFileIDResultPrepare.Translate2FS(this.SearchCapture.FullPath), this.PrepareLoadFiles, true, out this.prepareTaskWorkItem, DispatcherPriority.Normal);
		}

		/// <summary>
		/// A lambda cannot capture a ref parameter, so the counter is copied into a local, updated
		/// by the synchronous call and written back.
		/// </summary>
		protected override List<FileInformation> LoadChunk(List<long> chunk, double startPercent, double stopPercent, ref int counter)
		{
			int localCounter = counter;
			List<FileInformation> list = this.AppState.ContextAccessor.ExecuteAgainstContext(DbMessage.DescribeCFileIDResultLoad.Translate2FS(this.SearchCapture.FullPath, startPercent, stopPercent), context => this.LoadChunk(context.DB, chunk, this.statisticsExpression, ref localCounter), DispatcherPriority.Loaded);
			counter = localCounter;
			return list;
		}

		/// <summary>
		/// Runs on the database thread. An exception is stored in LoadException and null is
		/// returned, so nothing is thrown into the accessor.
		/// </summary>
		private LinkedList<List<long>> PrepareLoadFiles(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext context)
		{
			this.IsWaitingForContextAccessor = false;
			Logger.Trace("loading delayed by {0:n1} ms", this.Elapsed.TotalMilliseconds);

			try
			{
				this.IsLoading = true;
				return this.GetAffectedFileIDs(context);
			}
			catch (Exception e)
			{
				this.LoadException = e;
				return null;
			}
			finally
			{
				Logger.Trace("prepared @ {0} (count: {1:n0})", this.Elapsed, this.TotalFileCount ?? -1);
			}
		}

		/// <summary>
		/// Returns null when the filter is null or on cancellation. Otherwise the matching IDs are
		/// returned in lists of up to ChunkSize, and TotalFileCount is set.
		/// </summary>
		private LinkedList<List<long>> GetAffectedFileIDs(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext context)
		{
			CancellationToken cancellationToken = this.CancelToken;
			Expression<Func<File, bool>> filter = this.SearchCapture.BuildFileFilter(context.DB, this.Recursive);
			if (cancellationToken.IsCancellationRequested || filter == null)
			{
				return null;
			}
			if (this.Recursive)
			{
				// A recursive filter relies on the full folder tree, so the tree is checked first,
				// and cancellation is checked again afterwards.
				context.DB.EnsureFullFolderTreeIntact(cancellationToken);
				if (cancellationToken.IsCancellationRequested)
				{
					return null;
				}
			}
			Stopwatch stopwatch = Stopwatch.StartNew();
			IQueryable<File> matchingFiles = ((IObjectContextAdapter)context.DB).ObjectContext.CreateObjectSet<File>().Where(filter);
			if (this.FlaggedFilesOnly)
			{
				matchingFiles = this.AppState.FilterFlaggedForProcessing(matchingFiles, context.DB);
			}
			// Only FileId and FolderId are fetched, without tracking, so no File entities are
			// attached here.
			var files = matchingFiles.Select(fi => new { fi.FileId, fi.FolderId }).AsObjectQuery();
			// Cancellation cannot stop a running SQLite statement by itself. This handler makes
			// SQLite interrupt the statement at its next progress callback.
			SQLiteProgressEventHandler progressEventHandler = (sender, args) =>
			 {
				 if (cancellationToken.IsCancellationRequested)
				 {
					 args.ReturnCode = SQLiteProgressReturnCode.Interrupt;
				 }
			 };
			int fileCount = 0;
			Dictionary<long, int> folderStat = new Dictionary<long, int>();
			LinkedList<List<long>> result;
			try
			{
				context.DB.Connection.SQLiteConnection.ProgressOps = 100000; // one callback per 100,000 virtual machine instructions ~ roughly a few ms, we estimate
				context.DB.Connection.SQLiteConnection.Progress += progressEventHandler;
				var readerTask = files.ExecuteAsync(MergeOption.NoTracking, cancellationToken);
				try
				{
					// Logs a warning each second while the reader is still pending. A cancelled
					// token makes Wait throw OperationCanceledException, which is caught below.
					while (!readerTask.Wait(1000, cancellationToken))
					{
						Logger.Warn("query execution (waiting for reader) active for {0:n1} s!", stopwatch.Elapsed.TotalSeconds);
					}
					Logger.Trace("retrieving file count @ {0}", this.Elapsed);
					this.TotalFileCount = 0;
					IEnumerable<List<long>> chunks;
					try
					{
						// For each row, the count is incremented, TotalFileCount is published
						// about every 200 ms for the UI, and the files are counted per folder for
						// the debug log.
						chunks = readerTask.Result.Select(x =>
						 {
							 fileCount++; // ReSharper disable AccessToDisposedClosure
							 if (stopwatch.ElapsedMilliseconds > 200)
							 {
								 this.TotalFileCount = fileCount;
								 stopwatch.Restart();
							 }
							 int folder;
							 folderStat.TryGetValue(x.FolderId, out folder);
							 folderStat[x.FolderId] = folder + 1;
							 return x.FileId; // ReSharper restore AccessToDisposedClosure
						 }).ToChunks(ChunkSize, cancellationToken);
					}
					catch (Exception e)
					{
						Logger.Warn(e, "Exec exception: {0}", e.Message);
						return null;
					}
					try
					{
						// If the enumeration fails here after cancellation, the exception is
						// swallowed and the result becomes null.
						result = new LinkedList<List<long>>(chunks);
					}
					catch (Exception) when (cancellationToken.IsCancellationRequested)
					{
						result = null;
					}
				}
				catch (OperationCanceledException)
				{
					return null;
				}
			}
			finally
			{
				// Removed in every case, so the shared connection does not keep a handler tied to
				// this token.
				context.DB.Connection.SQLiteConnection.Progress -= progressEventHandler;
			}

			// Cancellation after the query discards any partial result and sets TotalFileCount to
			// -1.
			if (cancellationToken.IsCancellationRequested)
			{
				result?.Clear();
				this.TotalFileCount = -1;
				return null;
			}
			this.TotalFileCount = fileCount;
			Logger.Debug("expecting {0:n0} files in {1:n0} folders @ {2}", fileCount, folderStat.Count, this.Elapsed);
			if (this.IsFiltered)
			{
				AnonymousAppUsageCollector.Track(TimingStat.LoadFilteredResultCount, 1, fileCount);
			}
			return result;
		}
	}
}

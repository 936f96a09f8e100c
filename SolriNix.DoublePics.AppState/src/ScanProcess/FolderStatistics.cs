/*
 * Tracks one folder's files during a scan. Create finds or inserts the folder row in a
 * transaction, waits while another holder has the folder, and then builds the instance. The
 * constructor starts loading the folder's known files, with their MD5 and hash-tree hashes and
 * slot details; a new folder gets an empty dictionary instead. GetOrCreateFile and
 * GetOrCreateSlotNumber wait on that load, then return existing records or create new ones and
 * queue their inserts as delayed items. NotifyFileUsage counts users per file, and when none
 * remain it marks the folder done, runs the registered callback and calls Complete.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;
using NLog;
using Folder = SolriNix.DoublePics.StoreModel.Folder;
using SolriNix.VirtualFileSystem.Basics;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
	internal sealed class FolderStatistics : FolderWithDelayedChangeItems, IDisposable
	{
		#region fields

		/// <summary>
		/// Every reader goes through Result, so callers block until the database load has finished.
		/// Keys compare names case-insensitively.
		/// </summary>
		private readonly Task<Dictionary<string, PrivateFileStatistics>> fileDictionaryLoader;

#pragma warning disable 169
		[UsedImplicitly]
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
#pragma warning restore 169

		private readonly bool folderSeenBefore;
		/// <summary>
		/// Holds the files whose UsageCounter is above zero. The folder counts as done only when
		/// this set is empty, which includes selfTrack being released.
		/// </summary>
		private readonly HashSet<PrivateFileStatistics> filesInUse = new HashSet<PrivateFileStatistics>();
		/// <summary>
		/// Pseudo-file that is marked used in the constructor and released in Dispose. It keeps the
		/// set non-empty, so the folder is not reported done between real file uses.
		/// </summary>
		private readonly PrivateFileStatistics selfTrack = new PrivateFileStatistics { Name = "*" };

		/// <summary>
		/// Read and written only under lock(this), together with doneCallback.
		/// </summary>
		private bool done;
		private Action<FolderStatistics> doneCallback;

		#endregion

		#region c'tor

		private FolderStatistics(Folder folder, ScanRunContext scanRunContext, ScanItem scanItem, int runningNumber, bool folderSeenBefore, bool folderIsNew)
			: base(runningNumber, folder, 1024)
		{
			this.ScanRunContext = scanRunContext;
			this.ScanItem = scanItem;
			this.folderSeenBefore = folderSeenBefore;

			// A folder that was just inserted has no file rows, so the database query is skipped.
			if (folderIsNew)
				this.fileDictionaryLoader = Task.FromResult(new Dictionary<string, PrivateFileStatistics>(StringComparer.OrdinalIgnoreCase));
			else
				this.fileDictionaryLoader = scanRunContext.ContextAccessor.ExecuteAgainstContextAsync(DbMessage.LoadFolderFiles.Translate2FS(runningNumber, folder.Name), BuildFileDictionary, true, DispatcherPriority.Normal);

			this.NotifyFileUsage(this.selfTrack, UsageChange.Used);
			scanRunContext.SetFolderInUse(folder);
		}
		#endregion

		public override bool StillActive => true;

		#region public members

		public ScanRunContext ScanRunContext { get; }
		internal ScanItem ScanItem { get; }

		[CanBeNull]
		public static FolderStatistics Create(Medium medium, IVfsFolder dir, ScanRunContext scanRunContext, ScanItem scanItem, int runningNumber, CancellationToken cancellation)
		{
			// ReSharper disable once AccessToDisposedClosure
			var fsInfo = scanRunContext.ContextAccessor.ExecuteAgainstContext(DbMessage.FindOrCreateFolder.Translate2FS(runningNumber,dir), ctx =>
			{
				// The collecting list exists only when a tree snapshot is present; otherwise
				// FindOrCreateFolder gets a null tracker.
				Action<Folder> trackNewFolder = null;
				List<Folder> trackables = null;

				var tree = scanRunContext.AppState.FolderTreeController.CurrentSnapshot;
				if (tree != null)
				{
					trackables = new List<Folder>();
					trackNewFolder = trackables.Add;
				}

				using (var tx = ctx.DB.Database.BeginTransaction())
				{
					var folder = MediaManager.FindOrCreateFolder(medium, dir, trackNewFolder, ctx.DB.Folders);
					bool isNew;
					// The first SaveChanges stores the new row before EnsureRootPathIsSet runs,
					// and the second one stores the root path it sets.
					if (ctx.DB.Entry(folder).State == EntityState.Added)
					{
						isNew = true;
						ctx.DB.SaveChanges();
						folder.EnsureRootPathIsSet();
						ctx.DB.SaveChanges();

						// The tree learns of the new folders only after both saves have succeeded
						// inside the transaction.
						if (trackables != null)
							foreach (var f in trackables)
								tree.TrackNewFolderCreation(f);
					}
					else
						isNew = false;

					tx.Commit();

					return Tuple.Create(folder, isNew);
				}

			}, DispatcherPriority.Normal);

			// When the folder is already in use, this blocks until the other holder releases it.
			// The wait observes the cancellation token, and a cancelled wait returns null.
			if (scanRunContext.CheckFolderInUse(fsInfo.Item1, out var isFolderSeenBefore) is ManualResetEventSlim waiter)
			{
				logger.Info("waiting for awaiter to release: {0}", fsInfo.Item1);
				try
				{
					waiter.Wait(cancellation);
				}
				catch (OperationCanceledException)
				{
					return null;
				}
				if (cancellation.IsCancellationRequested)
					return null;
			}

			return new FolderStatistics(fsInfo.Item1, scanRunContext, scanItem, runningNumber, isFolderSeenBefore, fsInfo.Item2);
		}

		public void Dispose()
		{
			// Releases only selfTrack; the folder is done once every real file has also been
			// released. A second Dispose throws FileNotInUse.
			this.NotifyFileUsage(this.selfTrack, UsageChange.Released);
		}

		/// <param name="index">index is zero when it is no movie</param>
		public long GetOrCreateSlotNumber(ScanFileStatistics file, int index, out bool isNew, out long? thumbSlotNumber)
		{
			// Under lock(file), index 0 on its first call gets the next free slot from the run
			// context and isNew is true. Later calls for index 0 return that same slot with isNew
			// false. The delayed insert is queued outside the lock.
			TinySlotDetails details;
			DelayedChangeItem created;
			lock (file)
			{
				if (file.IndexInfo == null)
					file.IndexInfo = new Dictionary<int, TinySlotDetails>();

				isNew = !file.IndexInfo.TryGetValue(index, out details);
				if (isNew)
				{
					details.SlotNumber = this.ScanRunContext.GetNextFreeSlot(SlotNumberSource.Create);
					file.IndexInfo[index] = details;
					created = file.DelayNewSlot(details.SlotNumber, index);
				}
				else
					created = null;
			}

			if (created != null)
				AddDelayedItem(created);

			thumbSlotNumber = details.ThumbSlotNumber;
			return details.SlotNumber;
		}

		public bool HasAllActiveHashes(ScanFileStatistics file)
		{
			lock (file)
			{
				// Every bit in the mask must be set in HashBitmask. For example, mask 0b101 passes
				// with 0b111 but fails with 0b100.
				var mask = this.ScanRunContext.ExpectedFullHashBits;
				if (mask == 0)
					return true; // no hashing is needed at all

				if ((file.HashBitmask & mask) == mask)
					return true;
			}

			return false;
		}

		public ScanFileStatistics GetOrCreateFile(string name, IVfsFile fileInfo, FileProcessingData ipd, bool isExternalMovieFrame, bool dontCreateNew, out bool fileExisted)
		{
			PrivateFileStatistics result;

			// Blocks until BuildFileDictionary, or the empty dictionary for a new folder, is
			// ready.
			var knownFiles = this.fileDictionaryLoader.Result; // will wait till fileCreation is done
			
			lock (knownFiles)
			{
				fileExisted = knownFiles.TryGetValue(name, out result);

				// With dontCreateNew, an unknown name returns null and fileExisted is false.
				if (fileExisted || dontCreateNew)
					return result;

				// External movie frames take their size from the file system, or 0 if the file is
				// missing; every other file uses ipd.FileSize.
				result = new PrivateFileStatistics
				{
					CreatedUtc = fileInfo.CreationDateTimeUtc,
					ModifiedUtc = ScanFileStatistics.GetLastWriteTimeUtc(fileInfo),
					Name = name,
					Size = isExternalMovieFrame ? (fileInfo.Exists ? fileInfo.Size : 0) : ipd.FileSize,
					FolderId = this.Folder.FolderId
				};
				// Adding the record and queuing its insert inside the same lock means concurrent
				// callers with one name all get the same record.
				knownFiles.Add(result.Name, result);
				AddDelayedItem(result.DelayNewFile());
			}

			// External movie frames are marked as movie frames and then probed and hashed at once.
			// The processing data is disposed even if probing throws.
			if (isExternalMovieFrame)
			{
				SetScanStatus(result, DecoderFlags.MovieFrame, null);

				var ifd = CreateImageProcessData(fileInfo);
				if (ifd.Stream != null)
				{
					try
					{
						ifd.File = result;
						ScanItem.ProbeAndHash(this, ref ifd, out _);
					}
					finally
					{
						DisposableHelpers.DisposeAndSetNull(ref ifd);
					}

				}
			}

			return result;
		}

		[NotNull]
		public FileProcessingData CreateImageProcessData(IVfsFile fileInfo)

		{
			return new FileProcessingData(fileInfo, this);
		}

		public void NotifyFileUsage([NotNull]ScanFileStatistics file, UsageChange usageChange)
		{
			if (file == null) throw new ArgumentNullException(nameof(file));

			int sizeOfSet;
			lock (this.filesInUse)
			{
				// The cast requires files created by this class, either loaded or made in
				// GetOrCreateFile.
				var internalFile = (PrivateFileStatistics)file;
				switch (usageChange)
				{
					case UsageChange.Used:
						// Only the first use adds the file to the set. For example, two Used calls
						// and one Released leave the counter at 1 and the file still in the set.
						if (internalFile.UsageCounter == 0)
							if (!this.filesInUse.Add(internalFile))
								throw new InvalidOperationException(Message.FileAlreadyInUse.Translate() + file.Name);
						internalFile.UsageCounter++;
						break;
					case UsageChange.Released:
						if (internalFile.UsageCounter <= 0)
							throw new InvalidOperationException(Message.FileNotInUse.Translate() + file.Name);
						internalFile.UsageCounter--;
						if (internalFile.UsageCounter == 0)
							if (!this.filesInUse.Remove(internalFile))
								throw new InvalidOperationException(Message.FileMissingFromUsageSet.Translate() + file.Name);
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(usageChange), usageChange, @"Unhandled switch-case");
				}

				sizeOfSet = this.filesInUse.Count;
			}

			// Once a real file is released, its name is dropped from the known files, so a later
			// lookup no longer finds it. In RegEx movie detection the entry is kept.
			if (usageChange == UsageChange.Released)
				if (!ReferenceEquals(file, this.selfTrack))
					if (this.ScanItem.MovieDetection != MovieDetectionMode.RegEx) // in regex mode, duplicates might happen
					{
						var knownFiles = this.fileDictionaryLoader.Result;
						lock (knownFiles)
							knownFiles.Remove(file.Name);
					}

			if (sizeOfSet == 0)
			{
				// Setting done and taking the callback under one lock means RegisterDoneCallback
				// either sees done or leaves a callback for this code. Clearing the field makes
				// the callback run only once, queued at background priority.
				lock (this)
				{
					this.done = true;
					if (this.doneCallback != null)
					{
						var callbackCopy = this.doneCallback;
						this.doneCallback = null;
						this.ScanRunContext.AppState.ScanState.SynchronizeIfNeeded(() => callbackCopy(this), false, DispatcherPriority.Background);
					}
				}
				this.Complete();
			}
		}

		public void RegisterDoneCallback(Action<FolderStatistics> callback)
		{
			lock (this)
			{
				// If the folder is already done, the callback runs at once on the calling thread.
				// Otherwise it replaces any earlier callback.
				if (this.done)
				{
					callback(this);
					return;
				}
				this.doneCallback = callback;
			}
		}
		#endregion

		#region private/protected methodes

		protected override void ProcessDelayedItems(DelayedChangeItemsForFolder bulk)
		{
			ScanRunContext.ProcessDelayedItems(bulk);
		}

		protected override bool RunOnDispatcherThread(Action task)
		{
			// Returns false when there is no dispatcher. The task is only queued and is not
			// awaited.
			return ScanRunContext.AppState.Dispatcher?.InvokeAsync(task,DispatcherPriority.Background)!=null;
		}

		private Dictionary<string, PrivateFileStatistics> BuildFileDictionary(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc)
		{
			// Pending changes are written before the folder's files are read.
			if (this.folderSeenBefore)
				wc.Accessor.SaveChanges();

			var files = ScanFileStatistics.LoadForFolder<PrivateFileStatistics>(wc.DB, this.Folder);
			var capacity = files.Count();
			var filesByName = new Dictionary<string, PrivateFileStatistics>(capacity, StringComparer.OrdinalIgnoreCase);
			// This FileId index exists only during the load, to attach hashes and slots. A hash or
			// slot row for a file missing from it throws.
			var filesById = new Dictionary<long, PrivateFileStatistics>(capacity);

			foreach (var file in files)
			{
				filesByName.Add(file.Name, file);
				filesById.Add(file.FileId, file);
			}

			// Selects the hashes of this folder's files whose source has the given acronym.
			Func<string, IEnumerable<KeyValuePair<long, byte[]>>> loadHashes = acronym => (from fi in wc.DB.Files
																				 where fi.ParentFolder.FolderId == Folder.FolderId
																				 from h in fi.Hashes
																				 where h.Source.Acronym == acronym
																				 select new { fi.FileId, Hash = h.Value })
																				 .AsEnumerable()
																				 .Select(x => new KeyValuePair<long, byte[]>(x.FileId, x.Hash));

			foreach (var hash in loadHashes(HashSource.Md5Acronym))
				filesById[hash.Key].Md5 = hash.Value;

			foreach (var hash in loadHashes(HashTreeStorage.HashAcronym))
				filesById[hash.Key].HashTreeHash = hash.Value;

			var frameCounter = 0;
			// Groups consecutive rows with the same FileId, so the rows for one file are expected
			// to be adjacent.
			foreach (var slots in SlotStat.GetForFolder(wc.DB, Folder.FolderId).GroupBySequentialOccurrence(ss => ss.FileId))
			{
				var file = filesById[slots.Key];
				var indexInfo = new Dictionary<int, TinySlotDetails>(slots.Count);

				frameCounter += slots.Count;

				foreach (var s in slots)
					indexInfo[s.Index] = new TinySlotDetails { SlotNumber = s.SlotNumber, UsageBits = s.UsageBits, ThumbSlotNumber = s.ThumbSlotNumber };

				file.IndexInfo = indexInfo;
			}

			filesById.Clear();
			return filesByName;
		}
		#endregion

		private sealed class PrivateFileStatistics : ScanFileStatistics
		{
			/// <summary>
			/// Changed only under lock(filesInUse) in NotifyFileUsage.
			/// </summary>
			internal int UsageCounter;
		}
	}
}

/*
 * Removes files and folders from the database in chunks of IDs, together with their image slots
 * and every row that points at those slots. WorkOnFiles loads all matching file IDs once, walks
 * them in chunks of BulkChunkSize, loads each chunk through the shared virtual primary-key table,
 * applies an optional filter and hands the remaining files to a chunk worker whose return values
 * it adds up. RemoveRecursively plugs RemoveRecursivelyWorker into that walk: it removes files
 * first through RemoveFilesWorker, then repeatedly deletes empty leaf folders until a pass removes
 * none. The virtual key table is loaded with the needed IDs right before each query that reads it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.EF.Tools.SqlManagement.VirtualTables;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools.SqlManagement.VirtualTables.VirtualTableManagement;
using JetBrains.Annotations;
using LinqKit;
using NLog;
using System.Diagnostics;
using System.ComponentModel;

namespace SolriNix.DoublePics.LogicalModel {
	public static partial class RecursiveOperations {

		static Logger logger = LogManager.GetCurrentClassLogger();


		/// <summary>
		/// Receives folder, file and image-slot counts when RemoveRecursively only counts instead
		/// of removing.
		/// </summary>
		public delegate void FolderJustCheckInfo(
			int folderCount, int fileCount, int imageCount
		);

		/// <summary>
		/// Number of file IDs WorkOnFiles loads and passes to its worker at a time.
		/// </summary>
		public const int BulkChunkSize = 250;

		/// <summary>
		/// Chunk worker: gets the loaded files that passed the filter and their IDs, and returns
		/// the number that WorkOnFiles adds to its total.
		/// </summary>
		public delegate int WorkOnFilesCallback(
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			List<File> files,
			List<long> fileIDs,
			[CanBeNull]IProgressCallback pcb = null
		);

		/// <summary>
		/// Query-level worker: receives the folder and file queries plus the optional file filter,
		/// as RemoveRecursively's lambdas do, and returns a count.
		/// </summary>
		public delegate int WorkerCallback(
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IProgressCallback pcb,
			IQueryable<Folder> folderQuery,
			IQueryable<File> fileQuery,
			Predicate<File> fileFilter = null
		);

		/// <summary>
		/// Adapts a chunk-level WorkOnFilesCallback to the WorkerCallback shape by running
		/// WorkOnFiles over the file query; the folder query is ignored.
		/// </summary>
		class SimpleWorkerWrapper {
			readonly WorkOnFilesCallback workOnFilesCallback;
			public SimpleWorkerWrapper(WorkOnFilesCallback workOnFilesCallback) {
				this.workOnFilesCallback = workOnFilesCallback;
			}

			public int Worker(
				ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
				IProgressCallback pcb,
				IQueryable<Folder> folderQuery,
				IQueryable<File> fileQuery,
				Predicate<File> fileFilter = null
			) {
				return WorkOnFiles(wc, fileQuery, this.workOnFilesCallback, pcb, fileFilter);
			}
		}

		public static int WorkOnFilesRecursively(
			this IFolderFilterProvider filterProvider,
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IProgressCallback pcb,
			[NotNull] WorkOnFilesCallback worker,
			Predicate<File> fileFilter = null
		) {
			// The wrapper instance carries the chunk worker, so its Worker method can be passed
			// where a WorkerCallback is expected.
			var simpleWrapper = new SimpleWorkerWrapper(worker);
			return WorkOnFilesRecursively(
				filterProvider, wc, pcb, simpleWrapper.Worker, fileFilter
			);
		}

		public static int RemoveRecursively(
			this IFolderFilterProvider filterProvider,
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IProgressCallback pcb,
			FolderJustCheckInfo justCheckInfo = null,
			Predicate<Folder> folderFilter = null,
			Predicate<File> fileFilter = null
		) {

			// Count-only mode: reports folder, file and image-slot counts to justCheckInfo and
			// returns 0 without removing anything; folderFilter and fileFilter play no part here.
			if (justCheckInfo != null) {
				return WorkOnFilesRecursively(
					filterProvider, wc, pcb,
					(entities, callback, folderQuery, fileQuery, filter) => {
						// Counts image slots across all matched files, so a file with three slots
						// adds three.
						var imageSlotsQuery = fileQuery.SelectMany(fi => fi.Images);
						justCheckInfo.Invoke(
							folderQuery.Count(),
							fileQuery.Count(),
							imageSlotsQuery.Count()
						);
						return 0;
					}
				);
			}

			// The result is removed files plus removed folders, because RemoveRecursivelyWorker
			// adds both.
			var removedFilesCount = WorkOnFilesRecursively(
				filterProvider, wc, pcb,
				(entities, callback, folderQuery, fileQuery, filter) =>
					RemoveRecursivelyWorker(entities, callback, folderQuery, fileQuery, filter, folderFilter),
				fileFilter
			);
			// Obsolete scan errors are cleared only after something was actually removed.
			if (removedFilesCount > 0) {
				ScanError.RemoveObsoletes(wc.DB.ScanErrors);
			}
			return removedFilesCount;
		}

		public static int WorkOnFiles(
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IQueryable<File> filesQuery,
			[NotNull] WorkOnFilesCallback worker,
			[CanBeNull]IProgressCallback pcb = null,
			[CanBeNull]Predicate<File> filter = null
		) {
			var entities = wc.DB;

			if (worker == null) { throw new ArgumentNullException("worker"); }
			var workerName = worker.Method.Name;
			if (pcb != null) {
				pcb.SetProgressText("betroffene Dateien ermitteln");
			}
			var timer = Stopwatch.StartNew();
			// All matching IDs are loaded up front and sorted by their folder's root path, so
			// files of the same root follow each other; the file entities themselves are loaded
			// per chunk.
			var allFileIDs = filesQuery
				.OrderBy(fi => fi.ParentFolder.RootPath)
				.Select(fi => fi.FileId)
				.ToList();
			logger.Trace("loaded all FileIDs {" + allFileIDs.Count + "} in " + timer.Elapsed.TotalMilliseconds + " ms");
			timer.Restart();

			var total = 0;
			var shown = 0;

			var hasFilter = filter != null;
			foreach (var fileIDsChunk in allFileIDs.ToChunks(BulkChunkSize)) {
				logger.Trace("got chunk [{0} IDs] @ {1:n1} ms", fileIDsChunk.Count, timer.Elapsed.TotalMilliseconds);

				// Without a filter the chunk's own ID list is reused; with one, a new list
				// collects only the IDs of files that pass.
				var filteredFileIDs = hasFilter
					? new List<long>(fileIDsChunk.Count)
					: fileIDsChunk;
				// lastfi is set only once, to the first file loaded in the chunk, and its folder
				// path is shown in the progress text.
				File lastfi = null;
				var chunkFiles = new List<File>(fileIDsChunk.Count);
				// Every loaded file is kept here, filtered or not, so a chunk that ends up empty
				// can be detached from the context.
				var chunkFilesToDetach = new List<IDetachable>(fileIDsChunk.Count);
				// Loads this chunk's IDs into the virtual key table, so the Files query below
				// returns only those files.
				wc.DB.Connection.SetPurePrimaryKeyVirtualTableData(fileIDsChunk);
				foreach (var fi in wc.DB.Files.FilterByVirtualPurePrimaryKeys(wc.DB)) {
					chunkFilesToDetach.Add(fi);
					if (!hasFilter || filter(fi)) {
						chunkFiles.Add(fi);

						if (hasFilter) {
							filteredFileIDs.Add(fi.FileId);
						}
					}
					if (lastfi == null) { lastfi = fi; }
				}
				logger.Trace("loaded and filtered chunk to {0} files @ {1:n1} ms", fileIDsChunk.Count, timer.Elapsed.TotalMilliseconds);


				// total briefly includes this chunk's filtered count so the progress text can show
				// matches against IDs seen: 200 passing out of 250 gives "200 / 250", and the text
				// shows a single number when both agree.
				total += filteredFileIDs.Count;
				if (pcb != null) {
					pcb.SetProgress(
						(shown = (shown + fileIDsChunk.Count)), allFileIDs.Count,
						((total != shown)
							? total.ToString("n0") + " / " + shown.ToString("n0")
							: shown.ToString("n0")) + "\r\n" +
						(lastfi != null ? lastfi.ParentFolder.GetFullPathString() : null)
					);
					// Cancellation is checked only when a progress callback exists and before the
					// chunk's worker runs; after the break, SaveChanges below still runs.
					if (pcb.IsCanceled) { break; }
				}
				// A chunk with no remaining files skips the worker and detaches its loaded
				// entities, so the context does not keep growing.
				if (filteredFileIDs.Count == 0) {
					wc.DB.Detach(chunkFilesToDetach, timer);
					continue;
				}

				// Takes the provisional count back out so the worker's return value replaces it;
				// after a run that is not canceled, total is the sum of worker results.
				total -= filteredFileIDs.Count;
				logger.Trace("starting chunk worker @ {0:n1} ms", timer.Elapsed.TotalMilliseconds);

				total += worker(wc, chunkFiles, filteredFileIDs, pcb);

				logger.Trace("{0}-chunk {{{1}}} in {2:n1} ms", workerName, filteredFileIDs.Count, timer.Elapsed.TotalMilliseconds);
				timer.Restart();
			}

			// A final save covers anything the worker left pending.
			wc.DB.SaveChanges();
			return total;

		}

		/// <summary>
		/// Removes the matched files first, then deletes folders without files, leaves first, until
		/// a pass removes nothing; returns removed files plus removed folders.
		/// </summary>
		static int RemoveRecursivelyWorker(
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IProgressCallback pcb,
			IQueryable<Folder> folderQuery,
			IQueryable<File> fileQuery,
			Predicate<File> fileFilter = null,
			Predicate<Folder> folderFilter = null
		) {
			var entities = wc.DB;
			var deletedFiles = RemoveFiles(wc, fileQuery, pcb, fileFilter);
			// The folder phase that follows is announced as no longer cancelable.
			pcb.NotifyNotCancelableAnyMore();

			// Folders of the query with no files of their own; subfolders are handled by the leaf
			// condition below.
			var emptyFolderQuery = folderQuery
				.Include(fo => fo.FolderGroups)
				.Where(fo => !fo.Files.Any());
			// Counted once and used as the progress maximum for every pass.
			var foldercount = emptyFolderQuery.Count();

			int obsoletingFolderCount;
			var emptyFolders = 0;
			var processedFolders = 0;

			// Each pass deletes empty folders without subfolders; once saved, their parents can
			// become leaves. Example with empty A/B/C: pass one removes C, pass two B, pass three
			// A, and pass four removes none and ends the loop.
			do {
				obsoletingFolderCount = 0;
				var leaves = emptyFolderQuery
					.Where(fo => !fo.SubFolders.Any())
					.Include(fo => fo.RootDetails)
				;
				foreach (var leafChunk in leaves.ToChunks(1000)) {

					processedFolders += leafChunk.Count;
					var removedChunkSize = 0;
					foreach (var leaf in leafChunk) {
						// Leaves rejected by folderFilter stay in place and count as processed but
						// not removed.
						if (folderFilter == null || folderFilter(leaf)) {
							// A folder with imported server results stops the whole operation with
							// a WarningException before this chunk is saved; chunks saved earlier
							// stay removed.
							if (leaf.ServerExports.Any(se => se.ImportTimeUtc.HasValue)) {
								throw new WarningException(
									string.Format("Cannot remove folder #{0} because it contains imported server-results ({1})! You have to remove them first.",
										leaf.FolderId, leaf.GetFullPathString()
									)
								);
							}
							// The folder's server exports, none of them imported at this point,
							// are removed with it.
							entities.ServerExports.RemoveRange(leaf.ServerExports);
							entities.Folders.Remove(leaf);
							removedChunkSize++;
						}
					}
					emptyFolders += removedChunkSize;
					obsoletingFolderCount += removedChunkSize;

					var emptyFoldersStr = emptyFolders.ToString("n0");

					pcb.SetProgress(
						processedFolders, foldercount,
						(folderFilter != null
							? emptyFoldersStr + " / " + processedFolders.ToString("n0")
							: emptyFoldersStr
						) + " leere Ordner"
					);

					// Saving per chunk drops removed leaves from the leaf query, letting their
					// parents qualify in the next pass.
					entities.SaveChanges();
				}
			} while (obsoletingFolderCount > 0);
			return deletedFiles + emptyFolders;
		}

		/// <summary>
		/// Runs WorkOnFiles with RemoveFilesWorker in non-deletion mode, so hashes are only
		/// unlinked from the file and never flagged FileDeleted.
		/// </summary>
		static int RemoveFiles(
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IQueryable<File> filesQuery,
			[CanBeNull]IProgressCallback pcb = null,
			[CanBeNull]Predicate<File> filter = null
		) {

			return WorkOnFiles(
				wc,
				filesQuery,
				(entities, files, fileIDs, progressCallback) => RemoveFilesWorker(false, entities, files, fileIDs),
				pcb,
				filter
			);

		}

		/// <summary>
		/// Removes the given files with their image slots, the rows that point at those slots, and
		/// their categories. It saves once, then gives the freed slot numbers back to the
		/// connection data. isDeletion decides whether hashes left without any file are flagged
		/// FileDeleted, and the result is always files.Count.
		/// </summary>
		public static int RemoveFilesWorker(
			bool isDeletion,
			[NotNull] ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			[NotNull] ICollection<File> files,
			List<long> fileIDs = null
		) {

			if (wc == null) { throw new ArgumentNullException("wc"); }
			if (files == null) { throw new ArgumentNullException("files"); }
			var entities = wc.DB;

			// Without IDs from the caller, they are taken from the files themselves.
			if (fileIDs == null) {
				fileIDs = new List<long>(files.Count);
				fileIDs.AddRange(files.Select(fi => fi.FileId));
			}

			// Selects the slot key of every image of the files held in the virtual key table; it
			// runs twice, for Count and for AddRange, so the table is loaded before each run.
			var imgIDqueryToDel = entities.Files.FilterByVirtualPurePrimaryKeys(entities)
				.SelectMany(f => f.Images)
				.Select(PrimaryKeys.ImageSlot);
			entities.Connection.SetPurePrimaryKeyVirtualTableData(fileIDs);
			var imgIDsToDel = new List<long>(imgIDqueryToDel.Count());

			entities.Connection.SetPurePrimaryKeyVirtualTableData(fileIDs);
			imgIDsToDel.AddRange(imgIDqueryToDel);

			List<long> slotIDs;
			if (imgIDsToDel.Count > 0) {

				// Room for two numbers per slot, because a slot's metadata can add a thumbnail
				// slot number.
				slotIDs = new List<long>(imgIDsToDel.Count * 2);

				imgIDsToDel.Sort();
				entities.Connection.SetPurePrimaryKeyVirtualTableData(imgIDsToDel);
				// Rows that point at the slots go first: false positives referencing a slot on
				// either side, then server hits, search groups and pattern errors; the key table
				// is reloaded with the slot IDs before each query.
				entities.FalsePositives.RemoveRange(
					entities.FalsePositives.FilterByVirtualPurePrimaryKeys(
						entities, fp => fp.SlotNumber1
					)
				);
				entities.Connection.SetPurePrimaryKeyVirtualTableData(imgIDsToDel);
				entities.FalsePositives.RemoveRange(
					entities.FalsePositives.FilterByVirtualPurePrimaryKeys(
						entities, fp => fp.SlotNumber2
					)
				);

				entities.Connection.SetPurePrimaryKeyVirtualTableData(imgIDsToDel);
				entities.ServerHits.RemoveRange(
					entities.ServerHits.FilterByVirtualPurePrimaryKeys(
						entities, sh => sh.SlotNumber
					)
				);


				entities.Connection.SetPurePrimaryKeyVirtualTableData(imgIDsToDel);
				entities.ImageSearchGroups.RemoveRange(
					entities.ImageSearchGroups.FilterByVirtualPurePrimaryKeys(
						entities, isg => isg.SlotNumber
					)
				);
				entities.Connection.SetPurePrimaryKeyVirtualTableData(imgIDsToDel);
				entities.ImagePatternErrors.RemoveRange(
					entities.ImagePatternErrors.FilterByVirtualPurePrimaryKeys(
						entities, ipe => ipe.SlotNumber
					)
				);

				entities.Connection.SetPurePrimaryKeyVirtualTableData(imgIDsToDel);

				// Each slot takes its external frame and metadata with it; the thumbnail slot
				// number from the metadata and the slot's own number are collected to be given
				// back later.
				foreach (var slotToDelete in entities.ImageSlots
					.FilterByVirtualPurePrimaryKeys(entities)
					.Include(sl => sl.ExternalImageFrame)
					.Include(sl => sl.Metadata)
				) {

					if (slotToDelete.ExternalImageFrame != null) {
						entities.ExternalImageFrames.Remove(slotToDelete.ExternalImageFrame);
					}
					var metadata = slotToDelete.Metadata;
					if (metadata != null) {
						if (metadata.ThumbSlotNumber.HasValue) {
							slotIDs.Add(metadata.ThumbSlotNumber.Value);
						}
						entities.ImageMetadata.Remove(metadata);
					}
					slotIDs.Add(slotToDelete.SlotNumber);
					entities.ImageSlots.Remove(slotToDelete);
				}
			} else {
				slotIDs = null;
			}

			// Switches the key table back to file IDs for the category rows.
			entities.Connection.SetPurePrimaryKeyVirtualTableData(fileIDs);
			entities.ImageCategories.RemoveRange(
				entities.ImageCategories.FilterByVirtualPurePrimaryKeys(
					entities, ic => ic.FileId
				)
			);

			foreach (var file in files) {
				// Hashes are loaded before Clear below, so every link of the file is removed, not
				// just the ones already in memory.
				entities.Entry(file).Collection(File.HashesExpression).LoadIfNotLoaded();
				if (isDeletion) {
					// Iterates a copy, because related collections change inside the loop.
					foreach (var hash in file.Hashes.ToArray()) {
						if (!hash.FileDeleted) {
							entities.Entry(hash).Collection(h => h.Files).LoadIfNotLoaded();

							hash.Files.Remove(file);
							// A hash is flagged FileDeleted when its last file is removed: a hash
							// shared by two files is flagged only when the second one goes.
							if (hash.Files.Count == 0) {
								hash.FileDeleted = true;
							}
						}
					}
				}

				file.Hashes.Clear();
				// The parent folder's statistics are marked outdated because its content changes.
				file.ParentFolder.StatisticsOutdated = true;
				entities.Files.Remove(file);
			}
			entities.SaveChanges();

			// Slot numbers are given back only after SaveChanges succeeds; if saving throws, none
			// are given back.
			if (slotIDs != null && slotIDs.Count > 0) {
				wc.Accessor.ConnectionData.GiveBackFreeSlots(slotIDs);
			}
			return files.Count;
		}



	}
}

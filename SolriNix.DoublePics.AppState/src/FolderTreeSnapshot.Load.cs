/*
 * The loading side of the snapshot. Load (on the context accessor) builds one FolderInformation
 * per stored folder, wires each to its sorted sub folders and server exports, follows drive
 * changes, hands the roots to the tree on the synchronization context and then queues the
 * statistics, unless the snapshot was made without them. The statistic loaders each fill the
 * counters of one kind of object (category values, server exports, hash sets, hash sources) from
 * grouped queries: the fast ones first, the slow ones after the folder statistics. Each loader
 * stops when the shared cts is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using Message = SolriNix.DoublePics.Core.Message;

namespace SolriNix.DoublePics.AppState
{
    public sealed partial class FolderTreeSnapshot
    {
        /// <summary>
        /// Returns false only when cts is cancelled while the folder entries are being built,
        /// before any roots are attached or drive changes subscribed. Otherwise it returns true.
        /// With skipLoadingOfStatistics the roots are attached before returning; without it the
        /// roots are posted and the statistics are queued as statisticsTask.
        /// </summary>
        private bool Load(DoublePicsEntities context)
        {
            LoadingStatus = Status.LoadingFolders;
            // Include loads every folder's RootDetails in the same query as the folders
            // themselves.
            var folders = context.Folders.Include(f => f.RootDetails).ToList();
            // Set before the loop so that LoadingProgress below has its denominator.
            ExpectedTotalFolders = folders.Count;
            // This is one query for the ids of folders with at least one file. The HashSet makes
            // the per-folder HasFiles check in the loop a lookup instead of a query.
            var foldersWithFiles = new HashSet<long>(context.Files.Select(f => f.FolderId).Distinct());

            // Two indexes over the same FolderInformation objects, one by entity and one by
            // FolderId. Add throws on a duplicate key.
            folderDictionary = new Dictionary<Folder, FolderInformation>(folders.Count);
            folderByIdDictionary = new Dictionary<long, FolderInformation>(folders.Count);
            int loaded = 0;
            foreach (var folder in folders)
            {
                // Cancelling here leaves both dictionaries partly filled and returns before
                // anything is handed to the tree.
                if (cts.IsCancellationRequested)
                    return false;
                var fi = new FolderInformation { Folder = folder, HasFiles = foldersWithFiles.Contains(folder.FolderId) };
                folderDictionary.Add(folder, fi);
                folderByIdDictionary.Add(folder.FolderId, fi);
                // The fraction of folders done, for example 250 of 1000 gives 0.25. Inside the
                // loop folders.Count is at least 1, so there is no division by zero.
                LoadingProgress = ++loaded / (double)folders.Count;
            }

            // Server exports of the app state, by their folder; those without a folder belong to
            // the database node.
            var exportsByFolder = (AppState.ServerExports ?? Enumerable.Empty<ServerExportInfo>()).ToLookup(sei => sei.Export.FolderId);
            // Maps each parent id to the ids of its children; root folders have no parent id and
            // are left out. A lookup yields an empty sequence for an unknown key, so a leaf folder
            // gets an empty sub folder list.
            var treeByIds = folders.Where(f => f.ParentFolderId != null).ToLookup(f => f.ParentFolderId.Value, f => f.FolderId);
            foreach (var fi in folderDictionary.Values)
            {
                // Every child id comes from the same folder list, so the by-id indexer finds it.
                var subs = ApplyFolderSort(treeByIds[fi.Folder.FolderId].Select(id => folderByIdDictionary[id]));
                // Initialize receives the snapshot, the sorted sub folders and the exports stored
                // on this folder, which is empty when the folder has none.
                fi.Initialize(this, subs.ToList(), exportsByFolder[fi.Folder.FolderId].ToList());
            }
            // ToLookup accepts null keys, so this yields the exports without a folder.
            foreach (var export in exportsByFolder[null])
                AddServerExport(export.Export);

            // The roots are sorted with the same ApplyFolderSort as the sub folders.
            var rootFolders = ApplyFolderSort(folderDictionary.Values.Where(fi => fi.Folder.ParentFolderId == null)).ToList();
            // Runs only after the loop above has initialized every entry with its sub folders.
            // Each root starts from FolderVirtualRoot.NoFilesYet.
            foreach (var root in rootFolders)
                root.CalculateVirtualRootAndRecursiveFileExistence(FolderVirtualRoot.NoFilesYet);
            // Drive changes are handled once the folder indexes are filled (Dispose detaches).
            MediaManager.LogicalDisksChanged += MediaManagerOnLogicalDisksChanged;

            // The closure touches Children and raises property notifications, so it runs on the
            // synchronization context unless the load is blocking. It raises HasRoots, IsEmpty and
            // ServerExports because the roots and the database-node exports changed.
            Action attachRoots = () =>
            {
                Children.AddRange(rootFolders);
                LoadingStatus = Status.LoadingStatistics;
                LoadingProgress = null;
                this.OnPropertyChanged(ftss => ftss.HasRoots);
                this.OnPropertyChanged(ftss => ftss.IsEmpty);
                this.OnPropertyChanged(ftss => ftss.ServerExports);
                // TryGetValue skips a requested folder id that no longer exists in the loaded
                // tree.
                if (folderToSelect.HasValue && folderByIdDictionary.TryGetValue(folderToSelect.Value, out var toSelect))
                    Owner?.ChangeFolderSelectionByEngine(toSelect, false);
                Owner?.NotifySnapshotLoaded(this);
            };
            // A blocking load hands the roots over at once, as its caller waits for the tree;
            // otherwise they go to the tree on the synchronization context.
            if (skipLoadingOfStatistics)
                attachRoots();
            else
                AppState.SynchronizationContext.Post(_ => attachRoots(), null);

            if (skipLoadingOfStatistics)
                return true;

            // The statistics run as a separate work on the context accessor at Background
            // priority, against that work's own context wc.DB rather than the context passed to
            // Load.
            statisticsTask = AppState.ContextAccessor.ExecuteAgainstContextAsync(DbMessage.UpdatingStatistics.Translate2FS(), wc =>
            {
                // The finally below resets the flag and the progress text even when LoadStatistics
                // throws or stops on cancellation.
                IsLoadingStatistics = true;
                try
                {
                    // Gets the sorted roots and the parent-to-children lookup built above, so the
                    // folder statistics need not query the folder tree again.
                    LoadStatistics(wc.DB, rootFolders, treeByIds);
                }
                finally
                {
                    IsLoadingStatistics = false;
                    StatisticsProgressText = null;
                }
                return true;
            }, true, DispatcherPriority.Background);
            // Returns while statisticsTask may still be running.
            return true;
        }

        /// <summary>
        /// Active, history and folder assignments per category value.
        /// </summary>
        private void LoadFastCategoryStatistics(DoublePicsEntities context)
        {
            var categories = AppState.CategoryController.Categories;
            // With no categories or a cancelled cts nothing is reset, so the previous counters
            // stay as they are.
            if (categories == null || cts.IsCancellationRequested)
                return;
            // Step 1 of TotalCategoryStatistics.
            StatisticsProgressText = Message.R_GroupCountStats.Translate("categories", 1, TotalCategoryStatistics);
            // ToDictionary throws if two categories share a CategoryId.
            var byId = categories.ToDictionary(ci => ci.Category.CategoryId);
            foreach (var ci in byId.Values)
                ci.ResetStatistics();

            // A single grouped query counts the assignments per category, value index and whether
            // they are active, meaning not superseded and enabled. For example, 3 current enabled
            // rows and 1 superseded row for category 5 index 2 come back as (5, 2, true, 3) and
            // (5, 2, false, 1).
            var assignments = context.ImageCategories
                .GroupBy(ic => new { ic.CategoryId, ic.CategoryIndex, Active = ic.SupersededById == null && ic.IsEnabled })
                .Select(g => new { g.Key.CategoryId, g.Key.CategoryIndex, g.Key.Active, Count = g.Count() })
                .ToList();
            foreach (var row in assignments)
            {
                // Skips rows of a category that the controller does not hold.
                if (!byId.TryGetValue(row.CategoryId, out var ci))
                    continue;
                if (row.Active)
                    ci.TrackUsageCount(row.Count, row.CategoryIndex);
                else
                    ci.TrackHistoryCount(row.Count, row.CategoryIndex);
            }

            // Only folders that carry a category are grouped, by category and index.
            var folderAssignments = context.Folders.Where(f => f.CategoryId != null)
                .GroupBy(f => new { f.CategoryId, f.CategoryIndex })
                .Select(g => new { g.Key.CategoryId, g.Key.CategoryIndex, Count = g.Count() })
                .ToList();
            foreach (var row in folderAssignments)
            {
                // CategoryId.Value cannot fail because of the filter above. A folder without an
                // index counts as index 0.
                if (byId.TryGetValue(row.CategoryId.Value, out var ci))
                    ci.TrackFolderCount(row.Count, row.CategoryIndex.GetValueOrDefault());
            }

            // Called only after all three kinds of counts have been tracked.
            foreach (var ci in byId.Values)
                ci.FinalizeCounters();
        }

        /// <summary>
        /// Hits and linked category values per export; the exports are returned for the slow step.
        /// </summary>
        private Dictionary<long, ServerExportInfo> LoadFastServerExportStatistics(DoublePicsEntities context)
        {
            var exports = AppState.ServerExports;
            // Returning null makes LoadSlowServerExportStatistics return at once.
            if (exports == null || cts.IsCancellationRequested)
                return null;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("server exports", 1, TotalServerExportStatistics);
            var dict = exports.ToDictionary(sei => sei.Export.ExportID);
            var hits = context.ServerHits.GetGroupCount(sh => sh.ExportId).ToDictionary(gc => gc.Key, gc => gc.Count);
            // One row per export with the number of its linked category values, counted in the
            // database.
            var categoryCounts = context.ServerExports.Select(se => new { se.ExportID, Count = se.CategoryValues.Count() }).ToDictionary(x => x.ExportID, x => x.Count);
            foreach (var sei in dict.Values)
            {
                sei.HitCount = hits.TryGetValue(sei.Export.ExportID).Value;
                sei.CategoryCount = categoryCounts.TryGetValue(sei.Export.ExportID).Value;
            }
            return dict;
        }

        /// <summary>
        /// Slots, files and category assignments per export.
        /// </summary>
        private void LoadSlowServerExportStatistics(DoublePicsEntities context, ref Dictionary<long, ServerExportInfo> dict)
        {
            // A null dict, from the fast step finding no exports or being cancelled, ends this
            // step.
            if (dict == null || cts.IsCancellationRequested)
                return;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("server exports", 2, TotalServerExportStatistics);
            // Counts the distinct slot numbers and the distinct file ids among each export's hits.
            // For example, hits on slots 1, 1 and 2, where both slots belong to file 7, give Slots
            // 2 and Files 1.
            var perExport = context.ServerHits
                .GroupBy(sh => sh.ExportId)
                .Select(g => new { ExportId = g.Key, Slots = g.Select(sh => sh.SlotNumber).Distinct().Count(), Files = g.Select(sh => sh.Slot.FileId).Distinct().Count() })
                .ToDictionary(x => x.ExportId);
            // A cancellation checkpoint between the two slow queries.
            if (cts.IsCancellationRequested)
                return;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("server exports", 3, TotalServerExportStatistics);
            // Only assignments made by a ServerExportImportUser are counted, grouped by that
            // user's export.
            var assignments = context.ImageCategories
                .Where(ic => ic.User is ServerExportImportUser)
                .GroupBy(ic => (ic.User as ServerExportImportUser).ServerExportId)
                .Select(g => new { ExportId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.ExportId, x => x.Count);
            foreach (var sei in dict.Values)
            {
                long id = sei.Export.ExportID;
                // When TryGetValue misses, row is null, so the next line also falls back to 0.
                sei.SlotCount = perExport.TryGetValue(id, out var row) ? row.Slots : 0;
                sei.FileCount = row?.Files ?? 0;
                sei.AssignmentCount = assignments.TryGetValue(id).Value;
            }
            // Clear empties the dictionary itself. Nulling the ref parameter also nulls the
            // caller's variable, so a repeated call returns at once. The ServerExportInfo objects
            // themselves stay in AppState.ServerExports.
            dict.Clear();
            dict = null;
        }

        /// <summary>
        /// Entries, hit entries (a hash with files), hit files and entries per hash source of every
        /// hash set; the sets are returned for the slow step.
        /// </summary>
        private Dictionary<long, HashSetInfo> LoadFastHashSetStatistics(DoublePicsEntities context, Dictionary<long, HashSourceInfo> hashSourceDict)
        {
            var hashSets = AppState.HashSets;
            // hashSourceDict must not be null, as it is read for every hash set below.
            if (hashSets == null || cts.IsCancellationRequested)
                return null;
            var dict = hashSets.ToDictionary(hsi => hsi.HashSet.Id);
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sets", 1, TotalHashSetStatistics);
            var totals = context.HashSetEntries.GetGroupCount(e => e.HashSetId).ToDictionary(gc => gc.Key, gc => gc.Count);
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sets", 2, TotalHashSetStatistics);
            // Counts only entries whose hash matches at least one file.
            var hits = context.HashSetEntries.Where(e => e.Hash.Files.Any()).GetGroupCount(e => e.HashSetId).ToDictionary(gc => gc.Key, gc => gc.Count);
            // Counts the distinct files reached through a set's entries. For example, entries A
            // and B both matching file 9, and A also matching file 10, give 2.
            var hitFiles = context.HashSetEntries
                .GroupBy(e => e.HashSetId)
                .Select(g => new { HashSetId = g.Key, Count = g.SelectMany(e => e.Hash.Files).Select(f => f.FileId).Distinct().Count() })
                .ToDictionary(x => x.HashSetId, x => x.Count);
            // Returning null here also makes the slow hash set step skip its work.
            if (cts.IsCancellationRequested)
                return null;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sets", 3, TotalHashSetStatistics);
            // The grouping runs in the database; ToList then brings the rows into memory for the
            // lookup by hash set.
            var bySource = context.HashSetEntries
                .GroupBy(e => new { e.HashSetId, e.Hash.SourceId })
                .Select(g => new { g.Key.HashSetId, g.Key.SourceId, Count = g.Count() })
                .ToList()
                .ToLookup(x => x.HashSetId);
            foreach (var hsi in dict.Values)
            {
                long id = hsi.HashSet.Id;
                int total = totals.TryGetValue(id).Value;
                hsi.TotalCount = total;
                hsi.HitCount = hits.TryGetValue(id).Value;
                hsi.HitFilesCount = hitFiles.TryGetValue(id).Value;
                // Sources missing from hashSourceDict are dropped. Each detail carries the set's
                // total, so 40 entries of a total of 100 can show as a share of 0.4.
                hsi.HashSourceDetails = bySource[id]
                    .Where(x => hashSourceDict.ContainsKey(x.SourceId))
                    .Select(x => new GroupCountWithTotals<HashSourceInfo>(total) { Key = hashSourceDict[x.SourceId], Count = x.Count })
                    .ToArray();
            }
            return dict;
        }

        /// <summary>
        /// Hashes, hashed files (also as a share of all files) and hash set entries per source.
        /// </summary>
        private void LoadFastHashSourceStatistics(DoublePicsEntities context, int expectedFiles, Dictionary<long, HashSourceInfo> hashSourceDict)
        {
            if (cts.IsCancellationRequested)
                return;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sources", 1, TotalHashAlgorithmStatistics);
            // Each of the three queries groups once by source id, covering all sources in one pass
            // instead of one query per source.
            var hashes = context.Hashes.GetGroupCount(h => h.SourceId).ToDictionary(gc => gc.Key, gc => gc.Count);
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sources", 2, TotalHashAlgorithmStatistics);
            // Counts the distinct files per source, so a file with several hashes of the same
            // source counts once.
            var files = context.Hashes
                .GroupBy(h => h.SourceId)
                .Select(g => new { SourceId = g.Key, Count = g.SelectMany(h => h.Files).Select(f => f.FileId).Distinct().Count() })
                .ToDictionary(x => x.SourceId, x => x.Count);
            // Entries are attributed to the source of their hash.
            var entries = context.HashSetEntries.GetGroupCount(e => e.Hash.SourceId).ToDictionary(gc => gc.Key, gc => gc.Count);
            foreach (var pair in hashSourceDict)
            {
                var hsi = pair.Value;
                hsi.HashCount = hashes.TryGetValue(pair.Key).Value;
                int fileCount = files.TryGetValue(pair.Key).Value;
                hsi.FilesCount = fileCount;
                // A fraction of all files. For example, 250 hashed files of 1000 give 0.25. With
                // no expected files it is 0 instead of a NaN or an infinity from the division.
                hsi.FilesPercent = expectedFiles == 0 ? 0 : fileCount / (double)expectedFiles;
                hsi.HashSetEntryCount = entries.TryGetValue(pair.Key).Value;
            }
        }

        /// <summary>
        /// Per source: hashes shared by several files and those files, hashes without any file,
        /// hashes of deleted files, hashes in no hash set and hashes replaced after a collision.
        /// </summary>
        private void LoadSlowHashSourceStatistics(DoublePicsEntities context, ref Dictionary<long, HashSourceInfo> hashSourceDict)
        {
            // The ref lets this step null the caller's dictionary at the end.
            if (hashSourceDict == null || cts.IsCancellationRequested)
                return;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sources", 3, TotalHashAlgorithmStatistics);
            // Only hashes shared by more than one file are grouped. Files sums their file counts,
            // so hash X with 3 files and hash Y with 2 give Hashes 2 and Files 5.
            var dupes = context.Hashes.Where(h => h.Files.Count() > 1)
                .GroupBy(h => h.SourceId)
                .Select(g => new { SourceId = g.Key, Hashes = g.Count(), Files = g.Sum(h => h.Files.Count()) })
                .ToDictionary(x => x.SourceId);
            // Cancellation checkpoints separate the three query stages; a cancel leaves every
            // counter of this step unchanged.
            if (cts.IsCancellationRequested)
                return;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sources", 4, TotalHashAlgorithmStatistics);
            // Counts hashes that no file carries.
            var orphaned = context.Hashes.Where(h => !h.Files.Any()).GetGroupCount(h => h.SourceId).ToDictionary(gc => gc.Key, gc => gc.Count);
            // Counts hashes flagged FileDeleted; these feed NoFilesCount below.
            var deleted = context.Hashes.Where(h => h.FileDeleted).GetGroupCount(h => h.SourceId).ToDictionary(gc => gc.Key, gc => gc.Count);
            if (cts.IsCancellationRequested)
                return;
            StatisticsProgressText = Message.R_GroupCountStats.Translate("hash sources", 5, TotalHashAlgorithmStatistics);
            // Counts hashes in no hash set; the next query counts hashes that have children, which
            // feed CollisionCount.
            var noSets = context.Hashes.Where(h => !h.HashSetEntries.Any()).GetGroupCount(h => h.SourceId).ToDictionary(gc => gc.Key, gc => gc.Count);
            var collisions = context.Hashes.Where(h => h.Children.Any()).GetGroupCount(h => h.SourceId).ToDictionary(gc => gc.Key, gc => gc.Count);
            foreach (var pair in hashSourceDict)
            {
                var hsi = pair.Value;
                // d is null when the source has no shared hashes, so DupeFilesCount falls back to
                // 0.
                hsi.DupesCount = dupes.TryGetValue(pair.Key, out var d) ? d.Hashes : 0;
                hsi.DupeFilesCount = d?.Files ?? 0;
                hsi.OrphanedCount = orphaned.TryGetValue(pair.Key).Value;
                hsi.NoFilesCount = deleted.TryGetValue(pair.Key).Value;
                hsi.NoSetsCount = noSets.TryGetValue(pair.Key).Value;
                hsi.CollisionCount = collisions.TryGetValue(pair.Key).Value;
            }
            // Only the caller's variable is set to null; unlike the server export step, the
            // dictionary is not cleared.
            hashSourceDict = null;
        }
    }
}

/*
 * Tracks one exported server search result from its result files on disk through import,
 * filtering, removal and report building. Initialize must run first: it sets AppState and builds
 * basename, the directory plus "<ExportID>_" prefix that every result file name starts with. When
 * the five result files are missing, Refresh pulls a results ZIP out of a mailed pickup and
 * extracts it. Refresh and CheckImportAvailable share a lock on basename and latch ImportAvailable
 * once all five files exist. DoImport and CreateLegacyReport run their database work through
 * AppState.ContextAccessor and pin touched files with usage counters, releasing them in finally
 * blocks. After an import, IsImported-bound UI state and the reloadable result entry are updated
 * on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Common.JobDirectory;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.ForensicReports.SearchResult;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using LinqKit;
using MailBee.Mime;
using NLog;
using Xceed.FileSystem;
using Xceed.Zip;
using BitmapCollectionCache = SolriNix.DoublePics.ForensicReports.BitmapCollectionCache;
using File = SolriNix.DoublePics.StoreModel.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace SolriNix.DoublePics.AppState
{
    public partial class ServerExportInfo : PureNotifyPropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Directory plus "&lt;ExportID&gt;_" prefix; each result file is this string followed by a
        /// suffix such as HitGroups.xml. It stays null until Initialize runs, and while it is null
        /// CheckImportAvailable and Refresh return at once. It is also the lock object those two
        /// methods share.
        /// </summary>
        private string basename;

        /// <summary>
        /// Once true it never returns to false, because CheckImportAvailable stops assigning as
        /// soon as it reads true. That is what limits Refresh to a single successful extraction.
        /// </summary>
        private bool importAvailable;
        /// <summary>
        /// A null count means the statistic is not known yet; ResetStatistics puts all five back to
        /// null.
        /// </summary>
        private int? assignmentCount;
        private int? categoryCount;
        private int? fileCount;
        private int? hitCount;
        private int? slotCount;
        private bool isRefreshing;

        /// <summary>
        /// The entry this export adds to the image search setup's list of reloadable results. It
        /// exists only while the export is imported.
        /// </summary>
        private StoredServerSearchResult reloadableResult;

        /// <summary>
        /// Export is assigned before Initialize runs because Initialize builds basename from
        /// Export.ExportID.
        /// </summary>
        internal ServerExportInfo(ServerExport export, AppState appState)
        {
            Export = export;
            Initialize(appState);
        }

        /// <summary>
        /// Leaves Export, AppState and basename unset; Export must be assigned and Initialize
        /// called before any file check, import or report works.
        /// </summary>
        internal ServerExportInfo()
        {
        }

        public ServerExport Export { get; internal set; }

        public int? AssignmentCount
        {
            get => assignmentCount;
            internal set => this.ChangeAndNotify(ref assignmentCount, value, AssignmentCountProp);
        }

        public int? CategoryCount
        {
            get => categoryCount;
            internal set => this.ChangeAndNotify(ref categoryCount, value, CategoryCountProp);
        }

        public int? FileCount
        {
            get => fileCount;
            internal set => this.ChangeAndNotify(ref fileCount, value, FileCountProp);
        }

        public int? HitCount
        {
            get => hitCount;
            internal set => this.ChangeAndNotify(ref hitCount, value, HitCountProp);
        }

        public int? SlotCount
        {
            get => slotCount;
            internal set => this.ChangeAndNotify(ref slotCount, value, SlotCountProp);
        }

        /// <summary>
        /// Besides the normal notification, a real change raises ImportAvailableChanged and
        /// re-notifies ImportSize, because extraction adds the files ImportSize sums. Assigning the
        /// same value does nothing.
        /// </summary>
        public bool ImportAvailable
        {
            get => importAvailable;
            private set
            {
                if (!this.ChangeAndNotify(ref importAvailable, value, ImportAvailableProp))
                    return;

                ImportAvailableChanged.Fire(this);

                this.OnPropertyChanged(ImportSizeProp);
            }
        }

        /// <summary>
        /// Derived from the stored import time, so it has no backing field; InvalidateIsImported
        /// announces its changes.
        /// </summary>
        public bool IsImported => Export.ImportTimeUtc != null;
        internal event EventHandler ImportAvailableChanged;

        /// <summary>
        /// Reads the disk on every get. It sums the sizes of all files in basename's directory that
        /// start with the export ID and an underscore, e.g. 42_HitGroups.xml plus 42_ImageFiles.IDs
        /// for export 42. Returns 0 when the directory is absent.
        /// </summary>
        public long ImportSize
        {
            get
            {
                var folder = new DirectoryInfo(Path.GetDirectoryName(basename));
                if (!folder.Exists)
                    return 0L;

                return folder.EnumerateFiles(Export.ExportID + "_*.*").Sum(f => f.Length);
            }
        }

        /// <summary>
        /// True only while Refresh, inside its lock, checks for the files or extracts the archive.
        /// </summary>
        public bool IsRefreshing
        {
            get => isRefreshing;
            internal set => this.ChangeAndNotify(ref isRefreshing, value, sei => sei.IsRefreshing);
        }

        /// <summary>
        /// Each read builds a new command. It can execute only for an imported export when the
        /// feature set enables the server connection, which is why InvalidateIsImportedInternal
        /// re-notifies this property.
        /// </summary>
        public ICommand FocusFilterToThisCommand => new DirectCommand(_ => FocusFilterToThis(),
            _ => IsImported && AppState?.FeatureSet.FeatureServerConnection==true);

        public AppState AppState { get; private set; }

        [CLSCompliant(false)] 
        public StoredServerSearchResult ReloadableResult
        {
            get => reloadableResult;
            private set => this.ChangeAndNotify(ref reloadableResult, value, sei => sei.ReloadableResult);
        }

        /// <summary>
        /// Only drops the AppState reference; the export, its files and any reloadable result entry
        /// stay as they are.
        /// </summary>
        void IDisposable.Dispose() { AppState = null; }

        /// <summary>
        /// Cached property descriptors used for change notifications; FileCount's is internal so it
        /// can be notified from outside this class's private members.
        /// </summary>
        internal static readonly PropCache<ServerExportInfo, int?> FileCountProp = Prop<ServerExportInfo, int?>(() => sei => sei.FileCount);
        static readonly PropCache<ServerExportInfo, bool> ImportAvailableProp = Prop<ServerExportInfo, bool>(() => sei => sei.ImportAvailable);
        static readonly PropCache<ServerExportInfo, int?> AssignmentCountProp = Prop<ServerExportInfo, int?>(() => sei => sei.AssignmentCount);
        static readonly PropCache<ServerExportInfo, int?> CategoryCountProp = Prop<ServerExportInfo, int?>(() => sei => sei.CategoryCount);
        static readonly PropCache<ServerExportInfo, int?> HitCountProp = Prop<ServerExportInfo, int?>(() => sei => sei.HitCount);
        static readonly PropCache<ServerExportInfo, int?> SlotCountProp = Prop<ServerExportInfo, int?>(() => sei => sei.SlotCount);
        static readonly PropCache<ServerExportInfo> IsImportedProp = Prop<ServerExportInfo, bool>(() => sei => sei.IsImported);
        static readonly PropCache<ServerExportInfo> FocusFilterToThisCommandProp = Prop<ServerExportInfo, ICommand>(() => sei => sei.FocusFilterToThisCommand);
        static readonly PropCache<ServerExportInfo> ImportSizeProp = Prop<ServerExportInfo, long>(() => sei => sei.ImportSize);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Virtual path of the export's folder, or the translated "missing" message when the export
        /// has no folder.
        /// </summary>
        public string FolderName => Export.Folder?.ToVfs().ToString() ?? Message.Missing.Translate();

        /// <summary>
        /// Needs all five result files under basename. Once ImportAvailable is true the disk is not
        /// checked again. It returns false before Initialize. Refresh calls this while already
        /// holding the same lock, which works because Monitor locks are re-entrant on one thread.
        /// </summary>
        public bool CheckImportAvailable()
        {
            if (basename == null)
                return false;

            lock (basename)
            {
                if (ImportAvailable)
                    return true;

                return ImportAvailable = System.IO.File.Exists($"{basename}HitCategories.xml")
                                         && System.IO.File.Exists($"{basename}SearchDetails.xml")
                                         && System.IO.File.Exists($"{basename}ImageFiles.IDs")
                                         && System.IO.File.Exists($"{basename}HitGroups.xml")
                                         && System.IO.File.Exists($"{basename}DatabaseInfo.xml");
            }
        }

        private XmlReport LoadHitGroupsReport()
        {
            return XmlReport.LoadFromFile($"{basename}HitGroups.xml");
        }

        /// <summary>
        /// All changes happen inside one bulk-update scope. It resets the existing content filters,
        /// then selects the export's folder. If the export has no folder id or the folder is not in
        /// the snapshot, it falls back to the whole current snapshot. It then ticks this export in
        /// the file search's server import list and turns on recursive loading so files below the
        /// folder are included.
        /// </summary>
        public void FocusFilterToThis()
        {
            var folderTreeController = AppState.FolderTreeController;
            using (folderTreeController.StartSearchFilterBulkUpdate())
            {
                folderTreeController.ResetFolderContentSearchFilters(true);

                var exportFolder = Export.FolderId != null
                    ? folderTreeController.CurrentSnapshot.TryGetFolder(Export.FolderId.Value)
                    : null;
                folderTreeController.ChangeFolderSelectionByEngine((IFolderStatProvider)exportFolder
                                                                   ?? folderTreeController.CurrentSnapshot, true);

                // Single throws unless there is exactly one file search and this export appears
                // exactly once among its server import items.
                folderTreeController
                    .FolderContentSearchFilters
                    .OfType<FolderContentFileSearch>().Single()
                    .ServerImports
                    .Items
                    .Single(fsi => fsi.DataObj == this)
                    .IsSelected = true;

                folderTreeController.LoadRecursive = true;
            }
        }

        /// <summary>
        /// Works in four progress stages. Stages 1 to 3 run in one database context and read local
        /// files, server hits, and local hit slots with their categories. Together they build the
        /// XML report and a map from each report hit to a FileInformation. Stage 4 renders
        /// thumbnails in parallel while a thread-pool task turns the report into the returned
        /// ReportRoot. The finally block lowers the usage counters of the files in fileDict and
        /// starts a save, whether the run succeeded, was canceled or threw.
        /// </summary>
        public ReportRoot CreateLegacyReport(IProgressCallback pcb, BitmapCollectionCache thumbCache)
        {
            pcb.SetProgressText(DbMessage.ExportLegacyReport);

            // Keyed by report hit object; filled in stage 3 and read by the thumbnail loop and the
            // finally block, which is why it is declared outside the try.
            var fileDict = new Dictionary<XmlSuspicious, FileInformation>();
            try
            {
                var counter = 0;
                var totalCount = 0;
                // counter and totalCount are captured by this lambda and reused by the thumbnail
                // stage after it returns.
                var xmlReport = AppState.ContextAccessor.ExecuteAgainstContext($"get file info",
                    wc =>
                    {
                        var context = wc.DB;
                        var exportId = Export.ExportID;

                        // XML-part 1 = file data
                        var report = new XmlReport { CompareOptions = DataContractSerialization.Deserialize<SquarePatternCompareOptions>(Export.CompareOptions) };
                        pcb.SetProgressText(("[1/4] loading file data"));

                        // All category values by id, so stage 3 turns each slot's category ids
                        // into report categories without further queries.
                        var categoryDict = context.CategoryValues
                            .ToDictionary(cv => cv.CategoryValueId, cv => new XmlCategory(cv));

                        // Distinct local file ids behind this export's hits; its size is the stage
                        // 1 progress total.
                        var allFileIds = new HashSet<long>(context.ServerHits
                            .Where(hit => hit.ExportId == exportId)
                            .Select(hit => hit.Slot.FileId));
                        totalCount = allFileIds.Count;

                        // Pairs each file with its MD5 hash, limited to the ids put into the
                        // virtual key table just below. The query runs only when the foreach
                        // enumerates it, so the table must be filled first. Ordering by folder
                        // lets consecutive files share one folder object.
                        var filesWithHashesQuery = from f in context.Files.FilterByVirtualPurePrimaryKeys(context)
                                                   from h in f.Hashes
                                                   where h.Source.Acronym == "MD5"
                                                   orderby f.FolderId
                                                   select new { File = f, Hash = h };

                        // Example: files in folders 5, 5, 7 produce two XmlFolderInfo objects, the
                        // first shared by both files of folder 5.
                        XmlFolderInfo lastFolder = null;
                        var allFiles = new Dictionary<long, XmlFileInfo>(allFileIds.Count);
                        counter = 0;

                        context.Connection.SetPurePrimaryKeyVirtualTableData(allFileIds);
                        foreach (var dbFileHashPair in filesWithHashesQuery)
                        {
                            // Cancellation only stops collecting files; the later stages still run
                            // on what was gathered.
                            if (pcb.IsCanceled)
                                break;
                            pcb.SetProgress(++counter, totalCount);

                            var dbFile = dbFileHashPair.File;

                            if (lastFolder?.FolderId != dbFile.FolderId)
                                lastFolder = new XmlFolderInfo { FolderId = dbFile.FolderId, Path = dbFile.ParentFolder.GetFullPathString() };

                            // The MD5 bytes are kept as a Guid; new Guid throws unless the stored
                            // value has exactly 16 bytes.
                            var xmlFile = new XmlFileInfo
                            {
                                CreationUtc = dbFile.CreatedUtc,
                                FileId = dbFile.FileId,
                                Folder = lastFolder,
                                Md5 = new Guid(dbFileHashPair.Hash.Value),
                                ModificationUtc = dbFile.ModifiedUtc,
                                Name = dbFile.Name,
                                Size = dbFile.Size
                            };
                            allFiles.Add(dbFile.FileId, xmlFile);

                            // Pins the file while the report is built; the finally block of this
                            // method lowers the counters again.
                            dbFile.ChangeUsageCounter(UsageChange.Increment, "SEI-report");
                        }

                        // XML part 2 = server hit data
                        pcb.SetProgress(text: "[2/4] loading server hit data");
                        // Slot numbers of this export's hits; each becomes one key of
                        // allReferences and one report hit in stage 3.
                        var allHitSlotNumbers = new HashSet<long>(context.ServerHits
                            .Where(hit => hit.ExportId == exportId)
                            .Select(hit => hit.SlotNumber));
                        var allReferences = new Dictionary<long, List<XmlReference>>(allHitSlotNumbers.Count);

                        // Counts hit rows, not slots, so it exceeds the slot count when a slot has
                        // several server references; it feeds RepoHitCount and stage 2 progress.
                        var serverHitCount = context.ServerHits.Count(h => h.ExportId == exportId);
                        report.RepoHitCount = serverHitCount;

                        var allMd5HashIds = new HashSet<long>(context.ServerHits
                            .Where(hit => hit.ExportId == exportId)
                            .Select(hit => hit.Md5HashId));

                        // Loads the MD5 hash rows referenced by the hits into the context, so
                        // GetServerFile reads hit.Md5Hash from tracked entities instead of
                        // querying per hit.
                        context.Connection.SetPurePrimaryKeyVirtualTableData(allMd5HashIds);
                        context.Hashes.FilterByVirtualPurePrimaryKeys(context).Load();
                        // This export's server folders by id, read without tracking; the indexer
                        // in GetServerFile throws if a hit names a folder that is not stored here.
                        var xmlFolders = context.ServerHitFolders.AsNoTracking().Where(shf => shf.ExportId == exportId)
                            .ToDictionary(
                                shf => shf.ServerHitFolderId,
                                shf => new XmlFolderInfo { FolderId = shf.ServerFolderId, Path = shf.Path });
                        var serverFiles = new Dictionary<long, XmlFileInfo>();

                        // Keeps one XmlFileInfo per server file id, so all references to the same
                        // server file share an object; the first hit seen for an id sets its name,
                        // folder and hash.
                        XmlFileInfo GetServerFile(ServerHit hit)
                        {
                            if (!serverFiles.TryGetValue(hit.ServerFileId, out var file))
                            {
                                file = new XmlFileInfo
                                {
                                    FileId = hit.ServerFileId,
                                    Folder = xmlFolders[hit.ServerHitFolderId],
                                    Md5 = new Guid(hit.Md5Hash.Value),
                                    Name = hit.Name,
                                };
                                serverFiles.Add(hit.ServerFileId, file);
                            }

                            return file;
                        }

                        // Ordered by slot number so GroupBySequentialOccurrence yields one group
                        // per slot from consecutive rows; e.g. slot numbers 3, 3, 8 give group 3
                        // with two hits and group 8 with one.
                        var query = context.ServerHits
                            .Where(hit => hit.ExportId == exportId)
                            .OrderBy(hit => hit.SlotNumber);

                        counter = 0;
                        foreach (var group in query.GroupBySequentialOccurrence(sh => sh.SlotNumber))
                        {
                            var list = new List<XmlReference>(group.Count);
                            // Progress moves by a whole group at once and counts hits, matching
                            // serverHitCount as its total.
                            pcb.SetProgress(counter += group.Count, serverHitCount);
                            foreach (var hit in group)
                            {
                                var xr = new XmlReference { FileHashMatch = hit.HashMatch, TotalDiff = hit.Difference, RefSlot = new XmlReferenceSlot { File = GetServerFile(hit), Width = hit.Width, Height = hit.Height, Index = hit.ServerImageIndex, } };
                                list.Add(xr);

                                context.Entry(hit).State = EntityState.Detached; //. saves lots of memory!
                            }

                            allReferences.Add(group.Key, list);
                        }

                        // XML part 3 = local hit data
                        pcb.SetProgress(text: "[3/4] loading local hit data");
                        counter = 0;
                        // One report hit per distinct slot number, so the capacity is known in
                        // advance.
                        report.Hits = new List<XmlSuspicious>(allHitSlotNumbers.Count);

                        // The virtual key table is refilled, now with slot numbers, so only this
                        // export's hit slots are read, together with their external image frames.
                        context.Connection.SetPurePrimaryKeyVirtualTableData(allHitSlotNumbers);
                        foreach (var sl in context.ImageSlots
                            .FilterByVirtualPurePrimaryKeys(context)
                            .Include(isl=>isl.ExternalImageFrame))
                        {
                            pcb.SetProgress(++counter, allHitSlotNumbers.Count);

                            // Slots whose file stage 1 did not collect are skipped; the
                            // allReferences indexer throws if stage 2 did not record the slot number.
                            if (!allFiles.TryGetValue(sl.FileId, out var collectedFile))
                                continue;
                            var suspic = new XmlSuspicious
                            {
                                File = collectedFile,
                                Width = sl.Width,
                                Height = sl.Height,
                                Index = sl.Index,
                                References = allReferences[sl.SlotNumber],
                            };
                            report.Hits.Add(suspic);


                            // Only assignments made by this export's own import user are copied;
                            // other users' categories on the same slot stay out of the report. All
                            // references of the slot share the one resulting array.
                            var categories = context.Entry(sl).Collection(slot => slot.ImageCategories).Query()
                                .Where(ic => (ic.User as ServerExportImportUser).ServerExportId == exportId) // only use those imported-from-server
                                .Select(ic => ic.CategoryValue.CategoryValueId);
                            var xmlCategories = categories.AsEnumerable().Select(id => categoryDict[id]).ToArray();
                            foreach (var r in suspic.References)
                                r.RefSlot.Categories = xmlCategories;

                            // The FileInformation drives the thumbnail for this hit in stage 4 and
                            // the counter release in finally.
                            var fi = new FileInformation(sl.File, AppState, sl.Index);
                            fileDict.Add(suspic, fi);
                        }

                        return report;
                    });


                // Builds the ReportRoot from the report and the export's stored database info on
                // the thread pool, overlapping with thumbnail work; its result is taken at the
                // end.
                var settingTask = Task.Run(() =>
                {
                    var databaseinfo = DataContractSerialization.Deserialize<DatabaseInfo>(Export.DatabaseInfo);
                    return ReportRootBase.CreateSearchResult(xmlReport, databaseinfo, Export.Name);
                });

                pcb.SetProgress(text: "[4/4] preparing thumbnails");

                counter = 0;
                // fileDict has one entry per report hit, so the hit count is the thumbnail
                // progress total.
                totalCount = xmlReport.Hits.Count;
                // Items run concurrently, so the shared counter is advanced with Interlocked;
                // cancellation only makes the remaining items return early.
                Parallel.ForEach(fileDict, kv =>
                {
                    if (pcb.IsCanceled)
                        return;
                    pcb.SetProgress(Interlocked.Increment(ref counter), totalCount);

                    var suspic = kv.Key;
                    var fi = kv.Value;

                    // A FileInformation without a slot is logged and its hit gets no thumbnail; an
                    // index mismatch is only logged.
                    var slot = fi.Slot;
                    if (slot == null)
                    {
                        logger.Warn("expected slot index #{0} but got no slot", suspic.Index);
                        return;
                    }

                    if (slot.Index != suspic.Index)
                        logger.Warn("expected slot index #{0} but got #{1}", suspic.Index, slot.Index);

                    // Adds a resized image to the shared thumbnail cache and attaches the returned
                    // frozen image to the report hit.
                    var frozen = fi.AddImageResizedToReportBitmapCache(thumbCache, 320, 240, 50);
                    suspic.SetThumbnail(frozen);
                });

                pcb.SetProgress(text: "finishing report data");
                // Blocks until the conversion task ends; an exception thrown there surfaces here
                // wrapped in an AggregateException.
                return settingTask.Result;
            }
            finally
            {
                // Runs after success, cancellation or failure; the save is started without waiting
                // for it.
                foreach (var fileReference in fileDict.Values)
                    fileReference.File.ChangeUsageCounter(UsageChange.Decrement, "report done");
                AppState.ContextAccessor.SaveChangesAsync(true);
            }
        }

        /// <summary>
        /// AppState is captured before dispatching, so the work item uses the same instance even if
        /// Dispose clears the property meanwhile. The deletion itself is done by
        /// RemoveImportInContext.
        /// </summary>
        public void RemoveImport(IProgressCallback pcb, bool removeRelatedCategories)
        {
            pcb.SetProgressText(DbMessage.ExportRemoveImport);

            var appState = AppState;
            appState.ContextAccessor.ExecuteAgainstContext($"Remove import",
                workContext => RemoveImportInContext(workContext, appState, pcb, removeRelatedCategories));
        }

        /// <summary>
        /// Checks before touching the database. The search details must carry cockpit details whose
        /// DBGUID equals this database's; otherwise InvalidDataException is thrown and nothing is
        /// imported. Opening SearchDetails.xml throws if the file is missing. The import then runs
        /// on the context accessor and returns the private overload's result.
        /// </summary>
        public int DoImport(IProgressCallback pcb)
        {
            pcb.SetProgressText("Initialization...");

            SearchJobDetails searchDetails;
            using (var xml = System.IO.File.OpenRead($"{basename}SearchDetails.xml"))
                searchDetails = (SearchJobDetails)JobWorkerWithDetailsXmlFile<MainJobType, JobDetailsBase>.GetDetails(xml);
            if (!(searchDetails.SpecialDetails is CockpitDetails cockpitDetails))
                throw new InvalidDataException(
                    "No CockpitDetails present!");


            if (AppState.DbGuid != cockpitDetails.DBGUID)
                throw new InvalidDataException("DBGUID mismatch!");

            pcb.SetProgressText(DbMessage.ExportImport);
            return AppState.ContextAccessor.ExecuteAgainstContext($"Import server results", (ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc) => { return this.DoImport(wc, pcb); });
        }

        /// <summary>
        /// Exports are sorted by name.
        /// </summary>
        internal static string SortOrderKeySelector(ServerExportInfo sei) => sei.Export.Name;

        /// <summary>
        /// Sets AppState and basename before anything else; e.g. export ID 42 gives
        /// "&lt;SpecialFilesSubdirectory&gt;\42_". It then checks for extracted files and, for an
        /// imported export, registers the reloadable result.
        /// </summary>
        internal void Initialize(AppState appstate)
        {
            AppState = appstate;

            var prefix = Export.ExportID + "_";
            basename = Path.Combine(appstate.PatternCollection.SpecialFilesSubdirectory, prefix);

            CheckImportAvailable();
            TryMapReloadableResult();
        }

        /// <summary>
        /// Each count whose value changes to null raises its own change notification.
        /// </summary>
        internal void ResetStatistics()
        {
            CategoryCount = null;
            AssignmentCount = null;
            FileCount = null;
            HitCount = null;
            SlotCount = null;
        }

        /// <summary>
        /// Each entry maps a job file name to the pickup file and its open stream; the finder built
        /// from it is called once by the other overload.
        /// </summary>
        internal void Refresh([NotNull] Dictionary<string, KeyValuePair<FileInfo, FileStream>> mailPickupDict)
        {
            if (mailPickupDict == null)
                throw new ArgumentNullException(nameof(mailPickupDict));

            var retriever = BuildAttachmentFromMailPickupDictionaryRetriever(mailPickupDict);
            Refresh(retriever);
        }

        /// <summary>
        /// Returns before Initialize or once files were found. IsRefreshing is raised only after
        /// that early exit and is reset in finally, even if extraction throws. Extraction is tried
        /// only when the files are still missing.
        /// </summary>
        internal void Refresh(Func<string, Tuple<byte[], Action>> attachmentFinder)
        {
            if (basename == null)
                return;

            lock (basename)
            {
                if (importAvailable)
                    return; // only one try per server export session

                try
                {
                    IsRefreshing = true;

                    if (CheckImportAvailable())
                        return;

                    TryExtractAttachmentFromMailPickup(attachmentFinder);
                }
                finally
                {
                    IsRefreshing = false;
                }
            }
        }

        /// <summary>
        /// The returned finder looks up the pickup by file name, rewinds its stream and parses it
        /// as a mail message. It returns the bytes of the first attachment named ResultsArchive.zip
        /// in any letter case, plus an action that appends a line to the pickup's .log file. It
        /// returns null for a missing stream or when no such attachment exists; other attachments
        /// are only logged.
        /// </summary>
        [NotNull]
        private static Func<string, Tuple<byte[], Action>> BuildAttachmentFromMailPickupDictionaryRetriever(
            [NotNull] Dictionary<string, KeyValuePair<FileInfo, FileStream>> mailPickupDict)
        {
            return expectedJobName =>
            {
                var pickup = mailPickupDict.TryGetValue(expectedJobName).Value;
                var fi = pickup.Key;
                var fileStream = pickup.Value;
                if (fileStream == null)
                    return null;

                // Rewinding lets a stream that was read before still deliver the whole message.
                fileStream.Position = 0;
                using (var mm = new MailMessage())
                {
                    mm.LoadMessage(fileStream);
                    foreach (Attachment attachment in mm.Attachments)
                    {
                        if (!"ResultsArchive.zip".Equals(attachment.Filename, StringComparison.OrdinalIgnoreCase))
                        {
                            logger.Warn("skipped unknown attachment: {0}", attachment.Filename);
                            continue;
                        }

                        // Not run here; TryExtractAttachmentFromMailPickup calls it only after
                        // extraction, so the log line marks a pickup that was used. It appends UTC
                        // time, machine, domain and user, and app version, opening the log for
                        // append with shared read and write.
                        Action successionMarkerLogWriter = () =>
                        {
                            using (var fs = new FileStream($"{fi.FullName}.log", FileMode.Append,
                                FileSystemRights.AppendData, FileShare.ReadWrite, Environment.SystemPageSize,
                                FileOptions.None))
                            using (var sw = new StreamWriter(fs))
                                sw.WriteLine($"{DateTime.UtcNow:o} {Environment.MachineName} {Environment.UserDomainName}\\{Environment.UserName} [in-App] {VersionHolder.Instance}");
                        };

                        return Tuple.Create(attachment.GetData(), successionMarkerLogWriter);
                    }
                }

                return null;
            };
        }

        /// <summary>
        /// Skips when a result is already mapped, the export is not imported, or there is no server
        /// connection. It also skips when there is no image search setup; SingleOrDefault throws if
        /// there are several. The property is set at once, but the insertion into the list, sorted
        /// by descending creation time, is posted to the dispatcher and skipped without one.
        /// </summary>
        private void TryMapReloadableResult()
        {
            var appState = AppState;
            if (ReloadableResult != null || !IsImported || appState.ServerConnection == null)
                return;

            var cpds = appState.SearchPreparation.AllSearchProviders.OfType<ImageBasedSearchSetup>().SingleOrDefault();
            if (cpds == null)
                return;

            var reload = ReloadableResult = new StoredServerSearchResult(this, cpds);
            appState.Dispatcher?.InvokeAsync(
                () => cpds.ReloadableSearchResults.InsertSortedDescending(reload, ssb => ssb.CreationTime));
        }

        /// <summary>
        /// Looks up the pickup by the file-name part of Export.ExportFile, copies the archive's
        /// files into basename's directory and rechecks availability. The log action runs only
        /// after the copy returned, so a throw during extraction skips it.
        /// </summary>
        private void TryExtractAttachmentFromMailPickup([NotNull] Func<string, Tuple<byte[], Action>> attachmentFinder)
        {
            var jobFileName = Path.GetFileName(Export.ExportFile);

            var tuple = attachmentFinder(jobFileName);
            if (tuple == null)
                return;
            var bytes = tuple.Item1;
            var successionMarkerLogWriter = tuple.Item2;

            var directoryName = Path.GetDirectoryName(basename);
            using (var ms = new MemoryStream(bytes))
            {
                var zipper = new ZipArchive(new StreamFile(ms));
                zipper.CopyFilesTo(new DiskFolder(directoryName), true, true);
                CheckImportAvailable();
            }

            successionMarkerLogWriter?.Invoke();
        }

        /// <summary>
        /// Posted to the dispatcher because the notifications reach bound UI; without a dispatcher
        /// nothing is announced.
        /// </summary>
        private void InvalidateIsImported()
        {
            AppState.Dispatcher?.InvokeAsync(InvalidateIsImportedInternal);
        }

        /// <summary>
        /// Announces IsImported and the command, then keeps the reloadable entry in step: it
        /// registers one after an import, or removes and clears it once the import is gone.
        /// </summary>
        private void InvalidateIsImportedInternal()
        {
            this.OnPropertyChanged(IsImportedProp);
            this.OnPropertyChanged(FocusFilterToThisCommandProp);

            if (IsImported)
                TryMapReloadableResult();
            else if (ReloadableResult != null)
            {
                var cpds = AppState.SearchPreparation.AllSearchProviders.OfType<ImageBasedSearchSetup>()
                    .SingleOrDefault();
                cpds?.ReloadableSearchResults.Remove(ReloadableResult);
                ReloadableResult = null;
            }
        }


        /// <summary>
        /// The file is a raw run of 8-byte integers read little-endian by BinaryReader. The count
        /// is the length divided by 8, so a trailing partial value is ignored; e.g. a 20-byte file
        /// yields 2 ids.
        /// </summary>
        private List<long> LoadImageFileIDs()
        {
            using (var fs = new FileStream($"{basename}ImageFiles.IDs", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var count = (int)(fs.Length / sizeof(long));
                var fileIds = new List<long>(count);
                using (var br = new BinaryReader(fs))
                    for (int i = 0; i < count; ++i)
                        fileIds.Add(br.ReadInt64());

                return fileIds;
            }
        }

        /// <summary>
        /// Replaces any earlier import of this export. It deletes the stored hits and server
        /// folders, creates the import user and flags the affected files. Then, for each report
        /// file with a known slot, it writes one ServerHit per reference and one image category per
        /// distinct reference category. Export metadata and ImportTimeUtc are set only when not
        /// canceled. It returns the number of report files whose id had no slot.
        /// </summary>
        private int DoImport(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc, IProgressCallback pcb)
        {
            var context = wc.DB;
            pcb.SetProgressText("Initialization...");

            var entry = context.Entry(Export);
            entry.Collection(exp => exp.ServerFolders).LoadIfNotLoaded();
            entry.Collection(exp => exp.Hits).LoadIfNotLoaded();
            context.ServerHits.RemoveRange(Export.Hits);
            entry.Collection(exp => exp.ServerFolders).LoadIfNotLoaded();
            context.ServerHitFolders.RemoveRange(Export.ServerFolders);
            context.SaveChanges();

            // Case-insensitive by XmlId; categories created below are added too, so a later
            // occurrence in this run reuses them.
            var existingCategoryDict = context.CategoryValues.Where(cv => cv.XmlId != null).ToDictionary(c => c.XmlId, StringComparer.OrdinalIgnoreCase);
            entry.Collection(exp => exp.CategoryValues).Load();

            // One import user per export, saved at once so new image categories can refer to it.
            var imageCategoryImportUser = User.CreateUniqueByLocationIdentity(context, Export);
            context.SaveChanges();

            // HitGroups.xml is parsed on the thread pool while TrackFileIDs flags files; Result
            // below waits for it.
            var loadXmlReportTask = Task.Run(() => XmlReport.LoadFromFile($"{basename}HitGroups.xml"));

            TrackFileIDs(pcb, context);

            var compiledCommands = context.Connection.CompiledCommands;
            var md5HashSourceId = context.HashSources.Single(hs => hs.Acronym == "MD5").HashId;
            // The factory creates a ServerHitFolder for a report folder, tied to this export with
            // the folder's path and server id.
            var serverHitMap = new AutoConstructDictionary<XmlFolderInfo, ServerHitFolder>(fi =>
            {
                var serverHitFolder = context.ServerHitFolders.Create();
                serverHitFolder.Export = Export;
                serverHitFolder.Path = fi.Path;
                serverHitFolder.ServerFolderId = fi.FolderId;
                wc.SaveChangesLazy();
                return serverHitFolder;
            });

            // wait for report to load
            pcb.SetProgress(text: "processing report XML");
            var dbInfo = DatabaseInfo.LoadFrom($"{basename}DatabaseInfo.xml");
            var report = loadXmlReportTask.Result;

            var hits = report.Hits;
            var stopwatch = Stopwatch.StartNew();
            // Report file names are local file ids in hex, e.g. name "1A" is file 26; long.Parse
            // throws on any other name. Grouping by id puts all hits on one file together.
            var hitsByFileId = hits.ToLookup(hit => long.Parse(hit.File.Name, NumberStyles.HexNumber));
            var hitFileForeignKeys = new List<long>(hitsByFileId.Count);
            hitFileForeignKeys.AddRange(hitsByFileId.Select(grp => grp.Key));

            // One query loads the main slot and file for every hit file id and pins each file
            // through its usage counter; the finally block below unpins them. Files without a main
            // slot are absent here.
            var imageSlotCompletionEnumerable = context.MainImageSlotsFromFileIds(hitFileForeignKeys)
                .Select(sl => new { Slot = sl, sl.File })
                .ToDictionary(x =>
                              {
                                  var file = x.File;
                                  file.ChangeUsageCounter(UsageChange.Increment, "apply categories");
                                  return file.FileId;
                              },
                              x => x.Slot);
            logger.Debug("preloaded {0:n0} file IDs to {1:n0} slot-file-tuple-dict in {2:n1} ms", hitFileForeignKeys.Count, imageSlotCompletionEnumerable.Count, stopwatch.Elapsed.TotalMilliseconds);
            stopwatch.Restart();

            var hitSlotNumbers = new List<long>(imageSlotCompletionEnumerable.Count);
            hitSlotNumbers.AddRange(imageSlotCompletionEnumerable.Values.Select(slot => slot.SlotNumber));
            context.Connection.SetPurePrimaryKeyVirtualTableData(hitSlotNumbers);
            // Current top image categories of those slots, grouped by slot number and then by
            // category value, so existing assignments can be found and superseded.
            var imageCategoryGroupedBySlotNumberQuery = context.ImageCategories.Where(ImageCategory.IsTopExpression)
                .Where(ic => ic.ImageId != null).FilterByVirtualPurePrimaryKeys(context, ic => ic.ImageId.Value)
                .AsEnumerable().GroupBy(ic => ic.ImageId).ToDictionary(g => g.Key, g => g.ToLookup(ic => ic.CategoryValue));

            // now: step through the inverted hitlist: find corresponding dbfile->dbslots->apply reference hits if known
            var processedCount = 0;
            var now = DateTime.UtcNow;
            // A reference without categories still counts once; e.g. references carrying 0 and 3
            // categories add 1 + 3 = 4. The sum is used only in the progress text.
            var referenceCount = hits.Sum(
                h => h.References.Sum(
                    r => Math.Max(1, r.RefSlot.Categories.Count)));
            pcb.SetProgressText("[2/2] apply {0:n0} category assignments to {1:n0} files", referenceCount, hits.Count);
            try
            {
                var processedAssignmentsCount = 0;
                foreach (var hitsGroup in hitsByFileId)
                {
                    if (pcb.IsCanceled)
                        break;

                    // Progress counts report hits, not files.
                    processedAssignmentsCount += hitsGroup.Count();
                    pcb.SetProgress(processedAssignmentsCount, hits.Count);

                    ImageSlot slot;
                    // Files without a main slot write nothing and are counted in the return value.
                    if (!imageSlotCompletionEnumerable.TryGetValue(hitsGroup.Key, out slot))
                    {
                        processedCount++;
                        continue;
                    }
                    // Flags the file's folder so its statistics are recomputed later.
                    slot.File.ParentFolder.StatisticsOutdated = true;

                    foreach (var suspiciousList in hitsGroup)
                    {
                        var hitIndex = suspiciousList.Index;
                        // A hit on another image of the same file needs that slot; Single throws
                        // unless exactly one slot of the file has that index.
                        var imageSlot = slot.Index == hitIndex
                                            ? slot
                                            : context.Entry(slot.File)
                                                .Collection(file => file.Images).Query()
                                                .Single(sl => sl.Index == hitIndex);

                        foreach (var groupEntry in suspiciousList.References)
                        {
                            // update DB
                            var serverHit = context.ServerHits.Create();
                            serverHit.Difference = groupEntry.TotalDiff;
                            serverHit.Export = Export;
                            serverHit.HashMatch = groupEntry.FileHashMatch;
                            serverHit.Height = groupEntry.RefSlot.Height;
                            // The server file's MD5 is stored through the hash table under the MD5
                            // source, and only its id is kept on the hit.
                            serverHit.Md5HashId = compiledCommands.TryInsertHash(md5HashSourceId, groupEntry.RefSlot.File.Md5.ToByteArray());
                            serverHit.Name = groupEntry.RefSlot.File.Name;
                            // Hits whose server files share a report folder reuse one
                            // ServerHitFolder through serverHitMap.
                            serverHit.ServerFolder = serverHitMap[groupEntry.RefSlot.File.Folder];
                            serverHit.ServerFileId = groupEntry.RefSlot.File.FileId;
                            serverHit.ServerImageIndex = groupEntry.RefSlot.Index;
                            serverHit.Slot = imageSlot;
                            serverHit.Width = groupEntry.RefSlot.Width;
                            wc.SaveChangesLazy();

                        }
                    }

                    // Categories from every reference of every hit on this file; the HashSet below
                    // removes duplicates, and all of them go onto the file's main slot rather than
                    // the individual hit slots.
                    var xmlRefCats = hitsGroup.SelectMany(hit => hit.References)
                        .SelectMany(ReportRoot.GetReferenceCategories);

                    imageCategoryGroupedBySlotNumberQuery.TryGetValue(slot.SlotNumber, out var icLookup);
                    foreach (var xmlCategory in new HashSet<XmlCategory>(xmlRefCats))
                    {
                        CategoryValue dbCategory;

                        // prepare category data/node
                        var xmlId = (xmlCategory.Id.NullIfEmpty() ?? "!NULL!");
                        // A missing or empty XML id maps to one placeholder key, so such
                        // categories still share a single category value.
                        if (!existingCategoryDict.TryGetValue(xmlId, out dbCategory))
                        {
                            dbCategory = context.CategoryValues.Create();
                            dbCategory.Category = context.Categories.Create();
                            dbCategory.Category.UniqueId = Guid.NewGuid();
                            dbCategory.Category.Name = xmlCategory.Name;
                            // Two special ids get fixed colors; every other new category keeps its
                            // default.
                            if (xmlId.Equals("[HashMatch]", StringComparison.OrdinalIgnoreCase))
                                dbCategory.Category.Color = 0x4A03FF;
                            else if (xmlId.Equals("{NULL}", StringComparison.OrdinalIgnoreCase))
                                dbCategory.Category.Color = 0xDEDEDE;

                            // The new value shares its category's unique id, and its tooltip
                            // records the import time.
                            dbCategory.UniqueId = dbCategory.Category.UniqueId;
                            dbCategory.Value = "*";
                            dbCategory.XmlId = xmlId;
                            dbCategory.Tooltip = "created during import @ " + now;

                            existingCategoryDict.Add(xmlId, dbCategory);
                            context.CategoryValues.Add(dbCategory);
                        }

                        context.Entry(dbCategory).Collection(cv => cv.ConsumingExports).LoadIfNotLoaded();
                        // Each category value is linked to this export only once.
                        if (!Export.CategoryValues.Contains(dbCategory))
                        {
                            Export.CategoryValues.Add(dbCategory);
                            wc.SaveChangesLazy();
                        }

                        // The existing top assignment of this category on the slot, if any;
                        // SingleOrDefault throws if there are several.
                        var imageCategoryToReplace = (icLookup?[dbCategory] ?? Array.Empty<ImageCategory>())
                            .SingleOrDefault();
                        if (imageCategoryToReplace?.User != imageCategoryImportUser) // skip existing imports!
                        {
                            // The new assignment keeps the replaced one's AutoCreated flag, or is
                            // marked auto-created when there was none, and belongs to the import
                            // user.
                            var newImageCategory = context.ImageCategories.Create();
                            newImageCategory.AutoCreated = imageCategoryToReplace == null ||
                                                           imageCategoryToReplace.AutoCreated;
                            newImageCategory.CategoryValue = dbCategory;
                            newImageCategory.Image = slot;
                            newImageCategory.FileId = slot.FileId;
                            newImageCategory.IsEnabled = true;
                            newImageCategory.TimestampUtc = now;
                            newImageCategory.User = imageCategoryImportUser;

                            // ss_increment counts the objects this step changes, 2 when an old
                            // assignment is superseded, and is passed to the lazy save.
                            var ss_increment = 1;
                            if (imageCategoryToReplace != null)
                            {
                                imageCategoryToReplace.SupersededBy = newImageCategory;
                                ++ss_increment;
                            }

                            // all categories of a single created set/path should be created in one step/save!
                            wc.SaveChangesLazy(ss_increment);
                        }
                    }
                }
            }
            finally
            {
                // Unpins every file pinned while building the slot dictionary, even on
                // cancellation or error.
                foreach (var slot in imageSlotCompletionEnumerable.Values)
                    slot.File.ChangeUsageCounter(UsageChange.Decrement, "categories applied");
            }

            // A canceled run keeps the hits written so far but leaves ImportTimeUtc unset, so
            // IsImported stays unchanged.
            if (!pcb.IsCanceled)
            {
                Export.DatabaseInfo = DataContractSerialization.Serialize(dbInfo);
                Export.CompareOptions = DataContractSerialization.Serialize(report.CompareOptions);
                Export.ImportTimeUtc = now;
            }

            // Saves whatever was written, even after cancellation; from here on the operation
            // cannot be canceled.
            context.SaveChanges();
            pcb.NotifyNotCancelableAnyMore();
            InvalidateIsImported();

            // Categories and the folder tree are reloaded so the new assignments and flags appear.
            AppState.CategoryController.Reload(wc.DB);
            AppState.FolderTreeController.Reload(false, true);
            return processedCount;
        }

        /// <summary>
        /// Sets HasServerSearchResult on every listed file that lacks it and returns early when
        /// none do. Files are changed in chunks of 1024, saving after each chunk so progress and
        /// cancellation take effect between chunks; e.g. 3000 untagged ids are written as 1024,
        /// 1024 and 952.
        /// </summary>
        private void TrackFileIDs(IProgressCallback pcb, DoublePicsEntities context)
        {
            var imageFileIDs = LoadImageFileIDs();

            pcb.SetProgressText("[1/2] tracking {0:n0} affected files", imageFileIDs.Count);

            imageFileIDs.Sort();
            Expression<Func<File, bool>> imageFileNotTaggedExpression = PredicateBuilder.Not(File.HasServerSearchResultFlagExpression);
            context.Connection.SetPurePrimaryKeyVirtualTableData(imageFileIDs);
            var improperFileIds =
                context.Files.FilterByVirtualPurePrimaryKeys(context).Where(imageFileNotTaggedExpression)
                    .RetrieveAllIdsByOptimizedChunks(PrimaryKeys.File);
            if (!improperFileIds.Any())
                return;

            improperFileIds.Sort();

            var counter = 0;
            context.Connection.SetPurePrimaryKeyVirtualTableData(improperFileIds);
            foreach (var chunkedImageFileIDs in context.Files.FilterByVirtualPurePrimaryKeys(context).ToChunks(1024))
            {
                if (pcb.IsCanceled)
                    break;
                foreach (var iFile in chunkedImageFileIDs)
                    iFile.HasServerSearchResult = true;
                pcb.SetProgress(counter += chunkedImageFileIDs.Count, improperFileIds.Count);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Value key made of file, image, category and category index; two keys are equal only when
        /// all four match.
        /// </summary>
        private struct ImageCategoryGroupKey : IEquatable<ImageCategoryGroupKey>
        {
            public readonly long FileId;
            public readonly long? ImageId;
            public readonly long CategoryId;
            public readonly short Index;

            public ImageCategoryGroupKey(ImageCategory ic) : this()
            {
                FileId = ic.FileId;
                ImageId = ic.ImageId;
                CategoryId = ic.CategoryId;
                Index = ic.CategoryIndex;
            }

            public bool Equals(ImageCategoryGroupKey other)
            {
                return other.FileId == FileId
                       && other.ImageId == ImageId
                       && other.CategoryId == CategoryId
                       && other.Index == Index;
            }
        }
    }
}

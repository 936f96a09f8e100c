/*
 * Copies chosen folder subtrees, with their files, hashes, images, pattern slot data and
 * categories, from a source context into a target database. Every target write goes through one
 * TargetAccessor delegate. The constructor must run first: it checks the hash-tree hash source,
 * pairs source patterns with equal target patterns and fills the lookup maps. CopyStructure then
 * checks the source, counts folders, files and images for progress, and walks the tree depth-first
 * through CopyFolders, FindOrCreateTargetFolder and ProcessFolder. Files are read in chunks of 100
 * and written by ProcessFileChunk and ProcessFile. The user, category and hash-source maps stay
 * shared for the whole life of an instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.LogicalModel.Vfs;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using JetBrains.Annotations;
using LinqKit;
using NLog;

namespace SolriNix.DoublePics.CS
{
	public sealed class DatabaseStructureCopyContext
	{
		/// <summary>
		/// Wraps the given target context in an accessor that ignores the reason text and runs each
		/// handler at once on the calling thread, so all target work uses that one context.
		/// </summary>
		[CLSCompliant(false)]
		public DatabaseStructureCopyContext([NotNull] IHashTreeStorage hts,
		                                    [CanBeNull] IMd5Store sourceMd5Store,
		                                    [NotNull] DoublePicsEntities sourceContext,
		                                    [NotNull] PatternCollection sourcePatternCollection,
		                                    [NotNull] DoublePicsDb targetDb,
		                                    [NotNull] DoublePicsEntities targetContext,
		                                    [NotNull] IJobCommunicator jobCommunicator,
		                                    [CanBeNull] User userForNewCategories = null)
			: this(hts, sourceMd5Store, sourceContext, sourcePatternCollection, targetDb,
				delegate(FormattableString reason, Action<DoublePicsEntities> handler) { handler(targetContext); },
				jobCommunicator, userForNewCategories) { }
		
		/// <summary>
		/// Takes the accessor's connection data as the target database. Each handler is routed
		/// through BuildAccessor, which passes AsyncMode.Synchronous and background dispatcher
		/// priority.
		/// </summary>
		[CLSCompliant(false)]
		public DatabaseStructureCopyContext([NotNull] IHashTreeStorage hts,
		                                    [CanBeNull] IMd5Store sourceMd5Store,
		                                    [NotNull] DoublePicsEntities sourceContext,
		                                    [NotNull] PatternCollection sourcePatternCollection,
		                                    [NotNull] ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb> targetAccessor,
		                                    [NotNull] IJobCommunicator jobCommunicator,
		                                    [CanBeNull] User userForNewCategories = null)
			: this(hts, sourceMd5Store, sourceContext, sourcePatternCollection,
				targetAccessor.ConnectionData, BuildAccessor(targetAccessor), jobCommunicator, userForNewCategories) {}

		/// <summary>
		/// Both public constructors end here. The hash-tree hash source must exist and be Active in
		/// the source, or a WarningException stops construction before any field is assigned.
		/// </summary>
		private DatabaseStructureCopyContext([NotNull] IHashTreeStorage hts,
		                                     [CanBeNull] IMd5Store sourceMd5Store,
		                                     [NotNull] DoublePicsEntities sourceContext,
		                                     [NotNull] PatternCollection sourcePatternCollection,
		                                     [NotNull] DoublePicsDb targetDb,
		                                     [NotNull] TargetAccessor targetAccessor,
		                                     [NotNull] IJobCommunicator jobCommunicator,
		                                     [CanBeNull] User userForNewCategories = null)
		{
			// hts is required because every file with a hash-tree hash must be found in, or
			// integrated into, this storage by ProcessFile.
			if (hts == null) throw new ArgumentNullException("hts", "Hash-Tree-Storage must be active!");
			if (sourceContext == null) throw new ArgumentNullException("sourceContext");
			if (sourcePatternCollection == null) throw new ArgumentNullException("sourcePatternCollection");
			if (targetDb == null) throw new ArgumentNullException("targetDb");
			if (targetAccessor == null) throw new ArgumentNullException("targetAccessor");
			if (jobCommunicator == null) throw new ArgumentNullException("jobCommunicator");
			
			string hashTreeAcronym = HashTreeStorage.HashAcronym;
			// SingleOrDefault throws InvalidOperationException if two source hash sources share
			// the acronym; it does not pick one.
			HashSource sourceHashTreeHashSource = sourceContext.HashSources.SingleOrDefault(hs => hs.Acronym == hashTreeAcronym);
			// A missing source (null) and an inactive one are treated alike: both end in a
			// WarningException.
			if (!(sourceHashTreeHashSource?.Active ?? false))
				throw new WarningException(string.Format("HashTreeStorage-HashSource '{0}' is not enabled!", hashTreeAcronym));
			// This HashId marks hash-tree hashes in CheckSource and ProcessFile, and it is the key
			// used later to activate the matching target hash source.
			this.hashTreeSourceId = sourceHashTreeHashSource.HashId;

			// needed for context merging and reference-tracking in FolderSet.Categories
			sourceContext.Categories.Load();
			// needed for CategoryValue mapping
			sourceContext.CategoryValues.Load();
			
			this.hts = hts;
			this.sourceMd5Store = sourceMd5Store;
			this.sourceContext = sourceContext;
			this.targetDb = targetDb;
			this.targetAccessor = targetAccessor;
			this.userForNewCategories = userForNewCategories;
			this.jobCommunicator = jobCommunicator;

			// If cancellation is seen here, construction ends with the fields set, but
			// InitializeDictionaries never runs and patternMapping stays empty.
			if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return;

			PatternCollection targetPatternCollection = targetDb.PatternColl;

			var patternMap = new Dictionary<PatternInformation, PatternInformation>();
			foreach (PatternInformation sourcePattern in sourcePatternCollection.Patterns)
			{
				// Each source pattern is paired with the single target pattern that has equal
				// creator options; SingleOrDefault throws if two target patterns match.
				PatternInformation targetPattern = targetPatternCollection.Patterns.SingleOrDefault(pi => pi.EqualsCreatorOptions(sourcePattern));
				// Every source pattern must already exist in the target; one without a match stops
				// construction with NotImplementedException.
				if (targetPattern == null)
					throw new NotImplementedException("Adding new patterns is not supported automatically, yet!");

				patternMap.Add(sourcePattern, targetPattern);
			}

			// Runs through the accessor, so the target entities held in the maps belong to the
			// same context that later writes use.
			targetAccessor($"initialize IntegrationContext dictionaries",
				context => InitializeDictionaries(context, patternMap));
		}

		/// <summary>
		/// Optional predicate that restricts which source files are copied. When set, folders whose
		/// whole subtree holds no matching file are skipped, both among auto-selected roots and in
		/// CopyFolders. CheckSource and the counts also read it, so it has to be set before
		/// CopyStructure.
		/// </summary>
		public Expression<Func<File, bool>> FileFilter { get; set; }

		public double ProcessedPercent
		{
			// Returns a fraction, not a percent. Example: 10 folders, 80 files and 110 images give
			// grandTotal 200; after 5 folders, 40 files and 55 images it returns 100/200 = 0.5.
			// Before CopyStructure sets grandTotal the result is 0/0, which is NaN.
			get { return (processedFolders + processedFiles + processedImages) / grandTotal; }
		}

		/// <summary>
		/// Returns false when cancellation is seen between steps or during the copy; returns true
		/// when the copy finishes or no root qualifies. With no roots given, CheckSource checks the
		/// whole source and every top-level folder with a file passing FileFilter is taken. With
		/// roots given, each root's subtree is checked.
		/// </summary>
		public bool CopyStructure([CanBeNull] Folder targetNodeFolder = null, [CanBeNull] params Folder[] roots)
		{
			if (roots == null || roots.Length == 0)
			{
				CheckSource();

				// RootDetails is included because FindOrCreateTargetFolder uses it for medium
				// naming and cloning. The FileFilter test runs per root in memory after
				// AsEnumerable, and each root issues its own query.
				roots = sourceContext.Folders.Where(fo => fo.ParentFolderId == null).Include(root => root.RootDetails).AsEnumerable()
					.Where(root => FileFilter == null || sourceContext.Folders.Where(root.BuildRecursiveChildrenExpression()).SelectMany(fo => fo.Files).Any(FileFilter))
					.ToArray();
			}
			else
			{
				foreach (Folder sourceFolder in roots)
					CheckSource(sourceFolder);
			}

			if (roots.Length == 0)
				return true;

			// Loads each root's chain of ancestor folders into the source context, so
			// FlattenFolderCategorization can follow ParentFolder up to the top.
			foreach (Folder rootFolder in roots)
				sourceContext.Folders.Where(rootFolder.BuildRecursiveParentsExpression()).Load();

			// Collects the categories set on the target node and on each of its ancestors.
			// GetCategoryValue returns null for these, so files below never get a value of such a
			// category. When targetNodeFolder is null the loop does not run and the set stays
			// empty.
			targetCategoriesToIgnore.Clear();
			targetAccessor($"Analyzing folder categories on targetNodeFolder",
				delegate(DoublePicsEntities context)
				{
					for (Folder folder = targetNodeFolder; folder != null; folder = folder.ParentFolder)
					{
						DbEntityEntry<Folder> folderEntry = context.Entry(folder);
						folderEntry.Reference(fo => fo.ParentFolder).LoadIfNotLoaded();
						folderEntry.Reference(fo => fo.CategoryValue).LoadIfNotLoaded();
						if (folder.CategoryValue != null)
						{
							context.Entry(folder.CategoryValue).Reference(cv => cv.Category).LoadIfNotLoaded();
							targetCategoriesToIgnore.Add(folder.CategoryValue.Category);
						}
					}
				}
			);

			// Starting from False and OR-ing each root's recursive-children expression gives one
			// predicate that matches any folder in any selected subtree.
			Expression<Func<Folder, bool>> folderFilter = PredicateBuilder.False<Folder>();
			foreach (Folder rootFolder in roots)
				folderFilter = folderFilter.OrExtended(rootFolder.BuildRecursiveChildrenExpression());

			// The order matters here. Folder ids are stored first and then used to filter files by
			// FolderId. Only after the file query has run are the file ids stored, and the image
			// count filters slots by those file ids.
			List<long> folderIds = sourceContext.Folders.Where(folderFilter).RetrieveAllIdsByOptimizedChunks(PrimaryKeys.Folder);

			if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return false;
			sourceContext.Connection.SetPurePrimaryKeyVirtualTableData(folderIds);

			IQueryable<File> filesQuery = sourceContext.Files.FilterByVirtualPurePrimaryKeys(sourceContext, file => file.FolderId);
			if (FileFilter != null)
				filesQuery = filesQuery.Where(FileFilter);
			List<long> fileIds = filesQuery.RetrieveAllIdsByOptimizedChunks(PrimaryKeys.File);

			if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return false;
			sourceContext.Connection.SetPurePrimaryKeyVirtualTableData(fileIds);

			int imageCount = sourceContext.ImageSlots.FilterByVirtualPurePrimaryKeys(sourceContext, slot => slot.FileId).Count();

			if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return false;
			// All three counts are summed into one denominator for ProcessedPercent; each copied
			// folder, file and image adds one to the numerator.
			grandTotal = folderIds.Count + fileIds.Count + imageCount;

			// if folder == null || single no-root folder requested merge
			if (targetNodeFolder != null && roots.Length == 1 && roots.Single().RootDetails == null)
				return ProcessFolder(roots.Single(), targetNodeFolder);
			
			// Each root is matched by name or created under the target node, or made a new
			// top-level folder when targetNodeFolder is null. An empty container map is passed at
			// the top level.
			return CopyFolders(roots, targetNodeFolder, new Dictionary<long, File>());
		}
		
		/// <summary>
		/// Clones every source category and its values into the target and records each pair, so
		/// GetCategoryValue reuses them. Dictionary.Add throws ArgumentException if a source
		/// category or value is already mapped, for example on a second call.
		/// </summary>
		public void CopyAllCategoriesWithoutCheck()
		{
			targetAccessor($"Copy all categories",
				delegate(DoublePicsEntities targetContext)
				{
					foreach (Category category in sourceContext.Categories)
					{
						Category newCategory = category.CloneStorageValues(targetContext);
						categoryDict.Add(category, newCategory);
						foreach (CategoryValue cv in category.Values)
						{
							CategoryValue newCv = cv.CloneStorageValues(targetContext);
							categoryValueDict.Add(cv, newCv);

							newCv.Category = newCategory;
							newCv.Index = cv.Index;
							newCv.IsDefault = cv.IsDefault;
						}
						targetContext.Categories.Add(newCategory);
					}
				}
			);
		}
		
		/// <summary>
		/// The returned delegate captures the accessor and hands each handler wc.DB, the accessor's
		/// own context.
		/// </summary>
		private static TargetAccessor BuildAccessor(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb> targetAccessor)
		{
			return delegate(FormattableString reason, Action<DoublePicsEntities> handler)
			{
				targetAccessor.ExecuteAgainstContext(reason,
					wc => handler(wc.DB), AsyncMode.Synchronous, DispatcherPriority.Background);
			};
		}
		
		/// <summary>
		/// Runs once, inside the target accessor. It maps every source hash source to a target one
		/// by acronym, ignoring case and creating missing ones, and activates the hash-tree source.
		/// It also indexes target category values by UniqueId, resolves the pattern entities on
		/// both sides and creates the current user, then saves so later writes can see these rows.
		/// </summary>
		private void InitializeDictionaries(DoublePicsEntities targetContext, Dictionary<PatternInformation, PatternInformation> patternMap)
		{
			var targetHashSources = targetContext.HashSources.ToDictionary(hs => hs.Acronym, StringComparer.OrdinalIgnoreCase);

			// A new hash source gets the next higher bit. With target masks 1, 2 and 4 the maximum
			// is 4, so the first new source gets 8 and the next gets 16. With no target sources
			// the first gets 1.
			long maxBitMask = targetHashSources.Values.Max(hs => (long?)hs.BitMask) ?? 0;
			Func<long> bitMaskProvider = () => maxBitMask = maxBitMask == 0 ? 1 : maxBitMask << 1;

			foreach (HashSource sourceHashSource in sourceContext.HashSources)
			{
				HashSource targetHashSource;
				if (!targetHashSources.TryGetValue(sourceHashSource.Acronym, out targetHashSource))
				{
					targetHashSource = sourceHashSource.CloneStorageValues(targetContext);
					targetHashSource.BitMask = bitMaskProvider();
					targetContext.HashSources.Add(targetHashSource);
				}
				// Both matched and newly created target sources are stored, so ProcessFile can
				// look up the target source for any source hash.
				hashSourceDict.Add(sourceHashSource.HashId, targetHashSource);
			}

			// The hash-tree source is switched on in the target because copied files carry its
			// hashes.
			HashSource targetHashTreeHashSource = hashSourceDict[hashTreeSourceId];
			if (!targetHashTreeHashSource.Active)
				targetHashTreeHashSource.Active = true;

			// Source values with these two XmlIds are never copied: ProcessCategories and
			// FlattenFolderCategorization skip them.
			IQueryable<CategoryValue> notUsedCategoryValues = sourceContext.CategoryValues.Where(cv => cv.XmlId == ForensicConstants.HashMatchCategoryXmlId || cv.XmlId == ForensicConstants.UncategorizedCategoryXmlId);
			sourceCategoryValuesToIgnore.UnionWith(notUsedCategoryValues);

			// IMPORTANT for GetCategoryValue!!
			targetContext.Categories.Load();
			// Add throws if two target values share a UniqueId. The map lets GetCategoryValue
			// match by UniqueId without running a query.
			foreach (CategoryValue targetCategoryValue in targetContext.CategoryValues)
				targetCategoryValues.Add(targetCategoryValue.UniqueId, targetCategoryValue);

			foreach (var patternEntry in patternMap)
			{
				PatternInformation sourcePatternInfo = patternEntry.Key;
				PatternInformation targetPatternInfo = patternEntry.Value;

				Guid sourceUniqueId = sourcePatternInfo.UniqueId;
				Guid targetUniqueId = targetPatternInfo.UniqueId;

				// Single throws if the pattern entity for a UniqueId is missing or duplicated on
				// either side.
				Pattern sourcePattern = sourceContext.Patterns.Single(p => p.UniqueId == sourceUniqueId);
				Pattern targetPattern = targetContext.Patterns.Single(p => p.UniqueId == targetUniqueId);
				patternMapping.Add(new PatternMap(sourcePatternInfo, sourcePattern, targetPatternInfo, targetPattern));
			}
			
			// targetCurrentUser is the user stamped on the category entries that
			// FlattenFolderCategorization adds.
			targetCurrentUser = User.CreateUniqueByLocationIdentity(targetContext);
			
			// because of early category-values usage, which has to be messed with User's EntityState
			targetContext.SaveChanges();
		}
		
		/// <summary>
		/// Pairs a pattern's in-memory information, whose Handler copies slot data, with its
		/// database entity, which records slot usage. ProcessFile needs both of these on each side.
		/// </summary>
		private struct PatternMap
		{
			public readonly PatternInformation SourceInfo;
			public readonly Pattern SourcePattern;
			public readonly PatternInformation TargetInfo;
			public readonly Pattern TargetPattern;
			
			public PatternMap(PatternInformation sourceInfo, Pattern sourcePattern, PatternInformation targetInfo, Pattern targetPattern)
			{
				this.SourceInfo = sourceInfo;
				this.SourcePattern = sourcePattern;
				this.TargetInfo = targetInfo;
				this.TargetPattern = targetPattern;
			}
		}

		/// <summary>
		/// Every action on the target context goes through this delegate, and reason only describes
		/// the action. Handlers write their results into captured locals, which the caller reads
		/// after the call returns; a local still null means the handler did not run.
		/// </summary>
		public delegate void TargetAccessor(FormattableString reason, Action<DoublePicsEntities> handler);

		/// <summary>
		/// Copies sibling folders depth-first, finishing each folder's whole subtree before the
		/// next sibling. An empty collection throws ArgumentException, which is why ProcessFolder
		/// returns early for leaf folders. containerFiles maps source file ids to the target files
		/// of the parent folder, so that folders holding a container file's contents can be linked
		/// to it.
		/// </summary>
		private bool CopyFolders([NotNull] ICollection<Folder> sourceFolders, [CanBeNull] Folder targetNodeFolder, [NotNull] IReadOnlyDictionary<long, File> containerFiles)
		{
			if (sourceFolders == null) throw new ArgumentNullException("sourceFolders");
			if (sourceFolders.Count == 0) throw new ArgumentException("Nothing to copy!", "sourceFolders");

			foreach (Folder sourceFolder in sourceFolders)
			{
				if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return false;
				
				if (FileFilter != null)
				{
					// The subtree filter runs again for each folder at every level. A folder
					// without matching files is skipped before it is counted in processedFolders.
					bool hasPositive = sourceContext.Folders.Where(sourceFolder.BuildRecursiveChildrenExpression())
						.SelectMany(fo => fo.Files).Any(FileFilter);
					if (!hasPositive) continue;
				}

				Folder newFolder = FindOrCreateTargetFolder(sourceFolder, targetNodeFolder, containerFiles);
				// A null target folder stops the whole copy and is reported like a cancellation.
				if (newFolder == null)
					return false;
				if (!ProcessFolder(sourceFolder, newFolder))
					return false;
			}
			return true;
		}
		
		/// <summary>
		/// Under a parent, the folder is found by name or created. A medium root gets a composite
		/// name so that roots from different media stay apart: default root name "Disk", serial hex
		/// "1A2B" and folder "Photos" give "Disk-1A2B [Photos]". Without a parent, a new top-level
		/// folder is always created, even if one of the same name exists.
		/// </summary>
		private Folder FindOrCreateTargetFolder([NotNull] Folder sourceFolder, [CanBeNull] Folder targetParentFolder, [NotNull] IReadOnlyDictionary<long, File> containerFiles)
		{
			processedFolders++;
			jobCommunicator.SetSubstatus(
			                             ProcessedPercent,
			                             "prepare folder '{0}'",
			                             sourceFolder.Name);
			Folder targetFolder = null;
			targetAccessor($"Map folder {sourceFolder.Name}", delegate(DoublePicsEntities targetContext)
				{
					bool newRecord;
					
					// existence for 'roots' checked outside of method call!
					if (targetParentFolder != null)
					{
						string folderName;
						Medium medium = sourceFolder.RootDetails as Medium;
						if (medium != null)
						{
							string mediumName = medium.DefaultRootName.ReplaceInvalidFileNameChars('_');
							folderName = string.Format("{0}-{1} [{2}]", mediumName, medium.VolumeSerialNumberHex, sourceFolder.Name);
						}
						else
						{
							folderName = sourceFolder.Name;
						}
						targetFolder = targetParentFolder.GetOrCreateSubFolder(folderName, out newRecord, targetContext.Folders);
					}
					else
					{
						newRecord = true;
						targetFolder = targetContext.Folders.Create();
						targetFolder.Name = sourceFolder.Name;
						targetContext.Folders.Add(targetFolder);
					}

					// Only a new folder gets container details and a root path; an existing folder
					// is reused as it is. containerFiles must hold the container's file, which the
					// parent's ProcessFiles registered; otherwise the indexer throws
					// KeyNotFoundException.
					if (newRecord)
					{
						ContainerFileFolder containerSource = sourceFolder.ContainerDetails;
						if (containerSource != null)
						{
							targetFolder.ContainerDetails = targetContext.ContainerFileFolders.Create();
							targetFolder.ContainerDetails.ParserGUID = containerSource.ParserGUID;
							targetFolder.ContainerDetails.File = containerFiles[containerSource.FileId];
						}
						
						// EnsureRootPathIsSet runs between two saves: the first stores the new
						// folder and its container details, the second stores what that call set.
						targetContext.SaveChanges();
						
						// we do not have to worry about the container-file's relative path,
						// because targetFolder's containing file (visible or containerfile)
						// has been ProcessFile-d already
						targetFolder.EnsureRootPathIsSet();
						targetContext.SaveChanges();
					}
					
					// Root details are cloned only when the target folder has none, so an existing
					// target root keeps its own.
					if (sourceFolder.RootDetails != null && targetFolder.RootDetails == null)
						targetFolder.RootDetails = sourceFolder.RootDetails.CloneStorageValues(targetContext);
					
					targetContext.SaveChanges();
				}
			);
			return targetFolder;
		}
		
		/// <summary>
		/// Files are handled before subfolders because subfolders that hold container contents need
		/// the target container files, which ProcessFiles collects in subcontainerFiles.
		/// </summary>
		private bool ProcessFolder([NotNull] Folder sourceFolder, [NotNull] Folder targetFolder)
		{
			var subcontainerFiles = new Dictionary<long, File>();
			if (!ProcessFiles(sourceFolder, targetFolder, subcontainerFiles))
				return false;
			
			// Children are read together with RootDetails for medium naming. A leaf folder returns
			// true without calling CopyFolders, which would throw on an empty list.
			var children = sourceContext.Entry(sourceFolder).Collection(f => f.SubFolders).Query().Include(fo => fo.RootDetails).ToList();
			if (children.Count == 0)
				return true;

			if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return false;
			return CopyFolders(children, targetFolder, subcontainerFiles);
		}
		
		/// <summary>
		/// Loads the target folder's existing files keyed by name and raises each one's usage
		/// counter. It then copies the source files in chunks of 100 and lowers the counters of the
		/// remaining files in finally, also on cancellation or an exception.
		/// </summary>
		private bool ProcessFiles([NotNull] Folder sourceFolder, [NotNull] Folder targetFolder, [NotNull] IDictionary<long, File> subcontainerFiles)
		{
			Dictionary<string, FileInfo> targetFilesDict = null;
			targetAccessor($"loading existing target files for folder {targetFolder.Name}",
				delegate(DoublePicsEntities targetContext)
				{
					var targetFiles = targetContext.Entry(targetFolder)
						.Collection(Folder.FilesExpression)
						.Query();
					// ToDictionary throws if the target folder holds two files with the same name.
					// AsCancellable ties this load to the job's cancellation token.
					targetFilesDict = FileInfo.CreateQuery(targetFiles)
						.AsCancellable(jobCommunicator.CancellationToken)
						.ToDictionary(info => info.File.Name);
					foreach (FileInfo targetInfo in targetFilesDict.Values)
						targetInfo.File.ChangeUsageCounter(UsageChange.Increment, "integration cache per folder");
				}
			);
			// Null means the handler did not run, and this is treated as a cancellation.
			if (targetFilesDict == null)
				return false;

				try
				{
					IQueryable<File> sourceFiles = sourceContext.Entry(sourceFolder).Collection(f => f.Files).Query();
					if (FileFilter != null)
						sourceFiles = sourceFiles.Where(FileFilter);

					// Each chunk is taken off the list before it is processed, so the list no
					// longer holds it once its files have been detached from the source context.
					var chunks = FileInfo.CreateQuery(sourceFiles)
						.ToChunks(100, jobCommunicator.CancellationToken).ToLinkedList();
					int processedWithinFolder = 0;
					while (chunks.First != null)
					{
						List<FileInfo> chunk = chunks.First.Value;
						chunks.RemoveFirst();
						// The count includes the current chunk (100, then 200, and so on) and is
						// shown in the substatus before that chunk is written.
						processedWithinFolder += chunk.Count;
						// The stopwatch is passed to Detach together with the chunk's files in
						// finally.
						var timer = Stopwatch.StartNew();
						try
						{
							jobCommunicator.SetSubstatus(
							                             ProcessedPercent,
							                             "copy folder '{0}' [{1}]",
							                             sourceFolder.Name, processedWithinFolder);
							if (jobCommunicator.WaitIfPausedReturnCancellationRequested()) return false;
								
							if (!ProcessFileChunk(chunk, targetFolder, targetFilesDict, subcontainerFiles))
								return false;
						}
						finally
						{
							// out of the box, EF 6.x (contested behavior, no .NET Core [yet])
							// accumulates 1/x to O(n) timebased insertion performance per chunk inserted
							// (we have no hope of filtering only reasonable chunk sizes e.g. 10k, 20k, 30k, 50k but no 1M)
							sourceContext.Detach(chunk.Select(fi => fi.File), timer);
						}
					}
					return true;
				}
				finally
				{
					// Only target files that no source file matched in this run are still in the
					// map. Matched files were removed, and their counters were already lowered, in
					// ProcessFileChunk.
					foreach (FileInfo targetInfo in targetFilesDict.Values)
						targetInfo.File.ChangeUsageCounter(UsageChange.Decrement, "integration folder done");
				}
		}

		/// <summary>
		/// Writes one chunk in a single accessor call. For each source file it reuses the target
		/// file with the same name or clones a new one, records container files, and copies the
		/// content through ProcessFile. It saves early once more than saveThreshold (1000) changes
		/// build up; for example, one file with 1200 new images triggers a save after it. Returns
		/// false only when cancellation is seen between files.
		/// </summary>
		private bool ProcessFileChunk([NotNull] List<FileInfo> chunk, [NotNull] Folder targetFolder, [NotNull] IDictionary<string, FileInfo> targetFilesDict, IDictionary<long, File> containerFiles)
		{
			// make shure only intentionally cancelled integration jobs trigger an exception!
			bool cancelled = false;
			targetAccessor($"Integrate {chunk.Count} files",
				delegate(DoublePicsEntities targetContext)
				{
					int changedEntities = 0;
					foreach (FileInfo sourceInfo in chunk)
					{
						File sourceFile = sourceInfo.File;
						string fileName = sourceFile.Name;

						if (jobCommunicator.IsCancellationRequested)
						{
							cancelled = true;
							break;
						}
						
						FileInfo targetInfo;
						if (!targetFilesDict.TryGetValue(fileName, out targetInfo))
						{
							File newFile = sourceFile.CloneStorageValues(targetContext);
							newFile.ParentFolder = targetFolder;
							targetInfo = new FileInfo { File = newFile };
							changedEntities++;
							
							// A new file's counter is raised so that the decrement after
							// ProcessFile balances it, just as for the existing target files.
							newFile.ChangeUsageCounter(UsageChange.Increment, "new file");
							targetFilesDict.Add(fileName, targetInfo);
						}
						// Keyed by source FileId because FindOrCreateTargetFolder looks up
						// containerSource.FileId. Add throws on a repeated id.
						if (sourceInfo.IsContainer)
							containerFiles.Add(sourceFile.FileId, targetInfo.File);
						
						changedEntities += ProcessFile(targetContext, sourceInfo, targetInfo);
						
						// manual flush
						if (changedEntities > saveThreshold)
						{
							targetContext.SaveChanges();
							changedEntities = 0;
						}

						processedFiles++;
						targetInfo.File.ChangeUsageCounter(UsageChange.Decrement, "processfile done");
						// Removing the name marks the target file as handled, so the finally in
						// ProcessFiles does not lower its counter again. A later source file with
						// the same name would then get a newly cloned target file.
						targetFilesDict.Remove(fileName);
					}

					// auto flush
					targetContext.SaveChanges();
				}
			);
			// cancelled is set only by the check inside the handler; it stays false if the handler
			// never ran.
			return !cancelled;
		}
		
		/// <summary>
		/// Returns the number of entities it added, which the caller uses to decide when to save.
		/// The steps run in this order: hashes (only when the target file has none), file-level
		/// categories, images with previews, pattern slots, metadata and image categories (only
		/// when the source has more images), and last, folder categories flattened onto the file or
		/// its first image.
		/// </summary>
		private int ProcessFile(DoublePicsEntities targetContext, FileInfo sourceInfo, FileInfo targetInfo)
		{
			int changedEntities = 0;
			File sourceFile = sourceInfo.File;
			File targetFile = targetInfo.File;

			DbEntityEntry<File> sourceEntry = sourceContext.Entry(sourceFile);
			DbEntityEntry<File> targetEntry = targetContext.Entry(targetFile);

			IHashStorageFile hsf = null;
			
			// Hashes are copied all or nothing: a target file that already has any hash keeps its
			// set unchanged.
			if (sourceInfo.HasHashes && !targetInfo.HasHashes)
			{
				sourceEntry.Collection(File.HashesExpression).LoadIfNotLoaded();
				targetEntry.Collection(File.HashesExpression).LoadIfNotLoaded();
				
				foreach (Hash sourceHash in sourceFile.Hashes)
				{
					byte[] hashValue = sourceHash.Value;

					// The hash-tree hash needs a storage file with a reference under the same file
					// name. If there is none, the readable source file is integrated now, and the
					// computed hash replaces the stored one in the insert below. If the file
					// cannot be read but a storage file exists under another name, that storage
					// file is used.
					if (sourceHash.SourceId == hashTreeSourceId)
					{
						hsf = hts.GetStorageFile(hashValue);
						if (hsf == null || hsf.References.All(r => r.FileName != sourceFile.Name))
						{
							IVfsFile source = sourceFile.ToVfs();
							if (source != null && source.Exists)
							{
								hashValue = null;
								hsf = hts.IntegrateAndReturnStorageLocation(source.OpenRead(), false, ref hashValue);
								if (hashValue != null && !hashValue.SequenceEqual(sourceHash.Value))
									logger.Warn("File {0} has different hash than stored in DB!", source);
							}
						}
						// With no storage file, neither found nor integrated, the copy stops with
						// a WarningException.
						if (hsf == null)
							throw new WarningException(string.Format("File '{0}' could not be copied to HashTreeStorage!", sourceFile.GetFullPathString()));
					}
					
					// Covers the case where integration returned a storage file but left the hash
					// value null.
					if (hashValue == null)
						throw new NullReferenceException("Hash value has been set to NULL without further throwing exception!");

					HashSource hs = hashSourceDict[sourceHash.SourceId];

					// The returned id is loaded with Find and linked to the target file, so the
					// hash row is shared rather than cloned.
					long hashId = targetContext.Connection.CompiledCommands.TryInsertHash(hs.HashId, hashValue);
					Hash hash = targetContext.Hashes.Find(hashId);

					targetFile.Hashes.Add(hash);
					
					changedEntities ++;
				}
			}

			try
			{
				// Only file-level entries (ImageId null) are copied here; image entries are copied
				// per slot below.
				IQueryable<ImageCategory> sourceCategoryQuery = sourceEntry.Collection(File.CategoriesExpression).Query().Where(ic => ic.ImageId == null);
				ProcessCategories(targetContext, sourceFile, sourceCategoryQuery, targetFile, null, ref changedEntities);
			}
			catch
			{
				// do NOT leave file categories partially added if something went wrong --> might be subject of later checks
				targetFile.Categories.Clear();
				throw;
			}

			// On cancellation, images and folder flattening are skipped; the caller's loop then
			// stops before the next file.
			if (jobCommunicator.IsCancellationRequested) return changedEntities;
			
			// images shall only be copied in full if the image count is not as high as in target (in which case we just alter categories)
			if (sourceInfo.ImageCount > targetInfo.ImageCount)
			{
				// For a target file already in the database, the existing image indexes are read
				// so only missing ones are cloned. Example: source indexes 0 to 4 and target
				// indexes 0 to 2 copy 3 and 4. A newly added file has no stored images, so the
				// query is skipped.
				HashSet<int> existingTargetImages = new HashSet<int>();
				if (targetEntry.State != EntityState.Added)
				{
					existingTargetImages.UnionWith(targetEntry.Collection(File.ImagesExpression).Query().Select(ImageSlot.IndexExpression));
				}
				
				foreach (ImageSlot sourceSlot in sourceEntry.Collection(File.ImagesExpression).Query().OrderBy(ImageSlot.IndexExpression).Include(sl => sl.ExternalImageFrame).Include(ImageSlot.MetadataExpression))
				{
					if (jobCommunicator.IsCancellationRequested) break;
					
					// Every source slot visited is counted, including indexes skipped because the
					// target already has them.
					processedImages++;
					int index = sourceSlot.Index;

					if (!existingTargetImages.Contains(index))
					{
						ImageSlot targetSlot = sourceSlot.CloneStorageValues(targetContext);
						targetSlot.File = targetFile;
						changedEntities++;
						
						// A slot without its own preview hash takes it from an external frame
						// whose RelativePath is "*".
						if (targetSlot.FastPreviewMd5 == null && sourceSlot.ExternalImageFrame?.RelativePath == "*")
						{
							targetSlot.FastPreviewMd5 = sourceSlot.ExternalImageFrame.Md5;
						}
						
						// The preview file is copied from the source MD5 store into the hash-tree
						// storage file only when both stores are present and no preview exists for
						// this index. hsf is set only when hashes were copied above, so files
						// whose target already had hashes get no preview copy.
						if (targetSlot.FastPreviewMd5 != null && sourceMd5Store != null && hsf != null)
						{
							var sourceStoreFile = new LongPathVfsFile(sourceMd5Store.GetMd5StoreFileName(targetSlot.FastPreviewMd5.Value.ToByteArray(), ".wdp"));
							if (sourceStoreFile.Exists && !hsf.GetPreviewImageFile(index).Exists)
							{
								using (var source = sourceStoreFile.OpenRead())
									hsf.InsertPreviewImageFile(source, index);
							}
						}

						// do preserve pattern maps AS IS
						targetSlot.SlotNumber = targetDb.GetNextFreeSlot(SlotNumberSource.AutoIncrementPositive);

						// Each pattern that used the source slot copies its data from the source
						// slot number to the new target slot number and marks the new slot as
						// used; other patterns are left alone.
						foreach (PatternMap map in patternMapping)
						{
							if (map.SourcePattern.IsSlotUsed(sourceSlot))
							{
								map.TargetInfo.Handler.CopyFrom(map.SourceInfo.Handler,
								                                sourceSlot.SlotNumber, targetSlot.SlotNumber);
								map.TargetPattern.SetSlotUsed(targetSlot);
							}
						}

						ImageMetadata sourceMetadata = sourceSlot.Metadata;
						if (sourceMetadata != null)
						{
							ImageMetadata targetMetadata = targetSlot.Metadata = sourceMetadata.CloneStorageValues(targetContext);
							changedEntities++;

							// A thumbnail slot gets its own new number from a separate slot
							// source. Pattern data is copied to it for the same patterns as the
							// image slot.
							if (sourceMetadata.ThumbSlotNumber != null)
							{
								long targetThumbSlotNumber = targetDb.GetNextFreeSlot(SlotNumberSource.ThumbsicClientContext);
								targetMetadata.ThumbSlotNumber = targetThumbSlotNumber;
								foreach (PatternMap map in patternMapping)
								{
									if (map.SourcePattern.IsSlotUsed(sourceSlot))
										map.TargetInfo.Handler.CopyFrom(map.SourceInfo.Handler, sourceMetadata.ThumbSlotNumber.Value, targetThumbSlotNumber);
								}
							}
						}
						
						try
						{
							IQueryable<ImageCategory> sourceCategoryQuery = sourceContext.Entry(sourceSlot).Collection(ImageSlot.CategoriesExpression).Query();
							ProcessCategories(targetContext, sourceFile, sourceCategoryQuery, targetFile, targetSlot, ref changedEntities);
						}
						catch
						{
							// do NOT leave image categories partially added if something went wrong --> might be subject of later checks
							targetSlot.ImageCategories.Clear();
							throw;
						}
					}
				}
			}
			else
			{
				// When the target already has at least as many images, nothing is copied, and the
				// target's count is added so progress still moves forward.
				processedImages += targetInfo.ImageCount;
			}

			// Folder categories go onto the image with the lowest index when the file has images,
			// and onto the file itself otherwise.
			ImageSlot targetPrimarySlot = targetFile.Images.OrderBy(sl => sl.Index).FirstOrDefault();
			FlattenFolderCategorization(targetContext, sourceFile.ParentFolder, targetFile, targetPrimarySlot, ref changedEntities);

			return changedEntities;
		}

		/// <summary>
		/// Copies only the enabled top entries, skipping ignored source values. Source users are
		/// matched to target users by location identity, using the non-tracking id for
		/// reference-tracking users. When no user matches, one is created, and a reference-tracking
		/// user's name gets " (" + ShortUsageName + ")" appended. Entries whose value maps to null
		/// are dropped.
		/// </summary>
		private void ProcessCategories(DoublePicsEntities targetContext, File sourceFile, IQueryable<ImageCategory> sourceCategoryQuery, File targetFile, [CanBeNull] ImageSlot targetSlot, ref int changedEntities)
		{
			foreach (ImageCategory sourceImageCategory in sourceCategoryQuery.WhereIsEnabledAndTop())
			{
				User sourceUser = sourceImageCategory.User;
				CategoryValue sourceCategoryValue = sourceImageCategory.CategoryValue;

				// only known to source, not target -- filter out
				if (sourceCategoryValuesToIgnore.Contains(sourceCategoryValue))
					continue;

				User newUser;
				if (!userDict.TryGetValue(sourceUser, out newUser))
				{
					var refTrackingUser = sourceUser as ReferenceTrackingUser;
					string locationId = refTrackingUser?.GetNonRefTrackLocationId() ?? sourceUser.LocationIdentity;
					newUser = targetContext.Users.SingleOrDefault(u => u.LocationIdentity == locationId);
					if (newUser == null)
					{
						newUser = targetContext.Users.Create();
						newUser.LocationIdentity = locationId;
						newUser.Name = sourceUser.Name;
						if (refTrackingUser != null)
							newUser.Name += " (" + refTrackingUser.ShortUsageName + ")";
						userDict.Add(sourceUser, newUser);
						changedEntities++;
					}
				}

				// Null means the value's target category is ignored under the target node, so no
				// entry is made.
				CategoryValue targetCategoryValue = GetCategoryValue(targetContext, sourceCategoryValue);
				if (targetCategoryValue != null)
				{
					ImageCategory targetImageCategory = targetContext.ImageCategories.Create();
					targetImageCategory.AutoCreated = sourceImageCategory.AutoCreated;
					targetImageCategory.CategoryValue = targetCategoryValue;
					targetImageCategory.File = targetFile;
					targetImageCategory.Image = targetSlot;
					targetImageCategory.IsEnabled = sourceImageCategory.IsEnabled;
					targetImageCategory.TimestampUtc = sourceImageCategory.TimestampUtc;
					targetImageCategory.User = newUser;
					changedEntities++;
				}
			}
		}

		/// <summary>
		/// Walks from the file's source folder up to the top folder and adds each folder's category
		/// value to the target file or slot, unless that value is already set or its single-value
		/// category is already taken. The nearest folder wins: if a folder and its parent both set
		/// values of one single-value category, only the folder's value is added.
		/// </summary>
		private void FlattenFolderCategorization(DoublePicsEntities targetContext, Folder sourceFolder, File targetFile, [CanBeNull] ImageSlot targetSlot, ref int changedEntities)
		{
			// O(1) lookups are only performed if relevant changes are done by the "nearest" CategorySet in the folder hierarchy!
			var setCategoryValues = new HashSet<CategoryValue>((targetSlot?.ImageCategories ?? targetFile.Categories.Where(ic => ic.ImageId == null))
				.Where(ImageCategory.IsEnabledAndTopPredicate)
				.Select(ic => ic.CategoryValue));

			// Only categories that allow a single value block later values; multi-value categories
			// stay open to values from every level.
			var setCategories = new HashSet<Category>(
				setCategoryValues.Where(cv => !cv.Category.AllowMultiple).Select(cv => cv.Category));

			// copy folder values onto file
			while (sourceFolder != null)
			{
				// The finally moves to the parent even when continue skips a folder, so the loop
				// always climbs and ends at the top folder.
				try
				{
					CategoryValue sourceCategoryValue = sourceFolder.CategoryValue;
					if (sourceCategoryValue == null || sourceCategoryValuesToIgnore.Contains(sourceCategoryValue) ||
						setCategories.Contains(sourceCategoryValue.Category))
						continue;
					
					CategoryValue targetCategoryValue = GetCategoryValue(targetContext, sourceCategoryValue);
					if (targetCategoryValue != null && !setCategoryValues.Contains(targetCategoryValue))
					{
						ImageCategory targetImageCategory = targetContext.ImageCategories.Create();
						targetImageCategory.AutoCreated = false;
						targetImageCategory.CategoryValue = targetCategoryValue;
						targetImageCategory.File = targetFile;
						targetImageCategory.Image = targetSlot;
						targetImageCategory.IsEnabled = true;
						// All flattened entries share jobTimeStampUtc and targetCurrentUser, so
						// they can be told apart as this job's work.
						targetImageCategory.TimestampUtc = jobTimeStampUtc;
						targetImageCategory.User = targetCurrentUser;
						changedEntities++;
						setCategoryValues.Add(targetCategoryValue);
						if (!targetCategoryValue.Category.AllowMultiple)
							setCategories.Add(targetCategoryValue.Category);
					}
				}
				finally
				{
					sourceFolder = sourceFolder.ParentFolder;
				}
			}
		}
		
		/// <summary>
		/// Looks for the target value in this order: this run's map, then target values by
		/// UniqueId, then a single target value by XmlId. A value found this way is cached together
		/// with its category, and values of ignored target categories give null. If nothing
		/// matches, userForNewCategories must be set or NotSupportedException is thrown. The
		/// category is then reused from the map, found by UniqueId or name, or cloned with its
		/// unspecific value, and the value is cloned with the next free index.
		/// </summary>
		[CanBeNull]
		private CategoryValue GetCategoryValue(DoublePicsEntities targetContext, CategoryValue sourceCategoryValue)
		{
			Category sourceCategory = sourceCategoryValue.Category;
			CategoryValue targetCategoryValue;
			if (!categoryValueDict.TryGetValue(sourceCategoryValue, out targetCategoryValue))
			{
				if (!targetCategoryValues.TryGetValue(sourceCategoryValue.UniqueId, out targetCategoryValue))
				{
					// e.g. source is alpha-version based, target is beta-version based
					string xmlId = sourceCategoryValue.XmlId;
					if (!string.IsNullOrWhiteSpace(xmlId))
					{
						// SingleOrDefault throws if several target values share the XmlId.
						targetCategoryValue = targetContext.CategoryValues.Include(cv => cv.Category).SingleOrDefault(cv => cv.XmlId == xmlId);
						if (targetCategoryValue != null)
							logger.Warn("found category value by xmlid -- theoretically uniqueid should be changed");
					}
				}
				if (targetCategoryValue != null)
				{
					categoryValueDict.Add(sourceCategoryValue, targetCategoryValue);
					// The indexer is used here rather than Add because the category may already be
					// mapped through another of its values.
					categoryDict[sourceCategory] = targetCategoryValue.Category;
				}
			}

			if (targetCategoryValue != null)
			{
				// do not ever instantiate ignored categories
				return !targetCategoriesToIgnore.Contains(targetCategoryValue.Category)
					? targetCategoryValue
					: null;
			}

			// Create new category (only if allowed) -- if used by file/image of this particular filesystem entry
			
			if (userForNewCategories == null)
				throw new NotSupportedException("Automatically creating new categories is not supported (enabled). Category missing: " + sourceCategoryValue.Name);
			
			Category targetCategory;
			if (categoryDict.TryGetValue(sourceCategory, out targetCategory))
			{
				// A category that is already mapped but ignored gives null, and no value is
				// created.
				if (targetCategoriesToIgnore.Contains(targetCategory))
					return null;
			}
			else
			{
				// O_O (... categories are created earlier... duplicates might occur)
				targetCategory = targetContext.Categories.SingleOrDefault(c => c.UniqueId == sourceCategory.UniqueId);
				// Falls back to a match by name when the UniqueIds differ.
				if (targetCategory == null)
					targetCategory = targetContext.Categories.SingleOrDefault(c => c.Name == sourceCategory.Name);
				
				if (targetCategory == null)
				{
					targetCategory = sourceCategory.CloneStorageValues(targetContext);
					targetCategory.CreatorUser = userForNewCategories;
					categoryDict.Add(sourceCategory, targetCategory);
					
					// A new category always gets a clone of the source's unspecific value. A
					// source value with Index 0 maps to that clone instead of being cloned a
					// second time.
					CategoryValue unspecificClone = sourceCategory.UnspecificValue.CloneStorageValues(targetContext);
					unspecificClone.CreatorUser = userForNewCategories;
					targetCategory.Values.Add(unspecificClone);

					if (sourceCategoryValue.Index == 0)
						targetCategoryValue = unspecificClone;
				}
			}

			if (targetCategoryValue == null)
			{
				targetCategoryValue = sourceCategoryValue.CloneStorageValues(targetContext);
				targetCategoryValue.Category = targetCategory;
				targetCategoryValue.CreatorUser = userForNewCategories;
				// The new value goes after the highest index: with values at 0, 1 and 3 it gets 4.
				short maxIndex = targetCategory.Values.Max(cv => cv.Index);
				targetCategoryValue.Index = ++maxIndex;
			}

			// This point is reached only after a cache miss, so Add does not find an existing key
			// for this source value.
			categoryValueDict.Add(sourceCategoryValue, targetCategoryValue);
			if (!categoryDict.ContainsKey(sourceCategory))
				categoryDict.Add(sourceCategory, targetCategoryValue.Category);

			return targetCategoryValue;
		}

		/// <summary>
		/// Checks the preconditions for copying: every selected file must have a hash-tree hash,
		/// and every file with images must carry the HighQualityProblem decoder flag. Either
		/// failure throws a WarningException before anything is written. With no root, all source
		/// files are checked.
		/// </summary>
		private void CheckSource(Folder root = null)
		{
			IQueryable<File> filesQuery = root != null 
				? sourceContext.Folders.Where(root.BuildRecursiveChildrenExpression()).SelectMany(fo => fo.Files)
				: sourceContext.Files;
			if (FileFilter != null)
				filesQuery = filesQuery.Where(FileFilter);

			// performs poorly if Hashes and ImageSlots are already loaded!
			if (filesQuery.Any(f => !f.Hashes.Any(h => h.SourceId == hashTreeSourceId)))
				throw new WarningException(string.Format("Not all files have an HashTreeStorage-'{0}' hash!", HashTreeStorage.HashAcronym));

			IQueryable<File> positiveFilesQuery = filesQuery.Where(fi => fi.Images.Any());
			// The masked value is None when the bit is clear, so a single file with images but
			// without the bit fails the check.
			if (positiveFilesQuery.Any(fi => (fi.DecoderFlags & DecoderFlags.HighQualityProblem) == DecoderFlags.None))
			{
				throw new WarningException("Not all files have been pre-checked by the SERVER (by creating a SERVER search job)!");
			}
		}

		/// <summary>
		/// Save threshold for changed entities within one accessor call; it is separate from the
		/// read chunk size of 100 files.
		/// </summary>
		private const int saveThreshold = 1000;
		
		[NotNull]
		private readonly IHashTreeStorage hts;
		[CanBeNull]
		private readonly IMd5Store sourceMd5Store;

		[NotNull] private readonly DoublePicsEntities sourceContext;
		// in special instances additionally bound to integration target if target == source
		[NotNull] private readonly DoublePicsDb targetDb;

		[NotNull] private readonly TargetAccessor targetAccessor;
		/// <summary>
		/// Filled once by InitializeDictionaries and empty if construction stopped on cancellation.
		/// </summary>
		[NotNull]
		private readonly List<PatternMap> patternMapping = new List<PatternMap>();
		[CanBeNull]
		private readonly User userForNewCategories;

		[NotNull] private readonly IJobCommunicator jobCommunicator;

		/// <summary>
		/// Maps a source HashId to its target hash source, whether matched or newly created.
		/// </summary>
		[NotNull]
		private readonly Dictionary<long, HashSource> hashSourceDict = new Dictionary<long, HashSource>(16);
		private readonly long hashTreeSourceId;
		
		[NotNull]
		private readonly Dictionary<User, User> userDict = new Dictionary<User, User>();
		/// <summary>
		/// The category and category-value maps are shared by CopyAllCategoriesWithoutCheck and
		/// GetCategoryValue. They are never cleared, so mappings carry over between CopyStructure
		/// calls.
		/// </summary>
		[NotNull]
		private readonly Dictionary<Category, Category> categoryDict = new Dictionary<Category, Category>();
		[NotNull]
		private readonly Dictionary<CategoryValue, CategoryValue> categoryValueDict = new Dictionary<CategoryValue, CategoryValue>();

		[NotNull]
		private readonly HashSet<CategoryValue> sourceCategoryValuesToIgnore = new HashSet<CategoryValue>();
		/// <summary>
		/// Cleared and refilled at the start of each CopyStructure call.
		/// </summary>
		[NotNull]
		private readonly HashSet<Category> targetCategoriesToIgnore = new HashSet<Category>();
		/// <summary>
		/// Target category values keyed by UniqueId, filled once by InitializeDictionaries.
		/// </summary>
		[NotNull]
		private readonly Dictionary<Guid, CategoryValue> targetCategoryValues = new Dictionary<Guid, CategoryValue>();

		// provide consistant user and transaction timestamp in the event log that automatic flattening occurred via the same job
		private readonly DateTime jobTimeStampUtc = DateTime.UtcNow;
		/// <summary>
		/// Created in InitializeDictionaries and used only for flattened folder categories.
		/// </summary>
		private User targetCurrentUser;

		/// <summary>
		/// A double, so ProcessedPercent divides in floating point and not in integers.
		/// </summary>
		private double grandTotal;
		/// <summary>
		/// Only incremented, never reset, so the counts keep growing across CopyStructure calls.
		/// </summary>
		private int processedFolders, processedFiles, processedImages;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// A file projected together with the facts the copy branches on: whether it has any hash,
		/// how many images it has, and whether folders are linked to it as a container. All of them
		/// are computed in one query without loading the related rows.
		/// </summary>
		private sealed class FileInfo
		{
			public File File { get; set; }
			public bool HasHashes { get; set; }
			public int ImageCount { get; set; }
			public bool IsContainer { get; set; }

			public static IQueryable<FileInfo> CreateQuery(IQueryable<File> filesQuery)
			{
				return filesQuery.Select(file => new FileInfo { File = file, HasHashes = file.Hashes.Any(), ImageCount = file.Images.Count, IsContainer = file.ContainerFileFolders.Any() });
			}
		}
	}
}

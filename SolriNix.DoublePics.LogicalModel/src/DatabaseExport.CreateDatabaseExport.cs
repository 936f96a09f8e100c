/*
 * The routine both exports share: creates a new collection at the target base name with the
 * source's pattern definitions and an empty database, then copies a folder subtree (or all
 * folders) into it: folders with their root details, files, image slots with their metadata and
 * pattern data, and on request the file hashes. File names are replaced by the source FileId in
 * hexadecimal, which is how the results of a server search are mapped back to the source files.
 * The export runs on the source context's thread; the target is closed again when it returns.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using JetBrains.Annotations;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;

namespace SolriNix.DoublePics.LogicalModel
{
	public static partial class DatabaseExport
	{
		/// <summary>
		/// The export gets the source's DBGUID as SourceDbId, the export time as transfer time and
		/// the given settings. updateDbHashFromDb takes the file hashes over from the source
		/// database; without it the export has none. contextThreadAction runs last, on the
		/// export's context. A cancelled pcb stops the copy after the current folder; what was
		/// copied so far stays in the export.
		/// </summary>
		private static void CreateDatabaseExport(
			[NotNull] DoublePicsEntities sourceContext,
			[NotNull] PatternCollection sourcePatterns,
			[NotNull] string targetBaseName,
			[NotNull] IProgressCallback pcb,
			[CanBeNull] Folder folderToExport,
			bool updateDbHashFromDb,
			DateTime utcExportTimeStamp,
			[CanBeNull] Action<DoublePicsEntities> contextThreadAction,
			[NotNull] Tuple<DbSetting, string>[] dbSettings)
		{
			pcb.SetProgressText("creating export database");
			var sourceDbGuid = sourceContext.DBGUID;
			Dictionary<Guid, Guid> targetPatternIds;
			using (var targetCollection = PatternCollection.Create(targetBaseName))
			{
				targetPatternIds = targetCollection.CopyPatternDefinitionsFrom(sourcePatterns)
					.ToDictionary(map => map.Item1.UniqueId, map => map.Item2.UniqueId);
				targetCollection.SaveSettings();
				DoublePicsDb.CreateAndInitializeNewDb(targetCollection, target =>
				{
					target[DbSetting.SourceDbId, true].AsGuid = sourceDbGuid;
					target[DbSetting.IntegrationTransferDateTime, true].AsDateTime = utcExportTimeStamp;
					foreach (var setting in dbSettings)
						target[setting.Item1, true].AsString = setting.Item2;
				});
			}

			using (var targetDb = new DoublePicsDb(targetBaseName))
			using (var targetContext = targetDb.CreateContext())
			{
				targetDb.InitializeContextAndBuildDictionaries(targetContext, null);

				// Each source pattern row with its handler, paired with the row and handler of its
				// copy in the export.
				var targetPatternRows = targetContext.Patterns.ToDictionary(p => p.UniqueId);
				var patternMaps = sourceContext.Patterns.ToList()
					.Where(p => targetPatternIds.ContainsKey(p.UniqueId))
					.Select(p => new
					{
						Source = p,
						SourceHandler = sourcePatterns[p.UniqueId].Handler,
						Target = targetPatternRows[targetPatternIds[p.UniqueId]],
						TargetHandler = targetDb.PatternColl[targetPatternIds[p.UniqueId]].Handler
					})
					.Where(map => map.SourceHandler != null && map.TargetHandler != null)
					.ToList();

				// Folders first, linked to their copied parents in a second pass; the exported
				// folder itself becomes a root of the export.
				var sourceFolders = sourceContext.Folders
					.Where(StoreQueries.BuildRecursiveChildrenExpression(folderToExport))
					.Include(fo => fo.RootDetails)
					.ToList();
				var folderMap = new Dictionary<long, Folder>(sourceFolders.Count);
				foreach (var sourceFolder in sourceFolders)
				{
					var targetFolder = sourceFolder.CloneStorageValues(targetContext);
					if (sourceFolder.RootDetails != null)
						targetFolder.RootDetails = sourceFolder.RootDetails.CloneStorageValues(targetContext);
					folderMap.Add(sourceFolder.FolderId, targetContext.Folders.Add(targetFolder));
				}

				foreach (var sourceFolder in sourceFolders)
				{
					if (sourceFolder.ParentFolderId != null && folderMap.TryGetValue(sourceFolder.ParentFolderId.Value, out var targetParent))
						folderMap[sourceFolder.FolderId].ParentFolder = targetParent;
				}

				targetContext.SaveChanges();
				foreach (var targetFolder in folderMap.Values)
					targetFolder.EnsureRootPathIsSet();
				targetContext.SaveChanges();

				// Source hash source id -> export hash source id, matched by acronym.
				var hashSourceIds = new Dictionary<long, long>();
				long getTargetHashSourceId(HashSource source)
				{
					if (!hashSourceIds.TryGetValue(source.HashId, out var id))
					{
						var targetSource = StoreQueries.FindHashSource(targetContext, source.Acronym);
						if (targetSource == null)
						{
							targetSource = targetContext.HashSources.Add(source.CloneStorageValues(targetContext));
							targetContext.SaveChanges();
						}

						hashSourceIds.Add(source.HashId, id = targetSource.HashId);
					}

					return id;
				}

				var processedFolders = 0;
				foreach (var sourceFolder in sourceFolders)
				{
					if (pcb.IsCanceled)
						break;
					pcb.SetProgress(processedFolders++, sourceFolders.Count, sourceFolder.Name);

					var folderId = sourceFolder.FolderId;
					var filesQuery = sourceContext.Files.Where(fi => fi.FolderId == folderId)
						.Include(fi => fi.Images.Select(sl => sl.Metadata));
					if (updateDbHashFromDb)
						filesQuery = filesQuery.Include(fi => fi.Hashes.Select(h => h.Source));

					foreach (var sourceFile in filesQuery.ToList())
					{
						var targetFile = sourceFile.CloneStorageValues(targetContext);
						targetFile.Name = sourceFile.FileId.ToString("X");
						targetFile.ParentFolder = folderMap[folderId];
						targetContext.Files.Add(targetFile);

						if (updateDbHashFromDb)
						{
							foreach (var sourceHash in sourceFile.Hashes)
								targetFile.Hashes.Add(Hash.FindOrCreate(targetContext, getTargetHashSourceId(sourceHash.Source), sourceHash.Value));
						}

						foreach (var sourceSlot in sourceFile.Images)
						{
							var targetSlot = sourceSlot.CloneStorageValues(targetContext);
							targetSlot.SlotNumber = targetDb.GetNextFreeSlot(SlotNumberSource.Image);
							targetSlot.File = targetFile;
							targetContext.ImageSlots.Add(targetSlot);

							var usedMaps = patternMaps.Where(map => map.Source.IsSlotUsed(sourceSlot)).ToList();
							foreach (var map in usedMaps)
							{
								map.TargetHandler.CopyFrom(map.SourceHandler, sourceSlot.SlotNumber, targetSlot.SlotNumber);
								map.Target.SetSlotUsed(targetSlot);
							}

							var sourceMetadata = sourceSlot.Metadata;
							if (sourceMetadata != null)
							{
								var targetMetadata = targetSlot.Metadata = sourceMetadata.CloneStorageValues(targetContext);
								targetMetadata.SlotNumber = targetSlot.SlotNumber;
								// The thumbnail's pattern data lives in a slot of its own.
								if (sourceMetadata.ThumbSlotNumber != null)
								{
									targetMetadata.ThumbSlotNumber = targetDb.GetNextFreeSlot(SlotNumberSource.Thumb);
									foreach (var map in usedMaps)
										map.TargetHandler.CopyFrom(map.SourceHandler, sourceMetadata.ThumbSlotNumber.Value, targetMetadata.ThumbSlotNumber.Value);
								}
							}
						}
					}

					targetContext.SaveChanges();
				}

				foreach (var map in patternMaps)
					map.TargetHandler.FlushPendingChanges();
				logger.Info("exported {0} folders to {1}", processedFolders, targetBaseName);

				contextThreadAction?.Invoke(targetContext);
			}
		}
	}
}

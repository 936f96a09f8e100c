/*
 * Reads a stored search inside the context: its group rows in group and index order, the slots
 * they name with their files, and (when asked to) which of those files are gone from disk; the
 * rows of each group number become one ImageGroup. Progress runs over ReloadSteps; a cancel ends
 * the load with null.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	public partial class ImageSearchResultReload
	{
		private List<ImageGroup> LoadImageGroups(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext workContext)
		{
			var db = workContext.DB;
			long searchId = Storage.Storage.SearchId;
			// Read without tracking: DeleteStoredImageSearch removes the rows by SQL, which tracked
			// copies would contradict on the next save.
			var rows = db.ImageSearchGroups.AsNoTracking()
				.Where(g => g.SearchId == searchId)
				.OrderBy(g => g.GroupNumber)
				.ThenBy(g => g.IndexInGroup)
				.ToList();
			TargetBase.ProgressPercent = 1 / ReloadSteps;
			if (CancelToken.IsCancellationRequested)
				return null;

			var images = Target.LoadImagesAndFiles(db, rows.Select(r => r.SlotNumber), CancelToken, false)
				.ToDictionary(sl => sl.SlotNumber);
			TargetBase.ProgressPercent = 5 / ReloadSteps;
			if (CancelToken.IsCancellationRequested)
				return null;

			var missingFiles = new HashSet<long>();
			if (checkFileExistence)
			{
				foreach (var file in images.Values.Select(sl => sl.File).Distinct())
				{
					if (!MediaManager.ToVfs(file).Exists)
						missingFiles.Add(file.FileId);
				}
			}
			TargetBase.ProgressPercent = 8 / ReloadSteps;

			// Rows whose slot is gone from the database are left out of their group.
			var result = rows.Where(r => images.ContainsKey(r.SlotNumber))
				.GroupBy(r => r.GroupNumber)
				.Select(g => ToImageGroup(new ListBasedGrouping<long, ImageSearchGroup>(g.Key, g), images, missingFiles))
				.Where(g => g != null)
				.ToList();
			logger.Debug("reloaded {0} groups of search #{1}", result.Count, searchId);
			return CancelToken.IsCancellationRequested ? null : result;
		}
	}
}

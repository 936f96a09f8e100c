/*
 * The database side of the file hash search: the files of the scan and repository scopes (within
 * the setup's file filter) that share a hash of the chosen source, grouped by hash. A group needs
 * at least two files and at least one of them in the scan scope; each hit is scoped as scan only
 * (TwoEquals), repository only (TwoEquals2) or both (TwoEquals3). With LoadImageData every hit
 * points at the file's first image. The folders of all hits come back with the groups.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	public partial class FileHashSearchResultGenerator
	{
		/// <summary>
		/// Gives the lowest image index of a file, null for a file without images.
		/// </summary>
		private Func<DoublePicsEntities, long, int?> CreateSlotLoader()
		{
			return (db, fileId) => db.ImageSlots.Where(sl => sl.FileId == fileId).Min(sl => (int?)sl.Index);
		}

		private Tuple<List<FileGroup>, HashSet<FolderInformation>> CollectFileGroups(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext workContext, Func<DoublePicsEntities, long, int?> slotLoader)
		{
			var db = workContext.DB;
			var hashSource = db.HashSources.SingleOrDefault(hs => hs.Acronym == hashAcronym);
			if (hashSource == null)
				return null;
			long sourceId = hashSource.HashId;

			var scanRows = HashRows(db, src.ScanScope, sourceId);
			var repoRows = ReferenceEquals(src.RepoScope, src.ScanScope) ? scanRows : HashRows(db, src.RepoScope, sourceId);
			var scanFiles = new HashSet<long>(scanRows.Select(r => r.Item2));
			var repoFiles = new HashSet<long>(repoRows.Select(r => r.Item2));

			var hashGroups = scanRows.Concat(repoRows)
				.GroupBy(r => r.Item1, r => r.Item2)
				.Select(g => new { Hash = g.Key, Files = g.Distinct().OrderBy(id => id).ToList() })
				.Where(g => g.Files.Count > 1 && g.Files.Any(scanFiles.Contains))
				.OrderBy(g => g.Hash)
				.ToList();
			if (CancelToken.IsCancellationRequested)
				return null;

			var fileIds = hashGroups.SelectMany(g => g.Files).Distinct().ToList();
			var files = db.Files.Include(f => f.ParentFolder).Where(f => fileIds.Contains(f.FileId)).ToDictionary(f => f.FileId);

			var groups = new List<FileGroup>(hashGroups.Count);
			var folders = new HashSet<FolderInformation>();
			int groupNumber = 0;
			int hits = 0;
			foreach (var hashGroup in hashGroups)
			{
				var group = new FileGroup(hashGroup.Files.Count, ++groupNumber, hashGroup.Hash);
				foreach (long fileId in hashGroup.Files)
				{
					var file = files[fileId];
					Target.TrackMaterializedFile(file, "FHS");
					bool inScan = scanFiles.Contains(fileId);
					bool inRepo = repoFiles.Contains(fileId);
					var scope = inScan && inRepo ? HitScope.TwoEquals3 : inScan ? HitScope.TwoEquals : HitScope.TwoEquals2;
					var info = new FileInformation(file, AppState, loadImageData ? slotLoader(db, fileId) : null);
					group.Add(new FileHit(scope, info, group));
					folders.Add(info.ParentFolder);
					hits++;
				}
				groups.Add(group);
			}

			GroupCount = groups.Count;
			HitCount = hits;
			return Tuple.Create(groups, folders);
		}

		/// <summary>
		/// (hash id, file id) of every file of the scope that passes the file filter and has a hash
		/// of the source.
		/// </summary>
		private List<Tuple<long, long>> HashRows(DoublePicsEntities db, Func<DoublePicsEntities, System.Linq.Expressions.Expression<Func<File, bool>>> scope, long sourceId)
		{
			return db.Files.Where(scope(db)).Where(fileFilter)
				.SelectMany(f => f.Hashes.Where(h => h.SourceId == sourceId).Select(h => new { h.Id, f.FileId }))
				.AsEnumerable()
				.Select(r => Tuple.Create(r.Id, r.FileId))
				.ToList();
		}
	}
}

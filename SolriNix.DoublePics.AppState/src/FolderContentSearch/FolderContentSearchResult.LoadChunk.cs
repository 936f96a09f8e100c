/*
 * Loads one chunk of the result inside the context: the files of the chunk's IDs with their parent
 * folders, together with their statistics, which go into the app state's statistics cache. The
 * file information objects come back in the order of the IDs; each loaded file advances the
 * counter, and each loaded file is held by a usage count that releasing the result lowers again.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using LinqKit;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
	public sealed partial class FolderContentSearchResult
	{
		private List<FileInformation> LoadChunk(DoublePicsEntities context, List<long> chunk, Expression<Func<File, FileStatistics>> statistics, ref int counter)
		{
			var withStatistics = Linq.Expr((File f) => new { File = f, Statistics = statistics.Invoke(f) }).Expand();
			var loaded = context.Files
				.Include(f => f.ParentFolder)
				.Where(f => chunk.Contains(f.FileId))
				.Select(withStatistics)
				.ToDictionary(x => x.File.FileId);

			var list = new List<FileInformation>(loaded.Count);
			foreach (long id in chunk)
			{
				if (!loaded.TryGetValue(id, out var item))
				{
					continue;
				}
				this.AppState.FileStatCache[id] = item.Statistics;
				item.File.ChangeUsageCounter(UsageChange.Increment, "FTC: new FISF");
				list.Add(new FileInformation(item.File, this.AppState, null));
				counter++;
			}
			return list;
		}
	}
}

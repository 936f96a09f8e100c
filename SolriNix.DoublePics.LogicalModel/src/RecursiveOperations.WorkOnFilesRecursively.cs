/*
 * The query-level entry of the recursive walks: turns a folder filter provider into the query of
 * its folders (recursively) and the query of the files in them, and hands both to the worker.
 */
using System;
using System.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools46;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel {
	public static partial class RecursiveOperations {

		/// <summary>
		/// Both queries are deferred; the worker decides what runs. Returns the worker's count.
		/// </summary>
		public static int WorkOnFilesRecursively(
			this IFolderFilterProvider filterProvider,
			ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc,
			IProgressCallback pcb,
			[NotNull] WorkerCallback worker,
			Predicate<File> fileFilter = null
		) {
			if (worker == null) { throw new ArgumentNullException("worker"); }
			var folderQuery = wc.DB.Folders.Where(filterProvider.GetFolderFilter(true));
			var fileQuery = folderQuery.SelectMany(fo => fo.Files);
			return worker(wc, pcb, folderQuery, fileQuery, fileFilter);
		}
	}
}

/*
 * Rebuilds a similarity search from a stored result instead of recomputing it. GenerateGroups lets
 * an advanced optimizer prepare for the stored data, loads the groups through LoadImageGroups
 * inside a database context, and passes them to the target search in one dispatch. It then saves
 * pending changes asynchronously and tells the optimizer that the search completed. ToImageGroup
 * turns one stored grouping into an ImageGroup, dropping hits whose files are listed as missing
 * and discarding groups left with fewer than two hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using NLog;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	/// <summary>
	/// Generates image search result by reloading formerly calculated results from the database.
	/// </summary>
	[CLSCompliant(false)]
	public partial class ImageSearchResultReload : ImageSearchResultGenerator<StoredImageSearch>
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly bool checkFileExistence;

		private const double ReloadSteps = 10.0;

		internal ImageSearchResultReload(StoredImageSearch sis, ImageBasedSearch target,
			bool checkFileExistence)
			: base(target, sis)
		{
			this.checkFileExistence = checkFileExistence;
		}

		public override string StoreDescription => Storage.Storage.Description;

		public override bool CanPause => false;

		public override StoredOptions CurrentOptions => Storage.Options;

		/// <summary>
		/// Generates the actual groups.
		/// </summary>
		public override void GenerateGroups()
		{
			var roc = AppState.ContextAccessor;

			// The optimizer is null unless it implements the advanced interface, and then both the
			// preparation and the completion notice below are skipped.
			var optimizer = Target.CurrentOptions.Optimizer as IAdvancedImageSearchQueryOptimizer;
			optimizer?.PrepareForLoadingStoredResult(Storage.Storage, Target);

			var query =
				roc.ExecuteAgainstContext
				(
					DbMessage.LoadingResult1_ProvidingQuery.Translate2FS(Storage.Storage.Description),
					workContext => LoadImageGroups(workContext),
					DispatcherPriority.Normal);

			// A null query, or a cancellation requested before dispatch, ends the run without
			// dispatching or saving.
			if(query == null || CancelToken.IsCancellationRequested)
				return;

			TargetBase.ProgressPercent = new double?(1);

            Target.DispatchEntireHitGroups(query);
            // Starts saving pending changes at normal dispatcher priority once all groups have
            // been handed over; the completion notice follows without waiting for the save.
            roc.SaveChangesAsync(true, DispatcherPriority.Normal);

		    optimizer?.NotifySearchCompleted();
		}

		/// <summary>
		/// Adds relevant information to the specified <see cref="System.Text.StringBuilder" />,
		/// which is used to track usage statistics of the current assembly (anonymously).
		/// </summary>
		/// <param name="sb">The <see cref="System.Text.StringBuilder" /> to use.</param>
		protected internal override void AddUsageStatisticsStartInfo(StringBuilder sb)
		{
			// Written as 'ChFiEx:True' or 'ChFiEx:False' ahead of the base class's pattern and
			// optimizer lines.
			sb.AppendFormat("ChFiEx:{0}", checkFileExistence);
			base.AddUsageStatisticsStartInfo(sb);
		}

		private ImageGroup ToImageGroup(ListBasedGrouping<long, ImageSearchGroup> group,
			Dictionary<long, ImageSlot> images, HashSet<long> missingFiles)
		{
			// Capacity is the stored count, and the grouping key becomes the group number through
			// an int cast.
			var imageGroup = new ImageGroup(group.Count, (int)group.Key, Target);

			// Example: a stored group of 3 with 2 missing files keeps 1 hit and yields null; with
			// 1 missing file it keeps 2 hits and is returned.
			foreach(var isg in group)
			{
				// Every slot number must be a key of images, or the lookup throws.
				var slot = images[isg.SlotNumber];

				// A missing TotalDifference is stored as -1, and every reloaded hit is marked
				// FalsePositiveKind.False.
				if(!missingFiles.Contains(slot.FileId))
					imageGroup.InternalList.Add(new ImageHit(Target, isg.HitScope, slot,
						imageGroup, isg.TotalDifference ?? -1, isg.Orientation,
						FalsePositiveKind.False));
			}

			// skip groups solely containing gone files
			return imageGroup.InternalList.Count <= 1 ? null : imageGroup;
		}
	}
}

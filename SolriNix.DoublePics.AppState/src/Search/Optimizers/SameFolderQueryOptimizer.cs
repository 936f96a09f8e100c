/*
 * Narrows comparisons to images in the same folder. OptimizeQueryOrder sorts slots by FolderId,
 * then by FileId. For each outer slot, GetInnerLoop moves a forward-only cursor past repo entries
 * in lower folders, then returns the consecutive run that shares the outer folder. This works only
 * when the prepared repo array is sorted ascending by FolderId and outer slots arrive in
 * non-decreasing folder order, which this ordering gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Threading;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
	[DataContract(Namespace = "http://schemas.solrinix.example/doublepics")]
	[System.ComponentModel.Composition.Export(typeof(IImageSearchQueryOptimizer))]
	public class SameFolderQueryOptimizer : IImageSearchQueryOptimizer
	{
		#region Implementation of IImageSearchQueryOptimizer

		public string DisplayName => Message.RPL_DisplayNameSameFolder.Translate();

		OptimizerRepoMode IImageSearchQueryOptimizer.RepoMode => OptimizerRepoMode.Normal;

		bool IImageSearchQueryOptimizer.ScanAndRepoUseSameList
		{
			set
			{
			}
		}

		bool IImageSearchQueryOptimizer.ImagesCanOccurInMultipleGroups => true;

		public string ShortStringRepresentation => "-";

		#region Subtypes

		sealed class SlotInfoWithFolderId : TinySlotInfo
		{
			public long FolderId { get; set; }
		}

		#endregion

		Expression<Func<File, bool>> IFileSearchFilter.BuildFileFilter()
		{
			return null;
		}

		Expression<Func<ImageSlot, bool>> IImageSearchFilter.BuildImageFilter()
		{
			return null;
		}

		IEnumerable<TinySlotInfo> IImageSearchQueryOptimizer.OptimizeQueryOrder(
			IQueryable<ImageSlot> input, bool isRepoScope, IPatternHandler patternHandler, CancellationToken cancelToken,
			Action<int> informativeProgressUpdater)
		{
			Expression<Func<ImageSlot, TinySlotInfo, SlotInfoWithFolderId>> transformator =
				(slot, tsi) => new SlotInfoWithFolderId
				{
					FileId = tsi.FileId,
					FolderId = slot.File.FolderId,
					ImageFileMd5 = tsi.ImageFileMd5,
					Slotnumber = tsi.Slotnumber
				};
			// ThenBy on FileId keeps a file's slots next to each other within a folder.
			return
				TinySlotInfo.Transform(input, transformator, isRepoScope).OrderBy(siwfi => siwfi.FolderId).ThenBy(
					siwfi => siwfi.FileId).AsCancellable(cancelToken, 1000, informativeProgressUpdater);
		}

		IEnumerable<RepoLoopItem> IImageSearchQueryOptimizer.GetInnerLoop(TinySlotInfo slotOuter,
		                                                                  RepoLoopItem[] preparedRepoSlots, int ctr)
		{
			var casted = (SlotInfoWithFolderId)slotOuter;
			var folderId = casted.FolderId;

			// Example: repo folders [3, 3, 5, 7] and outer folder 5 move the cursor from 0 to 2,
			// and TakeWhile yields only index 2. Outer folder 4 stops the cursor at 2, and
			// TakeWhile yields nothing because 5 is not 4.
			while (RepoSkipNeedsIncrease(folderId, preparedRepoSlots))
				repoSkip++;

			return preparedRepoSlots.Skip(repoSkip).TakeWhile(rli => InnerLoopTakeWhilePredicate(rli, folderId));
		}

		void IImageSearchQueryOptimizer.NotifySearchCompleted()
		{
		}

		bool IImageSearchQueryOptimizer.Supports(IPatternHandler patternHandler)
		{
			return true;
		}

		#endregion

		#region Private

		/// <summary>
		/// TakeWhile stops at the first different folder, so it relies on same-folder entries being
		/// contiguous.
		/// </summary>
		static bool InnerLoopTakeWhilePredicate(RepoLoopItem repoLoopItem, long folderId)
		{
			var castedItem = repoLoopItem.GetRepoSlot<SlotInfoWithFolderId>();
			return castedItem.FolderId == folderId;
		}

		/// <summary>
		/// Returns false at the end of the array, so the loop ends there and the inner sequence is
		/// empty.
		/// </summary>
		bool RepoSkipNeedsIncrease(long folderId, RepoLoopItem[] preparedRepoSlots)
		{
			if (repoSkip >= preparedRepoSlots.Length)
				return false;

			var repoFolder = preparedRepoSlots[repoSkip].GetRepoSlot<SlotInfoWithFolderId>().FolderId;

			return repoFolder < folderId;
		}

		#endregion

		/// <summary>
		/// Forward-only cursor shared across GetInnerLoop calls; no shown member resets it.
		/// </summary>
		int repoSkip;
	}
}

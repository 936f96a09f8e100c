/*
 * Compares each image slot with the thumbnail slot its metadata points to, for files that embed a
 * thumbnail. BuildImageFilter keeps only slots that have a ThumbSlotNumber. OptimizeQueryOrder
 * rejects repo scope and projects that number into each slot without reordering. GetInnerLoop
 * ignores the prepared repo array and yields one synthetic item: same file and MD5, thumbnail slot
 * number, tagged as a thumbnail match. Supports accepts only pattern handlers that work with
 * thumbnails.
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

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
	[DataContract(Namespace = "http://schemas.solrinix.example/doublepics")]
	[System.ComponentModel.Composition.Export(typeof(IImageSearchQueryOptimizer))]
	public class ThumbDiffQueryOptimizer : IImageSearchQueryOptimizer
	{
		#region Implementation of IImageSearchQueryOptimizer

		public string DisplayName => Message.RPL_DisplayNameThumbDiff.Translate();

		/// <summary>
		/// Requires the repo to be the scan list itself, matching the check on
		/// ScanAndRepoUseSameList in GetInnerLoop.
		/// </summary>
		public OptimizerRepoMode RepoMode => OptimizerRepoMode.MustEqualScan;

		/// <summary>
		/// Set from outside; only GetInnerLoop reads it.
		/// </summary>
		public bool ScanAndRepoUseSameList { private get; set; }

		public bool ImagesCanOccurInMultipleGroups => false;

		public string ShortStringRepresentation => "-";

		#region Subtypes

		sealed class SlotInfoWithThumbSlotNumber : TinySlotInfo
		{
			public long ThumbSlotNumber { get; set; }
		}

		#endregion

		Expression<Func<File, bool>> IFileSearchFilter.BuildFileFilter()
		{
			return null;
		}

		Expression<Func<ImageSlot, bool>> IImageSearchFilter.BuildImageFilter()
		{
			// Slots passing this filter are the ones for which the transform can read
			// ThumbSlotNumber.Value.
			return sl => sl.Metadata.ThumbSlotNumber != null;
		}

		IEnumerable<TinySlotInfo> IImageSearchQueryOptimizer.OptimizeQueryOrder(
			IQueryable<ImageSlot> input, bool isRepoScope, IPatternHandler patternHandler, CancellationToken cancelToken,
			Action<int> informativeProgressUpdater)
		{
			if (isRepoScope)
				throw new InvalidOperationException("Repo is not supported for ThumbDiffer!");

			Expression<Func<ImageSlot, TinySlotInfo, SlotInfoWithThumbSlotNumber>> transformator =
				(slot, tsi) => new SlotInfoWithThumbSlotNumber
				{
					FileId = tsi.FileId,
					ImageFileMd5 = tsi.ImageFileMd5,
					ThumbSlotNumber = slot.Metadata.ThumbSlotNumber.Value,
					Slotnumber = tsi.Slotnumber,
				};

			return
				TinySlotInfo.Transform(input, transformator, isRepoScope).AsCancellable(cancelToken,
				                                                                          1000, informativeProgressUpdater);
		}

		/// <summary>
		/// Neither preparedRepoSlots nor ctr is read; the single candidate is built from the outer
		/// slot.
		/// </summary>
		public IEnumerable<RepoLoopItem> GetInnerLoop(TinySlotInfo slotOuter, RepoLoopItem[] preparedRepoSlots, int ctr)
		{
			// Because this is an iterator, the check and the throw run only when enumeration
			// starts, not when the method is called.
			if (!ScanAndRepoUseSameList)
				throw new InvalidOperationException("Repo is not supported for ThumbDiffer!");

			var slotOuterCasted = (SlotInfoWithThumbSlotNumber)slotOuter;

			var createdRepoSlot = new TinySlotInfo
				                      {
					                      FileId = slotOuterCasted.FileId,
					                      ImageFileMd5 = slotOuterCasted.ImageFileMd5,
					                      Slotnumber = slotOuterCasted.ThumbSlotNumber
				                      };

			yield return new RepoLoopItem(createdRepoSlot, HitScope.MATCH_DETECTED_ON_THUMBNAIL);
		}

		public void NotifySearchCompleted()
		{
		}

		bool IImageSearchQueryOptimizer.Supports(IPatternHandler patternHandler)
		{
			// Compares enum underlying values, so any kind ranked above WithoutThumbnails is
			// accepted.
			return patternHandler.ThumbnailKind > PatternHandlerThumbnailKind.WithoutThumbnails;
		}

		#endregion
	}
}

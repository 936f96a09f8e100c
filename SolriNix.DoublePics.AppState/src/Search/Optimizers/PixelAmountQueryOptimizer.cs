/*
 * Orders image slots by pixel count, which is width times height, and narrows each slot's
 * comparison list to repo entries on the near side of a pixel threshold. OptimizeQueryOrder
 * projects every slot into a SlotInfoWithPixelAmount and sorts it descending or ascending,
 * depending on LargeImagesFirst. GetInnerLoop moves the repoSkip cursor forward past repo entries
 * beyond the threshold and returns the rest. The cursor never moves back between calls, so outer
 * slots must arrive in the same order as the prepared repo array.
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
	public class PixelAmountQueryOptimizer : IImageSearchQueryOptimizer
	{
		/// <summary>
		/// Used squared to derive the threshold in GetInnerLoop; the constructor sets it to 10.
		/// </summary>
		[DataMember]
		public double DifferenceFactor { get; set; }

		/// <summary>
		/// Sets both the sort direction and which side of the threshold RepoSkipNeedsIncrease
		/// skips.
		/// </summary>
		[DataMember]
		public bool LargeImagesFirst { get; set; }

		#region Constructor

		public PixelAmountQueryOptimizer()
		{
			DifferenceFactor = 10;
			LargeImagesFirst = true;
		}

		#endregion

		#region Implementation of IImageSearchQueryOptimizer

		public string DisplayName => Message.RPL_DisplayNameOptimizer.Translate();

		OptimizerRepoMode IImageSearchQueryOptimizer.RepoMode => OptimizerRepoMode.Normal;

		bool IImageSearchQueryOptimizer.ScanAndRepoUseSameList
		{
			set
			{
			}
		}

		bool IImageSearchQueryOptimizer.ImagesCanOccurInMultipleGroups => true;

		public string ShortStringRepresentation
		{
			get
			{
				var differenceFactorDisplay = $"DF:{DifferenceFactor}";
				// Shows the flag as a checked or unchecked ballot-box character.
				var largeImagesFirstDisplay = $"LIF:{(LargeImagesFirst ? '\x2611' : '\x2610')}";
				return $"{differenceFactorDisplay} {largeImagesFirstDisplay}";
			}
		}

		#region Subtypes

		/// <summary>
		/// Carries the pixel count computed in the query, so GetInnerLoop can read it back by
		/// casting.
		/// </summary>
		sealed class SlotInfoWithPixelAmount : TinySlotInfo
		{
			public long PixelAmount { get; set; }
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
			// Both sides are widened to long before multiplying so big images don't overflow int;
			// 50,000 × 50,000 is 2,500,000,000, which is above int.MaxValue.
			Expression<Func<ImageSlot, TinySlotInfo, SlotInfoWithPixelAmount>> transformator =
				(slot, tsi) => new SlotInfoWithPixelAmount
				{
					FileId = tsi.FileId,
					ImageFileMd5 = tsi.ImageFileMd5,
					PixelAmount = ((long)slot.Width * (long)slot.Height),
					Slotnumber = tsi.Slotnumber,
				};

			// we want to sort by a value, we do not have here

			Expression<Func<SlotInfoWithPixelAmount, long>> sortExpr = sl => sl.PixelAmount;

			var workInput = TinySlotInfo.Transform(input, transformator, isRepoScope);
			workInput = LargeImagesFirst
				            ? workInput.OrderByDescending(sortExpr)
				            : workInput.OrderBy(sortExpr);

			return
				workInput.AsCancellable(cancelToken, 1000,
				                                                               informativeProgressUpdater);
		}

		IEnumerable<RepoLoopItem> IImageSearchQueryOptimizer.GetInnerLoop(TinySlotInfo slotOuter,
		                                                                  RepoLoopItem[] preparedRepoSlots, int ctr)
		{
			// This cast only holds for slots that OptimizeQueryOrder produced.
			var slotOuterCasted = (SlotInfoWithPixelAmount)slotOuter;

			#region Determine PixelThreshold

			// Pixel amount is an area, so the factor is squared: with 10, the threshold is a
			// hundred times the outer amount (LargeImagesFirst) or a hundredth of it.
			var differenceFactorSquare = Math.Pow(DifferenceFactor, 2);

			// Example: an outer slot of 4,000,000 pixels with the defaults gives 4,000,000 * 100 =
			// 400,000,000.
			var pixelThreshold =
				(long)
				Math.Round(LargeImagesFirst
					           ? slotOuterCasted.PixelAmount*differenceFactorSquare
					           : slotOuterCasted.PixelAmount/differenceFactorSquare, MidpointRounding.AwayFromZero);

			// The cursor keeps its position across calls, so entries skipped for one outer slot
			// stay skipped for all later ones.
			while (RepoSkipNeedsIncrease(pixelThreshold, preparedRepoSlots))
				repoSkip++;

			#endregion

			return preparedRepoSlots.Skip(repoSkip);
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
		/// Returns false at the end of the array, which ends the loop; Skip then yields an empty
		/// sequence.
		/// </summary>
		bool RepoSkipNeedsIncrease(long pixelThreshold, RepoLoopItem[] preparedRepoSlots)
		{
			if (repoSkip >= preparedRepoSlots.Length)
				return false;

			var currentSlot = preparedRepoSlots[repoSkip].GetRepoSlot<SlotInfoWithPixelAmount>();

			if (LargeImagesFirst)
				return currentSlot.PixelAmount > pixelThreshold;

			else
				return currentSlot.PixelAmount < pixelThreshold;
		}

		#endregion

		/// <summary>
		/// Shared cursor into preparedRepoSlots; no shown member resets it, including
		/// NotifySearchCompleted.
		/// </summary>
		int repoSkip;
	}
}

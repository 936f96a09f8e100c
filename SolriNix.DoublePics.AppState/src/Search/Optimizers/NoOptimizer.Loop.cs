/*
 * The loop side of the neutral optimizer: slots are taken in slot number order, each scan slot is
 * compared with every prepared repository slot, and whether scan and repository share one list
 * does not matter to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
	public sealed partial class NoOptimizer
	{
		OptimizerRepoMode IImageSearchQueryOptimizer.RepoMode => OptimizerRepoMode.Normal;

		bool IImageSearchQueryOptimizer.ScanAndRepoUseSameList
		{
			set
			{
			}
		}

		/// <summary>
		/// Without an optimizer the compare options alone decide (StoredOptions asks them).
		/// </summary>
		bool IImageSearchQueryOptimizer.ImagesCanOccurInMultipleGroups => false;

		IEnumerable<TinySlotInfo> IImageSearchQueryOptimizer.OptimizeQueryOrder(IQueryable<ImageSlot> input, bool isRepoScope, IPatternHandler patternHandler, CancellationToken cancelToken, Action<int> informativeProgressUpdater)
		{
			return TinySlotInfo.Transform(input, cancelToken, informativeProgressUpdater);
		}

		IEnumerable<RepoLoopItem> IImageSearchQueryOptimizer.GetInnerLoop(TinySlotInfo slotOuter, RepoLoopItem[] preparedRepoSlots, int ctr)
		{
			return preparedRepoSlots;
		}
	}
}

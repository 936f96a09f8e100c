/*
 * Defines a pluggable strategy for ordering image comparisons. It filters and orders the slots to
 * compare, then yields the inner loop of repository items for each outer slot. The enum states how
 * an optimizer treats the repository side.
 */
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    public enum OptimizerRepoMode
    {
        Normal,
        ForceRepoLoad,
        MustEqualScan
    }

    [CLSCompliant(false)]
    public interface IImageSearchQueryOptimizer : IImageSearchFilter
    {
        string DisplayName { get; }
        OptimizerRepoMode RepoMode { get; }
        /// <summary>
        /// Set-only, so callers push in whether the scan and the repository share one list.
        /// </summary>
        bool ScanAndRepoUseSameList { set; }
        bool ImagesCanOccurInMultipleGroups { get; }
        string ShortStringRepresentation { get; }

        IEnumerable<TinySlotInfo> OptimizeQueryOrder(IQueryable<ImageSlot> input, bool isRepoScope, IPatternHandler patternHandler, CancellationToken cancelToken, Action<int> informativeProgressUpdater);
        IEnumerable<RepoLoopItem> GetInnerLoop(TinySlotInfo slotOuter, RepoLoopItem[] preparedRepoSlots, int ctr);

        void NotifySearchCompleted();

        bool Supports(IPatternHandler patternHandler);
    }
}

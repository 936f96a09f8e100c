/*
 * Marks an optimizer whose inner loop yields hits only, so that the pattern comparison can be
 * skipped for the slots it returns.
 */
using System;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [CLSCompliant(false)]
    public interface IHitsOnlyImageSearchQueryOptimizer : IImageSearchQueryOptimizer
    {
    }
}

/*
 * Lets an optimizer reconfigure itself from the compare options.
 */
using SolriNix.DoublePics.Core;
using System;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [CLSCompliant(false)]
    public interface IImageSearchQueryOptimizerAdaptingToOptions : IImageSearchQueryOptimizer
    {
        void AdaptToOptions(CompareOptionsBase options);
    }
}

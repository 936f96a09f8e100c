/*
 * Marks an optimizer as the fixed default for patterns handled by THandler:
 * GenericPatternController looks it up by the handler's runtime type and selects it.
 */
using System;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [CLSCompliant(false)]
    public interface IDefaultImageSearchQueryOptimizer<THandler> : IImageSearchQueryOptimizer
    {
    }
}

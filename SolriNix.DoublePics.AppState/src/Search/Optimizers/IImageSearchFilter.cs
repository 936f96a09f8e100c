/*
 * Adds an image slot predicate to the file predicate; both are expression trees for use in
 * queries.
 */
using SolriNix.DoublePics.StoreModel;
using System;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    public interface IImageSearchFilter : IFileSearchFilter
    {
        Expression<Func<ImageSlot, bool>> BuildImageFilter();
    }
}

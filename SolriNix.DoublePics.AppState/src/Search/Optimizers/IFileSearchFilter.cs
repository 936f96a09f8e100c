/*
 * Builds a file predicate as an expression tree that query providers can translate.
 */
using SolriNix.DoublePics.StoreModel;
using System;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    public interface IFileSearchFilter
    {
        Expression<Func<File, bool>> BuildFileFilter();
    }
}

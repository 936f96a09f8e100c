/*
 * Builder for on/off conditions over several bools per file: true matches files where any of them
 * is true, false the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LinqKit;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public partial class BooleanCondition
    {
        static Expression<Func<StoreModel.File, bool>> ExpressionBuilder(bool value, Expression<Func<StoreModel.File, IEnumerable<bool>>> valuesExtractor)
        {
            Expression<Func<StoreModel.File, bool>> any = f => valuesExtractor.Invoke(f).Any(b => b);
            return ExpressionBuilder(value, any.Expand());
        }
    }
}

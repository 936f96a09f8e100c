/*
 * The default base filters of a search: the file-only expressions of BuildFilterExpression, each
 * widened by the unused context parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
  public abstract partial class FolderContentSearchWithConditions
  {
    protected virtual IEnumerable<Expression<Func<DoublePicsEntities, File, bool>>> BuildFilterExpression2()
    {
      return this.BuildFilterExpression().Select(ConditionBase.WithContext);
    }
  }
}

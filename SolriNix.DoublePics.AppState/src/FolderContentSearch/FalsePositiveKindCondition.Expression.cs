/*
 * Files with an image that is marked as a false positive of the given kind with another image;
 * for NoFP, files with no such mark at all.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public sealed partial class FalsePositiveKindCondition
    {
        private static Expression<Func<File, bool>> BuildFalsePositiveKindExpression(FalsePositiveKind kind)
        {
            if (kind == FalsePositiveKind.NoFP)
                return f => !f.Images.Any(i => i.FalsePositivesHigher.Any() || i.FalsePositivesLower.Any());
            return f => f.Images.Any(i => i.FalsePositivesHigher.Any(fp => fp.Kind == kind) || i.FalsePositivesLower.Any(fp => fp.Kind == kind));
        }
    }
}

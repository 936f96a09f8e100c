/*
 * Enum condition over FalsePositiveKind whose filter is built by BuildFalsePositiveKindExpression.
 */
using System;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public sealed partial class FalsePositiveKindCondition : EnumCondition<FalsePositiveKind>
    {
        public FalsePositiveKindCondition(FolderContentSearchWithConditions parent, Enum key) :
            base(parent, key, BuildFalsePositiveKindExpression) { }
    }
}

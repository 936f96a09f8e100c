/*
 * Key selectors are kept as expression trees so LINQ to Entities can translate them into joins,
 * such as the VirtualPurePrimaryKeys filters; each maps an entity to its long key column.
 */
using System;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.StoreModel.Helpers
{
    public static class PrimaryKeys
    {
        public static readonly Expression<Func<CategoryValue, long>> CategoryValue =
            x => x.CategoryValueId;

        public static readonly Expression<Func<File, long>> File =
            x => x.FileId;

        public static readonly Expression<Func<Folder, long>> Folder =
            x => x.FolderId;

        public static readonly Expression<Func<Hash, long>> Hash =
            x => x.Id;

        public static readonly Expression<Func<ImageCategory, long>> ImageCategory =
            x => x.ImageCategoryId;

        /// <summary>
        /// Slots are keyed by SlotNumber.
        /// </summary>
        public static readonly Expression<Func<ImageSlot, long>> ImageSlot =
            x => x.SlotNumber;
    }
}

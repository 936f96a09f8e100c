/*
 * Value key for one category value, pairing a category id with an index. The expression forms
 * build it from image-category or category-value entities in a shape Entity Framework can
 * translate inside queries, and the compiled forms do the same in memory. Value equality lets keys
 * from either source match.
 */
using System;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.LogicalModel
{
	public class CategoryValueKey : IEquatable<CategoryValueKey>
	{
		public static readonly Expression<Func<ImageCategory, CategoryValueKey>> FromImageCategoryExpression =
			ic => new CategoryValueKey { CategoryId = ic.CategoryId, Index = ic.CategoryIndex };

		public static readonly Expression<Func<CategoryValue, CategoryValueKey>> FromCategoryValueExpression =
			cv => new CategoryValueKey { CategoryId = cv.CategoryId, Index = cv.Index };
		public static readonly Func<ImageCategory, CategoryValueKey> FromImageCategoryFunc = FromImageCategoryExpression.Compile();
		public static readonly Func<CategoryValue, CategoryValueKey> FromCategoryValueFunc = FromCategoryValueExpression.Compile();

		public long CategoryId { get; set; }
		public short Index { get; set; }

		public bool Equals(CategoryValueKey other)
		{
			return other.CategoryId == CategoryId
			       &&
			       other.Index == Index;
		}

		public override int GetHashCode()
		{
			// Both fields compared by Equals feed the hash, so equal keys always hash alike.
			return CategoryId.GetHashCode() ^ Index.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var compare = obj as CategoryValueKey;
			return compare != null && Equals(compare);
		}
	}
}

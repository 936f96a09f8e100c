/*
 * Kinds of category assignment rows: the active (top, not superseded) assignment of a category
 * and the superseded rows that keep its history.
 */
namespace SolriNix.DoublePics
{
	internal enum ImageCategoryHistorySourceType : short
	{
		HACTIVECATEGORY = 0,
		HHISTORY = 1
	}
}

/*
 * Checklist group of FilterCategoryValue items wrapped under a CategoryInfo.
 */
using System.Collections.Generic;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
	public sealed class FilterCategoryGroup : CheckListItemGroup<CategoryInfo, FilterCategoryValue>
	{
		public FilterCategoryGroup(CategoryInfo group, List<FilterCategoryValue> items) : base(group, items) { }
	}
}

/*
 * Category value checklist item, keyed by CategoryValueId, with XmlId as the key for matching
 * saved state.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public sealed class FilterCategoryValue : CheckListItem<CategoryValueStat>
	{
		internal FilterCategoryValue(CategoryValueStat cvs, ICheckList owner, bool? isSelected) :
			base(cvs, owner, CategoryValueStat.UsageCountProp, isSelected) { }

		internal override long PrimaryKey => DataObj.Target.CategoryValueId;

		protected internal override string DbIndependentKey => DataObj.Target.XmlId;
	}
}

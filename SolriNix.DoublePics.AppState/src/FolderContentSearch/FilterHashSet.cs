/*
 * Checklist item for a hash set, keyed by the hash set Id and counted by HitFilesCountProp.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
	public sealed class FilterHashSet : CheckListItem<HashSetInfo>
	{
		internal FilterHashSet(HashSetInfo hashSet, ICheckList owner) : base(hashSet, owner, HashSetInfo.HitFilesCountProp)
		{
		}

		internal override long PrimaryKey => DataObj.HashSet.Id;
	}
}

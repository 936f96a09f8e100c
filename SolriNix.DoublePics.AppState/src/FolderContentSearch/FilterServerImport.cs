/*
 * Checklist item for a server import, keyed by its ExportID and counted by the FileCountProp
 * descriptor.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
	public sealed class FilterServerImport : CheckListItem<ServerExportInfo>
	{
		internal FilterServerImport(ServerExportInfo exportInfo, ICheckList owner) : base(exportInfo, owner, ServerExportInfo.FileCountProp)
		{
		}

		internal override long PrimaryKey => DataObj.Export.ExportID;
	}
}

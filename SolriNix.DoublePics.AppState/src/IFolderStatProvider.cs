/*
 * Folder filter provider that also exposes the app state, statistics with a staleness flag, server
 * exports and the full path; SearchCapture reads FullPathString and IsEntireDb from it.
 */
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{
   public interface IFolderStatProvider : IFolderFilterProvider
   {
      AppState AppState { get; }
      int RecursiveFileFlagCounter { get; }

      FolderStatistics Statistics { get; }
      bool StatisticsAreOutdated { get; }
      ServerExportsCollection ServerExports { get; }
      string FullPathString { get;}

      ServerExportInfo AddServerExport( ServerExport export );
   }
}

/*
 * Supplies one shared set of WPF commands for a folder item: select it in the folder tree, reveal
 * it in Windows Explorer, and prepare and run a server update job. Each command pairs an execute
 * method with a can-execute check through DirectCommand. The internal static methods can also be
 * called directly.
 */
using System.IO;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.StoreModel;
using SolriNix.VirtualFileSystem;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.AppState.Commands
{
   public sealed class FolderCommands
   {
      private enum FolderCmd
      {
         FocusInWindowsExplorer
      }

      internal static readonly FolderCommands Singleton = new FolderCommands();

      private FolderCommands()
      { }

      /// <summary>
      /// Selecting the folder in the folder tree is always enabled.
      /// </summary>
      public ICommand FocusInFolderTree { get; } =
         DirectCommand.Create<FolderInformation>( DoFocusInFolderTree, fo => true );

      public ICommand FocusInWindowsExplorer { get; } =
         DirectCommand.Create<FolderInformation>( DoFocusInWindowsExplorer, CanFocusInWindowsExplorer );

      /// <summary>
      /// The folder tree's root (a snapshot, no folder) disables it.
      /// </summary>
      public ICommand CreateServerUpdateJob { get; } =
         new DirectCommand( fo => DoCreateServerUpdateJob( (FolderInformation)fo ), fo => CanCreateServerUpdateJob( fo as FolderInformation ) );


      internal static bool CanCreateServerUpdateJob( FolderInformation fo )
      {
         // A missing folder or app state disables the command; otherwise it needs both a
         // connection and the server feature.
         AppState appState = fo?.AppState;
         if( appState == null )
            return false;
         return appState.IsConnected && appState.FeatureSet.FeatureServerConnection;
      }

      internal static void DoCreateServerUpdateJob( FolderInformation fo )
      {
         AppState appState = fo.AppState;
         // The job settings take the folder's normalized name before they are handed on to prepare
         // the job; an accepted job runs.
         var settings = new NewServerDbUpdate( appState, fo )
         {
            Name = fo.NormalizedName,
            DoObfuscate = true
         };
         if( appState.UserFeedback.PrepareServerUpdateJob( settings ) )
            settings.ExecuteDbUpdate();
      }

      internal static bool CanFocusInWindowsExplorer( FolderInformation fo )
      {
         if( fo == null )
            return false;
         IVfsFolder dir = fo.FullPath;
         // Enabled only for folders that have a real file system path that exists.
         return dir != null
            && dir.HasFileSystemPath
            && dir.Exists;
      }

      internal static void DoFocusInWindowsExplorer( FolderInformation fo )
      {
         var di = new DirectoryInfo( fo.FullPath.GetFileSystemPath() );
         AnonymousAppUsageCollector.TrackFeatureUse( FolderCmd.FocusInWindowsExplorer );
         FileSystemTools.OpenInExplorerPreselected( di );
      }

      internal static void DoFocusInFolderTree( FolderInformation fo )
      {
         // Asks the owner of the folder's owner to change the selection, passing true.
         fo.Owner.Owner.ChangeFolderSelectionByEngine( fo, true );
      }
   }
}

/*
 * A folder's position relative to a virtual root, and whether it has files.
 */
namespace SolriNix.DoublePics.AppState
{
   public enum FolderVirtualRoot
   {
      SubOfVirtualRoot,
      NoFilesYet,
      VirtualRootWithFiles
   }
}

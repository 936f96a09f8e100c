/*
 * Sort orders for folders: name, counts, subfolder count or categorization.
 */
namespace SolriNix.DoublePics.AppState
{
   public enum FolderSortMode
   {
      Name,
      ImageAmountThenFileAmountThenName,
      RecursiveSubDirCount,
      CategorizationStatus
   }
}

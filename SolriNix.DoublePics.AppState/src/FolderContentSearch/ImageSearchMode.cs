/*
 * Selects images by search membership or by primary versus non-primary role.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum ImageSearchMode
   {
      ContainedInSearch,

      IsPrimary,

      IsNonPrimary,

      IsAllNonPrimary
   }
}

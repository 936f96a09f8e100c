/*
 * Choices for how a check list combines its selected items.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum CheckListMode
   {
      AnyOfSelected,
      AllSelected,
      ExactPattern
   }
}

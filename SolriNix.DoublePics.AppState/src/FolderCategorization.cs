/*
 * Whether a folder's category is absent, inherited or set directly.
 */
namespace SolriNix.DoublePics.AppState
{
   public enum FolderCategorization
   {
      None,
      Inherited,
      Direct
   }
}

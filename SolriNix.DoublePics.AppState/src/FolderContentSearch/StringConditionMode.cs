/*
 * Text match modes; StringCondition forces Equals when the text is not editable.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum StringConditionMode
   {
      StartsWith,
      Contains,
      EndsWith,
      Equals
   }
}

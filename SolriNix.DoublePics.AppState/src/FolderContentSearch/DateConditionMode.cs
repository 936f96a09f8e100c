/*
 * Date comparison modes against a chosen day, plus null tests.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum DateConditionMode
   {
      OnThatDay,
      ExcludeThatDay,
      ThatDayOrNewer,
      BeforeThatDay,
      NotNull,
      IsNull
   }
}

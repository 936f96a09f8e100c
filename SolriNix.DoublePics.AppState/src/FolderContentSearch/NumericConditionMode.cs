/*
 * Numeric comparison modes, including null and not-null tests.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum NumericConditionMode
   {
      Equals,
      Unequal,
      GreaterThan,
      LessThan,
      NotNull,
      IsNull
   }
}

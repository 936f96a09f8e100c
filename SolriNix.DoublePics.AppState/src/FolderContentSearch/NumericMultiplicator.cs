/*
 * Decimal scale factors stored as long; Giga is 1,000,000,000, not 1024³.
 */
namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
   public enum NumericMultiplicator : long
   {
      One = 1,
      Kilo = 1000,
      Mega = 1000 * 1000,
      Giga = 1000 * 1000 * 1000
   }
}

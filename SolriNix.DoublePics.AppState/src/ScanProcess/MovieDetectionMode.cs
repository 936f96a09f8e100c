/*
 * Movie detection setting: off, built-in, or based on regular expressions.
 */
namespace SolriNix.DoublePics.AppState.ScanProcess
{
   public enum MovieDetectionMode
   {
      Disabled,
      Internal,
      RegEx
   }
}

/*
 * Levels of re-analysis, from ignoring changes up to all files.
 */
namespace SolriNix.DoublePics.AppState.ScanProcess
{
   public enum ReanalyzeMode
   {
      IgnoreChanges,
      ChangedFiles,
      DataFiles,
      ImageFiles,
      AllFiles
   }
}

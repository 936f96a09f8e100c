/*
 * Steps of the introduction wizard, or Inactive when it is not running.
 */
namespace SolriNix.DoublePics.AppState
{
   public enum IntroductionWizardState
   {
      Inactive,
      Database,
      Scan,
      Manage,
      Filter,
      Dedupe,

      // names the callers in SolriNix.DoublePics.Cockpit use
      None = Inactive,
      DatabaseSetup = Database,
      ScanConfigurationAndStart = Scan,
      ManageFlaggedFiles = Manage,
      LocateAndChangeFilters = Filter,
      Deduplication = Dedupe,
      DataExportDone = Scan
   }
}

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
      Dedupe
   }
}

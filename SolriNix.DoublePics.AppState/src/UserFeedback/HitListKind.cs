/*
 * Kinds of hit list; Unset comes first, so it is the default value.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public enum HitListKind
    {
        Unset, SequentialImages, ConsolidatedImages, ImageOptimizer, Files,
        // name the callers (SolriNix.DoublePics.Cockpit) use
        ShowOnlyDuplicateFiles = Files
    }
}

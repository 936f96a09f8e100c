/*
 * Smart flagging modes: keep the first item, the first repository item, or all repository items.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public enum SmartFlaggingOperation
    {
        KeepFirst,
        KeepFirstRepo,
        KeepAllRepo
    }
}

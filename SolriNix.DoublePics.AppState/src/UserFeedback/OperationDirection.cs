/*
 * Order in which an operation runs through items: top down or bottom up.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public enum OperationDirection
    {
        TopDown, BottomUp
    }
}

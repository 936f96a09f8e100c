/*
 * How integrated thumbnails are used: based on size, always or never.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public enum IntegratedThumbnailUsage
    {
        AutomaticBasedOnSize,
        Always,
        Never
    }
}

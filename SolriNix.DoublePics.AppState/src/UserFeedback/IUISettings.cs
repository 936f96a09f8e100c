/*
 * Read-only user interface settings for color management and integrated thumbnail use.
 */
namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public interface IUISettings
    {
        bool UseColorManagement { get; }
        IntegratedThumbnailUsage IntegratedThumbnailUsage { get; }
    }
}

/*
 * Whether and which thumbnails a pattern handler keeps for its slots; higher values mean better
 * thumbnails.
 */
namespace SolriNix.DoublePics.Core
{
    public enum PatternHandlerThumbnailKind
    {
        WithoutThumbnails,
        Standard
    }
}

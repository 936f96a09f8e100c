/*
 * Exposes the highest opponent index held by a movie frame item.
 */
namespace SolriNix.DoublePics.AppState.Search.Results.Movie
{
    public interface IMovieframeItemWithOpponents
    {
        int HighestOpponentIndex { get; }
    }
}

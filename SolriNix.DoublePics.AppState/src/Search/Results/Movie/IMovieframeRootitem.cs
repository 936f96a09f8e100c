/*
 * Marks an item of a movie detail view's root list: a match, a run of unmatched frames or the
 * scene offsets of the opponents.
 */
namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public interface IMovieframeRootitem
        {
        }
    }

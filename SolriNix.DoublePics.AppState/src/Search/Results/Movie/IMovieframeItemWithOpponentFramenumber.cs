/*
 * Gives the frame number matched in a given opponent movie, or null.
 */
namespace SolriNix.DoublePics.AppState.Search.Results.Movie
{
    internal interface IMovieframeItemWithOpponentFramenumber
    {
        int? this[MovieFrameFile opponent] { get; }
    }
}

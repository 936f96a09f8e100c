/*
 * One matching frame of an opponent movie: the hit and the frame's scene number in that movie.
 */
namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameMatchItem
        {
        internal MovieFrameMatchItem(ImageHit hit, int sceneNumberStart)
            {
            Hit = hit;
            SceneNumberStart = sceneNumberStart;
            }

        public ImageHit Hit { get; }

        public int SceneNumberStart { get; }
        }
    }

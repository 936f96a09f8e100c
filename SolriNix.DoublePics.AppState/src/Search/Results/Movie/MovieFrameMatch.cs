/*
 * A frame of the primary movie matched by at least one opponent, with one entry per opponent in
 * the order of the view's opponent list.
 */
using System.Linq;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameMatch : IMovieframeRootitem, IMovieframeItemWithOpponents, IMovieframeItemWithOpponentFramenumber
        {
        internal MovieFrameMatch(MovieFrameFile file, ImageHit hit, MovieFrameMatchOpponent[] opponents)
            {
            File = file;
            Hit = hit;
            Opponents = opponents;
            }

        public MovieFrameFile File { get; }

        public ImageHit Hit { get; }

        public MovieFrameMatchOpponent[] Opponents { get; }

        /// <summary>
        /// Index of the last opponent with matches for this frame, -1 when none has.
        /// </summary>
        public int HighestOpponentIndex
            {
            get
                {
                for (int o = Opponents.Length - 1; o >= 0; o--)
                    {
                    if (Opponents[o].Matches.Count > 0)
                        return o;
                    }

                return -1;
                }
            }

        /// <summary>
        /// The first frame of the given opponent movie that matched this frame, or null.
        /// </summary>
        int? IMovieframeItemWithOpponentFramenumber.this[MovieFrameFile opponent]
            {
            get
                {
                MovieFrameMatchOpponent opp = Opponents.FirstOrDefault(o => o.Opponent.Target.Movie == opponent && o.Matches.Count > 0);
                return opp?.Matches[0].Hit.Image.Index;
                }
            }
        }
    }

/*
 * The matches of one opponent for one frame of the primary movie; an entry without matches keeps
 * the opponent's column in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameMatchOpponent
        {
        internal MovieFrameMatchOpponent(MovieFrameOpponent opponent)
            {
            Opponent = opponent;
            Matches = new MovieFrameMatchItem[0];
            }

        internal MovieFrameMatchOpponent(MovieFrameOpponent opponent, IList<Tuple<ImageHit, int>> matches, ImageHit primary, bool qualified)
            {
            Opponent = opponent;
            Primary = primary;
            IsQualified = qualified;
            Matches = matches.Select(m => new MovieFrameMatchItem(m.Item1, m.Item2)).ToList();
            }

        public MovieFrameOpponent Opponent { get; }

        /// <summary>
        /// The hit of the primary movie's frame; null for an entry without matches.
        /// </summary>
        public ImageHit Primary { get; }

        /// <summary>
        /// Whether the primary frame counts towards the coverage of this pair.
        /// </summary>
        public bool IsQualified { get; }

        public IList<MovieFrameMatchItem> Matches { get; }
        }
    }

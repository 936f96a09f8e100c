/*
 * Lists, between two matches, how many scenes each opponent skipped (or has left after the last
 * match), with the alignment the view places the count at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameOpponentsWithScenes : IMovieframeRootitem, IMovieframeItemWithOpponents
        {
        internal MovieFrameOpponentsWithScenes(List<Tuple<MovieFrameOpponent, int, TextAlignment>> scenes)
            {
            Scenes = scenes;
            }

        public IList<Tuple<MovieFrameOpponent, int, TextAlignment>> Scenes { get; }

        public int HighestOpponentIndex => Scenes.Max(s => s.Item1.ZerobasedIndex);
        }
    }

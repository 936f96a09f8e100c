/*
 * Links two movies whose frames matched. Each side is a MovieFrameFilePairPart that counts its own
 * hit frames; the pair keeps every matched frame couple so that the detail view of either movie can
 * look up, per own frame, the matching frames of the other movie.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolriNix.DoublePics.AppState.Search.Optimizers;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameFilePair
        {
        private readonly MovieFramesQueryOptimizer optimizer;

        /// <summary>
        /// Matched frame couples, the hit of Part1's movie first.
        /// </summary>
        private readonly List<Tuple<ImageHit, ImageHit>> hits = new List<Tuple<ImageHit, ImageHit>>();

        internal MovieFrameFilePair(MovieFramesQueryOptimizer optimizer, MovieFrameFile file1, MovieFrameFile file2)
            {
            this.optimizer = optimizer;
            Part1 = new MovieFrameFilePairPart(file1);
            Part2 = new MovieFrameFilePairPart(file2);
            file1.TrackPair(this, file2);
            file2.TrackPair(this, file1);
            }

        public MovieFrameFilePairPart Part1 { get; }

        public MovieFrameFilePairPart Part2 { get; }

        /// <summary>
        /// Set once the pair has qualified and its movies were queued for display.
        /// </summary>
        internal bool HasBeenAdded { get; private set; }

        internal void TrackAdded()
            {
            HasBeenAdded = true;
            }

        /// <summary>
        /// Records a matched frame couple; the two hits may come in either order.
        /// </summary>
        internal void TrackHits(ImageHit root, ImageHit candidate)
            {
            ImageHit hit1 = root.Image.FileId == Part1.Movie.FileId ? root : candidate;
            ImageHit hit2 = hit1 == root ? candidate : root;
            Part1.TrackHit(hit1, hit2);
            Part2.TrackHit(hit2, hit1);
            lock (hits)
                {
                hits.Add(Tuple.Create(hit1, hit2));
                }
            }

        /// <summary>
        /// Maps each frame index of the given part's movie to the matching hits of the other movie,
        /// each with the scene number of that frame in the other movie, in scene order. Both movies'
        /// slots must be loaded (EnsureSlots).
        /// </summary>
        internal ILookup<int, Tuple<ImageHit, int>> CreateLookup(MovieFrameFilePairPart part)
            {
            bool first = part == Part1;
            MovieFrameFile other = first ? Part2.Movie : Part1.Movie;
            lock (hits)
                {
                return hits.Select(h => first ? h : Tuple.Create(h.Item2, h.Item1))
                           .Select(h => new { Frame = h.Item1.Image.Index, Match = Tuple.Create(h.Item2, other.GetSceneNumber(h.Item2.Image.Index, out _)) })
                           .OrderBy(x => x.Match.Item2)
                           .ToLookup(x => x.Frame, x => x.Match);
                }
            }
        }
    }

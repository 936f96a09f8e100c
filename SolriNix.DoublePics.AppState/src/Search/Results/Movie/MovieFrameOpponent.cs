/*
 * One other movie as seen from a movie's detail view: the pair, this movie's side (Primary) and
 * the other movie's side (Target), with the position of the opponent in the view's opponent list.
 */
namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameOpponent
        {
        internal MovieFrameOpponent(MovieFrameFile file, MovieFrameFilePair pair)
            {
            Pair = pair;
            Primary = pair.Part1.Movie == file ? pair.Part1 : pair.Part2;
            Target = Primary == pair.Part1 ? pair.Part2 : pair.Part1;
            }

        public MovieFrameFilePair Pair { get; }

        public MovieFrameFilePairPart Primary { get; }

        public MovieFrameFilePairPart Target { get; }

        public int ZerobasedIndex { get; internal set; }
        }
    }

/*
 * A run of consecutive frames of a movie that no opponent matched (a single frame when the view
 * expands space), with the scene numbers and time offsets (minutes) where the run starts and where
 * the next frame starts.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameSpace : IMovieframeRootitem
        {
        internal MovieFrameSpace(MovieFrameFile file, FileInformation frame)
            : this(file, new List<FileInformation> { frame })
            {
            }

        internal MovieFrameSpace(MovieFrameFile file, List<FileInformation> frames)
            {
            File = file;
            Frames = frames;
            double? offset;
            SceneNumberStart = file.GetSceneNumber(FirstFrame, out offset);
            StartOffset = offset;
            SceneNumberEnd = file.GetSceneNumber(LastFrame, out offset);
            file.GetFrameSuccessor(LastFrame, out offset);
            StopOffset = offset;
            }

        public MovieFrameFile File { get; }

        public IList<FileInformation> Frames { get; }

        public int SceneNumberStart { get; }

        public int SceneNumberEnd { get; }

        public double? StartOffset { get; }

        public double? StopOffset { get; }

        internal int FirstFrame => Frames[0].SlotIndex.GetValueOrDefault();

        internal int LastFrame => Frames[Frames.Count - 1].SlotIndex.GetValueOrDefault();

        internal bool Contains(int frame) => Frames.Any(f => f.SlotIndex == frame);
        }
    }

/*
 * The detail view of one movie: its opponents and the root items (matches, unmatched runs, scene
 * offsets) in frame order, with the selected item. Selecting an item remembers its frame in the
 * movie, so that a rebuilt view selects the same frame again. The movie flags a view dirty when
 * new hits arrive; the view is then rebuilt on the next read of MovieFrameFile.DetailView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using SolriNix.Common;

namespace SolriNix.DoublePics.AppState.Search.Results.Movie
    {
    public sealed class MovieFrameFileDetails : PureNotifyPropertyChangedBase
        {
        private static readonly Expression<Func<MovieFrameFileDetails, IMovieframeRootitem>> SelectedDetailExpression = d => d.SelectedDetail;
        private static readonly Expression<Func<MovieFrameFileDetails, bool>> IsDirtyExpression = d => d.IsDirty;

        private IMovieframeRootitem selectedDetail;
        private bool isDirty;

        internal MovieFrameFileDetails(MovieFrameFile file, MovieFrameOpponent[] opponents, IEnumerable<IMovieframeRootitem> details)
            {
            File = file;
            Opponents = opponents;
            Details = details.ToList();
            TrySelectLastSelectedFrame();
            }

        public event GenericObjectEventHandler<IMovieframeRootitem> SelectedDetailChanged;

        public MovieFrameFile File { get; }

        public IList<MovieFrameOpponent> Opponents { get; }

        public IList<IMovieframeRootitem> Details { get; }

        /// <summary>
        /// True once newer hits made this view outdated.
        /// </summary>
        public bool IsDirty => isDirty;

        public IMovieframeRootitem SelectedDetail
            {
            get { return selectedDetail; }
            set
                {
                if (!this.ChangeAndNotify(ref selectedDetail, value, SelectedDetailExpression))
                    return;

                var match = value as MovieFrameMatch;
                var space = value as MovieFrameSpace;
                if (match != null)
                    File.LastSelectedFrame = match.Hit.Image.Index;
                else if (space != null)
                    File.LastSelectedFrame = space.FirstFrame;

                SelectedDetailChanged.Fire(this, value);
                }
            }

        /// <summary>
        /// Selects the item holding the movie's last selected frame, if there is one.
        /// </summary>
        public void TrySelectLastSelectedFrame()
            {
            int? frame = File.LastSelectedFrame;
            if (!frame.HasValue)
                return;

            IMovieframeRootitem item = Details.FirstOrDefault(d => (d as MovieFrameMatch)?.Hit.Image.Index == frame
                                                                  || (d as MovieFrameSpace)?.Contains(frame.Value) == true);
            if (item != null)
                SelectedDetail = item;
            }

        internal void FlagDirty()
            {
            if (isDirty)
                return;

            isDirty = true;
            this.OnPropertyChanged(IsDirtyExpression);
            }
        }
    }

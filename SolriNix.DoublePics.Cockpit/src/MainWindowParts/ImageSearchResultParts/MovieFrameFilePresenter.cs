/*
 * Shows the matched frames of a movie frame file with a zoom slider, a legend that follows the
 * main list's vertical scroll, and commands to pick a primary movie, jump to a frame's hit and
 * refresh. Zoom scales map to integer levels in steps of doppelWurzel, the fourth root of 2, so
 * four levels double the scale. After loading, a data-context change or a zoom change, the
 * selected detail is scrolled back into view.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SolriNix.DoublePics.AppState.Search.Results.Movie;
using NLog;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ImageSearchResultParts
{
    /// <summary>
    /// Interaktionslogik für MovieFrameFilePresenter.xaml
    /// </summary>
    public partial class MovieFrameFilePresenter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region Ctor

        public MovieFrameFilePresenter()
        {
            InitializeComponent();
        }

        #endregion Ctor

        #region Command Handling

        /// <summary>
        /// Uses the selected detail, or the first detail when none is selected; a null data context
        /// returns early.
        /// </summary>
        private static void ScrollMainListBoxSelectionIntoView(ListBox listBox)
        {
            // HACK: some type mess here:
            // movieFrameFileDetails.SelectedDetail: MovieframeRootitem
            // movieFrameFileDetails.Details: IList<IMovieframeRootitem>
            var detail = ((MovieFrameFileDetails) listBox.DataContext)?.SelectedDetail ??
                ((MovieFrameFileDetails) listBox.DataContext)?.Details.FirstOrDefault();
            if (detail == null)
                return;
            logger.Trace("scroll in view item: {0}", detail);
            Action<object> aktion = listBox.ScrollIntoView;
            // Deferred through the dispatcher at DataBind priority instead of called directly, so
            // it runs after the current handler returns.
            listBox.Dispatcher.BeginInvoke(aktion, System.Windows.Threading.DispatcherPriority.DataBind, detail);
        }

        private void SelectMovieCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DataContext is MovieFrameFile && e.Parameter is AppState.FileInformation;
        }

        private void SelectMovieCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var frameFile = (MovieFrameFile) DataContext;
            // Calls SelectAsPrimary, passing this frame file, on whatever GetOpponent returns for
            // the given file.
            frameFile.GetOpponent((AppState.FileInformation) e.Parameter).SelectAsPrimary(frameFile);
        }


        private void SelectMovieFrameMatchItemHitCommandBindingOnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var ctrl = (FrameworkElement) sender;
            var movieFrameMatchItem = e.Parameter as MovieFrameMatchItem;
            // Enabled only when the control shows details and the image-hit command would accept
            // this item's hit.
            e.CanExecute = ctrl.DataContext is MovieFrameFileDetails
                           && movieFrameMatchItem != null
                           && ImageBasedSearchResultDocWin.SelectImageHitCommand.CanExecute(movieFrameMatchItem.Hit, ctrl);
        }

        private void SelectMovieFrameMatchItemHitCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            FrameworkElement ctrl = (FrameworkElement)sender;
            MovieFrameFileDetails movieFrameFileDetails = (MovieFrameFileDetails)ctrl.DataContext;
            MovieFrameMatchItem movieFrameMatchItem = (MovieFrameMatchItem)e.Parameter;
            // The command must come from a Hyperlink; its parent locates the root item, which
            // becomes the selected detail before the hit command runs.
            var rootItem = DoublePics.Cockpit.MergeDictionaries.MovieFrameResources.FindRootItem(((Hyperlink)e.OriginalSource).Parent);
            if (rootItem != null)
                movieFrameFileDetails.SelectedDetail = rootItem;
            ImageBasedSearchResultDocWin.SelectImageHitCommand.Execute(movieFrameMatchItem.Hit, ctrl);
        }

        #endregion Command Handling

        #region Zoom Slider

        private static readonly double doppelWurzel = Math.Sqrt(Math.Sqrt(2));

        private void LegendScrollerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Swallowing the wheel keeps the legend from scrolling on its own; it is driven only
            // by ListBoxScrollChanged.
            e.Handled = true;
        }

        private void ListBoxScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // HACK
            if (e.VerticalChange == 0.0)
                return;
            // The legend follows scaled: a list offset of 100 with a scale setting of 0.5 puts the
            // legend at 50.
            if (((ScrollViewer)e.OriginalSource).DataContext is MovieFrameFileDetails)
                legendScroller.ScrollToVerticalOffset(e.VerticalOffset * Properties.Settings.Default.MovieFrameWorkareaScale);
        }

        private void MainListBoxLoaded(object sender, RoutedEventArgs e)
        {
            ScrollMainListBoxSelectionIntoView((ListBox) sender);
        }

        private void MainListBoxDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ScrollMainListBoxSelectionIntoView((ListBox) sender);
        }


        private void ZoomScaleConverterConverting(object sender, WPF.Controls.EventDrivenConverter.ConverterEventArgs e)
        {
            switch (e.Direction) {
            case WPF.Controls.EventDrivenConverter.ConvertDirection.Forward:
                // ZoomScale (Double) --> ZoomLevel (Int32)
                double zoomScale = (double) e.Value;
                // Example: scale 2 gives log base doppelWurzel of 2 = 4, so level 4; scale 0.5
                // gives level -4.
                e.Result = (int)Math.Round(Math.Log(zoomScale, doppelWurzel));
                break;
            case WPF.Controls.EventDrivenConverter.ConvertDirection.Backward:
                // ZoomLevel (Int32) --> ZoomScale (Double)
                int zoomLevel = (int) Math.Round((double) e.Value);
                // Inverse of the forward step: level 4 gives doppelWurzel to the power 4 = 2;
                // slider doubles are rounded to a whole level first.
                e.Result = Math.Pow(doppelWurzel, zoomLevel);
                break;
            default:
                throw new ArgumentOutOfRangeException();
            }
        }

        private void ZoomSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var listBox = mainListBox;
            // Keeps the selection visible after zooming changes item sizes.
            if (listBox?.SelectedItem != null)
                listBox.ScrollIntoView(listBox.SelectedItem);
        }

        private void MatrixRevertConverterConverting(object sender, WPF.Controls.EventDrivenConverter.ConverterEventArgs e)
        {
            double v = (double)e.Value;
            // A value of 2 gives 0.5; a value of 0 gives positive infinity, not an exception.
            e.Result = 1 / v;
        }

        private void RefreshCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is MovieFrameFile;
        }

        private void RefreshCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ((MovieFrameFile)e.Parameter).RefreshDetailView();
        }
        #endregion Zoom Slider

        private void HorizontalVirtualizingStackPanelLoaded(object sender, RoutedEventArgs e)
        {
            var vsp = (VirtualizingStackPanel) sender;
            // Wheel up moves left and wheel down moves right by WheelScrollLines units; marking
            // the event handled stops the ScrollViewer's own handling.
            var scrollOwner = vsp.ScrollOwner;
            MouseWheelEventHandler wheelHandler = (o, mwea) =>
            {
                if (mwea.Delta > 0)
                    vsp.SetHorizontalOffset(vsp.HorizontalOffset - SystemParameters.WheelScrollLines);
                else if (mwea.Delta < 0)
                    vsp.SetHorizontalOffset(vsp.HorizontalOffset + SystemParameters.WheelScrollLines);
                mwea.Handled = true;
            };
            scrollOwner.PreviewMouseWheel += wheelHandler;
            RoutedEventHandler unloadedHandler = null;
            unloadedHandler = (o, rea) =>
            {
                scrollOwner.PreviewMouseWheel -= wheelHandler;
                vsp.Unloaded -= unloadedHandler;
            };
            vsp.Unloaded += unloadedHandler;
        }
    }
}

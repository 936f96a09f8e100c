/*
 * Shows image-similarity results in a docked document window. The constructor wraps the search
 * provider in a ResultController, which becomes the data context and also supplies the categories
 * that the numpad keys toggle. The categories pane is closed when the license lacks that feature,
 * the movie pane when the movie-frames optimizer did not run. SpreadCommandBindings copies the
 * window's bindings onto the panes so that SelectImageHitCommand resolves inside them. Closing
 * hands the controller's cleanup to a background task and reports any failure back on the UI
 * thread.
 */
using System;
using System.Windows;
using System.Windows.Input;

using ActiproSoftware.Windows.Controls.Docking;

using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.Cockpit.ToolClasses;

using JetBrains.Annotations;

using Xceed.Wpf.DataGrid;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>
    /// Interaction logic for ImageBasedSearchResultDocWin.xaml
    /// </summary>
    public partial class ImageBasedSearchResultDocWin : ISpreadCommandBindings, IDocWindowCommunication
    {
        /// <summary>
        /// The parameter must be an ImageHit, as checked in CanExecute; executing the command
        /// scrolls and focuses that hit in the hit list.
        /// </summary>
        public static readonly RoutedCommand SelectImageHitCommand = new RoutedCommand(
            "SelectImageHitCommand", typeof(ImageBasedSearchResultDocWin));

        private readonly ResultController controller;
        private bool keepRunningOnClose;

        #region CTOR

        internal ImageBasedSearchResultDocWin([NotNull] ImageBasedSearch provider)
        {
            // The controller is created and set as DataContext before InitializeComponent, so
            // bindings declared in the XAML already find it when they are first evaluated.
            controller = new ResultController(provider);
            DataContext = controller;

            InitializeComponent();

            // InitializeComponent has already assigned partCategories, so it can be closed here;
            // without the license feature the pane is removed rather than left empty.
            if (!CockpitLicense.Singleton.FeatureCategories)
            {
                partCategories.Close();
            }

            // The movie pane has content only when the movie-frames optimizer ran.
            if (!(provider.CurrentOptions.Optimizer is MovieFramesQueryOptimizer))
            {
                partMovies.Close();
            }

            this.HookNumpadToCategoryToggle(controller.Categories);
        }

        #endregion // CTOR

        bool IDocWindowCommunication.IsDatabaseSpecific => true;

        bool IDocWindowCommunication.CanClose()
        {
            if ((Window.GetWindow(this) != null)
                && controller.Provider.ResultGenerator.CanPause
                && controller.Provider.IsRunning)
            {
                var result = MessageBox.Show(Window.GetWindow(this), "The search is still running. Keep it running after its window is closed?", Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
                keepRunningOnClose = (result == MessageBoxResult.Yes);
                if (result == MessageBoxResult.Cancel)
                {
                    return false;
                }
            }
            return true;
        }

        void IDocWindowCommunication.NotifyClosed()
        {
            bool keepRuning = keepRunningOnClose;
            // The flag is copied into a local so the task captures the value at close time.
            // CleanUp gets true unless the search should keep running. The continuation runs only
            // when the task faults, and it runs on the UI synchronization context so
            // App.HandleException can show UI.
            System.Threading.Tasks.Task.Run(() => controller.CleanUp(!keepRuning))
                .ContinueWith(
                    task => App.HandleException(task.Exception),
                    System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted,
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ISpreadCommandBindings.SpreadCommandBindings()
        {
            // Each pane gets its own copy of the window's bindings, so commands raised from inside
            // a pane find the window's handlers there.
            partHitslist.CommandBindings.AddRange(CommandBindings);
            partCategories.CommandBindings.AddRange(CommandBindings);
            partMovies.CommandBindings.AddRange(CommandBindings);
        }

        #region command bindings

        private void SelectImageHitCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is ImageHit;
        }

        private void SelectImageHitCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            partHitslist.FocusHit((ImageHit)e.Parameter);
        }
        #endregion //command bindings
    }
}

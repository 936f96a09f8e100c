/*
 * Shows file-hash duplicate results and lets the user flag files for later processing. The
 * FileHashSearch provider itself is the data context. Deleting rows in the grid toggles the
 * flagged state of the underlying files instead of removing them. The auto-flagging button edits
 * SmartFlaggingOptions in a dialog, then runs them over a snapshot of the result groups under a
 * progress window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Cockpit.Dialogs;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.CommonWindows;
using JetBrains.Annotations;
using Xceed.Wpf.DataGrid;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>
    /// Interaction logic for FileBasedSearchResultDocWin.xaml
    /// </summary>
    public partial class FileBasedSearchResultDocWin : IDocWindowCommunication
    {
        private readonly FileHashSearch provider;
        /// <summary>
        /// Kept between clicks so accepted settings reappear next time, and set back to null on
        /// cancel so the next open starts from the defaults.
        /// </summary>
        private SmartFlaggingOptions options;

        #region CTOR

        internal FileBasedSearchResultDocWin([NotNull] FileHashSearch provider)
        {
            this.provider = provider;
            DataContext = provider;

            InitializeComponent();
        }

        #endregion //CTOR

        bool IDocWindowCommunication.IsDatabaseSpecific => true;

        bool IDocWindowCommunication.CanClose() => true;

        void IDocWindowCommunication.NotifyClosed()
        {
            // Runs synchronously on the UI thread, always asking for a full cleanup.
            provider.CleanUp(true);
        }

        #region event handlers
        private void DataGridControl_DeletingSelectedItems(object sender, CancelRoutedEventArgs e)
        {
            var dataGrid = (DataGridControl)e.Source;
            AppState.AppState appState = provider.AppState;
            // Several hits can point at the same file, so Distinct makes sure each file is passed
            // only once; for example, two selected hits of one file yield one entry.
            var files = dataGrid.SelectedItems
                .OfType<FileHit>()
                .Select(ih => ih.FileInfo.File)
                .Distinct();
            appState.ChangeFlaggedForProcessing(files, null);

            // Cancelling stops the grid from removing the selected rows; only the flagged state
            // changes.
            e.Cancel = true;
        }

        private void Autoflaggingbutton_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            Window owner = Window.GetWindow(this);
            if (options == null)
                options = new SmartFlaggingOptions
                {
                    HitListKind = HitListKind.ShowOnlyDuplicateFiles,
                    IgnoreMultiImageFiles = false
                };
            bool? result = new SmartFlaggingOptionsWindow(options)
            {
                Owner = owner
            }.ShowDialog();
            if (result != true)
            {
                options = null;
                return;
            }
            // The groups are copied on the UI thread before the progress window runs, so flagging
            // works on a fixed set.
            var groups = provider.Groups.ToArray();
            ProgressWindow.Execute(owner, pcb => options.Execute(pcb, provider.AppState, groups, false));
        }
        #endregion //event handlers
    }
}

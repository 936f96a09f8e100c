/*
 * Shows the hash set import window. Its bindings resolve against the HashSetImport object passed
 * in, which is set as DataContext right after InitializeComponent.
 */
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
    /// <summary>
    /// Interaction logic for HashSetImportWindow.xaml
    /// </summary>
    public partial class HashSetImportWindow
    {
        public HashSetImportWindow(HashSetImport viewModel)
            {
                InitializeComponent();
                DataContext = viewModel;

                this.TrackWindow();
            }
    }
}

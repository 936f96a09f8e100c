/*
 * Lets the user pick a folder for the GenericFolderConnection in the clicked element's data
 * context, through Ookii's Vista-style folder dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.CS;
using Ookii.Dialogs.Wpf;

namespace SolriNix.DoublePics.Cockpit.Presenters
{
    /// <summary>
    /// Interaction logic for GenericFolderConnectionPresenter.xaml
    /// </summary>
    public partial class GenericFolderConnectionPresenter : UserControl
    {
        public GenericFolderConnectionPresenter()
        {
            InitializeComponent();
        }

        private void SelectFileSystemDir(Object sender, RoutedEventArgs e)
        {
            // The cast throws unless the sender's data context is a GenericFolderConnection.
            GenericFolderConnection genericFolderConnection = (GenericFolderConnection)((FrameworkElement)sender).DataContext;
            VistaFolderBrowserDialog d = new VistaFolderBrowserDialog
            {
                SelectedPath = Environment.ExpandEnvironmentVariables(genericFolderConnection.Folder),
            };
            if (d.ShowDialog() == true)
            {
                // Only a confirmed choice is stored, and it replaces any variable form with the
                // plain path; cancelling leaves Folder unchanged.
                genericFolderConnection.Folder = d.SelectedPath;
            }
        }
    }
}

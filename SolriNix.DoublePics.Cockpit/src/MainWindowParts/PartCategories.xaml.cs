/*
 * Hosts the category listing and details tool windows in a dock site, plus a toolbar for exporting
 * category hash lists that is hidden without the export license. Both command handlers receive a
 * CategoryController as their command parameter. The dock layout is restored from and saved to
 * Options. RestoreLastSavedLayout must run with captureFactory set before ResetWindowLayout has a
 * layout to go back to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using SolriNix.DoublePics.AppState;
using SolriNix.WPF.CommonWindows;
using SolriNix.DoublePics.Cockpit.Properties;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>
    /// Interaction logic for PartCategories.xaml
    /// </summary>
    public partial class PartCategories
    {
        // the standard layout captured at startup, used to reset the window layout later on
        private XmlDockSiteLayout factoryDocksiteLayout;

        public PartCategories()
        {
            InitializeComponent();

            // Only the toolbar is collapsed; the command bindings remain registered.
            if (!CockpitLicense.Singleton.FeatureCategoryExport)
            {
                // no license
                this.profFeatures.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Capturing happens before the saved layout is applied, so the captured layout is the one
        /// defined in the XAML.
        /// </summary>
        internal void RestoreLastSavedLayout(DockSiteLayoutSerializer ser, bool captureFactory)
        {
            if (captureFactory)
            {
                // capture the current layout to enable it for later reset
                this.factoryDocksiteLayout = ser.CreateRootNodeFor(this.dockSite);
            }

            Properties.Options.ApplyDockLayout(Options.Singleton.PartCategoriesDockLayout, ser, this.dockSite);
        }

        internal void ResetWindowLayout(DockSiteLayoutSerializer ser)
        {
            // factoryDocksiteLayout is only set by RestoreLastSavedLayout with captureFactory
            // true.
            ser.RootNode = this.factoryDocksiteLayout;
            ser.ApplyTo(this.dockSite);
        }        

        internal void SaveLayoutForNextRun(DockSiteLayoutSerializer ser)
        {
            Options.Singleton.PartCategoriesDockLayout = Options.WriteDockLayout(ser, dockSite);
        }        

        private void AddNewCategoryCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A null or non-controller parameter, such as an unresolved binding, disables the
            // command.
            var controller = e.Parameter as CategoryController;
            e.CanExecute = controller != null && controller.CanInitializeNew();
        }

        private void AddNewCategoryCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((CategoryController)e.Parameter).InitializeNewCategory();
        }

        private void ExportCategoryHashesCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var controller = e.Parameter as CategoryController;
            // Export is enabled under the same condition as adding a new category.
            e.CanExecute = controller != null && controller.CanInitializeNew();
        }

        private void ExportCategoryHashesCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Window owner = Window.GetWindow(this);
            // GetWindow returns null when this part is not hosted in a window; the owner is needed
            // for all the dialogs below.
            if (owner == null)
                throw new System.NullReferenceException("Could not determine Window of current window-part!");
            
            var cc = (CategoryController) e.Parameter;
            // Without a chosen algorithm, the user is told and the folder dialog never opens.
            if (cc.SelectedExportHashSource == null)
            {
                MessageBox.Show(owner, "Please select the hash algorithm you wan't to export first!");
                return;
            }

            // The acronym appears lowercased as the file extension in the dialog text and
            // unchanged in the result message.
            string id = cc.SelectedExportHashSource.HashSource.Acronym;
            var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
            {
                Description = "Select target directory for ." + id.ToLowerInvariant() + " files (existing ones will be overridden!)", ShowNewFolderButton = true
            };
            // ShowDialog returns bool?, so cancel and null both abort.
            if (dialog.ShowDialog(owner) != true) return;

            // start export
            var command = (RoutedUICommand)e.Command;
            string targetDir = dialog.SelectedPath;
            int totalCount = 0;
            // The lambda stores the exported count in the captured totalCount. The message below
            // shows whatever value it holds when Execute returns.
            ProgressWindow.Execute(owner, command.Text, pcb => totalCount = cc.ExportHashes(targetDir, pcb), true);
            // "n0" means group separators and no decimals, e.g. 12345 prints as "12,345" under
            // en-US.
            MessageBox.Show(owner, "Exported " + id + " values: " + totalCount.ToString("n0"));
        }
    }
}

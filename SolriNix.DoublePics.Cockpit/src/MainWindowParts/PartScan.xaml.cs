/*
 * Handles the commands of the scan panel, which manages the queue of folders to scan. Each command
 * has a CanExecute handler that checks the parameter with 'as' and null. The matching Executed
 * handler can then cast the parameter directly to ScanState or ScanItem. While the introduction
 * wizard uses demo data and has reached DataExportDone, the folder dialog opens on the demo
 * folder. Starting a scan is refused unless the queue holds exactly that one folder.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Alphaleonis.Win32.Filesystem;

using SolriNix.DoublePics.AppState.ScanProcess;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.WPF.Controls;

using NLog;

using Ookii.Dialogs.Wpf;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>Interaction logic for PartScan.xaml</summary>
    public partial class PartScan : UserControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region CTOR
        public PartScan()
        {
            InitializeComponent();
        }
        #endregion //CTOR

        #region command bindings
        // As a work-around for the infamous WPF tab key focus problem
        // I directly focus "next" UI elements where this problem occurs.

        #region AddPathToScanQueueCommandBinding

        private void AddPathToScanQueueCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The parameter is the ScanState bound in the XAML; any other value, or null, disables
            // the command.
            var scanState = e.Parameter as ScanState;
            e.CanExecute = scanState != null && scanState.CanAddPathToQueue;
        }

        private void AddPathToScanQueueCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            // The license's server-connection flag is passed through so the scan state can decide
            // which paths it accepts.
            scanState.AddPathToQueue(CockpitLicense.Singleton.FeatureServerConnection);
        }
        #endregion // AddPathToScanQueueCommandBinding

        #region StartScanCommandCommandBinding

        private void StartScanCommandCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanState = e.Parameter as ScanState;
            e.CanExecute = scanState != null && scanState.CanStartScanning;
        }

        private void StartScanCommandCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            // This guard applies only in the demo step of the introduction wizard; outside it,
            // scanning starts with whatever the queue holds.
            if (scanState.AppState.IntroductionWizardUsesDemoData && scanState.AppState.IntroductionWizardState == AppState.IntroductionWizardState.DataExportDone)
            {
                string neededPath = BuildDemoPath();
                // With two queued folders Count is 2 and the scan is refused, even if one of them
                // is the demo folder. A single item whose file system path differs from the demo
                // path is refused too, and the comparison is ordinal and case-sensitive.
                if ((scanState.Queue.Count != 1) || scanState.Queue.Single().Path.GetFileSystemPath() != neededPath)
                {
                    throw new WarningException(Core.Message.ScanQueueMustContainSingleDemoPath.Translate(neededPath));
                }
            }
            scanState.StartScanning();
        }
        #endregion // StartScanCommandCommandBinding

        #region CancelScanCommandCommandBinding

        private void CancelScanCommandCommandBindingCanExecute(object sender,
                                                               CanExecuteRoutedEventArgs e)
        {
            var scanState = e.Parameter as ScanState;
            e.CanExecute = scanState != null && scanState.CanCancelScan;
        }

        private void CancelScanCommandCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            scanState.CancelScan(false);
        }
        #endregion // CancelScanCommandCommandBinding

        #region SelectPathToAddCommandBinding

        private void SelectPathToAddCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanState = e.Parameter as ScanState;
            // Enabled whenever a ScanState is present; the dialog itself needs no other
            // precondition.
            e.CanExecute = scanState != null;

        }

        private void SelectPathToAddCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            if (scanState.AppState.IntroductionWizardUsesDemoData && scanState.AppState.IntroductionWizardState == AppState.IntroductionWizardState.DataExportDone)
            {
                // This presets the dialog's start folder to the demo folder. The user can still
                // pick another folder, but StartScan then refuses it.
                scanState.PathToAdd = BuildDemoPath();
            }

            // choose path via FolderBrowserDialog
            var dialog = new VistaFolderBrowserDialog
            {
                SelectedPath = scanState.PathToAdd,
                ShowNewFolderButton = false
            };
            bool? dialogResult = dialog.ShowDialog(Window.GetWindow(this));
            // Both false and null, meaning closed without a choice, leave the queue unchanged.
            if (dialogResult != true)
            {
                return;
            }

            // then add the path to the scan queue
            scanState.PathToAdd = dialog.SelectedPath;
            // The chosen folder goes through PathToAdd, the same path the text box feeds, so
            // adding via the dialog and adding via typing share one code path.
            scanState.AddPathToQueue(CockpitLicense.Singleton.FeatureServerConnection);
        }
        #endregion // SelectPathToAddCommandBinding

        #region CancelScanItemCommandBinding

        private void CancelScanItemCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanItem = e.Parameter as ScanItem;
            // An item can be cancelled only once; after LocalCanceled is set the command is
            // disabled.
            e.CanExecute = scanItem != null && !scanItem.LocalCanceled;
        }

        private void CancelScanItemCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanItem = (ScanItem)e.Parameter;
            scanItem.CancelItem();
        }
        #endregion // CancelScanItemCommandBinding

        #region DeleteScanItemCommandBinding

        private void DeleteScanItemCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanItem = e.Parameter as ScanItem;
            // Only items that have not started and have no active folders may be removed, so
            // running work is never dropped from the queue.
            e.CanExecute = (scanItem != null) && !scanItem.HasStarted && scanItem.ActiveFolders == 0;
        }

        private void DeleteScanItemCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanItem = (ScanItem)e.Parameter;
            // Focus moves to the path box before the item goes away, so it does not vanish along
            // with the removed item's controls.
            pathToAddTextBox.Focus();
            App.State.ScanState.Queue.Remove(scanItem);
        }
        #endregion // DeleteScanItemCommandBinding

        #region ReuseScanItemCommandBinding

        private void ReuseScanItemCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanItem = e.Parameter as ScanItem;
            e.CanExecute = scanItem != null && scanItem.CanReuse;
        }

        private void ReuseScanItemCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanItem = (ScanItem)e.Parameter;
            scanItem.Reuse();
        }
        #endregion // ReuseScanItemCommandBinding

        #region DeleteDoneScanItemsCommandBinding

        private void DeleteDoneScanItemsCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanState = e.Parameter as ScanState;
            e.CanExecute = scanState != null && scanState.Queue.Any(si => si.IsDone);
        }

        private void DeleteDoneScanItemsCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            scanState.RemoveDoneScanItems();
        }
        #endregion // DeleteDoneScanItemsCommandBinding

        #region DeleteAllScanItemsCommandBinding

        private void DeleteAllScanItemsCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanState = e.Parameter as ScanState;
            // Enabled as soon as at least one item has not started; started items are kept.
            e.CanExecute = scanState != null && scanState.Queue.Any(si => !si.HasStarted);
        }

        private void DeleteAllScanItemsCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            // ToArray takes a snapshot first, because removing from Queue while the Where is still
            // enumerating it would invalidate the enumeration.
            foreach (ScanItem scanItem in scanState.Queue.Where(si => !si.HasStarted).ToArray())
            {
                scanState.Queue.Remove(scanItem);
            }
        }
        #endregion // DeleteAllScanItemsCommandBinding

        #region ReuseAllScanItemsCommandBinding

        private void ReuseAllScanItemsCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var scanState = e.Parameter as ScanState;
            e.CanExecute = scanState != null && scanState.Queue.Any(si => si.CanReuse);
        }

        private void ReuseAllScanItemsCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var scanState = (ScanState)e.Parameter;
            foreach (var scanItem in scanState.Queue.Where(si => si.CanReuse))
            {
                scanItem.Reuse();
            }
        }
        #endregion // ReuseAllScanItemsCommandBinding

        #endregion // command bindings

        /// <summary>
        /// Builds the demo folder below the executable folder, for example '&lt;exe
        /// folder&gt;\Images\Demo', using the AlphaFS Path.
        /// </summary>
        private static string BuildDemoPath()
        {
            return Path.Combine(FileSystemTools.ExeFolder, "Images", "Demo");
        }

        #region StatusBar event handlers
        /*
        ** If the WPF Content Presenter stretches the content
        ** StatusBar visual always is centered. Therefore an
        ** unwanted vertical resizing separator appears on the
        ** right of the StatusBar. The following handler "forces"
        ** the ContentPresenter to left align the StatusBar visual
        ** content view.
        */
        private void StatusBarLoaded(object sender, RoutedEventArgs e)
        {
            // The StatusBar's templated parent is cast to ContentPresenter; if the StatusBar is
            // not hosted by one, the cast throws.
            var contentPresenter = (ContentPresenter)((FrameworkElement)sender).TemplatedParent;
            contentPresenter.HorizontalAlignment = HorizontalAlignment.Left;
        }
        #endregion // StatusBar event handlers
    }
}

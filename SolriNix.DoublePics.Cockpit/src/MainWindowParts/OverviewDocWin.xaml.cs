/*
 * The overview document: the open database's folder tree with the filter, file list, details and
 * map tool windows. It brings single tool windows to the front for the main window's commands and
 * the introduction wizard, selects folders from elsewhere (scan items), hands the main window's
 * command bindings on to its tool windows, and keeps its dock layout in the options like the main
 * window does. It stays open whether or not a database is connected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using SolriNix.DoublePics.AppState;
using SolriNix.DoublePics.Cockpit.Properties;
using SolriNix.VirtualFileSystem;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class OverviewDocWin : DocumentWindow, ISpreadCommandBindings
	{
		/// <summary>
		/// The layout defined here, captured before the saved one is applied.
		/// </summary>
		private XmlDockSiteLayout factoryDocksiteLayout;

		public OverviewDocWin()
		{
			this.InitializeComponent();
		}

		bool IDocWindowCommunication.IsDatabaseSpecific => false;

		bool IDocWindowCommunication.CanClose() => true;

		void IDocWindowCommunication.NotifyClosed()
		{
		}

		public void SpreadCommandBindings()
		{
			foreach (var window in new DockingWindow[] { this.folderTreeToolWindow, this.folderFilterToolWindow, this.folderContentToolWindow, this.fileDetailsToolWindow, this.partBingMaps })
			{
				window.CommandBindings.AddRange(this.CommandBindings);
			}
		}

		public void ActivateFolderTree(bool focus)
		{
			this.Activate(focus);
			this.folderTreeToolWindow.Activate(focus);
		}

		public void ActivateFolderFilter(bool focus)
		{
			this.Activate(focus);
			this.folderFilterToolWindow.Activate(focus);
		}

		/// <summary>
		/// Menu items whose Tag names one of this document's tool windows bring it to the front when
		/// clicked.
		/// </summary>
		public void InstrumentTaggedMenu(ItemCollection items)
		{
			foreach (var menuItem in items.OfType<MenuItem>())
			{
				if (menuItem.Tag is string name && this.FindName(name) is DockingWindow window)
				{
					menuItem.Click += (sender, args) =>
					{
						this.Activate(true);
						window.Activate(true);
					};
				}
			}
		}

		public void ScrollIntoView(FolderTreeItem treeItem, bool activated)
		{
			if (activated)
			{
				this.ActivateFolderTree(true);
			}

			this.folderTree.FocusNode(treeItem);
		}

		/// <summary>
		/// Looks the folder up in the loaded tree by its path (case ignored) and selects it; false
		/// when it is not part of the tree.
		/// </summary>
		public bool TrySelectFolder(IVfsFolder folder)
		{
			var controller = App.State?.FolderTreeController;
			var path = folder.ToString();
			var match = controller?.CurrentSnapshot?.AllFolders?.FirstOrDefault(fi => string.Equals(fi.FullPath?.ToString(), path, StringComparison.OrdinalIgnoreCase));

			if (match == null)
			{
				return false;
			}

			controller.SelectedFolder = match;
			this.ScrollIntoView(match, true);
			return true;
		}

		internal void RestoreLastSavedLayout(DockSiteLayoutSerializer ser, bool captureFactory)
		{
			if (captureFactory)
			{
				this.factoryDocksiteLayout = ser.CreateRootNodeFor(this.dockSite);
			}

			Options.ApplyDockLayout(Options.Singleton.PartOverviewDockLayout, ser, this.dockSite);
		}

		internal void ResetWindowLayout(DockSiteLayoutSerializer ser)
		{
			ser.RootNode = this.factoryDocksiteLayout;
			ser.ApplyTo(this.dockSite);
		}

		internal void SaveLayoutForNextRun(DockSiteLayoutSerializer ser)
		{
			Options.Singleton.PartOverviewDockLayout = Options.WriteDockLayout(ser, this.dockSite);
		}

		/// <summary>
		/// The server update job's command depends on the folder it is handed, and the command
		/// manager does not ask it again: each opening asks it once the menu items hold the folder.
		/// </summary>
		private void FolderTreeMenu_OnOpened(object sender, RoutedEventArgs e)
		{
			var command = (DirectCommand)App.State?.FolderCommands.CreateServerUpdateJob;
			this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => command?.OnCanExecuteChanged()));
		}

		/// <summary>
		/// The list's own selection becomes the folder tree controller's multi-selection (the map
		/// and the categories read it), and each change is reported to the controller.
		/// </summary>
		private void FileList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var controller = App.State?.FolderTreeController;

			if (controller == null)
			{
				return;
			}

			controller.MultiSelection = (ObservableCollection<object>)this.fileList.SelectedItems;
			controller.MultiSelectionOnCollectionChanged(e.RemovedItems.OfType<FileInformationBase>(), e.AddedItems.OfType<FileInformationBase>());
		}
	}
}

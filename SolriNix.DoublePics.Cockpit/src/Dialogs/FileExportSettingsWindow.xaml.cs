/*
 * Dialog for copying flagged files; OK accepts the settings.
 */
using System.Windows;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class FileExportSettingsWindow : Window
	{
		public FileExportSettingsWindow(FileExportSettings data)
		{
			this.InitializeComponent();
			this.DataContext = data;
			this.TrackWindow();
		}
	}
}

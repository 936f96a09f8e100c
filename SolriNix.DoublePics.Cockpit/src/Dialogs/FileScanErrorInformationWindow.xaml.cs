/*
 * Shows the scan errors of a file, gathered by FileScanErrorInformation when the window opens.
 */
using System.Windows;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class FileScanErrorInformationWindow : Window
	{
		public FileScanErrorInformationWindow(FileInformation file)
		{
			this.InitializeComponent();
			this.DataContext = new FileScanErrorInformation(file);
			this.TrackWindow();
		}
	}
}

/*
 * Dialog for an export to the server; OK accepts the settings.
 */
using System.Windows;
using SolriNix.DoublePics.AppState.UserFeedback;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class NewServerExportWindow : Window
	{
		public NewServerExportWindow(NewServerExport data)
		{
			this.InitializeComponent();
			this.DataContext = data;
			this.TrackWindow();
		}
	}
}

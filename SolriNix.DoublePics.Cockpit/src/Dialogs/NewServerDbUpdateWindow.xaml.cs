/*
 * Dialog for a server database update job; OK accepts the settings.
 */
using System.Windows;
using SolriNix.DoublePics.AppState.UserFeedback;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class NewServerDbUpdateWindow : Window
	{
		public NewServerDbUpdateWindow(NewServerDbUpdate data)
		{
			this.InitializeComponent();
			this.DataContext = data;
			this.TrackWindow();
		}
	}
}

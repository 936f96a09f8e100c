/*
 * Dialog for a new database; OK accepts the options, which the caller then executes.
 */
using System.Windows;
using SolriNix.DoublePics.AppState.UserFeedback;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class NewDatabaseWindow : Window
	{
		public NewDatabaseWindow(NewDatabaseOptions data)
		{
			this.InitializeComponent();
			this.DataContext = data;
			this.TrackWindow();
		}
	}
}

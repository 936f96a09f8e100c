/*
 * Dialog for the automatic flagging options of a search result; OK accepts them.
 */
using System.Windows;
using SolriNix.DoublePics.AppState.UserFeedback;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
	public partial class SmartFlaggingOptionsWindow : Window
	{
		public SmartFlaggingOptionsWindow(SmartFlaggingOptions data)
		{
			this.InitializeComponent();
			this.DataContext = data;
			this.TrackWindow();
		}
	}
}

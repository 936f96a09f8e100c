/*
 * Document window of the open database's server exports; it closes with the database.
 */
using ActiproSoftware.Windows.Controls.Docking;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class ServerExportsDocWin : DocumentWindow, IDocWindowCommunication
	{
		public ServerExportsDocWin()
		{
			this.InitializeComponent();
		}

		bool IDocWindowCommunication.IsDatabaseSpecific => true;

		bool IDocWindowCommunication.CanClose() => true;

		void IDocWindowCommunication.NotifyClosed()
		{
			this.DataContext = null;
		}
	}
}

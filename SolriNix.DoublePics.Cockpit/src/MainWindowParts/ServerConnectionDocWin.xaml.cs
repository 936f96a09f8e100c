/*
 * Document window of the server connection, opened when a database with a server reconnects and
 * from the Windows menu; it belongs to that database and closes with it.
 */
using ActiproSoftware.Windows.Controls.Docking;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class ServerConnectionDocWin : DocumentWindow, IDocWindowCommunication
	{
		public ServerConnectionDocWin(ServerConnection connection)
		{
			this.DataContext = connection;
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

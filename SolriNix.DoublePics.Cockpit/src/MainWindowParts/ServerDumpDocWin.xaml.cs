/*
 * Document window listing the files of a server dump; the loading task is watched through a task
 * monitor, so the list appears when it has finished.
 */
using System.Threading.Tasks;
using ActiproSoftware.Windows.Controls.Docking;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Overview;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class ServerDumpDocWin : DocumentWindow, IDocWindowCommunication
	{
		public ServerDumpDocWin(Task<FileInfoLoader[]> data)
		{
			this.DataContext = data.CreateMonitor();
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

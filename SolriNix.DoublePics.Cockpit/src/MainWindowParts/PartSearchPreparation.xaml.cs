/*
 * The search part: a tool window of the main window whose content is all markup.
 */
using ActiproSoftware.Windows.Controls.Docking;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class PartSearchPreparation : ToolWindow
	{
		public PartSearchPreparation()
		{
			this.InitializeComponent();
		}
	}
}

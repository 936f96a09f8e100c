/*
 * The category editor of the categories part; its content is all markup.
 */
using System.Windows.Controls;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class PartCategoryDetailsControl : UserControl
	{
		public PartCategoryDetailsControl()
		{
			this.InitializeComponent();
		}
	}
}

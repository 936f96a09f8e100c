/*
 * The category list of the categories part; its content is all markup.
 */
using System.Windows.Controls;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public partial class PartCategoryListingControl : UserControl
	{
		public PartCategoryListingControl()
		{
			this.InitializeComponent();
		}
	}
}

/*
 * A docking tool window whose content comes entirely from its markup; the constructor only loads
 * that markup.
 */
using ActiproSoftware.Windows.Controls.Docking;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ImageSearchResultParts
{
    /// <summary>
    /// Interaction logic for PartCategories.xaml.
    /// </summary>
    public partial class PartCategories : ToolWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PartCategories"/> class.
        /// </summary>
        public PartCategories()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the file details panel; it only loads its markup.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.OverviewParts
{
    using System.Windows.Controls;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class PartFileDetails : UserControl
    {
        public PartFileDetails()
        {
            this.InitializeComponent();
        }
    }
}

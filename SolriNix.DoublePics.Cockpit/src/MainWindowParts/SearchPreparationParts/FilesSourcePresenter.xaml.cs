/*
 * Code-behind for a group box that presents a file source; it only loads its markup.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.SearchPreparationParts
{
    using System.Windows.Controls;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class FilesSourcePresenter : GroupBox
    {
        public FilesSourcePresenter()
        {
            this.InitializeComponent();
        }
    }
}

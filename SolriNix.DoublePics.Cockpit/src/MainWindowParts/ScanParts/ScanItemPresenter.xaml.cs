/*
 * Displays a single scan queue item; it only loads its XAML layout and has no logic of its own.
 */
using System.Windows.Controls;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ScanParts
{
    /// <summary>Interaction logic for ScanItemPresenter.xaml</summary>
    public partial class ScanItemPresenter : UserControl
    {
        #region CTOR
        public ScanItemPresenter()
        {
            InitializeComponent();
        }
        #endregion // CTOR
    }
}

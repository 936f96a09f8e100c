/*
 * Backs the file-hash search setup panel, hiding the hash-type choice when the licence lacks
 * additional hashes.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.SearchPreparationParts
{
    using System.Windows;
    using System.Windows.Controls;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class FileHashSearchPreparation : UserControl
    {
        public FileHashSearchPreparation()
        {
            this.InitializeComponent();
        }

        private void HashCombo_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!CockpitLicense.Singleton.FeatureAdditionalHashes)
            {
                // Hidden rather than Collapsed, so the combo box keeps its space and the layout
                // does not shift.
                this.hashCombo.Visibility = Visibility.Hidden;
            }
        }
    }

}

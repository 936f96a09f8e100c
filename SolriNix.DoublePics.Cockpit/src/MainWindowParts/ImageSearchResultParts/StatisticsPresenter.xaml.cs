/*
 * Hosts the hit statistics view: one button opens the designer for the user-defined hit list
 * report, and the first Bold run of marked text blocks is restyled in extra bold blue at size 14.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SolriNix.DoublePics.ForensicReports;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ImageSearchResultParts
{
    /// <summary>
    /// Interaktionslogik für StatisticsPresenter.xaml
    /// </summary>
    public partial class StatisticsPresenter
    {
        public StatisticsPresenter()
        {
            InitializeComponent();
        }

        private void DesignReportButton_OnClick(object sender, RoutedEventArgs e)
        {
            UserDefinedReports.DesignHitListReport();
        }

        private void TextBlockWithExtraBoldRun_OnInitialized(object sender, EventArgs e)
        {
            // First() throws when the TextBlock has no Bold inline, so the markup must supply one;
            // later Bold runs stay unchanged.
            var bold = ((System.Windows.Controls.TextBlock) sender).Inlines.OfType<Bold>().First();
            bold.FontWeight = FontWeights.ExtraBold;
            bold.Foreground = Brushes.DodgerBlue;
            bold.FontSize = 14.0;
        }

        private void HitListGroupBoxMouseDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}

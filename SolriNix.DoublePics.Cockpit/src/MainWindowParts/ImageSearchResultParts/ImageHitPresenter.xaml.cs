/*
 * Shows a single image hit and exposes ShowFalsePositiveColumn, a bool dependency property
 * defaulting to false, which the surrounding markup can set, bind or style to decide whether that
 * column appears.
 */
using System.Windows;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ImageSearchResultParts
{
    public partial class ImageHitPresenter
    {
        public ImageHitPresenter()
        {
            InitializeComponent();
        }

        public bool ShowFalsePositiveColumn
        {
            get { return (bool) GetValue(ShowFalsePositiveColumnProperty); }
            set { SetValue(ShowFalsePositiveColumnProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ShowFalsePositiveColumn.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ShowFalsePositiveColumnProperty =
            DependencyProperty.Register("ShowFalsePositiveColumn", typeof(bool), typeof(ImageHitPresenter),
                                        new PropertyMetadata(false));
    }
}

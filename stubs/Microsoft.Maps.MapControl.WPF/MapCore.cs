// Stand-in for Microsoft.Maps.MapControl.WPF.MapCore: a plain control holding the map view
// (Center, ZoomLevel, Heading, Mode) and hosting its layers (Children) in a grid; it draws no map.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Microsoft.Maps.MapControl.WPF
{
    [ContentProperty("Children")]
    public class MapCore : Control
    {
        public static readonly DependencyProperty CenterProperty =
            DependencyProperty.Register("Center", typeof(Location), typeof(MapCore), new PropertyMetadata(new Location()));

        public static readonly DependencyProperty ZoomLevelProperty =
            DependencyProperty.Register("ZoomLevel", typeof(double), typeof(MapCore), new PropertyMetadata(1.0));

        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register("Heading", typeof(double), typeof(MapCore), new PropertyMetadata(0.0));

        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register("Mode", typeof(MapMode), typeof(MapCore),
                                        new PropertyMetadata(null, (d, e) => ((MapCore)d).ModeChanged?.Invoke(d, new MapEventArgs())));

        private readonly Grid layers = new Grid();

        public MapCore()
        {
            AddVisualChild(layers);
        }

        /// <summary>
        /// Raised when loading the map fails; this stand-in loads nothing, so it never fails.
        /// </summary>
        public event EventHandler<LoadingErrorEventArgs> LoadingError;

        public event EventHandler<MapEventArgs> ModeChanged;

        /// <summary>
        /// Children go into a plain grid, so layers and pins overlap by the grid's alignment, with
        /// no map drawn beneath them; the real control places them by their locations over a
        /// rendered map.
        /// </summary>
        public UIElementCollection Children => layers.Children;

        public Location Center
        {
            get { return (Location)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        public double ZoomLevel
        {
            get { return (double)GetValue(ZoomLevelProperty); }
            set { SetValue(ZoomLevelProperty, value); }
        }

        public double Heading
        {
            get { return (double)GetValue(HeadingProperty); }
            set { SetValue(HeadingProperty, value); }
        }

        public MapMode Mode
        {
            get { return (MapMode)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public void SetView(Location center, double zoomLevel)
        {
            Center = center;
            ZoomLevel = zoomLevel;
        }

        public void SetView(Location center, double zoomLevel, double heading)
        {
            SetView(center, zoomLevel);
            Heading = heading;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return layers;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            layers.Measure(constraint);
            return layers.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            layers.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}

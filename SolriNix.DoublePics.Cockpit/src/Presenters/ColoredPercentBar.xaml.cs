/*
 * Shows the Percent fraction by moving the control's clip rectangle over its tiled drawing, so
 * only the part from the percent position to the right edge stays visible. The first change of
 * Percent is applied at once and every later change is animated.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SolriNix.DoublePics.Cockpit.Presenters
{
    /// <summary>
    /// Presents a percent value by filling a bar with colored background.
    /// </summary>
    public partial class ColoredPercentBar : UserControl
    {
        /// <summary>
        /// A fraction where 1.0 is the full bar. OnPropertyChanged scales it by 100 into the clip's
        /// 0–100 horizontal coordinates.
        /// </summary>
        public static readonly DependencyProperty PercentProperty = DependencyProperty.Register(nameof(Percent), typeof(double), typeof(ColoredPercentBar), new PropertyMetadata(1.0d));

        private static readonly Duration animDuration = new Duration(TimeSpan.FromSeconds(.33));
        private bool initial = true;

        public ColoredPercentBar()
        {
            InitializeComponent();
        }

        public double Percent
        {
            get { return (double)GetValue(PercentProperty); }
            set { SetValue(PercentProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property != PercentProperty) return;

            // Only the upper end is capped. Example: 0.25 gives 25, which yields a clip starting
            // at x=25 with width 75. A value of 1.7 gives 170, which is capped to 100 and leaves
            // zero width.
            double percent = Math.Min(100.0d, ((double)e.NewValue) * 100.0d);
            if (Double.IsNaN(percent))
            {
                percent = 0.0d;
            }
            var targetRect = new Rect(x: percent, y: 0.0d, width: 100.0d - percent, height: 10.0d);

            // The first change skips the animation so the bar does not sweep in from the XAML
            // default rect when it is first shown.
            if (initial)
            {
                // direct set of the rect (no animation)
                rightClip.Rect = targetRect;
                initial = false;
                return;
            }

            // HoldEnd keeps the target rect after the 0.33 s run. Calling BeginAnimation again
            // replaces a running animation, starting from its current value.
            var animation = new RectAnimation(targetRect, animDuration) { FillBehavior = FillBehavior.HoldEnd };
            rightClip.BeginAnimation(System.Windows.Media.RectangleGeometry.RectProperty, animation);
        }
    }
}

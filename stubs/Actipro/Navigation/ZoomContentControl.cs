// Stand-in for Actipro's ZoomContentControl: a ContentControl that shows its content scaled by
// ZoomLevel (kept between Min- and MaxZoomLevel) with the relative CenterPoint of the content
// (0.5, 0.5 = middle) in the middle of the view. The mouse wheel steps through ZoomLevelStops,
// dragging with the left button pans, ZoomToFit fits the whole content. There is no animation; an
// update bracket (BeginUpdate/EndUpdate) only defers the re-arrange to its end.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ActiproSoftware.Windows.Controls.Navigation
{
    public class ZoomContentControl : ContentControl
    {
        public static readonly DependencyProperty ZoomLevelProperty = DependencyProperty.Register(
            "ZoomLevel", typeof(double), typeof(ZoomContentControl),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewChanged, CoerceZoomLevel));

        public static readonly DependencyProperty MinZoomLevelProperty = DependencyProperty.Register(
            "MinZoomLevel", typeof(double), typeof(ZoomContentControl), new PropertyMetadata(0.1, OnZoomLimitChanged));

        public static readonly DependencyProperty MaxZoomLevelProperty = DependencyProperty.Register(
            "MaxZoomLevel", typeof(double), typeof(ZoomContentControl), new PropertyMetadata(10.0, OnZoomLimitChanged));

        public static readonly DependencyProperty ZoomLevelStopsProperty = DependencyProperty.Register(
            "ZoomLevelStops", typeof(DoubleCollection), typeof(ZoomContentControl));

        public static readonly DependencyProperty CenterPointProperty = DependencyProperty.Register(
            "CenterPoint", typeof(Point), typeof(ZoomContentControl),
            new FrameworkPropertyMetadata(new Point(0.5, 0.5), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewChanged));

        private int updateCount;
        private Point? dragStart;

        public ZoomContentControl()
        {
            this.ClipToBounds = true;
        }

        public double ZoomLevel
        {
            get { return (double)GetValue(ZoomLevelProperty); }
            set { SetValue(ZoomLevelProperty, value); }
        }

        public double MinZoomLevel
        {
            get { return (double)GetValue(MinZoomLevelProperty); }
            set { SetValue(MinZoomLevelProperty, value); }
        }

        public double MaxZoomLevel
        {
            get { return (double)GetValue(MaxZoomLevelProperty); }
            set { SetValue(MaxZoomLevelProperty, value); }
        }

        public DoubleCollection ZoomLevelStops
        {
            get { return (DoubleCollection)GetValue(ZoomLevelStopsProperty); }
            set { SetValue(ZoomLevelStopsProperty, value); }
        }

        public Point CenterPoint
        {
            get { return (Point)GetValue(CenterPointProperty); }
            set { SetValue(CenterPointProperty, value); }
        }

        private UIElement Child => this.VisualChildrenCount > 0 ? this.GetVisualChild(0) as UIElement : null;

        public void BeginUpdate()
        {
            this.updateCount++;
        }

        /// <param name="animate">Ignored: the stand-in does not animate.</param>
        public void EndUpdate(bool animate)
        {
            if (--this.updateCount == 0)
                this.InvalidateMeasure();
        }

        /// <summary>Zooms so that the whole content fits into the view, centred.</summary>
        public void ZoomToFit()
        {
            var child = this.Child;
            if (child == null || child.DesiredSize.Width <= 0 || child.DesiredSize.Height <= 0)
                return;
            this.SetCurrentValue(CenterPointProperty, new Point(0.5, 0.5));
            this.SetCurrentValue(ZoomLevelProperty, Math.Min(this.ActualWidth / child.DesiredSize.Width, this.ActualHeight / child.DesiredSize.Height));
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var child = this.Child;
            if (child == null)
                return new Size();
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var zoom = this.ZoomLevel;
            return new Size(Math.Min(constraint.Width, child.DesiredSize.Width * zoom), Math.Min(constraint.Height, child.DesiredSize.Height * zoom));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var child = this.Child;
            if (child != null)
            {
                var size = child.DesiredSize;
                var zoom = this.ZoomLevel;
                var center = this.CenterPoint;
                child.Arrange(new Rect(size));
                child.RenderTransform = new MatrixTransform(zoom, 0, 0, zoom,
                    arrangeBounds.Width / 2 - center.X * size.Width * zoom,
                    arrangeBounds.Height / 2 - center.Y * size.Height * zoom);
            }
            return arrangeBounds;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var stops = this.ZoomLevelStops;
            if (e.Handled || stops == null || stops.Count == 0)
                return;
            var zoom = this.ZoomLevel;
            var next = e.Delta > 0
                ? stops.Where(s => s > zoom * 1.0001).DefaultIfEmpty(zoom).Min()
                : stops.Where(s => s < zoom / 1.0001).DefaultIfEmpty(zoom).Max();
            this.SetCurrentValue(ZoomLevelProperty, next);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (!e.Handled && this.CaptureMouse())
            {
                this.dragStart = e.GetPosition(this);
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var child = this.Child;
            if (this.dragStart == null || child == null || child.DesiredSize.Width <= 0 || child.DesiredSize.Height <= 0)
                return;
            var position = e.GetPosition(this);
            var delta = position - this.dragStart.Value;
            this.dragStart = position;
            var zoom = this.ZoomLevel;
            var center = this.CenterPoint;
            this.SetCurrentValue(CenterPointProperty, new Point(
                center.X - delta.X / (child.DesiredSize.Width * zoom),
                center.Y - delta.Y / (child.DesiredSize.Height * zoom)));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            this.dragStart = null;
            this.ReleaseMouseCapture();
        }

        private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ZoomContentControl)d;
            if (control.updateCount == 0)
                control.InvalidateMeasure();
        }

        private static void OnZoomLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ZoomLevelProperty);
        }

        private static object CoerceZoomLevel(DependencyObject d, object value)
        {
            var control = (ZoomContentControl)d;
            return Math.Max(control.MinZoomLevel, Math.Min(control.MaxZoomLevel, (double)value));
        }
    }
}

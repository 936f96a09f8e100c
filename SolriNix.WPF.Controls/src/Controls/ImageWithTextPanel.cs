/*
 * Lays out one or two children side by side. With two children, the second is measured at its
 * natural size, and the first is measured no taller than the second, so the pair shares one
 * height. Arrange places the first child at the left with its desired width and gives the second
 * child the remaining width. Any other child count yields a zero desired size and arranges
 * nothing. Trace output is switched on by the inheritable DoDebug attached property and tagged
 * with a per-instance id.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NLog;

namespace SolriNix.WPF.Controls
{
    public class ImageWithTextPanel: Panel
    {
        public ImageWithTextPanel()
        {
            // Interlocked gives each instance a distinct id even when panels are created on
            // several threads; the id only appears in trace messages.
            id = Interlocked.Increment(ref counter);
        }

        private static int counter;
        private int id;
        /// <summary>
        /// Because Inherits is set, DoDebug set on an ancestor enables tracing for every nested
        /// panel below it.
        /// </summary>
        public static readonly DependencyProperty DoDebugProperty = DependencyProperty.RegisterAttached("DoDebug", typeof(bool), typeof(ImageWithTextPanel), new FrameworkPropertyMetadata { Inherits = true});


        public static bool GetDoDebug(DependencyObject obj)
        {
            return (bool)obj.GetValue(DoDebugProperty);
        }
        public static void SetDoDebug(DependencyObject obj, bool value)
        {
            obj.SetValue(DoDebugProperty, value);
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected override Size MeasureOverride(Size availableSize)
        {
            switch (Children.Count)
            {
                case 1:
                    {
                        var firstChild = Children[0];
                        firstChild.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        // A single child asks for its natural size and is later stretched over the
                        // whole final size.
                        return firstChild.DesiredSize;
                    }
                case 2 :
                    var firstOfTwo = Children[0];
                    var secondOfTwo = Children[1];

                    secondOfTwo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // The second child is measured first so that its height caps the first child's
                    // height; for example, a second child 18 high limits the first to at most 18.
                    firstOfTwo.Measure(new Size(double.PositiveInfinity, secondOfTwo.DesiredSize.Height));

                    var size = new Size(
                        firstOfTwo.DesiredSize.Width + secondOfTwo.DesiredSize.Width,
                        Math.Max(firstOfTwo.DesiredSize.Height, secondOfTwo.DesiredSize.Height));
                    if (GetDoDebug(this))
                    {
                        logger.Trace("M#{0}: {1} -> {2}", id, availableSize, size);
                    }
                    return size;
                default:
                    return new Size();
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (GetDoDebug(this))
            {
                logger.Trace("A#{0}: {1}", id, finalSize);
            }
            switch (Children.Count)
            {
                case 1:
                    Children[0].Arrange(new Rect(new Point(), finalSize));
                    return finalSize;
                case 2:
                    var firstOfTwo = Children[0];
                    var secondOfTwo = Children[1];

                    firstOfTwo.Arrange(new Rect(0,0,firstOfTwo.DesiredSize.Width,finalSize.Height));
                    // The second child starts where the first child's desired width ends and gets
                    // the final width minus that, so it absorbs any surplus or shortfall.
                    secondOfTwo.Arrange(new Rect(firstOfTwo.DesiredSize.Width,0,finalSize.Width - firstOfTwo.DesiredSize.Width,finalSize.Height));
                    return finalSize;
                default:
                    return finalSize;
            }
        }
    }

}

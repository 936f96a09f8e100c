/*
 * Shows an image inside an Actipro ZoomContentControl named zoomer and keeps zoom, fit-to-window,
 * centre and scaling quality in step with it. A static constructor renders one shared placeholder
 * bitmap, and each instance mirrors the zoomer's ZoomLevel into ZoomPercent. Size changes and the
 * fit checkbox both go through DoAutoSizeToFit, which skips the placeholder state. Quality radio
 * buttons write the chosen BitmapScalingMode to the application settings, and a converter reads
 * that setting back to decide which button shows as checked.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ActiproSoftware.Windows.Controls.Navigation;
using SolriNix.DoublePics.Cockpit.Properties;
using SolriNix.DoublePics.Cockpit.ToolClasses;
using SolriNix.WPF.Controls;
using EventDrivenConverter = SolriNix.WPF.Controls.EventDrivenConverter;

namespace SolriNix.DoublePics.Cockpit.Presenters
{
    public partial class ImageViewer
    {
        public static readonly DependencyProperty IsAutoZoomEnabledProperty = DependencyProperty.Register("IsAutoZoomEnabled", typeof(Boolean), typeof(ImageViewer), new PropertyMetadata(false));

        public static readonly DependencyProperty IsViewControlPaneMinimizedProperty = DependencyProperty.Register("IsViewControlPaneMinimized", typeof(Boolean), typeof(ImageViewer), new PropertyMetadata(false));

        public Boolean IsAutoZoomEnabled
        {
            get => (Boolean)GetValue(IsAutoZoomEnabledProperty);
            set => SetValue(IsAutoZoomEnabledProperty, value);
        }

        public Boolean IsViewControlPaneMinimized
        {
            get => (Boolean)GetValue(IsViewControlPaneMinimizedProperty);
            set => SetValue(IsViewControlPaneMinimizedProperty, value);
        }

        public static readonly DependencyProperty ZoomPercentProperty = DependencyProperty.Register("ZoomPercent", typeof(Double), typeof(ImageViewer), new PropertyMetadata((Double)0));

        public Double ZoomPercent
        {
            get => (Double)GetValue(ZoomPercentProperty);
            set => SetValue(ZoomPercentProperty, value);
        }

        /// <summary>
        /// Shared by every viewer, and compared by reference in DoAutoSizeToFit, so the image must
        /// be given this exact instance for the empty-state check to match.
        /// </summary>
        public static readonly ImageSource EmptyBitMapSource;

        static ImageViewer()
        {
            // Create an image consisting of a waiting indicator. This is used as the null-source of the control
            DrawingImage drawingImage = (DrawingImage)Application.Current.TryFindResource("waitImage");

            Image placeholderImage = new Image {Source = drawingImage};
            placeholderImage.Arrange(new Rect(0, 0, 100, 100));
            // Renders the arranged 100 by 100 image at 96 DPI into a bitmap, and Freeze makes it
            // immutable so all instances can share it.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(100, 100, 96, 96, PixelFormats.Default);
            bitmap.Render(placeholderImage);
            bitmap.Freeze();
            EmptyBitMapSource = bitmap;
        }


        public ImageViewer()
        {
            InitializeComponent();
            ControlPreparations.PrepareZoomControlZoomStops(32.0, 64.0, zoomer);
            // The binding has no explicit mode and the property is registered without two-way
            // metadata, so ZoomPercent only follows ZoomLevel and setting it does not zoom.
            BindingOperations.SetBinding(this, ZoomPercentProperty, new Binding
            {
                Source = zoomer,
                Path = new PropertyPath("ZoomLevel")
            });
        }

        #region zoomer hitScaling mode control

        // Handles the checked event of the quality related radio buttons. Stores the selected scaling mode in the settings.
        private void QualityRadioButtonChecked(Object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before the zoomer field is set, so
            // those early events are ignored.
            if (zoomer == null)
            {
                return;
            }
            BitmapScalingMode bitmapScalingMode = (BitmapScalingMode)((FrameworkElement)sender).Tag;
            // Writes the setting only when it differs, so re-checking the current mode leaves it
            // untouched.
            if (bitmapScalingMode != Settings.Default.ImagehitScalingMode)
            {
                Settings.Default.ImagehitScalingMode = bitmapScalingMode;
            }
        }

        /// <summary>
        /// Each radio button passes its scaling mode as the value, and only the button whose mode
        /// equals the stored setting gets true.
        /// </summary>
        private void RadioButtonHelperConverterConverting(Object sender, EventDrivenConverter.ConverterEventArgs e)
        {
            BitmapScalingMode bitmapScalingMode = (BitmapScalingMode)e.Value;
            e.Result = bitmapScalingMode == Settings.Default.ImagehitScalingMode;
        }

        private void ElementSizeChanged(Object sender, SizeChangedEventArgs e)
        {
            DoAutoSizeToFit();
        }

        private void AutoZoomToFit_OnChecked(Object sender, RoutedEventArgs e)
        {
            DoAutoSizeToFit();
        }

        private void DoAutoSizeToFit()
        {
            if (autoZoomToFit.IsChecked != true || image == null)
            {
                return;
            }
            // DO NOT perform zoom to fit while in empty state. There ImageViewer does not work as expected.
            if (image.Source == EmptyBitMapSource) return;

            // BeginUpdate and EndUpdate bracket the layout pass and the zoom change, and the
            // finally block ends the update even if ZoomToFit throws.
            zoomer.BeginUpdate();
            try
            {
                // Forces a layout pass first so ZoomToFit works from the size just reported by the
                // resize.
                zoomer.UpdateLayout();
                if (image.Source != null)
                {
                    zoomer.ZoomToFit();
                }
                else
                {
                    // rest the zoom level in order to not scale up the wait animation
                    zoomer.ZoomLevel = 1;
                }
            }
            finally
            {
                zoomer.EndUpdate(false);
            }
        }

        private void ZoomLevelToRadius_OnConverting(Object sender, EventDrivenConverter.ConverterEventArgs e)
        {
            // The radius is the parameter divided by the zoom level, so its on-screen size stays
            // constant: a parameter of 8 at zoom 2 gives 4, and at zoom 0.5 gives 16. A zoom of 0
            // yields infinity rather than an exception.
            Double zoomLevel = Convert.ToDouble(e.Value);
            Double size = Convert.ToDouble(e.Parameter);
            e.Result = size / zoomLevel;
        }

        private async void ResetCenterPointButtonClick(Object sender, RoutedEventArgs e)
        {
            // Clearing the local value hands the centre point back to its default or bound value.
            zoomer.ClearValue(ZoomContentControl.CenterPointProperty);
            try
            {
                // Hides the content while the dispatcher yields once at Render priority, and the
                // finally block shows it again even if the wait fails.
                zoomedContent.Visibility = Visibility.Hidden;
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            }
            finally
            {
                zoomedContent.Visibility = Visibility.Visible;
            }
        }

        #endregion
    }
}

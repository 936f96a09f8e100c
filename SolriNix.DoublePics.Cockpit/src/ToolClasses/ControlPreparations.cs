/*
 * Static helpers that prepare WPF controls: live-copy tooltips built from a VisualBrush, zoom stop
 * lists for a ZoomContentControl, numpad key bindings that toggle image categories through one
 * shared routed command, and setup for floating dock windows. The methods share no state beyond
 * the logger, the static command and the key table, so they can be called in any order.
 * HookNumpadToCategoryToggle must be called for each host element, because it adds its bindings to
 * that element.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Navigation;
using ActiproSoftware.Windows.Themes;
using SolriNix.DoublePics.Cockpit;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
	internal static class ControlPreparations {

		/// <summary>
		/// Hyperlinks keep the hand cursor so they still look clickable; other content elements get
		/// the help cursor as a hint that a tooltip exists.
		/// </summary>
		public static void CreateVisualCopyToolTip(FrameworkElement visual, FrameworkContentElement target) {
			target.ToolTip = CreateVisualCopyToolTip(visual);
      target.Cursor = target is System.Windows.Documents.Hyperlink
        ? Cursors.Hand : Cursors.Help;
    }

		public static void CreateVisualCopyToolTip(FrameworkElement visual, FrameworkElement target) {
			target.ToolTip = CreateVisualCopyToolTip(visual);
			target.Cursor = Cursors.Help;
		}

		/// <summary>
		/// The rectangle's size is bound to the visual's ActualWidth and ActualHeight, and the
		/// brush does not stretch. The tooltip therefore shows the visual at 1:1 and follows later
		/// resizes and content changes.
		/// </summary>
		public static System.Windows.Controls.ToolTip CreateVisualCopyToolTip(FrameworkElement visual) {
			var clone = new System.Windows.Shapes.Rectangle {
				Fill = new System.Windows.Media.VisualBrush(visual) { 
					Stretch = System.Windows.Media.Stretch.None, 
					Opacity = 0.9,
				},
			};
			clone.SetBinding(System.Windows.Shapes.Rectangle.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = visual });
			clone.SetBinding(System.Windows.Shapes.Rectangle.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = visual });
			return new System.Windows.Controls.ToolTip {
				Content = clone,
				Background = System.Windows.Media.Brushes.LemonChiffon,
				Padding = new Thickness(10.0),
			};
		}

		/// <summary>
		/// Stops grow by the fourth root of two, so four steps double the zoom. With maxZoom 2 and
		/// maxShrink 4, the zoom stops are about 1.19, 1.41, 1.68 and 2, the shrink stops run down
		/// to about 0.25, and 1 is also a stop. If both limits are 1 or less, the loop never runs
		/// and 1 is the only stop.
		/// </summary>
		public static void PrepareZoomControlZoomStops(double maxZoom, double maxShrink, ActiproSoftware.Windows.Controls.Navigation.ZoomContentControl zoomContentControl) {
			zoomContentControl.MaxZoomLevel = maxZoom;
			zoomContentControl.MinZoomLevel = 1 / maxShrink;
			System.Collections.Generic.List<Double> stops = new System.Collections.Generic.List<Double> { 1 };
			double zoom = 1;
			double factor = Math.Sqrt(Math.Sqrt(2));
			double maxLimit = Math.Max(maxZoom, maxShrink);
			// The loop runs up to the larger limit, and the checks for each direction drop values
			// past the smaller one. The last step may overshoot both limits and is then skipped.
			while (zoom < maxLimit) {
				zoom *= factor;
				if (zoom <= maxZoom) {
					stops.Add(zoom);
				}
				if (zoom <= maxShrink) {
					stops.Add(1 / zoom);
				}
			}
			// Zoom and shrink stops are added interleaved, so sorting puts the stop list in
			// ascending order.
			stops.Sort();
			zoomContentControl.ZoomLevelStops = new System.Windows.Media.DoubleCollection(stops);
		}

		// internal guts
		static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		static readonly ICommand NumpadCommand = new RoutedCommand("NumpadCommand", typeof(ControlPreparations));

		static readonly Key[] NumPadKeys = new Key[] { Key.NumPad0, Key.NumPad1, Key. NumPad2, Key.NumPad3, Key.NumPad4, Key.NumPad5, Key.NumPad6, Key.NumPad7, Key.NumPad8, Key.NumPad9 };

		/// <summary>
		/// Hooks up command binding and command delegates for tree and files lists.
		/// </summary>
		public static void HookNumpadToCategoryToggle(this FrameworkElement selectionHost, ImageCategoriesController controller) {
      if (!CockpitLicense.Singleton.FeatureCategories)
        return;

			// hook up key down event 
			byte numpadIndex = 0;
			foreach (var numKey in NumPadKeys) {
				var index = numpadIndex++;
				// The parameter must be a boxed byte, because CanExecute only accepts a byte and
				// Executed casts to byte.
				selectionHost.InputBindings.Add(new KeyBinding(NumpadCommand, numKey, ModifierKeys.None) { CommandParameter = index });
				selectionHost.InputBindings.Add(new KeyBinding(NumpadCommand, numKey, ModifierKeys.Control) { CommandParameter = index });
			}

			var commandBinding = new CommandBinding(NumpadCommand);
			commandBinding.Executed += (object sender, ExecutedRoutedEventArgs args) => {
					controller.ToggleNumpadCategory((byte)args.Parameter);
			};
			commandBinding.CanExecute += (object sender, CanExecuteRoutedEventArgs args) => {
				args.CanExecute = args.Parameter is byte;
			};
			selectionHost.CommandBindings.Add(commandBinding);
		}

		public static void PrepareFloatingDockHost(DockHost dockHost) {
			// This logs at Error when the host is not yet in a window and at Warn otherwise. The
			// scaling mode and theme are applied to the host itself even before the early return.
			var parentWindow = Window.GetWindow(dockHost);
			logger.Log(parentWindow == null ? NLog.LogLevel.Error : NLog.LogLevel.Warn, "DockSite_OnFloatingWindowOpening; Window: {0}", parentWindow?.GetType().Name ?? "NULL");
			System.Windows.Media.RenderOptions.SetBitmapScalingMode(dockHost, System.Windows.Media.BitmapScalingMode.HighQuality);
			ThemeManager.SetTheme(dockHost, "AeroNormalColor");
			if (parentWindow == null) {
				return;
			}
			System.Windows.Media.RenderOptions.SetBitmapScalingMode(parentWindow, System.Windows.Media.BitmapScalingMode.HighQuality);
			// Binds the floating window's Effect to the main window's, so an effect set on the
			// main window also shows on floating windows.
			parentWindow.SetBinding(System.Windows.Window.EffectProperty, new System.Windows.Data.Binding { Source = Application.Current.MainWindow, Path = new PropertyPath("Effect") });
		}

		public static void ReplaceContentWithBrush(System.Windows.Controls.ContentControl cc) {
			// not that VisualBrush guards against recursive visuals
			var visual = (System.Windows.Media.Visual)cc.Content;
			cc.Content = new System.Windows.Shapes.Rectangle() {
				Fill = new System.Windows.Media.VisualBrush(visual) {
					Stretch = System.Windows.Media.Stretch.None,
					Opacity = 0.3,
				}
			};
		}
	}
}

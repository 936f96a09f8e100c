/*
 * Attached Storage property that ties a Window to a WindowPropertiesSettings. Stored bounds are
 * applied when the window is initialized and the stored state when it is loaded. On a Closing that
 * is not cancelled, the current bounds of the window and every window it owns are written back.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace SolriNix.WPF.Controls
{
	public class WindowLocation
	{
		public static readonly DependencyProperty StorageProperty =
			DependencyProperty.RegisterAttached(
				"Storage",
				typeof (WindowPropertiesSettings),
				typeof (WindowLocation),
				new FrameworkPropertyMetadata
				{
					PropertyChangedCallback = StoragePropertyChangedCallback,
					CoerceValueCallback = StorageCoerceValueCallback
				});

		public static WindowPropertiesSettings GetStorage(Window obj) {
			return (WindowPropertiesSettings) obj.GetValue(StorageProperty);
		}

		public static void SetStorage(Window obj, WindowPropertiesSettings value) {
			obj.SetValue(StorageProperty, value);
		}

		/// <summary>
		/// Windows that are not loaded are not read, but the windows they own are still visited.
		/// </summary>
		public static void UpdateStorageRecursively(Window window) {
			if (window.IsLoaded) {
				var storage = GetStorage(window);
				if (storage != null) {
					storage.LoadFrom(window);
				}
			}
			foreach (Window ownedWindow in window.OwnedWindows) {
				UpdateStorageRecursively(ownedWindow);
			}
		}

		private static object StorageCoerceValueCallback(DependencyObject o, object value) {
			// Any target other than a Window gets null, so the cast in the changed callback only
			// ever sees windows.
			return (o is Window ? value : null);
		}

		private static void StoragePropertyChangedCallback(DependencyObject o, DependencyPropertyChangedEventArgs args) {
			var window = (Window) o;
			// Removing before adding keeps each handler attached once when storage is set again; a
			// window that is already initialized gets the stored bounds at once.
			window.Initialized -= WindowOnInitialized;
			window.Initialized += WindowOnInitialized;
			window.Loaded -= WindowOnLoaded;
			window.Loaded += WindowOnLoaded;
			window.Closing -= WindowOnClosing;
			window.Closing += WindowOnClosing;
			if (window.IsInitialized) {
				DoOnInitialized(window);
			}
		}

		private static void WindowOnInitialized(object sender, EventArgs args) {
			DoOnInitialized((Window) sender);
		}

		private static void DoOnInitialized(Window window) {
			var storage = GetStorage(window);
			if (storage == null) {
				return;
			}
			storage.ApplyTo(window);
			// Forcing Normal makes the stored bounds the restore bounds; the stored state, such as
			// Maximized, is applied later in WindowOnLoaded.
			window.WindowState = WindowState.Normal;
		}

		private static void WindowOnClosing(object sender, CancelEventArgs args) {
			// A cancelled close keeps the window open, so nothing is saved.
			if (args.Cancel) {
				return;
			}
			UpdateStorageRecursively((Window) sender);
		}

		private static void WindowOnLoaded(object sender, RoutedEventArgs args) {
			var window = (Window) sender;
			var storage = GetStorage(window);
			if (storage == null) {
				return;
			}
			window.WindowState = storage.WindowState;
		}
	}
}

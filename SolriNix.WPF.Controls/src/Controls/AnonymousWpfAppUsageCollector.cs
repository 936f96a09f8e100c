/*
 * Sends anonymous usage counts for application and window events to AnonymousAppUsageCollector.
 * HookCommonEvents subscribes once to application events. TrackWindow attaches a WindowHooks
 * object to one window, which the window's event handlers keep alive until Closed removes them.
 */
using System.Windows;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Anonymous usage data collection for common wpf usage aspects.
    /// </summary>
    public static class AnonymousWpfAppUsageCollector
    {
        /// <summary>
        /// Call this method once, typically after initializing the primary window(s) of your application.
        /// </summary>
        /// <param name="app">the application to track</param>
        public static void HookCommonEvents(Application app)
        {
            // Startup is raised only once, so hooking after it has fired records no startup.
            app.Startup +=
                (sender, args) =>
                    {
                        AnonymousAppUsageCollector.TrackStartup(args.Args);
                    };
            app.Activated +=
                (sender, args) =>
                    {
                        // Activation and deactivation report the same AppFocus key with true or
                        // false.
                        AnonymousAppUsageCollector.Track(CommonWpf.AppFocus, 1, true);
                    };
            app.Deactivated +=
                (sender, args) =>
                    {
                        AnonymousAppUsageCollector.Track(CommonWpf.AppFocus, 1, false);
                    };
            app.DispatcherUnhandledException +=
                (sender, args) =>
                    {
                        // Only the exception's type name is sent. Handled is left unchanged, so
                        // the exception still propagates.
                        AnonymousAppUsageCollector.Track(CommonWpf.DispatcherUnhandled, 1, GetTypeName(args.Exception));
                    };
            app.SessionEnding +=
                (sender, args) =>
                    {
                        AnonymousAppUsageCollector.Track(CommonWpf.WindowsSessionEnding, 1, args.ReasonSessionEnding);
                    };
        }

        public static void TrackWindow(Window window)
        {
            if (window == null) return;

            // With default arguments, only activations are recorded. Creation, deactivation and
            // close are not tracked, and the returned object is not kept.
            WindowHooks.Establish(window);
        }

        private sealed class WindowHooks
        {
            private readonly bool trackClosed;
            private readonly string windowName;

            private WindowHooks(Window window, bool trackCreated, bool trackDeactivated, bool trackClosed)
            {
                this.trackClosed = trackClosed;
                // Full type name, so all instances of one window class report under the same name.
                windowName = window.GetType().FullName;
                if (trackCreated)
                {
                    AnonymousAppUsageCollector.Track(CommonWpf.WindowCreated, 1, windowName);
                }
                window.Activated += WindowOnActivated;
                window.Closed += WindowOnClosed;
                if (trackDeactivated)
                {
                    window.Deactivated += WindowOnDeactivated;
                }
            }

            public static WindowHooks Establish(Window window, bool trackCreated=false, bool trackDeactivated=false, bool trackClosed=false)
            {
                return new WindowHooks(window, trackCreated, trackDeactivated, trackClosed);
            }

            private void WindowOnActivated(object sender, System.EventArgs e)
            {
                AnonymousAppUsageCollector.Track(CommonWpf.WindowActivated, 1, windowName);
            }

            /// <summary>
            /// Removing all three handlers lets the hooks object be collected after close. Removing
            /// a Deactivated handler that was never added has no effect.
            /// </summary>
            private void WindowOnClosed(object sender, System.EventArgs e)
            {
                if (trackClosed)
                {
                    AnonymousAppUsageCollector.Track(CommonWpf.WindowClosed, 1, windowName);
                }
                Window w = (Window) sender;
                w.Activated -= WindowOnActivated;
                w.Closed -= WindowOnClosed;
                w.Deactivated -= WindowOnDeactivated;
            }

            private void WindowOnDeactivated(object sender, System.EventArgs eventArgs)
            {
                AnonymousAppUsageCollector.Track(CommonWpf.WindowDeactivated, 1, windowName);
            }
        }

        internal static void TrackFeatureUse(WpfCclFeature feature)
        {
            AnonymousAppUsageCollector.TrackFeatureUse(feature);
        }

        private static string GetTypeName(object obj)
        {
            // Null gives a fixed marker instead of throwing.
            return obj == null ? "!NULL!" : obj.GetType().FullName;
        }

        private enum CommonWpf
        {
            AppFocus,
            DispatcherUnhandled,
            WindowsSessionEnding,
            WindowCreated, 
            WindowActivated, 
            WindowDeactivated, 
            WindowClosed
        }
    }
}

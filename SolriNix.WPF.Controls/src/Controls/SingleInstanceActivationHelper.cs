/*
 * Keeps one copy of an application per session and brings the running copy forward when another
 * one starts. The constructor registers a window message name built from the application identity,
 * and the same name also names a session-local mutex. A later instance that finds the mutex taken
 * broadcasts that message and exits. The first instance, after RegisterMainWindow, hooks its main
 * window so that it restores and activates itself when the message arrives.
 */
namespace SolriNix.WPF.Controls {
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Interop;
    using SolriNix.Common;
    using SolriNix.Public.Basics;
    using JetBrains.Annotations;
    using NLog;

    public class SingleInstanceActivationHelper {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly uint showMeMessage;
        private readonly string messageName;
        private Window window;
        private Action<Window> onActivation;
        /// <summary>
        /// 0xffff is the Win32 broadcast handle, so the message reaches every top-level window.
        /// </summary>
        private static readonly HandleRef broadcastHandle = new HandleRef(null, new IntPtr(0xffff));

        public SingleInstanceActivationHelper(IVersionHolder appId, bool includeAppConfigUpdaterRealm = true) {
            // The name is WM_SHOW_ plus company and suite, then the optional app name and realm,
            // and it must match exactly across instances for them to find each other; an empty
            // realm becomes NOREALM.
            var messageNameBuilder = new StringBuilder("WM_SHOW_" + appId.CompanyName + "_" + appId.SuiteName);
            var appIdWithName = appId as IVersionHolderWithAppName;
            if (appIdWithName != null) {
                messageNameBuilder.Append('_').Append(appIdWithName.AppName);
            }
            if (includeAppConfigUpdaterRealm && AppConfigUpdater.Singleton != null) {
                messageNameBuilder.Append('_').Append(AppConfigUpdater.Singleton.RealmName.NullIfEmpty() ?? "NOREALM");
            }
            this.messageName = messageNameBuilder.ToString();
            this.showMeMessage = NativeMethods.RegisterWindowMessage(this.messageName);
            // Registration returns zero on failure; the exception picks up the last Win32 error.
            if (this.showMeMessage < 1) {
                throw new Win32Exception();
            }
        }

        public void ExecuteOrActivateExistingApp(Action mainMethod, bool ensureSingleInstance = true, bool skipActivationMessageCheck = false) {
            bool isFirstInstance;
            // The mutex is held for the whole run of mainMethod and released on dispose, so
            // instances started in the meantime see it taken.
            using (this.CreateMutex(out isFirstInstance)) {
                // Only a later instance with enforcement on skips running; the first instance, or
                // any instance with ensureSingleInstance false, always runs mainMethod.
                var mayBeRunOnlyOnce = !isFirstInstance && ensureSingleInstance;
                if (mayBeRunOnlyOnce) {
                    var limit = TimeSpan.FromSeconds(10);
                    // The broadcast runs on a task because a broadcast send waits for every window
                    // to respond. If it has not completed after 10 seconds, the instance logs a
                    // warning and runs itself, unless skipActivationMessageCheck is set. A faulted
                    // send surfaces from Wait as an AggregateException.
                    var sendOut = Task.Factory.StartNew(this.PostActivationToOtherProcess);
                    var wasSentOut = sendOut.Wait(limit);
                    if (wasSentOut || skipActivationMessageCheck) {
                        return;
                    }
                    logger.Warn("broadcast failed within {0}", limit);
                }
                try {
                    mainMethod();
                }
                catch (Exception ex) {
                    logger.Fatal(ex, "unhandled WPF-run exception! ({0})", ex.Message);
                    throw;
                }
            }
        }

        public IDisposable CreateMutex(out bool isFirstInstance) {
            // The Local prefix scopes the mutex to the current session; isFirstInstance reports
            // whether this call created it and so received initial ownership.
            return new Mutex(true, @"Local\" + this.messageName, out isFirstInstance);
        }

        private static class NativeMethods {
            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SendMessage(HandleRef hwnd, uint msg, IntPtr wparam, IntPtr lparam);

            [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern uint RegisterWindowMessage(string messageName);
        }

        public void PostActivationToOtherProcess() {
            logger.Info("broadcast " + messageName);
            // A broadcast send returns no meaningful result, and zero is the normal reply.
            NativeMethods.SendMessage(broadcastHandle, this.showMeMessage, IntPtr.Zero, IntPtr.Zero);
        }

        public void RegisterMainWindow([NotNull] Window mainWindow, Action<Window> preActivationHandler = null) {
            if (mainWindow == null) {
                throw new ArgumentNullException("mainWindow");
            }
            if (this.window != null) {
                throw new InvalidOperationException("Cannot be executed twice!");
            }

            var interopHelper = new WindowInteropHelper(mainWindow);
            // Forces the native handle to exist before the window is shown, so the hook can be
            // attached right away.
            interopHelper.EnsureHandle();
            var windowSource = HwndSource.FromHwnd(interopHelper.Handle);
            if (windowSource == null) {
                throw new NullReferenceException("HwndSource.FromHwnd returned null!");
            }
            this.window = mainWindow;
            this.onActivation = preActivationHandler;
            // The fields are set before the hook is added, so an incoming message always finds the
            // window.
            windowSource.AddHook(this.Hook);
            logger.Trace("Instance of " + mainWindow.GetType().FullName + " is waiting for activation by " + messageName);
        }

        IntPtr Hook(IntPtr hwnd, int msg, IntPtr paramW, IntPtr paramL, ref bool handled) {
            // Compares against the registered message number; all other messages pass through
            // unhandled.
            if (msg == (int)this.showMeMessage) {
                logger.Info("got {0} [{1}]", messageName, new {hwnd, msg, paramL, paramW});
                if (this.window.WindowState == WindowState.Minimized) {
                    this.window.WindowState = WindowState.Normal;
                }
                if (this.onActivation != null) {
                    this.onActivation(this.window);
                }
                this.window.Activate();
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}

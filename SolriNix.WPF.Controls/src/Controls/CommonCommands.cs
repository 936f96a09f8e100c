//


using System;
using System.Data;
using System.Data.Objects.DataClasses;
using System.Deployment.Application;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using SolriNix.Common;
using SolriNix.Common.Configuration;
using SolriNix.Public.Basics;
using SolriNix.WPF.Controls.Converters;
using SolriNix.WPF.Controls.Dictionaries;
using SolriNix.WPF.CommonWindows;
using JetBrains.Annotations;
using Messages = SolriNix.WPF.Controls.Dictionaries.Messages;


namespace SolriNix.WPF.Controls {

    /// <summary>
    /// Holds the shared routed commands. Its static constructor registers one handler set per
    /// command on the Window class, so every window can execute them without its own
    /// CommandBindings.
    /// </summary>
    public static class CommonCommands {

        /// <summary>
        /// zeigt ein standardisiertes Info Fenster,
        /// dass mehr Informationen zum Produkt enthält!
        /// </summary>
        public static readonly RoutedUICommand About;

        /// <summary>
        /// beenden des gesamten Programmes
        /// </summary>
        public static readonly RoutedUICommand Terminate;

        /// <summary>
        /// erzeugt Testexception
        /// </summary>
        public static readonly RoutedUICommand ThrowTestException;


        /// <summary>
        /// ruft das erweiterte SolriNix License-Fenster
        /// auf - Vorraussetzung: es ist kein AboutFenster
        /// im DC - als RessourceSection!
        /// </summary>
        public static readonly RoutedUICommand LicenseInfo;

        /// <summary>
        /// ruft das erweiterte SolriNix Feedback-Fenster
        /// auf - Vorraussetzung: es ist kein AboutFenster
        /// im DC - als RessourceSection!
        /// </summary>
        public static readonly RoutedUICommand Feedback;

        /// <summary>
        /// Zeigt das Update.log-Fenster mit den letzten 5 Updates,
        /// die im .log des aktuellen Programm-Verzeichnis stehen
        /// </summary>
        [Obsolete("LatestChangeLogs werden automatisch vom UpdateChecker angezeigt; volles ChangeLog via UpdateChecker.FullChangelogCommand", true)]
        public static readonly RoutedUICommand LatestChangeLog = new RoutedUICommand("CommonCommands.LatestChangeLog has been superseded by UpdateChecker.FullChangelogCommand", "LatestChangeLog", typeof(CommonCommands));

        /// <summary>
        /// <see cref="System.Uri"/> wird mit dem Standard-Browser auf,
        /// spezifiziert via <see cref="OpenInSimpleBrowserCommandData.Uri"/> geöffnet
        /// <see cref="OpenInSimpleBrowserCommandData"/> als parameter
        /// </summary>
        public static readonly RoutedCommand OpenInSimpleBrowser;


        /// <summary>
        /// setzt das eigentlich per Konvention auf "Parameter" gebundene Property bzw. Objekt auf Null, 
        /// korrekt aktualisieren via Binding.CommandParameterProperty
        /// </summary>
        public static readonly RoutedUICommand SetReferenceNull;

        /// <summary>
        /// Parameter expected to be of type <see cref="IApplyableGroup"/>
        /// </summary>
        public static readonly RoutedUICommand Apply;



        /// <summary>
        /// set's <see cref="Window.DialogResult"/> to true, no parameters
        /// </summary>
        public static readonly RoutedCommand DialogResultTrue;


        /// <summary>
        /// opens a <see cref="ExceptionWindow"/> for the exception given as <see cref="CanExecuteRoutedEventArgs.Parameter"/>
        /// </summary>
        public static readonly RoutedCommand OpenExceptionDialog;

        /// <summary>
        /// Runs once, on first access to any static member. Each command must exist before the
        /// CommandBinding that refers to it, and the bindings are registered once for the whole
        /// class rather than per window instance.
        /// </summary>
        static CommonCommands() {
            // Command texts are read from the localized message table at this point, so they stay
            // in the UI culture that was active when the class was first touched.
            About                    = new RoutedUICommand(Messages.Get(Message.AboutCommandText), "About", typeof (CommonCommands));
            Terminate                = new RoutedUICommand(Messages.Get(Message.TerminateCommandText), "Terminate", typeof (CommonCommands));
            ThrowTestException       = new RoutedUICommand(SolriNix.WPF.Controls.Dictionaries.Messages.Get(SolriNix.WPF.Controls.Dictionaries.Message.ThrowTestExceptionCommandText), "ThrowTestException", typeof(CommonCommands));
            LicenseInfo              = new RoutedUICommand(Messages.Get(Message.LicenseInfoCommandText), "LicenseInfo", typeof (CommonCommands));
            Feedback                 = new RoutedUICommand(Messages.Get(Message.FeedbackCommandText), "LicenseInfo", typeof (CommonCommands));
            OpenInSimpleBrowser      = new RoutedCommand("OpenInSimpleBrowser", typeof (CommonCommands));
            SetReferenceNull         = new RoutedUICommand("X", "SetReferenceNull", typeof (CommonCommands));
            Apply                    = new RoutedUICommand(Messages.Get(Message.ApplyCommandText), "Apply", typeof (CommonCommands));
            DialogResultTrue         = new RoutedCommand("DialogResultTrue", typeof (CommonCommands));
            OpenExceptionDialog      = new RoutedCommand("OpenExceptionDialog", typeof(CommonCommands));

            
            // About
            About.InputGestures.Add(new KeyGesture(Key.F1, ModifierKeys.Control));
            // Together with the Ctrl+F1 gesture added above, this class binding lets the key open
            // the about box from any focused window, subject to AboutCommandBindingCanExecute.
            var aboutCommandBinding = new CommandBinding(About, AboutCommandBindingExecuted, AboutCommandBindingCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(Window), aboutCommandBinding);

            // Terminate
            var terminateCommandBinding = new CommandBinding(Terminate, TerminateCommandBindingExecuted, TerminateCommandBindingCanExecute);
            // The same binding object is registered for Window and, below, for Popup, so both use
            // identical handlers.
            CommandManager.RegisterClassCommandBinding(typeof(Window), terminateCommandBinding);
            // commandBindings ist wohl nur in resourceDictionaries für auf Tastendruck
            // registierte Commands notwendig, Window macht das bereits automatisch
            // für je command verwert das instanzierte command unseres defaultWindows
            CommandManager.RegisterClassCommandBinding(typeof(Popup), terminateCommandBinding);

            // Test, Exception werfen
            var throwTestExceptionCommandBinding = new CommandBinding(ThrowTestException, ThrowTestExceptionCommandBindingExecuted);
            // No CanExecute handler is given, so WPF treats the command as always enabled wherever
            // a window is in the route.
            CommandManager.RegisterClassCommandBinding(typeof(Window), throwTestExceptionCommandBinding);

            // licenseInfo
            LicenseInfo.InputGestures.Add(new KeyGesture(Key.F1, ModifierKeys.Control | ModifierKeys.Shift));
            // Ctrl+Shift+F1, added above, opens the license window. Its CanExecute handler
            // disables the command when no default license information exists.
            var licenseInfoCommandBinding = new CommandBinding(LicenseInfo, LicenseInfoCommandBindingExecuted, LicenseInfoCommandBindingCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(Window), licenseInfoCommandBinding);

            // Feedback
            var feedbackCommandBinding = new CommandBinding(Feedback, FeedbackCommandBindingExecuted, FeedbackCommandBindingCanExecute);
            // Feedback opens the same license window as LicenseInfo. The only difference is the
            // tab its Executed handler selects.
            CommandManager.RegisterClassCommandBinding(typeof(Window), feedbackCommandBinding);


            // simple browser
            var openInSimpleBrowserCommandBinding = new CommandBinding(
                OpenInSimpleBrowser, OpenInSimpleBrowserCommandBindingExecuted, OpenInSimpleBrowserCommandBindingCanExecute
            );
            CommandManager.RegisterClassCommandBinding(typeof(Window), openInSimpleBrowserCommandBinding);

            // SetReferenceNull
            var setReferenceNullCommandBinding = new CommandBinding(SetReferenceNull, SetReferenceNullExecuted, SetReferenceNullCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(Window), setReferenceNullCommandBinding);

            // DialogResultTrue
            var dialogResultTrueCommandBinding = new CommandBinding(DialogResultTrue, DialogResultTrueExecuted);
            // Like the test exception binding, this has no CanExecute handler, so the command is
            // enabled whenever it routes to a window.
            CommandManager.RegisterClassCommandBinding(typeof(Window), dialogResultTrueCommandBinding);

            // OpenExceptionDialog
            var openExceptionDialogCommandBinding = new CommandBinding(OpenExceptionDialog, OpenExceptionDialogExecuted, OpenExceptionDialogCanExecute);
            CommandManager.RegisterClassCommandBinding(typeof(Window), openExceptionDialogCommandBinding);
        }



        /// <summary>
        /// Raised by ExecuteAboutCommand with the owner window as sender and the new, not yet shown
        /// about box as argument, so subscribers can change it before the modal dialog opens.
        /// </summary>
        public static event GenericObjectEventHandler<AboutBoxWindow> AboutBoxCustomizations;

        public static Uri DefaultAboutBoxBackgroundUri { get; set; }


        #region Application.Shutdown switch value detection

		/// <summary>
		/// Probes for shutdown by writing ShutdownMode back to itself. The write changes nothing,
		/// but the setter throws InvalidOperationException once shutdown is under way, which maps
		/// to true; other exceptions propagate.
		/// </summary>
		[DebuggerStepThrough]
        public static Boolean IsShuttingDown(this Application application) {
            try {
                application.ShutdownMode = application.ShutdownMode;
                return false;
            } catch (InvalidOperationException) {
                return true;
            }
        }

        #endregion


        /// <summary>
        /// A null owner, or an owner that is itself an about box, does nothing, which keeps about
        /// boxes from stacking. Otherwise the customization event fires first, and the call blocks
        /// until the modal about box closes.
        /// </summary>
        public static void ExecuteAboutCommand([CanBeNull] Window owner) {
            if (owner == null || owner is AboutBoxWindow) {
                return;
            }
            var about = new AboutBoxWindow {Owner = owner};
            SolriNixNullSafeEventHandlerFireHelper.Fire(AboutBoxCustomizations, owner, about);
            about.ShowDialog();
        }



        /// <summary>
        /// Verifies if the expected <see cref="SettingsSection.ExpectedClickOnceUpdateUri"/>
        /// is active. This is a checking for an exception condition. If this check returns
        /// false that means a condition was found this allows for further actions.
        /// </summary>
        /// <returns>true, if the settings section or the appropriate setting is null or empty, or the current update location matches the expected uri (ignoring casing but not trailing slash), false if the update locations is not as expected and canceled by user prompt</returns>        
        public static Boolean ValidateExpectedClickonceUpdateUri(IVersionHolder appInfo) {
            // A missing settings section or an unset expected URI means there is nothing to check,
            // so the result is true and no prompt appears.
            var settingsSection = SettingsSection.Instance;
            if (settingsSection == null || settingsSection.ExpectedClickOnceUpdateUri == null) {
                return true;
            }

            // For a ClickOnce deployment, the current location is the update URI cut after its
            // path, which drops query and fragment. Otherwise it is the local path of the running
            // executable, compared as a plain string.
            var currentUpdateLocation = ApplicationDeployment.IsNetworkDeployed
                ? ApplicationDeployment.CurrentDeployment.UpdateLocation.GetLeftPart(UriPartial.Path)
                : Environment.GetCommandLineArgs()[0]
            ;
            var expectedUpdateLocation = settingsSection.ExpectedClickOnceUpdateUri.AbsoluteUri;

            // The comparison ignores case but is otherwise exact, so a trailing slash present on
            // only one side counts as a mismatch.
            if (expectedUpdateLocation.Equals(currentUpdateLocation, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            var info     = appInfo as IVersionHolderWithAppName;
            // With SuiteName "Suite" and AppName "Tool" the message shows "Suite-Tool". An appInfo
            // without an app name gives just "Suite".
            var prodName = appInfo.SuiteName + (info == null ? "" : "-" + info.AppName);
            // DefaultDesktopOnly shows the box without an owner window, so it can appear before
            // any window exists. Yes is the default button.
            MessageBoxResult resultButton = MessageBox.Show(
                Messages.Get(Message.ClickonceUpdateUriExpectationFailedMessage, prodName, currentUpdateLocation, expectedUpdateLocation),
                Messages.Get(Message.ClickonceUpdateUriExpectationFailedTitle),
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly
            );
            if (resultButton == MessageBoxResult.Yes) {
                // Carries the launch query string over to the opened location. For example, the
                // expected ".../app.application" becomes ".../app.application?key=1" when the app
                // was activated with "?key=1".
                if (ApplicationDeployment.IsNetworkDeployed    &&
                    ApplicationDeployment.CurrentDeployment.ActivationUri != null) {
                    // soweit wie möglich verlinkte Seite aufrufen
                    expectedUpdateLocation += ApplicationDeployment.CurrentDeployment.ActivationUri.Query;
                }
                // Process.Start hands the URI string to the shell, which opens it with its
                // associated handler, typically the default browser.
                Process.Start(expectedUpdateLocation);
            }
            // Yes gives false and No gives true. True means the caller continues with the current
            // installation; false means the expected location was opened instead.
            return resultButton == MessageBoxResult.No;
        }


        /// <summary>
        /// Reading the static About field forces the static constructor to run, so the class
        /// bindings exist before any window needs them. The comparison exists only to make that
        /// read.
        /// </summary>
        internal static void EnsureClassLoaded() {
            if (About == ApplicationCommands.NotACommand) {
                throw new InvalidOperationException("Something here is entirely wrong!");
            }
        }


        /// <summary>
        /// Walks from the window up through its Owner chain. For example, a dialog owned by an open
        /// license window yields true for LicenseManagerWindow, which lets the CanExecute handlers
        /// refuse to reopen a window from within itself.
        /// </summary>
        internal static Boolean IsInWindowChain<T>(Window window) where T : Window {
            for (Window w = window; w != null; w = w.Owner) {
                if (w is T) {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Lenient lookup for CanExecute: a source that is not a DependencyObject, or one outside
        /// any window, yields null.
        /// </summary>
        [CanBeNull]
        static Window GetWin(CanExecuteRoutedEventArgs e) {
            var obj = e.Source as DependencyObject;
            if (obj == null) {
                return null;
            }
            return Window.GetWindow(obj);
        }

        /// <summary>
        /// Strict lookup for Executed: the cast throws InvalidCastException for a
        /// non-DependencyObject source, and a source outside any window raises
        /// InvalidOperationException.
        /// </summary>
        [NotNull]
        static Window GetWin(ExecutedRoutedEventArgs e) {
            Window win = Window.GetWindow((DependencyObject) e.Source);
            if (win == null) {
                throw new InvalidOperationException("win is null!");
            }
            return win;
        }

        /// <summary>
        /// Enabled only when the parameter is a supported kind that currently holds something: an
        /// entity reference with a key, a selector with a selection, or a binder with a bound
        /// object. Any other parameter, null included, disables the command.
        /// </summary>
        static void SetReferenceNullCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var     entityReference  = e.Parameter as EntityReference;
            var     selector         = e.Parameter as Selector;
            var     genericObjectBinder = e.Parameter as IGenericObjectBinder;
            e.CanExecute = (entityReference != null && entityReference.EntityKey != null)
            || (selector != null && selector.SelectedItem != null)
            || (genericObjectBinder != null && genericObjectBinder.Bound != null);
        }


        /// <summary>
        /// Each check is independent, so an object matching several kinds is cleared through each
        /// of them. Unknown parameters are ignored.
        /// </summary>
        static void SetReferenceNullExecuted(object sender, ExecutedRoutedEventArgs e) {
            var     entityReference  = e.Parameter as EntityReference;
            var     selector         = e.Parameter as Selector;
            var     genericObjectBinder = e.Parameter as IGenericObjectBinder;
            if (entityReference != null) {
                entityReference.EntityKey = null;
            }
            if (selector != null) {
                selector.SelectedItem = null;
            }
            if (genericObjectBinder != null) {
                genericObjectBinder.SetBoundNull();
            }
        }


        /// <summary>
        /// Disabled once the dispatcher has begun shutting down, so Terminate cannot start a second
        /// shutdown.
        /// </summary>
        static void TerminateCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = !Application.Current.Dispatcher.HasShutdownStarted;
        }

        /// <summary>
        /// Closes the main window first so its Closing handlers run. A main window that is still
        /// active after Close, as when a Closing handler cancelled the close, keeps the application
        /// running; otherwise Shutdown follows.
        /// </summary>
        static void TerminateCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e) {
            Window mainWindow = Application.Current.MainWindow;
            if (mainWindow != null) {
                mainWindow.Close();
                if (mainWindow.IsActive) {
                    return;
                }
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The sender is the window whose class binding handles the command. The command is
        /// disabled when that window is an about box or is owned, at any depth, by one.
        /// </summary>
        static void AboutCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var window = sender as Window;
            e.CanExecute = window != null && !IsInWindowChain<AboutBoxWindow>(window);
        }

        /// <summary>
        /// The cast holds because this binding is registered only on Window.
        /// </summary>
        static void AboutCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e) {
            ExecuteAboutCommand((Window) sender);
        }


        /// <summary>
        /// Also requires LicenseInformation.Default, so the command stays disabled in applications
        /// without license data.
        /// </summary>
        static void LicenseInfoCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var window = sender as Window;
            e.CanExecute = LicenseInformation.Default != null && window != null && !IsInWindowChain<LicenseManagerWindow>(window);
        }


        /// <summary>
        /// The null argument passes no customization, so the license window opens in its default
        /// state.
        /// </summary>
        static void LicenseInfoCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e) {
            // ReSharper disable RedundantTypeArgumentsOfMethod
            LicenseManagerWindow.Execute((Window) sender, null);
            // ReSharper restore RedundantTypeArgumentsOfMethod
        }


        /// <summary>
        /// Unlike LicenseInfo, this does not require LicenseInformation.Default.
        /// </summary>
        static void FeedbackCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var window = sender as Window;
            e.CanExecute = window != null && !IsInWindowChain<LicenseManagerWindow>(window);
        }


        /// <summary>
        /// The callback sets SelectedTabIndex to 2, so the license window opens on its third tab.
        /// </summary>
        static void FeedbackCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e) {
            LicenseManagerWindow.Execute((Window) sender,
                // ReSharper disable RedundantTypeArgumentsOfMethod
                (window, context) => context.SelectedTabIndex = 2
                 // ReSharper restore RedundantTypeArgumentsOfMethod
                 );
        }


        /// <summary>
        /// Enabled only for an OpenInSimpleBrowserCommandData whose Uri is a non-blank absolute URI
        /// and whose source lies in a window, because Executed uses that window as owner. A
        /// relative value such as "page.html" disables the command.
        /// </summary>
        static void OpenInSimpleBrowserCommandBindingCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            var source = e.Source as DependencyObject;
            var data = e.Parameter as OpenInSimpleBrowserCommandData;

            Uri tryUri;
            e.CanExecute = data != null && source != null &&
                Window.GetWindow(source) != null &&
                !string.IsNullOrWhiteSpace(data.Uri) &&
                Uri.TryCreate(data.Uri, UriKind.Absolute, out tryUri);
            ;
        }


        static void OpenInSimpleBrowserCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e) {
            // Relies on CanExecute having checked the parameter type and the owner window; these
            // casts are unchecked.
            var data = (OpenInSimpleBrowserCommandData)e.Parameter;
            var ownerWindow = Window.GetWindow((DependencyObject) e.Source);

            SimpleBrowserWindow browser = null;
            // Non-modal requests reuse the last browser window in the owner's OwnedWindows, so
            // repeated links replace the page instead of opening new windows. Modal requests
            // always get a fresh window.
            if (!data.ShowModal) {
                 browser = ownerWindow.OwnedWindows.OfType<SimpleBrowserWindow>().LastOrDefault();
            }
            if(browser == null) {
                // Only a new window takes data.WindowState and centers on its owner. A reused
                // window keeps its current state and position.
                browser = new SimpleBrowserWindow {
                	                                    Owner               = ownerWindow,
                	                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                                        WindowState         = data.WindowState
                };
            }

            // The title follows data.WindowTitle through a binding. For a reused window, this
            // replaces the binding to the previous data.
            browser.SetBinding(Window.TitleProperty, new Binding("WindowTitle") {
                Source = data
            });

            Uri uri;
            // Repeats the absolute-URI parse from CanExecute. If it fails, no navigation happens
            // and the window keeps its previous page.
            if (Uri.TryCreate(data.Uri, UriKind.Absolute, out uri)) {
                browser.Navigate(uri);
            }
            // Modal display blocks until the browser closes. Otherwise an already loaded, reused
            // window is only focused, while a new one is shown.
            if(data.ShowModal) {
                browser.ShowDialog();
            } else {
                if(browser.IsLoaded) {
                    browser.Focus();
                } else {
                    browser.Show();
                }
            }
        }


        /// <summary>
        /// The exception propagates out of this command handler; DebuggerStepThrough keeps the
        /// debugger from stepping into it.
        /// </summary>
        [DebuggerStepThrough]
        static void ThrowTestExceptionCommandBindingExecuted(object sender, ExecutedRoutedEventArgs e) {
            ExceptionReporting.ThrowTestExcepion();
        }


        /// <summary>
        /// Records the use together with the window, then sets DialogResult to true, which closes
        /// it. WPF allows this only for a window shown with ShowDialog and throws
        /// InvalidOperationException otherwise.
        /// </summary>
        static void DialogResultTrueExecuted(object sender, ExecutedRoutedEventArgs e) {
            var window = (Window) sender;
            AnonymousAppUsageCollector.Track(WpfCclFeature.SetDialogResultTrue, 1, "{0}", window);
            window.DialogResult = true;
        }

        /// <summary>
        /// Any other parameter, null included, disables the command, which keeps the cast in
        /// OpenExceptionDialogExecuted valid.
        /// </summary>
        static void OpenExceptionDialogCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = e.Parameter is Exception;
        }

        static void OpenExceptionDialogExecuted(object sender, ExecutedRoutedEventArgs e) {
            ExceptionWindow.HandleException((Exception) e.Parameter);
        }

    }

}

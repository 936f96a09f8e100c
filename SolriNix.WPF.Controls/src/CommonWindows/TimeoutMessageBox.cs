/*
 * Runs a message box, or any delegate that needs a parent window, and gives up after a set time
 * with a fallback result. Execute makes an invisible helper window owned by the given owner and
 * queues the delegate on the owner's dispatcher. It then shows the helper modally, so the queued
 * delegate runs inside that modal loop with the helper as its parent. A timer on the helper sets
 * DialogResult to true on timeout, so ShowDialog returning true means timeout and anything else
 * means the delegate finished.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolriNix.WPF.CommonWindows
{
    public class TimeoutMessageBox
    {
        /// <summary>
        /// Parent of every helper window, and the dispatcher the delegate is queued on.
        /// </summary>
        private readonly Window owner;
        /// <summary>
        /// Time allowed before the helper signals a timeout. It is read by each helper when its
        /// delegate starts.
        /// </summary>
        private readonly TimeSpan timeout;

        public TimeoutMessageBox(Window owner, TimeSpan timeout)
        {
            this.owner = owner;
            this.timeout = timeout;
        }

        /// <summary>
        /// Whole seconds only; for example 5 becomes a five second timeout.
        /// </summary>
        public TimeoutMessageBox(Window owner, int timeoutSeconds)
            : this(owner, TimeSpan.FromSeconds(timeoutSeconds))
        {
            // empty
        }

        public MessageBoxResult Show(
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon,
            MessageBoxResult defaultResult,
            MessageBoxOptions options)
        {
            return InternalShow(window => MessageBox.Show(window, messageBoxText, caption, button, icon, defaultResult, options));
        }

        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return InternalShow(window => MessageBox.Show(window, messageBoxText, caption, button, icon, defaultResult));
        }

        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return InternalShow(window => MessageBox.Show(window, messageBoxText, caption, button, icon));
        }

        public MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return InternalShow(window => MessageBox.Show(window, messageBoxText, caption, button));
        }

        public MessageBoxResult Show(string messageBoxText, string caption)
        {
            return InternalShow(window => MessageBox.Show(window, messageBoxText, caption));
        }

        public MessageBoxResult Show(string messageBoxText)
        {
            return InternalShow(window => MessageBox.Show(window, messageBoxText));
        }

        /// <summary>
        /// Fallback is returned only on timeout. The result of a finished delegate is returned even
        /// if it equals the fallback.
        /// </summary>
        public T Execute<T>(Func<Window, T> action, T timeoutResult)
        {
            var window = new HelperWindow<T>(this);
            try
            {
                // then execute given delegate in the context of the window
                Action<Func<Window, T>> consumer = window.DoExecute;
                // ShowDialog blocks, so the delegate is queued first and runs from the helper's
                // nested message loop once the helper is being shown.
                owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, consumer, action);
                // DoExecute closes the helper without setting DialogResult, so ShowDialog returns
                // false and Result is used. Only SignalTimeout yields true.
                return window.ShowDialog() == true ? timeoutResult : window.Result;
            }
            finally
            {
                // Closes the helper also when ShowDialog or the delegate throws.
                window.Close();
            }
        }

        private MessageBoxResult InternalShow(Func<Window, MessageBoxResult> action)
        {
            // Message box overloads use None as the timeout result.
            return Execute(action, MessageBoxResult.None);
        }

        private sealed class HelperWindow<T> : Window
        {
            private readonly TimeoutMessageBox controller;

            public HelperWindow(TimeoutMessageBox controller)
            {
                this.controller = controller;
                Owner = controller.owner;

                // form invisible during show and on taskbar
                WindowStyle = WindowStyle.None;
                // Zero size, transparent background and minimized state keep the parent window out
                // of sight.
                Height = Width = 0;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ShowInTaskbar = false;
                WindowState = WindowState.Minimized;
            }

            public T Result { get; private set; }

            public void DoExecute(Func<Window, T> action)
            {
                // The timer runs on the helper's own dispatcher with the controller's timeout as
                // its interval.
                var timer = new DispatcherTimer(controller.timeout, DispatcherPriority.Input, SignalTimeout, Dispatcher);
                try
                {
                    timer.Start();
                    // Result stays at default(T) if the delegate throws.
                    Result = action.Invoke(this);
                }
                finally
                {
                    // Stopping first keeps the timer from firing against a helper that is already
                    // closing.
                    timer.Stop();
                    Close();
                }
            }

            /// <summary>
            /// Setting DialogResult works only while the helper is shown with ShowDialog, which
            /// Execute ensures.
            /// </summary>
            private void SignalTimeout(object sender, EventArgs eventArgs)
            {
                // close this handle form that cancels the modal dialog shown by the DoExecute method 
                DialogResult = true;
            }
        }
    }
}

/*
 * Provides an attached FocusedElement property whose changes set the logical focus through
 * FocusManager only later, at Background dispatcher priority, after pending work of higher
 * priority such as layout has run. Reading goes straight to FocusManager's own focused element, so
 * the getter reports the focus actually applied rather than a value stored here.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Sets the focus to an element until the dispatcher has been processed. 
    /// <remarks>
    /// if this is an attached property in code-behind (.cs)
    /// you need to declare it like this to make it work:
    /// <code>
    /// public static void SetFocusedElement(DependencyObject obj, IInputElement value)
    /// {
    ///     DelayedFocusManager.SetFocusedElement(obj, value);
    /// }
    /// </code>
    /// </remarks>
    /// </summary>
    public static class DelayedFocusManager
    {
        public static readonly DependencyProperty FocusedElementProperty = DependencyProperty.RegisterAttached("FocusedElement",
            typeof(IInputElement), typeof(DelayedFocusManager),
            new UIPropertyMetadata(null) { PropertyChangedCallback = PropChanged });

        /// <summary>
        /// See: <see cref="FocusManager.GetFocusedElement"/>
        /// </summary>
        public static IInputElement GetFocusedElement(DependencyObject obj)
        {
            return FocusManager.GetFocusedElement(obj);
        }
        /// <summary>
        /// see: <see cref="FocusedElementProperty"/>
        /// </summary>
        public static void SetFocusedElement(DependencyObject obj, IInputElement value)
        {
            // Does not store the value in FocusedElementProperty; it only schedules the focus
            // change. No property-changed callback runs, and repeated calls each schedule a new
            // change.
            SetAsynchronously(obj, value);
        }

        /// <summary>
        /// react to property changes with delayed focus-setting
        /// </summary>
        private static void PropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SetAsynchronously(d, (IInputElement) e.NewValue);
        }


        private static void SetAsynchronously(DependencyObject obj, IInputElement value)
        {
            // The closure keeps obj and value until the dispatcher runs it. A null value clears
            // FocusManager's focused element on obj.
            obj.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                                                                              FocusManager.SetFocusedElement(obj, value)
                                                                              ));
        }
    }
}

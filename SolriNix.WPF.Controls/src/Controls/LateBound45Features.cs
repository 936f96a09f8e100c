/*
 * Offers an attached bool, VirtualizingPanelPixelScrollUnit, that forwards to
 * VirtualizingPanel.SetScrollUnit when the running framework has that method and does nothing when
 * it does not. The static constructor looks the method up once by reflection, and the change
 * callback then calls it through a delegate.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Late Bound support of .NET 4.5 Features
    /// </summary>
    public static class LateBound45Features
    {
        #region VirtualizingPanelPixelScrollUnit

        /// <summary>
        /// Null when SetScrollUnit is absent. It is public, so outside callers need the same null
        /// check as the callback.
        /// </summary>
        public static readonly Action<DependencyObject, int> SetScrollUnitMethod;

        public static readonly DependencyProperty VirtualizingPanelPixelScrollUnitProperty =
            DependencyProperty.RegisterAttached("VirtualizingPanelPixelScrollUnit", typeof(bool), typeof(LateBound45Features),
                                                new PropertyMetadata(false, VirtualizingPanelPixelScrollUnitPropertyChanged));
        #endregion
        #region ctors
        static LateBound45Features()
        {
            MethodInfo setScrollUnitMethodInfo = typeof(VirtualizingPanel).GetMethod("SetScrollUnit",
                                                                                             BindingFlags.Static | BindingFlags.Public);
            if (setScrollUnitMethodInfo != null)
            {
                // Func.CreateDelegate is given the field by ref to fill from the method found.
                Func.CreateDelegate(setScrollUnitMethodInfo, ref SetScrollUnitMethod);
            }
        }
        #endregion

        public static bool GetVirtualizingPanelPixelScrollUnit(DependencyObject target)
        {
            return (bool)target.GetValue(VirtualizingPanelPixelScrollUnitProperty);
        }

        public static void SetVirtualizingPanelPixelScrollUnit(DependencyObject target, bool value)
        {
            target.SetValue(VirtualizingPanelPixelScrollUnitProperty, value);
        }

        private static void VirtualizingPanelPixelScrollUnitPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (SetScrollUnitMethod == null)
            {
                return;
            }

            // True passes 0 and false passes 1 as the second argument. Because the default is
            // false, the call only happens once the value actually changes.
            SetScrollUnitMethod(d, (bool)e.NewValue ? 0 : 1);
        }

    }
}

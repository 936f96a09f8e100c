/*
 * Attached property for popups that cancels the layout scaling of the popup child's ancestors.
 * Setting it to true subscribes to Opened and applies the inverse at once, and each opening
 * recomputes it from the current ancestor transforms. Setting it to false unsubscribes but leaves
 * the last applied transform on the child.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SolriNix.DoublePics.Cockpit.ToolClasses
{

    public class PopupOptions
    {
        public static readonly DependencyProperty CancelTransformationsProperty = DependencyProperty.RegisterAttached(
            "CancelTransformations",
            typeof(bool),
            typeof(PopupOptions),
            new PropertyMetadata(false, OnCancelTransformationsPropertyChanged));

        public static void SetCancelTransformations(Popup element, bool value)
        {
            element.SetValue(CancelTransformationsProperty, value);
        }
        public static bool GetCancelTransformations(DependencyObject element)
        {
            return (bool)element.GetValue(CancelTransformationsProperty);
        }

        private static void OnCancelTransformationsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property must only be set on a Popup; any other owner throws on this cast.
            var popup = (Popup)d;

            if ((bool)e.NewValue)
            {
                popup.Opened += PopupChanged;

                RefreshTransform(popup.Child as FrameworkElement);
            }
            else
            {
                popup.Opened -= PopupChanged;
            }
        }

        private static void PopupChanged(object sender, System.EventArgs eventArgs)
        {
            RefreshTransform(((Popup)sender).Child as FrameworkElement);
        }

        private static void RefreshTransform(FrameworkElement transformedElement)
        {
            if (transformedElement == null)
                return;

            // The walk reads the parent before testing, so the child's own LayoutTransform is
            // never collected and reapplying it on every opening does not compound. The walk stops
            // at the first ancestor that is not a FrameworkElement.
            var parentTransforms = new Stack<Transform>();
            var element = transformedElement;
            while (element != null)
            {
                element = VisualTreeHelper.GetParent(element) as FrameworkElement;
                if (element?.LayoutTransform != null)
                {
                    if (!element.LayoutTransform.Value.IsIdentity)
                    {
                        parentTransforms.Push(element.LayoutTransform);
                    }
                }
            }

            var transformGroup = new TransformGroup();

            // Popping yields the outermost ancestor first. For example, one ancestor with a 1.5
            // scale gives the child a scale of 1/1.5, about 0.67. With no scaled ancestors the
            // group is empty and its inverse is the identity.
            while (parentTransforms.Count > 0)
            {
                transformGroup.Children.Add(parentTransforms.Pop());
            }

            transformedElement.LayoutTransform = (Transform)transformGroup.Inverse;
        }

    }
}

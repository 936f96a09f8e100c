/*
 * Markup extension for an event attribute that hands the event on to a callback taken from a
 * binding, so that a view model can handle a control's event without code-behind:
 *   SelectionChanged="{ap:DispatchedEvent SelectionChanged={Binding SelectionCallback}}"
 * The binding is set on the control itself, so it follows the control's DataContext; its value
 * must be a delegate taking (sender, event args), and is called each time the event fires.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls.AttachedProperties
{
    public class DispatchedEvent : MarkupExtension
    {
        private static readonly DependencyProperty CallbackProperty = DependencyProperty.RegisterAttached(
            "DispatchedEventCallback", typeof(Delegate), typeof(DispatchedEvent));

        public BindingBase SelectionChanged { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            var eventInfo = target?.TargetProperty as EventInfo;
            if (eventInfo == null)
                throw new InvalidOperationException("DispatchedEvent can only be set on an event.");
            var element = target.TargetObject as DependencyObject;
            if (element != null && SelectionChanged != null)
                BindingOperations.SetBinding(element, CallbackProperty, SelectionChanged);
            return Delegate.CreateDelegate(eventInfo.EventHandlerType, this, GetType().GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            var element = sender as DependencyObject;
            (element?.GetValue(CallbackProperty) as Delegate)?.DynamicInvoke(sender, e);
        }
    }
}

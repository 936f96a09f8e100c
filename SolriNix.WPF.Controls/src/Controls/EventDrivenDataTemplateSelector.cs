/*
 * Lets code pick a DataTemplate per item by handling the Selector event instead of subclassing
 * DataTemplateSelector. SelectTemplate passes the item and container in a fresh event-args object,
 * every handler may set its DataTemplate, and whatever is left there is returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolriNix.WPF.Controls
{

    #region EventDrivenDataTemplateSelector
    /// <summary>
    /// This <see cref="DataTemplateSelector"/> fires an event from which you can assign/replace
    /// the template to use. Look at the event-args parameter for the parameters passed.
    /// </summary>
    public class EventDrivenDataTemplateSelector : DataTemplateSelector
    {
        public event EventHandler<DataTemplateSelectorEventArgs> Selector;

        /// <summary>
        /// Returns a non-null <see cref="DataTemplate"/> if after firing the select-event the 
        /// <see cref="DataTemplate"/> has not been replaced
        /// </summary>
        public bool ReturnEmptyDataTemplateIfNull { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DataTemplateSelectorEventArgs args = new DataTemplateSelectorEventArgs(item, container);
            // Copied to a local so an unsubscribe between the check and the call cannot leave a
            // null delegate. With several handlers, the last one to set DataTemplate wins.
            var selector = Selector;
            if (selector != null)
            {
                selector(this, args);
            }
            if (args.DataTemplate == null && ReturnEmptyDataTemplateIfNull)
            {
                args.DataTemplate = new DataTemplate();
            }
            return args.DataTemplate;
        }
    }
    #endregion
}

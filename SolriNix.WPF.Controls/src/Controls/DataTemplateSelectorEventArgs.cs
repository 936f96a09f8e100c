/*
 * Event data for choosing a data template: the item and its container are fixed at construction,
 * and a handler leaves its choice in the settable DataTemplate property.
 */
using System;
using System.Windows;

namespace SolriNix.WPF.Controls
{
    public class DataTemplateSelectorEventArgs : EventArgs
    {
        public DataTemplateSelectorEventArgs(object item, DependencyObject container)
        {
            Item = item;
            Container = container;
        }

        public object Item { get; private set; }

        public DependencyObject Container { get; private set; }

        public DataTemplate DataTemplate { get; set; }
    }
}

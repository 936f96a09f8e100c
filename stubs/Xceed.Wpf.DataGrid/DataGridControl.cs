// Stand-in for Xceed.Wpf.DataGrid.DataGridControl: a plain WPF DataGrid. Pressing Delete on
// selected rows (outside cell editing) first raises DeletingSelectedItems; when a handler cancels
// it, the rows stay, otherwise the DataGrid deletes them as usual.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.DataGrid
{
    public class DataGridControl : System.Windows.Controls.DataGrid
    {
        public static readonly RoutedEvent DeletingSelectedItemsEvent =
            EventManager.RegisterRoutedEvent("DeletingSelectedItems", RoutingStrategy.Bubble,
                                             typeof(CancelRoutedEventHandler), typeof(DataGridControl));

        public event CancelRoutedEventHandler DeletingSelectedItems
        {
            add { AddHandler(DeletingSelectedItemsEvent, value); }
            remove { RemoveHandler(DeletingSelectedItemsEvent, value); }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Delete && SelectedItems.Count > 0 && !(e.OriginalSource is TextBoxBase))
            {
                var args = new CancelRoutedEventArgs(DeletingSelectedItemsEvent, this);
                RaiseEvent(args);
                if (args.Cancel)
                {
                    e.Handled = true;
                    return;
                }
            }
            base.OnPreviewKeyDown(e);
        }
    }
}

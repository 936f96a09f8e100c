// Stand-in for Xceed.Wpf.DataGrid.CancelRoutedEventArgs and its handler: a routed event whose
// handlers can cancel the action that follows.
using System.Windows;

namespace Xceed.Wpf.DataGrid
{
    public delegate void CancelRoutedEventHandler(object sender, CancelRoutedEventArgs e);

    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public CancelRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        public bool Cancel { get; set; }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            ((CancelRoutedEventHandler)genericHandler)(genericTarget, this);
        }
    }
}

/*
 * Shows the options window. On construction it calls TrackWindow after InitializeComponent, and it
 * closes through the ApplicationCommands.Close binding declared in its XAML.
 */
using System.Windows;
using System.Windows.Input;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit.Dialogs
{
    /// <summary>
    /// Interaction logic for GlobalOptionsWindow.xaml
    /// </summary>
    public partial class GlobalOptionsWindow
    {
        public GlobalOptionsWindow()
            {
                InitializeComponent();

                this.TrackWindow();
            }

        private void CloseCommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
            {
                Close();
            }

    }
}

/*
 * Handles the Copy command for the access browser: the button passes the currently shown work
 * item, and its Callstack string goes to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Docking;
using SolriNix.EF.Tools;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
    /// <summary>
    /// Enables browsing history of context accessors and copying the current callstack text to the clipboard.
    /// </summary>
    public partial class PartContextAccessorVisualizer
    {
        public PartContextAccessorVisualizer()
        {
            this.InitializeComponent();
        }

        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A null or foreign parameter, for example when no access is shown, disables the
            // button.
            e.CanExecute = (e.Parameter is ContextAccessorWorkItem);
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Clipboard.SetText(((ContextAccessorWorkItem)e.Parameter).Callstack);
        }
    }
}

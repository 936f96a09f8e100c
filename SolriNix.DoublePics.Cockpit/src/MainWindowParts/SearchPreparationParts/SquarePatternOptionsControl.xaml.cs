/*
 * Lets a user apply a saved square-pattern compare setup to the options shown in this panel
 * through a command. The CanExecute handler enables the command only when the panel's DataContext
 * can take the values and the command parameter carries them. The Executed handler then copies the
 * parameter's values into the DataContext. ToolbarVisibility lets a host show or hide the panel's
 * toolbar from markup.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.SearchPreparationParts
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using CorePatterns;
    using Core;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class SquarePatternOptionsControl : DockPanel
    {
        /// <summary>
        /// Defaults to Visible, so the toolbar shows unless a host sets the property.
        /// </summary>
        public static readonly DependencyProperty ToolbarVisibilityProperty
            = DependencyProperty.Register(nameof(ToolbarVisibility),
                typeof(Visibility), typeof(SquarePatternOptionsControl),
                new PropertyMetadata(Visibility.Visible));

        public SquarePatternOptionsControl()
        {
            this.InitializeComponent();
        }

        public Visibility ToolbarVisibility
        {
            get => (Visibility) this.GetValue(ToolbarVisibilityProperty);
            set => this.SetValue(ToolbarVisibilityProperty, value);
        }

        private void ApplySquarePatternSettingsTemplateCommandBindingCanExecute(object sender,
            CanExecuteRoutedEventArgs e)
        {
            var container = (FrameworkElement) sender;
            // Both type checks must pass, so the casts in the Executed handler below hold whenever
            // the command is allowed to run.
            e.CanExecute = container != null
                           && container.DataContext is IApplyDataMemberValues<SquarePatternCompareOptions>
                           && e.Parameter is SquarePatternCompareOptions;
        }

        private void ApplySquarePatternSettingsTemplateCommandBindingExecuted(object sender,
            ExecutedRoutedEventArgs e)
        {
            var internalTarget = (IApplyDataMemberValues<SquarePatternCompareOptions>) ((FrameworkElement) sender).DataContext;
            var source = (SquarePatternCompareOptions) e.Parameter;
            // The parameter's values are copied into the existing DataContext object rather than
            // replacing it, so bindings to that object stay attached.
            internalTarget.ApplyFrom(source);
        }
    }
}

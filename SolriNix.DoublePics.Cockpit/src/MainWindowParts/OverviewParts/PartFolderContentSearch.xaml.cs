/*
 * Sets up the folder content search panel according to the licence. For each missing feature it
 * disables the matching control and gives it the tooltip and cursor of a hint element. It then
 * clears the control's binding, so the control no longer reads or writes the bound value or runs
 * the command. When a feature is licensed, its hint element is hidden instead.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.OverviewParts
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using Cockpit;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class PartFolderContentSearch : UserControl
    {
        public PartFolderContentSearch()
        {
            this.InitializeComponent();
            if (!CockpitLicense.Singleton.FeatureRecursiveFilter)
            {
                this.loadRecursiveCheckbox.IsEnabled = false;
                this.loadRecursiveCheckbox.ToolTip = this.loadRecursiveHint.ToolTip;
                this.loadRecursiveCheckbox.Cursor = this.loadRecursiveHint.Cursor;
                // Clearing the IsChecked binding stops the disabled checkbox from showing or
                // changing the bound recursive-load setting.
                BindingOperations.ClearBinding(loadRecursiveCheckbox, ToggleButton.IsCheckedProperty);
            }
            else
            {
                this.loadRecursiveHint.Visibility = Visibility.Hidden;
            }

            if (!CockpitLicense.Singleton.FeatureFilteredSearchInput)
            {
                this.useAsScanSource.IsEnabled = false;
                this.useAsScanSource.ToolTip = this.useAsScanOrRepoSourceHint.ToolTip;
                this.useAsScanSource.Cursor = this.useAsScanOrRepoSourceHint.Cursor;
                // Disabled controls show no tooltip by default, so this is needed for the
                // explanatory hint to appear.
                ToolTipService.SetShowOnDisabled(this.useAsScanSource, true);
                BindingOperations.ClearBinding(useAsScanSource, ButtonBase.CommandProperty);
                // The repository menu item loses its command too, even though only the scan-source
                // button is disabled above.
                BindingOperations.ClearBinding(useAsRepoSource, MenuItem.CommandProperty);
            }
            else
            {
                this.useAsScanOrRepoSourceHint.Visibility = Visibility.Hidden;
            }
        }
    }
}

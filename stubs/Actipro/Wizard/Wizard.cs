// Stand-in for Actipro's Wizard: a TabControl whose tabs are its WizardPages (the caption is the tab
// header, so the user moves between pages by their tabs); SelectedPage follows the selected tab
// both ways, and each page gets Unselected/Selected when the selection moves.
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Wizard
{
    public class Wizard : TabControl
    {
        public static readonly DependencyProperty SelectedPageProperty = DependencyProperty.Register(
            "SelectedPage", typeof(WizardPage), typeof(Wizard),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((Wizard)d).SelectedItem = e.NewValue));

        public WizardPage SelectedPage
        {
            get { return (WizardPage)GetValue(SelectedPageProperty); }
            set { SetValue(SelectedPageProperty, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            this.SetCurrentValue(SelectedPageProperty, this.SelectedItem as WizardPage);
            var args = new WizardSelectedPageChangeEventArgs();
            foreach (var page in e.RemovedItems.OfType<WizardPage>())
                page.RaiseUnselected(args);
            foreach (var page in e.AddedItems.OfType<WizardPage>())
                page.RaiseSelected(args);
        }
    }
}

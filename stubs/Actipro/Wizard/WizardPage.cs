// Stand-in for Actipro's WizardPage: a tab of the Wizard stand-in whose Caption is its header, with
// Selected and Unselected events.
using System;
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Wizard
{
    public class WizardPage : TabItem
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            "Caption", typeof(string), typeof(WizardPage), new PropertyMetadata(null, (d, e) => ((WizardPage)d).Header = e.NewValue));

        public event EventHandler<WizardSelectedPageChangeEventArgs> Selected;

        public event EventHandler<WizardSelectedPageChangeEventArgs> Unselected;

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        internal void RaiseSelected(WizardSelectedPageChangeEventArgs e)
        {
            this.Selected?.Invoke(this, e);
        }

        internal void RaiseUnselected(WizardSelectedPageChangeEventArgs e)
        {
            this.Unselected?.Invoke(this, e);
        }
    }

    /// <summary>Stand-in for Actipro's arguments of a wizard page change (the code reads none of them).</summary>
    public class WizardSelectedPageChangeEventArgs : EventArgs
    {
    }
}

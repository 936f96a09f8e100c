/*
 * Backs the image-based search setup panel. It returns keyboard focus to a checkbox after certain
 * buttons in the results list are clicked. It also supplies an event-driven converter that lets
 * radio buttons share one bound value.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.SearchPreparationParts
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using WPF.Controls.EventDrivenConverter;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class ImageBasedSearchPreparation : UserControl
    {
        public ImageBasedSearchPreparation()
        {
            this.InitializeComponent();
        }

        private void ResultsListOnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var list = (ItemsControl)sender;
            var inefCB = (CheckBox)list.FindName("inefCB");
            // Without a checkbox named inefCB in the list's name scope there is nothing to
            // refocus, so the click is ignored.
            if (inefCB == null) return;
            var button = e.OriginalSource as Button;
            if (button != null && "refocus".Equals(button.Tag))
            {
                // refocus the checkbox for keyboard interaction
                this.Dispatcher.InvokeAsync(inefCB.Focus);
            }
        }

        /// <summary>
        /// Each radio button passes its own option as the parameter; it shows as checked when the
        /// bound value equals that option.
        /// </summary>
        private void RadioHelper_OnConverting(object sender, ConverterEventArgs e)
        {
            switch (e.Direction)
            {
                case ConvertDirection.ToTarget:
                    e.Result = e.Value.Equals(e.Parameter);
                    break;
                case ConvertDirection.ToSource:
                    // Only a check writes its option back; an uncheck returns Binding.DoNothing,
                    // so a radio button being cleared never overwrites the value another one just
                    // set.
                    e.Result = true.Equals(e.Value) ? e.Parameter : Binding.DoNothing;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}

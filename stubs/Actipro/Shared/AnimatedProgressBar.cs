// Stand-in for Actipro's AnimatedProgressBar: a plain ProgressBar that turns red in the Error state
// and keeps IsAnimationEnabled for its callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ActiproSoftware.Windows.Controls
{
    public class AnimatedProgressBar : ProgressBar
    {
        /// <summary>
        /// Stored but read nowhere in this stub, so it changes nothing; Actipro's bar uses it to
        /// turn its value animation on or off.
        /// </summary>
        public static readonly DependencyProperty IsAnimationEnabledProperty = DependencyProperty.Register(
            "IsAnimationEnabled", typeof(bool), typeof(AnimatedProgressBar), new PropertyMetadata(true));

        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            "State", typeof(OperationState), typeof(AnimatedProgressBar), new PropertyMetadata(OperationState.Normal, OnStateChanged));

        public bool IsAnimationEnabled
        {
            get { return (bool)GetValue(IsAnimationEnabledProperty); }
            set { SetValue(IsAnimationEnabledProperty, value); }
        }

        public OperationState State
        {
            get { return (OperationState)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bar = (AnimatedProgressBar)d;
            if ((OperationState)e.NewValue == OperationState.Error)
                bar.Foreground = Brushes.Red;
            else
                bar.ClearValue(ForegroundProperty);
        }
    }
}

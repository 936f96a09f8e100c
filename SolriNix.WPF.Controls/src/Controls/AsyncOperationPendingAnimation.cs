/*
 * Sets up a user control's looping indicator. It takes a storyboard from the control's resources,
 * softens the start and end of its first animation, and gives the eli element a drop shadow in its
 * stroke color. It then attaches a style trigger that starts the storyboard when eli becomes
 * visible and stops it when eli leaves that state.
 */
namespace SolriNix.WPF.Controls {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;

    // ReSharper disable RedundantNameQualifier
    [Obsolete("Besser WpfToolkit.BusyIndicator verwenden, der verbraucht bei Unsichtbarkeit keine CPU/GPU.")]
    // ReSharper restore RedundantNameQualifier
    public partial class AsyncOperationPendingAnimation : UserControl {
        private readonly Storyboard sb;

        public AsyncOperationPendingAnimation() {
            this.InitializeComponent();
            this.sb = (Storyboard)this.Resources["sbKey"];
            // These casts assume the first child is a DoubleAnimation and the stroke is a
            // SolidColorBrush; otherwise construction throws.
            var da = (DoubleAnimation)this.sb.Children[0];
            da.AccelerationRatio = da.DecelerationRatio = 0.1;
            var cb = (SolidColorBrush)this.eli.Stroke;
            this.eli.Effect = new DropShadowEffect { Opacity = 0.5, ShadowDepth = 8, BlurRadius = 10, Color = cb.Color };
            var tr = new Trigger { Property = VisibilityProperty, Value = Visibility.Visible };
            // The shared name lets the stop action find the storyboard that the enter action
            // began.
            tr.EnterActions.Add(new BeginStoryboard { Storyboard = this.sb, Name = "doThePsych" });
            tr.ExitActions.Add(new StopStoryboard { BeginStoryboardName = "doThePsych" });
            var st = new Style(typeof (FrameworkElement));
            st.Triggers.Add(tr);
            this.eli.Style = st;
        }
    }
}

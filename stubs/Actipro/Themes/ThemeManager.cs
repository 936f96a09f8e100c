// Stand-in for Actipro's ThemeManager: the attached Theme name is kept on the element; the stand-in
// controls have plain WPF looks, so no theme is applied.
using System.Windows;

namespace ActiproSoftware.Windows.Themes
{
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(string), typeof(ThemeManager));

        public static void SetTheme(DependencyObject obj, string value)
        {
            obj.SetValue(ThemeProperty, value);
        }
    }
}

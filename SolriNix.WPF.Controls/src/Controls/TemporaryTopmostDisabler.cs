/*
 * Wraps a window's Topmost property accessor in a disposable created with the values false and
 * true.
 */
namespace SolriNix.WPF.Controls {
    using System.Windows;
    using SolriNix.Common;

    public static class TemporaryTopmostDisabler {
        public static IDisposableWithInfo CreateFor(Window parent) {
            return PureDisposableHelper.Create(false, parent.CreatePropertyAccessor(w => w.Topmost), true);
        }
    }
}

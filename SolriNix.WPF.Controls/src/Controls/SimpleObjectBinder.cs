/*
 * Closes GenericObjectBinder over object so it can be used as a plain, non-generic type.
 */
namespace SolriNix.WPF.Controls {
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;

    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidHavingTooManyClassesInFile")]
    public class SimpleObjectBinder : GenericObjectBinder<object> {
    }
}

/*
 * Routed event data for asking the element tree for a source; handlers get the DataContext of the
 * element that raised it.
 */
using System.Windows;
using JetBrains.Annotations;

namespace SolriNix.WPF.Controls
{
  public class SourceNeededEventArgs : RoutedEventArgs
  {
    [NotNull]
    public object DataContext { get; private set; }

    [UsedImplicitly(ImplicitUseTargetFlags.Default)]
    internal SourceNeededEventArgs(RoutedEvent routedEvent, [NotNull] object dataContext)
      : base(routedEvent)
    {
      DataContext = dataContext;
    }

    /// <summary>
    /// Calls the typed delegate directly instead of WPF's reflection-based DynamicInvoke.
    /// </summary>
    protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
    {
      ((SourceNeededEventHandler)genericHandler).Invoke(genericTarget, this);
    }
  }
}

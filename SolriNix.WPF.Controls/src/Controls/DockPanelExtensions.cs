/*
 * Attached property that a DockPanel passes down to its children. Setting it on a panel copies the
 * value into DockPanel.Dock on each direct child, so one setting docks them all. The value
 * defaults to Left.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace SolriNix.WPF.Controls
{
  public class DockPanelExtensions
  {
    public static readonly DependencyProperty DockChildrenProperty;

    static DockPanelExtensions()
    {
      DockChildrenProperty = DependencyProperty.RegisterAttached(
        "DockChildren", typeof(Dock), typeof(DockPanelExtensions),
        new FrameworkPropertyMetadata(Dock.Left, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, OnDockChildrenChanged));
    }

    public static Dock GetDockChildren(DockPanel obj)
    {
      return (Dock)obj.GetValue(DockChildrenProperty);
    }

    public static void SetDockChildren(DockPanel obj, Dock value)
    {
      obj.SetValue(DockChildrenProperty, value);
    }

    private static void OnDockChildrenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (e.NewValue == null)
        return;

      var dp = LogicalTreeHelper.GetParent(d) as DockPanel;
      if (dp == null)
        return;

      // Only a panel holding its own local value drives its children; a nested panel that merely
      // inherits it leaves its children alone.
      if (dp.ReadLocalValue(DockChildrenProperty) == DependencyProperty.UnsetValue)
        return;

      // Overwrites any Dock value the child had set locally.
      d.SetValue(DockPanel.DockProperty, e.NewValue);
    }
  }
}

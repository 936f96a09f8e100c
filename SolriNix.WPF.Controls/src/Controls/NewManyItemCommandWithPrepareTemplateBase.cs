/*
 * Base for command objects declared in XAML, which carry a Root value as a dependency property so
 * it can be bound.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JetBrains.Annotations;

namespace SolriNix.WPF.Controls
{
  [UsedImplicitly]
  public abstract class NewManyItemCommandWithPrepareTemplateBase : DependencyObject
  {
    [NotNull]
    public static readonly DependencyProperty RootProperty;

    static NewManyItemCommandWithPrepareTemplateBase()
    {
      RootProperty = DependencyProperty.Register("Root", typeof(object), typeof(NewManyItemCommandWithPrepareTemplateBase));
    }

    public object Root
    {
      get { return GetValue(RootProperty); }
      set { SetValue(RootProperty, value); }
    }

    protected override bool ShouldSerializeProperty(DependencyProperty dp)
    {
      // Root is left out when the object is serialized back to XAML, so only the other properties
      // are written.
      if (ReferenceEquals(dp, RootProperty))
        return false;
      return base.ShouldSerializeProperty(dp);
    }
  }
}

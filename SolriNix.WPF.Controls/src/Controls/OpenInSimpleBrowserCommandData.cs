/*
 * Settings for showing a page in a simple browser window: the address, the window title, whether
 * to open modally and the window state. Uri and WindowTitle are dependency properties, so they can
 * be bound and localized. ShowModal and WindowState are plain properties that default to modal and
 * maximized.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Markup;
using JetBrains.Annotations;

namespace SolriNix.WPF.Controls
{
  [UsedImplicitly]
  [Localizability(LocalizationCategory.NeverLocalize)]
  [ContentProperty("Uri")]
  public sealed class OpenInSimpleBrowserCommandData : Freezable
  {
    [Localizability(LocalizationCategory.Hyperlink)]
    public static readonly DependencyProperty UriProperty;

    [Localizability(LocalizationCategory.Title)]
    public static readonly DependencyProperty WindowTitleProperty;

    static OpenInSimpleBrowserCommandData()
    {
      UriProperty = DependencyProperty.Register("Uri", typeof(string), typeof(OpenInSimpleBrowserCommandData));
      WindowTitleProperty = DependencyProperty.Register("WindowTitle", typeof(string), typeof(OpenInSimpleBrowserCommandData));
    }

    public OpenInSimpleBrowserCommandData()
    {
      ShowModal = true;
      WindowState = WindowState.Maximized;
    }

    public string Uri
    {
      get { return (string)GetValue(UriProperty); }
      set { SetValue(UriProperty, value); }
    }

    public string WindowTitle
    {
      get { return (string)GetValue(WindowTitleProperty); }
      set { SetValue(WindowTitleProperty, value); }
    }

    /// <summary>
    /// Plain properties, so they cannot be bound, and a Freezable clone made through
    /// CreateInstanceCore starts from the constructor defaults for them.
    /// </summary>
    public bool ShowModal { get; set; }

    public WindowState WindowState { get; set; }

    protected override Freezable CreateInstanceCore()
    {
      return new OpenInSimpleBrowserCommandData();
    }
  }
}

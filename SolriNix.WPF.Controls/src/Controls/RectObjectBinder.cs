namespace SolriNix.WPF.Controls
{
  using System.Windows;

  /// <summary>
  /// Derived from <see cref="GenericObjectBinder{Rect}" />.<br />
  /// </summary>
  public class RectObjectBinder : GenericObjectBinder<Rect>
  {
  }
}

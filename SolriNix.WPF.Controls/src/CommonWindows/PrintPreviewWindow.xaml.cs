/*
 * A modal preview window with a private constructor, so it opens only through Show, which sets the
 * owner and the viewer's document before blocking.
 */
using System.Windows;
using System.Windows.Documents;

namespace SolriNix.WPF.CommonWindows {
  using System.Windows.Controls;

  /// <summary>
  /// Interaction logic for PrintPreviewWindow.xaml
  /// </summary>
  public sealed partial class PrintPreviewWindow {
    PrintPreviewWindow() {
      InitializeComponent();
    }

    public static void Show(Window owner, IDocumentPaginatorSource document) {
      new PrintPreviewWindow { Owner = owner, docViewer = { Document = document } }.ShowDialog();
    }
  }
}

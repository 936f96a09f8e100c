/*
 * Builds printable fixed documents from WPF elements, one element per page. The document builder
 * sets the page size on the document's paginator first. It then hands each element to the page
 * builder, which reads that size back and sizes the element to the area inside the margin. The
 * page builder forces a layout pass and wraps the element in a FixedPage inside a PageContent. The
 * caller's elements are resized and reparented, not copied, so they are changed by printing.
 */
namespace SolriNix.WPF.Controls
{
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Documents;
  using System.Windows.Markup;
  using System.Windows.Threading;

  public static class PrintTools
  {
    /// <summary>
    /// Creates a <see cref="FixedDocument"/> from a list of UI elements. Each element
    /// will be scaled to (or at least fitted on) one page.
    /// </summary>
    /// <param name="elements">List of elements to print. In-order.</param>
    /// <param name="size">Size of each page. Typically the results of a
    /// page-size selection chain.</param>
    /// <param name="margin">Margin as per CreatePageFromElement</param>
    /// <returns>A FixedDocument that can be printed.</returns>
    public static FixedDocument CreateDocumentFromElements(IEnumerable<FrameworkElement> elements, Size size, Thickness margin)
    {
      var document = new FixedDocument();
      // This must be set before any page is built, because CreatePageFromElement reads the page
      // size back from this paginator.
      document.DocumentPaginator.PageSize = size;

      // Pages are appended in enumeration order, so element order becomes page order; an empty
      // sequence yields a document with no pages.
      foreach (var e in elements)
      {
        var d = CreatePageFromElement(e, document, margin);
        document.Pages.Add(d);
      }

      return document;
    }

    /// <summary>
    /// Creates a <see cref="FixedDocument"/> from a list of UI elements. Each element
    /// will be scaled to (or at least fitted on) one page.
    /// </summary>
    /// <param name="elements">List of elements to print. In-order.</param>
    /// <param name="size">Size of each page. Typically the results of a
    /// page-size selection chain.</param>
    /// <param name="margin">Margin as per CreatePageFromElement</param>
    /// <returns>A FixedDocument that can be printed.</returns>
    public static FixedDocument CreateDocumentFromElements(Size size, Thickness margin, params FrameworkElement[] elements)
    {
      // Only reorders the arguments so the elements can be passed as a parameter list.
      return CreateDocumentFromElements(elements, size, margin);
    }

    /// <summary>
    /// Converts a FrameworkElement derived visual into a PageContent object.
    /// </summary>
    /// <param name="element">A FrameworkElement derived object.</param>
    /// <param name="paginator">
    /// A DocumentPaginator. Cast the document itself for the DynamicDocumentPaginator
    /// instance, or simply create an instance of DynamicDocumentPaginator with some
    /// size values.
    /// </param>
    /// <param name="margin">
    /// Margin per page. The page size is determined via DocumentPaginator.PageSize.
    /// The incoming UI element is scaled to fit the page minus this margin area.
    /// </param>
    /// <returns>
    /// A PageContent object that includes the visual representation of the incoming
    /// UI element.
    /// </returns>
    public static PageContent CreatePageFromElement(FrameworkElement element, DocumentPaginator paginator, Thickness margin)
    {
      // Every page gets this same size, taken from whatever was set on the paginator beforehand.
      var pageSize = paginator.PageSize;

      var pc = new PageContent();
      var fp = new FixedPage
                 {
                   Width = pageSize.Width,
                   Height = pageSize.Height
                 };

      // No copy is made, so the margin, width and height below are written onto the caller's
      // element.
      var renderElement = element;
      renderElement.Margin = margin;

      // The element is sized to the area inside the margin rather than transformed. For example,
      // an 816 by 1056 page with a margin of 48 on every side gives 720 by 960.
      renderElement.Width = pageSize.Width - margin.Left -
        margin.Right;
      renderElement.Height = pageSize.Height - margin.Top -
        margin.Bottom;

      // Measuring and arranging against the full page size lets the margin set above place the
      // content inside the page. UpdateLayout makes those results take effect at once.
      renderElement.Measure(pageSize);
      renderElement.Arrange(new Rect(new Point(), pageSize));
      renderElement.UpdateLayout();

      // Blocks until the dispatcher has worked through everything queued at a higher priority than
      // ContextIdle, so pending layout and binding work reaches the element before it goes onto
      // the page.
      renderElement.Dispatcher.Invoke(DispatcherPriority.ContextIdle, (System.Action) Noop);

      ((IAddChild)fp).AddChild(renderElement);
      ((IAddChild)pc).AddChild(fp);

      return pc;
    }

    /// <summary>
    /// Converts a FrameworkElement derived visual into a PageContent object.
    /// </summary>
    /// <param name="element">A FrameworkElement derived object.</param>
    /// <param name="documentForPagination">
    /// A document, which is primarily used for its pagination support. The
    /// DocumentPaginator and DocumentPageSize properties are the important
    /// ones; one can simply create an instance of DynamicDocumentPaginator
    /// with some size values.
    /// </param>
    /// <param name="margin">
    /// Margin per page. The page size is determined via DocumentPaginator.PageSize.
    /// The incoming UI element is scaled to fit the page minus this margin area.
    /// </param>
    /// <returns>
    /// A PageContent object that includes the visual representation of the incoming
    /// UI element.
    /// </returns>
    public static PageContent CreatePageFromElement(FrameworkElement element, FixedDocument documentForPagination, Thickness margin)
    {
      // Uses the document's own paginator, so the page takes the size that was set on that
      // document.
      return CreatePageFromElement(element, documentForPagination.DocumentPaginator, margin);
    }

    /// <summary>
    /// Empty target for the dispatcher call, which is made only for its waiting effect.
    /// </summary>
    private static void Noop() { }
  }
}

// Stand-in for HTMLConverter.HtmlToXamlConverter: turns HTML into the XAML of a FlowDocument (or a
// Section). Paragraphs, divisions and headings become Paragraphs, lists become Lists, b/strong,
// i/em, u, a and br become Bold, Italic, Underline, Hyperlink and LineBreak; other tags pass their
// content on; script and style are dropped.
using System.Linq;
using System.Net;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace HTMLConverter
{
    public static class HtmlToXamlConverter
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
        {
            var html = new HtmlDocument();
            html.LoadHtml(htmlString ?? string.Empty);
            var root = new XElement(Xaml + (asFlowDocument ? "FlowDocument" : "Section"));
            AddBlocks(root, html.DocumentNode);
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Adds the node's children as blocks; inline content between blocks is gathered into
        /// one paragraph.
        /// </summary>
        private static void AddBlocks(XElement container, HtmlNode node)
        {
            XElement loose = null;
            foreach (var child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "p":
                    case "div":
                    case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                        loose = null;
                        var paragraph = new XElement(Xaml + "Paragraph");
                        if (child.Name[0] == 'h')
                            paragraph.Add(new XAttribute("FontWeight", "Bold"), new XAttribute("FontSize", 24 - 2 * (child.Name[1] - '0')));
                        AddInlines(paragraph, child);
                        container.Add(paragraph);
                        break;
                    case "ul":
                    case "ol":
                        loose = null;
                        var list = new XElement(Xaml + "List", new XAttribute("MarkerStyle", child.Name == "ol" ? "Decimal" : "Disc"));
                        foreach (var item in child.ChildNodes.Where(n => n.Name == "li"))
                        {
                            var listItem = new XElement(Xaml + "ListItem");
                            AddBlocks(listItem, item);
                            list.Add(listItem);
                        }
                        container.Add(list);
                        break;
                    case "html":
                    case "body":
                        AddBlocks(container, child);
                        break;
                    case "head":
                    case "script":
                    case "style":
                    case "#comment":
                        break;
                    // Elements with no case here, tables among them, keep only their inline
                    // content in a loose paragraph. The converter this imitates builds Table,
                    // TableRow and TableCell elements from table, tr and td.
                    default:
                        if (child.NodeType == HtmlNodeType.Text && string.IsNullOrWhiteSpace(child.InnerText))
                            break;
                        if (loose == null)
                            container.Add(loose = new XElement(Xaml + "Paragraph"));
                        AddInline(loose, child);
                        break;
                }
            }
        }

        private static void AddInlines(XElement span, HtmlNode node)
        {
            foreach (var child in node.ChildNodes)
                AddInline(span, child);
        }

        private static void AddInline(XElement span, HtmlNode node)
        {
            XElement inline;
            // Only the element name and an a's href are read here. Style and other attributes are
            // ignored, whereas the real converter parses inline CSS into XAML properties such as
            // font and color.
            switch (node.Name)
            {
                case "#text":
                    span.Add(new XElement(Xaml + "Run", WebUtility.HtmlDecode(node.InnerText)));
                    return;
                case "br":
                    span.Add(new XElement(Xaml + "LineBreak"));
                    return;
                case "script":
                case "style":
                case "#comment":
                    return;
                case "b":
                case "strong":
                    inline = new XElement(Xaml + "Bold");
                    break;
                case "i":
                case "em":
                    inline = new XElement(Xaml + "Italic");
                    break;
                case "u":
                    inline = new XElement(Xaml + "Underline");
                    break;
                case "a":
                    inline = new XElement(Xaml + "Hyperlink");
                    var href = node.GetAttributeValue("href", null);
                    if (!string.IsNullOrEmpty(href))
                        inline.Add(new XAttribute("NavigateUri", href));
                    break;
                default:
                    inline = new XElement(Xaml + "Span");
                    break;
            }
            AddInlines(inline, node);
            span.Add(inline);
        }
    }
}

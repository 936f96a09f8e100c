// Stand-in for FastReport .NET's FastReport.Export.Pdf.PDFExport: writes the prepared report's
// lines as text on A4 pages with PDFsharp, indenting nested data and wrapping long lines. The
// text font is Segoe WP, which PDFsharp ships, so no system font is needed.
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.WPFonts;

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
        private const double Margin = 40;
        private const double Indent = 12;

        static PDFExport()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new SegoeWpFontResolver();
        }

        internal override void Export(Report report, Stream stream)
        {
            var font = new XFont("Segoe WP", 9);
            var lineHeight = font.GetHeight() * 1.2;
            using (var document = new PdfDocument())
            {
                XGraphics graphics = null;
                PdfPage page = null;
                var y = 0.0;
                foreach (var line in report.PreparedLines)
                {
                    var x = Margin + line.Level * Indent;
                    var text = line.Text;
                    do
                    {
                        if (page == null || y + lineHeight > page.Height.Point - Margin)
                        {
                            graphics?.Dispose();
                            page = document.AddPage();
                            graphics = XGraphics.FromPdfPage(page);
                            y = Margin;
                        }

                        var length = FittingLength(graphics, font, text, page.Width.Point - Margin - x);
                        graphics.DrawString(text.Substring(0, length), font, XBrushes.Black, x, y, XStringFormats.TopLeft);
                        text = text.Substring(length);
                        y += lineHeight;
                    }
                    while (text.Length > 0);
                }

                if (page == null)
                    document.AddPage(); // a report without data is one empty page
                graphics?.Dispose();
                document.Save(stream, false);
            }
        }

        /// <summary>
        /// The longest start of the text that fits the width, at least one character.
        /// </summary>
        private static int FittingLength(XGraphics graphics, XFont font, string text, double width)
        {
            var length = text.Length;
            while (length > 1 && graphics.MeasureString(text.Substring(0, length), font).Width > width)
                length--;
            return length;
        }

        private sealed class SegoeWpFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo("SegoeWP");
            }

            public byte[] GetFont(string faceName)
            {
                return FontDataHelper.SegoeWP;
            }
        }
    }
}

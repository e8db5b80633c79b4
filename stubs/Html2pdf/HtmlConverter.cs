/*
 * Stand-in for iText's pdfHTML (iText.Html2pdf.HtmlConverter), which no registry serves here. It
 * offers the one member DocumentConnector calls and hands the work to iTextSharp.LGPLv2.Core: its
 * simple HTML parser (HtmlWorker) lays the headings, paragraphs and tables of the page out into a
 * PDF, in a TrueType font with Cyrillic glyphs (DejaVu Sans on Linux, Arial on Windows) embedded
 * with Identity-H encoding. The head (title, style sheet) is not laid out, as a browser shows none
 * of it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;

namespace iText.Html2pdf
{
    public static class HtmlConverter
    {
        private const string FontAlias = "html2pdf-cyrillic";

        private static readonly string[] FontFiles =
        {
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf")
        };

        private static readonly string[] TextTags = { "body", "div", "p", "span", "table", "tr", "td", "th", "ul", "ol", "li", "b", "i", "u", "strong", "em" };

        public static void ConvertToPdf(string html, Stream pdfStream)
        {
            if (!FontFactory.IsRegistered(FontAlias))
            {
                string fontFile = FontFiles.FirstOrDefault(File.Exists);
                if (fontFile == null)
                {
                    throw new FileNotFoundException("No TrueType font with Cyrillic glyphs: " + string.Join(", ", FontFiles));
                }
                FontFactory.Register(fontFile, FontAlias);
            }

            StyleSheet style = new StyleSheet();
            foreach (string tag in TextTags)
            {
                style.LoadTagStyle(tag, "face", FontAlias);
                style.LoadTagStyle(tag, "encoding", BaseFont.IDENTITY_H);
            }

            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, pdfStream);
            document.Open();
            string body = Regex.Replace(html, "<head[^>]*>.*?</head>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (IElement element in HtmlWorker.ParseToList(new StringReader(body), style))
            {
                document.Add(element);
            }
            document.Close();
        }
    }
}

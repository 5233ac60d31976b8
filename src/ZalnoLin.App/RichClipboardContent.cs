/*
 * Turns rich clipboard content into an HTML string, plain text with LF line endings, and an
 * image-only flag. Read prefers the HTML format: it keeps the extracted fragment as the HTML and
 * derives fallback text by stripping tags. Without HTML, it loads RTF into a FlowDocument and
 * walks its blocks through BlockHtml and InlineHtml, which recurse into nested content and pass
 * images to ImageHtml. If neither format is present, Read returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using ZalnoLin.EditorCore;

namespace ZalnoLin.App
{
    /// <summary>
    /// Reads clipboard content without parsing generated HTML back into WPF elements.
    /// CF_HTML fragments are used only for detection and conversion; RTF is the
    /// rich-text fallback when no HTML fragment is available.
    /// </summary>
    internal sealed record RichClipboardContent(string Html, string PlainText, bool ImageOnly)
    {
        internal static RichClipboardContent? Read(IDataObject data)
        {
            // UnicodeText wins over Text. If both are missing, text stays null and each branch
            // falls back to text it derives itself.
            var text = data.GetData(DataFormats.UnicodeText) as string ?? data.GetData(DataFormats.Text) as string;
            var html = ReadString(data, DataFormats.Html);
            if (html != null)
            {
                var fragment = HtmlClipboardFormat.Extract(html);
                // Block-ending tags and br become newlines, the remaining tags are removed, and
                // then entities are decoded; for example "<p>a&amp;b</p><br>" gives "a&b\n\n".
                var derived = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(fragment, "<br\\b[^>]*>|</(?:p|div|li|h[1-6])>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", ""));
                // The result counts as image-only when the fragment has an img tag and the derived
                // text is empty or whitespace; "<p><img src=x></p>" gives "\n", so the flag is
                // true.
                return new(fragment, LineEndings.ToLF(text ?? derived), Regex.IsMatch(fragment, "<img\\b", RegexOptions.IgnoreCase) && string.IsNullOrWhiteSpace(derived));
            }
            var rtf = ReadString(data, DataFormats.Rtf);
            // Null tells the caller that there is no rich content, so a plain paste can go ahead.
            if (rtf is null) return null;
            var document = new FlowDocument(); var range = new TextRange(document.ContentStart, document.ContentEnd);
            // The RTF string is re-encoded as UTF-8 bytes because TextRange.Load reads from a
            // stream.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
            range.Load(stream, DataFormats.Rtf);
            var body = string.Concat(document.Blocks.Cast<Block>().Select(BlockHtml));
            var plain = text ?? range.Text;
            // Embedded objects appear in range.Text as the object-replacement character, so that
            // character is removed before the whitespace test.
            return new(body, LineEndings.ToLF(plain), string.IsNullOrWhiteSpace(plain.Replace("￼", "")) && body.Contains("<img"));
        }
        /// <summary>
        /// A non-empty string is returned as-is, and a MemoryStream is decoded as UTF-8 with its
        /// trailing NUL padding trimmed; anything else, including an empty string, gives null.
        /// </summary>
        private static string? ReadString(IDataObject data, string format) => data.GetData(format) switch
        { string text when text.Length > 0 => text, MemoryStream stream => Encoding.UTF8.GetString(stream.ToArray()).TrimEnd('\0'), _ => null };
        /// <summary>
        /// Sections are flattened into their children, and a list becomes ol for the Roman, Latin
        /// and Decimal marker styles but ul for every other style; table row groups are merged into
        /// one run of rows, and unknown blocks produce nothing.
        /// </summary>
        private static string BlockHtml(Block block) => block switch
        {
            Paragraph p => "<p>" + string.Concat(p.Inlines.Cast<Inline>().Select(InlineHtml)) + "</p>",
            Section section => string.Concat(section.Blocks.Cast<Block>().Select(BlockHtml)),
            List list => (list.MarkerStyle is TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin or TextMarkerStyle.Decimal ? "<ol>" : "<ul>")
                + string.Concat(list.ListItems.Cast<ListItem>().Select(item => "<li>" + string.Concat(item.Blocks.Cast<Block>().Select(BlockHtml)) + "</li>")) + (list.MarkerStyle is TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin or TextMarkerStyle.Decimal ? "</ol>" : "</ul>"),
            Table table => "<table>" + string.Concat(table.RowGroups.Cast<TableRowGroup>().SelectMany(group => group.Rows.Cast<TableRow>()).Select(row => "<tr>" + string.Concat(row.Cells.Cast<TableCell>().Select(cell => "<td>" + string.Concat(cell.Blocks.Cast<Block>().Select(BlockHtml)) + "</td>"))+"</tr>")) + "</table>",
            BlockUIContainer { Child: System.Windows.Controls.Image image } => ImageHtml(image),
            _ => ""
        };
        private static string InlineHtml(Inline inline)
        {
            var content = inline switch
            {
                Run run => WebUtility.HtmlEncode(run.Text),
                LineBreak => "<br>",
                Hyperlink link => $"<a href=\"{WebUtility.HtmlEncode(link.NavigateUri?.ToString() ?? "")}\">" + string.Concat(link.Inlines.Cast<Inline>().Select(InlineHtml)) + "</a>",
                Span span => string.Concat(span.Inlines.Cast<Inline>().Select(InlineHtml)),
                InlineUIContainer { Child: System.Windows.Controls.Image image } => ImageHtml(image),
                _ => ""
            };
            // Bold is a threshold, not an exact match: SemiBold (600) stays plain, while Bold
            // (700) and ExtraBold (800) get strong.
            if (inline.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight()) content = "<strong>" + content + "</strong>";
            if (inline.FontStyle == FontStyles.Italic) content = "<em>" + content + "</em>";
            if (inline.TextDecorations?.Any(decoration => decoration.Location == TextDecorationLocation.Underline) == true) content = "<u>" + content + "</u>";
            var foreground = inline.Foreground as System.Windows.Media.SolidColorBrush;
            var color = foreground is null ? "" : $"color:#{foreground.Color.R:X2}{foreground.Color.G:X2}{foreground.Color.B:X2};";
            // Every inline, including nested children, gets its own span; a red 12-unit run gives
            // "color:#FF0000;font-size:12px". The invariant culture keeps a size such as 14.5 from
            // being written with a comma.
            return $"<span style=\"{color}font-size:{inline.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)}px\">{content}</span>";
        }
        private static string ImageHtml(System.Windows.Controls.Image image)
        {
            // Only bitmap sources can be encoded, so other image sources are dropped silently.
            if (image.Source is not System.Windows.Media.Imaging.BitmapSource source) return "";
            // The bitmap is re-encoded as PNG and embedded as a base64 data URI, so the HTML
            // carries the image without any external file.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var stream = new MemoryStream(); encoder.Save(stream);
            return $"<img alt=\"pasted-image\" src=\"data:image/png;base64,{Convert.ToBase64String(stream.ToArray())}\">";
        }
    }
}

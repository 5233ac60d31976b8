using System.Net;
using ZalnoLin.Interop;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Renders <c>ascii-strings</c> rows as an HTML page.
/// </summary>
public static class AsciiPreview
{
    /// <summary>HTML page showing the rows, annotated with scope.</summary>
    /// <param name="rows">The rows to show.</param>
    /// <param name="showOffsets">Show each row's hexadecimal offset.</param>
    /// <param name="scope">Short label for what was scanned.</param>
    /// <param name="theme">The requested theme, or <see cref="RenderTheme.System"/> for the system one.</param>
    /// <returns>A complete HTML page.</returns>
    public static string Html(
        IReadOnlyList<AsciiString> rows,
        bool showOffsets,
        string scope,
        RenderTheme theme)
    {
        // Null rows or scope throw here rather than rendering a partial page.
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(scope);

        // Any theme other than Light or Dark, System included, becomes "light dark", so the page
        // follows the system scheme.
        var colorScheme = theme switch
        {
            RenderTheme.Light => "light",
            RenderTheme.Dark => "dark",
            _ => "light dark",
        };

        var builder = new System.Text.StringBuilder();
        // An empty list gets a message instead of an empty list; the header still reads "0
        // strings".
        if (rows.Count == 0)
        {
            builder.Append("<p class=\"empty\">No strings matched the current parameters.</p>\n");
        }
        else
        {
            builder.Append("<ol class=\"rows\">\n");
            foreach (var row in rows)
            {
                builder.Append("<li>");
                if (showOffsets)
                {
                    // X8 pads to at least eight uppercase hex digits, e.g. 255 becomes 000000FF,
                    // so offsets line up.
                    builder.Append("<span class=\"offset\">")
                        .Append(row.Offset.ToString("X8"))
                        .Append("</span>");
                }
                // Scanned text is encoded so any markup in it shows as text, not tags.
                builder.Append("<span class=\"text\">")
                    .Append(WebUtility.HtmlEncode(row.Text))
                    .Append("</span>");
                if (row.Utf16)
                {
                    builder.Append("<span class=\"u16\">U16</span>");
                }
                builder.Append("</li>\n");
            }
            builder.Append("</ol>\n");
        }

        // N0 adds the current culture's group separators, e.g. 12345 gives "12,345 strings".
        var count = rows.Count == 1 ? "1 string" : $"{rows.Count:N0} strings";
        // The $$ raw string keeps the CSS braces literal; only double-brace holes are
        // interpolated.
        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <title>ASCII Strings</title>
            <style>
            :root { color-scheme: {{colorScheme}}; }
            body { margin: 0; padding: 8px 12px; font: 13px/1.4 Consolas, "Cascadia Mono", monospace; }
            .scope { font: 12px "Segoe UI", sans-serif; opacity: 0.65; margin: 0 0 8px; }
            .rows { list-style: none; margin: 0; padding: 0; }
            .rows li { display: flex; gap: 10px; align-items: baseline; padding: 1px 0; }
            .offset { opacity: 0.6; }
            .text { white-space: pre-wrap; overflow-wrap: anywhere; }
            .u16 {
              font: 600 10px "Segoe UI", sans-serif; padding: 0 4px; border-radius: 3px;
              color: AccentColor; background: color-mix(in srgb, AccentColor 18%, transparent);
            }
            .empty { font: 13px "Segoe UI", sans-serif; opacity: 0.65; text-align: center; margin-top: 40px; }
            </style>
            </head>
            <body>
            <p class="scope">{{WebUtility.HtmlEncode(scope)}} — {{count}}</p>
            {{builder}}</body>
            </html>
            """;
    }
}

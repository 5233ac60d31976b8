using System.Text.RegularExpressions;
using ZalnoLin.Interop;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Reading and writing <c>data:</c> URI images: extracting one from text,
/// building one out of raw bytes, and producing the text that inserts one
/// into a document. Pure functions over strings and bytes.
/// </summary>
public static partial class DataUriImages
{
    /// <summary>
    /// The MIME type for a file extension (case-insensitive, leading dot
    /// optional), falling back to <c>application/octet-stream</c>.
    /// </summary>
    public static string MimeTypeForExtension(string extension)
    {
        // TrimStart removes every leading dot, so "..PNG" gives image/png. An unknown extension
        // gives a non-image type, which ImageDataUriRegex never matches.
        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "gif" => "image/gif",
            "svg" => "image/svg+xml",
            "webp" => "image/webp",
            "bmp" => "image/bmp",
            "tif" or "tiff" => "image/tiff",
            "ico" => "image/x-icon",
            "heic" => "image/heic",
            "avif" => "image/avif",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// The first image <c>data:</c> URI in <paramref name="text"/> -- the
    /// one strict enough to be decoded -- or <c>null</c> when there is none.
    /// </summary>
    /// <param name="text">Any text, usually a document's full source.</param>
    public static DataUriImage? FirstImage(string text)
    {
        // With IgnoreCase, "DATA:IMAGE/PNG;BASE64," also matches, and the MIME keeps its case;
        // FileExtension lowercases it. The data group ends at the first character outside base64
        // and CR/LF, such as a closing quote.
        var match = ImageDataUriRegex().Match(text);
        return match.Success
            ? new DataUriImage(match.Groups["mime"].Value, match.Groups["data"].Value)
            : null;
    }

    /// <summary>
    /// Encodes <paramref name="bytes"/> as a base64 <c>data:</c> URI with
    /// the MIME type implied by <paramref name="extension"/>.
    /// </summary>
    /// <param name="bytes">The image's raw bytes.</param>
    /// <param name="extension">
    /// The file's extension, used for its MIME type.
    /// </param>
    public static string DataUri(byte[] bytes, string extension)
    {
        // ToBase64String inserts no line breaks, so the URI is one line.
        return "data:" + MimeTypeForExtension(extension) + ";base64,"
            + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The text to insert as an image <c>data:</c> URI: HTML mode rewrites
    /// the URL of the <c>&lt;img></c> tag at the selection when the
    /// selection is one (keeping its alt text) and wraps the URL otherwise;
    /// Markdown mode does the same for an <c>![alt](src)</c> the selection
    /// is one of, falling back to <c>![name](src)</c>. <see cref="RenderMode.Svg"/>
    /// inserts the bare URI.
    /// </summary>
    /// <param name="dataUri">The <c>data:</c> URI to insert.</param>
    /// <param name="fileName">The source file's name, seeding alt text.</param>
    /// <param name="mode">The render mode chosen.</param>
    /// <param name="selection">The editor's current selection text.</param>
    /// <returns>
    /// The text to insert in place of the selection, or <c>null</c> when
    /// <paramref name="mode"/> has no image syntax.
    /// </returns>
    public static string? InsertionText(string dataUri, string fileName, ZalnoLin.Interop.RenderMode mode, string selection)
    {
        // Modes other than these three return null, matching SupportsImages.
        return mode switch
        {
            RenderMode.Html =>
                ReplacingHtmlImageSource(selection, dataUri)
                ?? $"<img alt=\"{HtmlAttributeEscaped(fileName)}\" src=\"{dataUri}\">",
            RenderMode.Markdown =>
                ReplacingMarkdownImageSource(selection, dataUri)
                ?? $"![{MarkdownAltEscaped(fileName)}]({dataUri})",
            RenderMode.Svg => dataUri,
            _ => null,
        };
    }

    /// <summary>
    /// Whether a render mode has an image syntax of its own (<see cref="RenderMode.Html"/>,
    /// <see cref="RenderMode.Markdown"/>, <see cref="RenderMode.Svg"/>) to
    /// insert an image <c>data:</c> URI with.
    /// </summary>
    public static bool SupportsImages(RenderMode mode) => mode is
        RenderMode.Html or RenderMode.Markdown or RenderMode.Svg;

    private static string? ReplacingHtmlImageSource(string selection, string dataUri)
    {
        // The match is not anchored, so the first img with a quoted src anywhere in the selection
        // is rewritten; an empty src matches too.
        var sourceMatch = HtmlImageSourceRegex().Match(selection);
        if (!sourceMatch.Success)
        {
            return null;
        }

        var value = sourceMatch.Groups["value"];
        // Only the quoted value is spliced, so the quotes, alt and other attributes stay as they
        // were.
        return selection[..value.Index] + dataUri + selection[(value.Index + value.Length)..];
    }

    private static string? ReplacingMarkdownImageSource(string selection, string dataUri)
    {
        // The value stops at whitespace or ')', so in ![a](p.png "t") only p.png is replaced and '
        // "t")' is kept.
        var sourceMatch = MarkdownImageSourceRegex().Match(selection);
        if (!sourceMatch.Success)
        {
            return null;
        }

        var value = sourceMatch.Groups["value"];
        return selection[..value.Index] + dataUri + selection[(value.Index + value.Length)..];
    }

    /// <summary>
    /// '&amp;' is escaped first, so the entities added after it are not escaped again.
    /// </summary>
    private static string HtmlAttributeEscaped(string value) =>
        new System.Text.StringBuilder(value)
            .Replace("&", "&amp;")
            .Replace("\"", "&quot;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .ToString();

    /// <summary>
    /// Backslashes are doubled first, so the backslash added before ']' is not doubled. A newline
    /// becomes a space so the image stays on one line.
    /// </summary>
    private static string MarkdownAltEscaped(string value) =>
        value.Replace(@"\", @"\\").Replace("]", "\\]").Replace("\n", " ");

    [GeneratedRegex(@"data:(?<mime>image/[A-Za-z0-9.+-]+);base64,(?<data>[A-Za-z0-9+/=\r\n]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ImageDataUriRegex();

    [GeneratedRegex(@"<img\b[^>]*?\bsrc\s*=\s*['""](?<value>[^'""]*)['""]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HtmlImageSourceRegex();

    [GeneratedRegex(@"!\[[^\]]*\]\((?<value>[^)\s]*)", RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownImageSourceRegex();
}

/*
 * Moves document metadata between an HTML head and Markdown YAML front matter, reading and writing
 * both through DocumentMetadataCodec.
 */
namespace ZalnoLin.EditorCore;

/// <summary>Status metadata carried across raw Markdown/rendered HTML round trips.</summary>
public static class MarkupMetadataCarry
{
    public static string IntoMarkdown(string markdown, string html)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentNullException.ThrowIfNull(html);
        var metadata = DocumentMetadataCodec.Read(html, DocumentMetadataFormat.HtmlHead);
        // When the HTML holds no metadata, the Markdown is returned unchanged and no empty front
        // matter is added.
        return metadata.IsEmpty
            ? markdown
            : DocumentMetadataCodec.Write(metadata, markdown, DocumentMetadataFormat.YamlFrontMatter);
    }

    public static string IntoHtml(string html, string markdown, string? fallbackTitle)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(markdown);
        var metadata = DocumentMetadataCodec.Read(markdown, DocumentMetadataFormat.YamlFrontMatter);
        // A blank title is replaced by fallbackTitle, which may itself be null.
        if (string.IsNullOrWhiteSpace(metadata.Title)) metadata = metadata with { Title = fallbackTitle };
        var document = DocumentMetadataCodec.Write(metadata, html, DocumentMetadataFormat.HtmlHead);
        // Trimming and then appending one newline leaves exactly one trailing newline.
        return document.Trim() + "\n";
    }
}

namespace ZalnoLin.EditorCore;

/// <summary>Reads and writes <see cref="DocumentMetadata"/> in the place each format keeps it.</summary>
public static class DocumentMetadataCodec
{
    public static DocumentMetadata Read(string text, DocumentMetadataFormat format) => format switch
    {
        DocumentMetadataFormat.YamlFrontMatter => YamlFrontMatterCodec.Read(text),
        DocumentMetadataFormat.HtmlHead => HtmlHeadCodec.Read(text),
        DocumentMetadataFormat.SvgMetadata => SvgMetadataCodec.Read(text),
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>The metadata is normalized first, so a null field writes as an empty one.</summary>
    public static string Write(DocumentMetadata metadata, string text, DocumentMetadataFormat format)
    {
        var normalized = metadata.Normalized();
        return format switch
        {
            DocumentMetadataFormat.YamlFrontMatter => YamlFrontMatterCodec.Write(normalized, text),
            DocumentMetadataFormat.HtmlHead => HtmlHeadCodec.Write(normalized, text),
            DocumentMetadataFormat.SvgMetadata => SvgMetadataCodec.Write(normalized, text),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
    }
}

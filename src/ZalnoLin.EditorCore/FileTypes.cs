using ZalnoLin.Interop;

namespace ZalnoLin.EditorCore;

/// <summary>The file extensions the editor opens, and the mode each one renders in.</summary>
public static class FileTypes
{
    /// <summary>Lower-case dotted extensions of the "Supported text" open filter.</summary>
    public static readonly IReadOnlySet<string> OpenWithExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".jsonc", ".xml", ".md", ".markdown", ".mmd", ".mermaid", ".svg", ".html", ".htm", ".mht", ".mhtml",
        ".php", ".php3", ".php4", ".php5", ".php7", ".php8", ".phtml", ".phps", ".eml", ".yaml", ".yml", ".txt",
        ".docx", ".docm", ".dotx", ".dotm",
    };

    private static readonly HashSet<string> WordExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".dotm",
    };

    /// <summary>The mode a path's extension names; an unknown extension is Plain.</summary>
    public static RenderMode ModeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".md" or ".markdown" => RenderMode.Markdown,
        ".mmd" or ".mermaid" => RenderMode.Mermaid,
        ".svg" => RenderMode.Svg,
        // An MHTML archive opens as the HTML imported from it.
        ".html" or ".htm" or ".mht" or ".mhtml" => RenderMode.Html,
        ".json" or ".jsonc" => RenderMode.Json,
        ".xml" => RenderMode.Xml,
        ".yaml" or ".yml" => RenderMode.Yaml,
        ".eml" => RenderMode.Eml,
        ".php" or ".php3" or ".php4" or ".php5" or ".php7" or ".php8" or ".phtml" or ".phps" => RenderMode.Php,
        _ => RenderMode.Plain,
    };

    /// <summary>Whether the extension names a Word document or template.</summary>
    public static bool IsWordDocument(string path) => WordExtensions.Contains(Path.GetExtension(path));
}

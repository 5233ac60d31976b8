/*
 * Converts an MHTML archive into one self-contained HTML string. ImportAsync parses the MIME tree
 * with MimeKit, flattens it depth-first, picks the root HTML part and decodes it to text. It then
 * strips scripts, Office conditional blocks, support links and external SVG uses using the regular
 * expressions at the end of the class. Every other non-HTML part with content becomes a base64
 * data URI, keyed by its location, unescaped location, file name and cid, and attribute values and
 * CSS url() references that match a key are swapped for that URI, while unmatched ones are counted
 * for the result.
 */
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace ZalnoLin.Mhtml;

public static partial class MhtmlImporter
{
    // Legacy code pages such as windows-1252 exist on .NET only once this provider is registered,
    // and MimeKit has to find them there from its first charset lookup on.
    static MhtmlImporter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Only the extension is compared, ignoring case, so "Page.MHT" qualifies; the file contents
    /// are never inspected.
    /// </summary>
    public static bool IsMhtmlFile(string path) =>
        Path.GetExtension(path).Equals(".mht", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".mhtml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the last extension, so "C:/x/page.mht" becomes "C:/x/page.html"; a path with no
    /// extension gets ".html" appended.
    /// </summary>
    public static string SuggestedHtmlPath(string path) => Path.ChangeExtension(path, ".html");

    /// <summary>
    /// The stream is read but not disposed here, so the caller keeps ownership of it. Throws
    /// InvalidDataException when no HTML part exists or the chosen HTML part has no content.
    /// </summary>
    public static async Task<MhtmlImportResult> ImportAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var parser = new MimeParser(stream, MimeFormat.Default, persistent: false);
        var root = await parser.ParseEntityAsync(cancellationToken).ConfigureAwait(false);
        // The parts are materialized once because FindRootHtml and BuildResourceMap both walk the
        // same list.
        var parts = Flatten(root).ToArray();
        var rootHtml = FindRootHtml(root, parts) ?? throw new InvalidDataException("The MHTML archive does not contain an HTML document.");
        var html = DecodeText(rootHtml);
        // Scripts are removed first, so URLs inside script bodies are neither rewritten nor
        // counted as unresolved.
        html = RemoveScripts(html);
        // Runs before the VML pass, so a block whose condition names mso is removed here with its
        // content, up to the first following endif; a "!mso" block revealed to other browsers keeps
        // its content.
        html = RemoveMsoConditionalComments(html);
        html = RemoveVmlFallbacks(html);
        // Support links and external SVG uses are removed before rewriting, so their hrefs never
        // reach the unresolved count.
        html = RemoveSupportLinks(html);
        html = RemoveExternalSvgUses(html);

        // Built from the parsed parts rather than the cleaned HTML, so it also holds parts that no
        // remaining reference uses.
        var resources = BuildResourceMap(parts, rootHtml);
        var unresolved = 0;
        // The counter grows on every unresolved occurrence, while the set keeps distinct values
        // ignoring case: two references to "a.png" and one to "A.PNG" give a count of 3 and one
        // listed entry.
        var unresolvedReferences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only quoted values of src, href, poster, data and xlink:href are matched; the
        // replacement keeps the original attribute spelling and quote character.
        var rewritten = HtmlResourceRegex().Replace(html, match =>
        {
            var attribute = match.Groups[1].Value;
            var quote = match.Groups[2].Value;
            var rawValue = match.Groups[3].Value;
            if (!ShouldRewriteReference(rawValue))
            {
                return match.Value;
            }
            var replacement = Lookup(rawValue, resources);
            if (replacement is not null)
            {
                return $"{attribute}={quote}{replacement}{quote}";
            }
            if (ShouldCountUnresolvedReference(rawValue, attribute))
            {
                unresolved++;
                unresolvedReferences.Add(rawValue);
            }
            return match.Value;
        });

        // Runs on the already rewritten text; a data URI inserted by the first pass starts with
        // "data:", so ShouldRewriteReference skips it here.
        rewritten = CssResourceRegex().Replace(rewritten, match =>
        {
            var quote = match.Groups[1].Value;
            // The value is trimmed before lookup, and a replacement is written back as url(quote
            // value quote) without the original inner spaces.
            var rawValue = match.Groups[2].Value.Trim();
            if (!ShouldRewriteReference(rawValue))
            {
                return match.Value;
            }
            var replacement = Lookup(rawValue, resources);
            if (replacement is not null)
            {
                return $"url({quote}{replacement}{quote})";
            }
            if (ShouldCountUnresolvedReference(rawValue, "url"))
            {
                unresolved++;
                unresolvedReferences.Add(rawValue);
            }
            return match.Value;
        });

        // EmbeddedResourceKeyCount counts lookup keys, not parts: one part with both a location
        // and a Content-ID can add up to four keys, and identical keys collapse into one.
        return new MhtmlImportResult(rewritten, unresolved, resources.Count, unresolvedReferences.ToArray());
    }

    /// <summary>
    /// Prefers the start part of a top-level multipart/related when that part is HTML. Otherwise it
    /// takes the first HTML text part in Flatten's depth-first order, which may be the root entity
    /// itself.
    /// </summary>
    private static TextPart? FindRootHtml(MimeEntity root, IReadOnlyList<MimeEntity> parts)
    {
        if (root is MultipartRelated related
            && related.Root is TextPart rootHtml
            && rootHtml.IsHtml)
        {
            return rootHtml;
        }
        return parts.OfType<TextPart>().FirstOrDefault(part => part.IsHtml);
    }

    /// <summary>
    /// A leading byte signature chooses the encoding and is cut off before decoding. Without one,
    /// the normalized charset parameter selects UTF-16 little or big endian, or else MimeKit's
    /// charset encoding, with UTF-8 as the fallback.
    /// </summary>
    private static string DecodeText(TextPart part)
    {
        using var stream = new MemoryStream();
        (part.Content ?? throw new InvalidDataException("The MHTML HTML part has no content."))
            .DecodeTo(stream);
        var bytes = stream.ToArray();
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]))
        {
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]))
        {
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
        {
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        }
        // Normalizes case, surrounding spaces and underscores, so "UTF_16LE" becomes "utf-16le"; a
        // missing charset becomes an empty string and falls through to TryEncoding.
        var charset = part.ContentType.Charset?.Trim().ToLowerInvariant().Replace('_', '-') ?? "";
        var encoding = charset is "utf-16" or "unicode" or "utf-16le" or "utf-16-le" ? Encoding.Unicode
            : charset is "utf-16be" or "utf-16-be" ? Encoding.BigEndianUnicode
            : TryEncoding(part.ContentType);
        // Drops a U+FEFF character that the chosen encoding may still have produced at the start.
        return encoding.GetString(bytes).TrimStart('\uFEFF');

        // A charset that makes CharsetEncoding throw ArgumentException, or return null, yields
        // UTF-8 instead of failing the import.
        static Encoding TryEncoding(ContentType contentType)
        {
            try { return contentType.CharsetEncoding ?? Encoding.UTF8; }
            catch (ArgumentException) { return Encoding.UTF8; }
        }
    }

    /// <summary>
    /// Pre-order walk: each entity comes before its children, and an embedded message is entered
    /// through its body, so parts of nested messages are included too.
    /// </summary>
    private static IEnumerable<MimeEntity> Flatten(MimeEntity entity)
    {
        yield return entity;
        if (entity is Multipart multipart)
        {
            foreach (var child in multipart)
            foreach (var nested in Flatten(child))
            {
                yield return nested;
            }
        }
        else if (entity is MessagePart message && message.Message?.Body is not null)
        {
            foreach (var nested in Flatten(message.Message.Body))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Every MimePart except the root, parts without content and HTML text parts becomes one data
    /// URI, shared by all of its keys. When two parts produce the same key, the later part wins,
    /// because AddResourceKey assigns through the indexer.
    /// </summary>
    private static Dictionary<string, string> BuildResourceMap(IReadOnlyList<MimeEntity> parts, TextPart? root)
    {
        var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts.OfType<MimePart>())
        {
            if (ReferenceEquals(part, root) || part.Content is null || part is TextPart { IsHtml: true })
            {
                continue;
            }
            using var stream = new MemoryStream();
            part.Content.DecodeTo(stream);
            // Content that decodes to nothing gets no key, so references to it stay unresolved.
            if (stream.Length == 0)
            {
                continue;
            }
            var bytes = stream.ToArray();
            var mimeType = ResolveMimeType(part, bytes);
            var dataUri = $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";

            if (part.ContentLocation is { } location)
            {
                // One location is stored in three forms: "img/My%20Pic.png" gives itself, "img/My
                // Pic.png" and "My%20Pic.png".
                AddResourceKey(resources, location.OriginalString, dataUri);
                AddResourceKey(resources, Uri.UnescapeDataString(location.OriginalString), dataUri);
                AddResourceKey(resources, FileName(location), dataUri);
            }
            if (!string.IsNullOrWhiteSpace(part.ContentId))
            {
                // Any angle brackets are trimmed, so the key takes the form "cid:abc@x".
                AddResourceKey(resources, $"cid:{part.ContentId.Trim('<', '>')}", dataUri);
            }
            // MHTML may include several separate files whose resource identifier is related,
            // such as poster.png and poster-hd.png.  Match only the complete identifier.
        }
        return resources;
    }

    /// <summary>
    /// Blank keys are skipped; for example, a location of "/" yields an empty file name and adds
    /// nothing under that form.
    /// </summary>
    private static void AddResourceKey(Dictionary<string, string> resources, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            resources[key] = value;
        }
    }

    /// <summary>
    /// A declared type other than application/octet-stream is returned unchanged. For octet-stream,
    /// the leading bytes are checked against three image signatures and then the location's file
    /// extension; when nothing matches, the declared type is kept.
    /// </summary>
    private static string ResolveMimeType(MimePart part, byte[] bytes)
    {
        var declared = part.ContentType.MimeType;
        if (!declared.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            return declared;
        }
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47])) return "image/png";
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0x47, 0x49, 0x46, 0x38])) return "image/gif";
        return Path.GetExtension(part.ContentLocation is { } location ? FileName(location) : "").ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            _ => declared,
        };
    }

    /// <summary>
    /// Absolute URIs use LocalPath, which drops query and fragment and unescapes the path; relative
    /// ones use the text exactly as written.
    /// </summary>
    private static string FileName(Uri uri) =>
        PortableFileName(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);

    /// <summary>
    /// Backslashes count as slashes and trailing slashes are ignored, so "a\b\c.png" gives "c.png",
    /// "dir/" gives "dir", and a string without any slash is returned whole.
    /// </summary>
    private static string PortableFileName(string path)
    {
        var normalized = path.Replace('\\', '/').TrimEnd('/');
        var separator = normalized.LastIndexOf('/');
        return separator < 0 ? normalized : normalized[(separator + 1)..];
    }

    private static string? Lookup(string rawValue, IReadOnlyDictionary<string, string> resources)
    {
        var value = rawValue.Trim();
        if (resources.TryGetValue(value, out var direct))
        {
            return direct;
        }
        var unescaped = Uri.UnescapeDataString(value);
        if (resources.TryGetValue(unescaped, out var unescapedMatch))
        {
            return unescapedMatch;
        }
        var fileName = Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var uri) && uri.IsAbsoluteUri
            ? PortableFileName(uri.LocalPath)
            : PortableFileName(value);
        return resources.TryGetValue(fileName, out var byFile) ? byFile : null;
    }

    /// <summary>
    /// Empty values, fragments and data:, javascript: and mailto: values are left alone; everything
    /// else, including http and https URLs, is looked up.
    /// </summary>
    private static bool ShouldRewriteReference(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized.Length > 0 && !normalized.StartsWith('#')
            && !normalized.StartsWith("data:")
            && !normalized.StartsWith("javascript:")
            && !normalized.StartsWith("mailto:");
    }

    /// <summary>
    /// http, https and mailto references never count. For href, only cid: values and paths ending
    /// in .css or .ico count, so href="page2.htm" is ignored while src="page2.htm" counts; CSS
    /// references arrive with the name "url" and count like any non-href attribute.
    /// </summary>
    private static bool ShouldCountUnresolvedReference(string value, string attribute)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.StartsWith("http://")
            || normalized.StartsWith("https://")
            || normalized.StartsWith("mailto:"))
        {
            return false;
        }
        // MHTML archives may contain unrelated hyperlinks whose files were not saved.
        // Clicking those links can rely on MIME continuation or the browser's normal
        // error handling.  Embedded renderable resources still count as unresolved.
        return !attribute.Equals("href", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("cid:")
            || normalized.EndsWith(".css")
            || normalized.EndsWith(".ico");
    }

    /// <summary>
    /// Each match runs lazily to the first closing tag, and script blocks are removed before
    /// noscript blocks.
    /// </summary>
    private static string RemoveScripts(string html) =>
        NoScriptRegex().Replace(ScriptRegex().Replace(html, ""), "");

    /// <summary>
    /// "$1" is empty for the second alternative, since its group takes no part in that match, so
    /// those blocks vanish entirely.
    /// </summary>
    private static string RemoveMsoConditionalComments(string html) =>
        MsoConditionalRegex().Replace(html, "$1");

    /// <summary>
    /// Whole "gte vml" conditional blocks are removed first; then only the bare &lt;![if ...]&gt;
    /// and &lt;![endif]&gt; markers are stripped, keeping the content between them.
    /// </summary>
    private static string RemoveVmlFallbacks(string html) =>
        RevealedEndifRegex().Replace(RevealedIfRegex().Replace(VmlConditionalRegex().Replace(html, ""), ""), "");

    /// <summary>
    /// A link tag is removed only when its entire rel value, quoted or not, is in
    /// SupportRelationships: rel="icon" is removed, rel="shortcut icon" stays. Links without rel
    /// are kept.
    /// </summary>
    private static string RemoveSupportLinks(string html) =>
        LinkRegex().Replace(html, match =>
        {
            var relMatch = RelAttributeRegex().Match(match.Value);
            if (!relMatch.Success) return match.Value;
            var rel = relMatch.Groups[2].Success ? relMatch.Groups[2].Value : relMatch.Groups[3].Value;
            return SupportRelationships.Contains(rel) ? "" : match.Value;
        });

    private static string RemoveExternalSvgUses(string html) =>
        UseRegex().Replace(html, match =>
        {
            var hrefMatch = HrefAttributeRegex().Match(match.Value);
            if (!hrefMatch.Success) return match.Value;
            var value = hrefMatch.Groups[2].Success ? hrefMatch.Groups[2].Value : hrefMatch.Groups[3].Value;
            return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith('/')
                ? ""
                : match.Value;
        });

    /// <summary>
    /// Compared ignoring case against the whole rel value, never against single tokens.
    /// </summary>
    private static readonly HashSet<string> SupportRelationships = new(StringComparer.OrdinalIgnoreCase)
    {
        "file-list", "edit-time-data", "theme-data", "themedata",
        "color-scheme-mapping", "colorschememapping", "ole-object",
        "modulepreload", "preconnect", "dns-prefetch", "alternate",
        "canonical", "icon", "apple-touch-icon", "manifest"
    };

    /// <summary>
    /// Group 1 is the attribute, group 2 the quote, and group 3 a lazy value ending at the same
    /// quote character.
    /// </summary>
    [GeneratedRegex("\\b(src|href|poster|data|xlink:href)\\s*=\\s*(['\"])(.*?)\\2", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlResourceRegex();

    /// <summary>
    /// Group 1 is an optional quote that must also close the value; group 2 stops at any quote or
    /// closing parenthesis.
    /// </summary>
    [GeneratedRegex("url\\(\\s*(['\"]?)([^'\")]+)\\1\\s*\\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CssResourceRegex();

    [GeneratedRegex("<script\\b[^>]*>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex ScriptRegex();

    [GeneratedRegex("<noscript\\b[^>]*>.*?</noscript>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex NoScriptRegex();

    /// <summary>
    /// The first alternative captures a "!mso" block's content in group 1; the second matches any
    /// other condition mentioning mso, up to the first endif.
    /// </summary>
    [GeneratedRegex("<!--\\s*\\[if\\s+!\\s*mso\\b[^\\]]*\\]><!-->(.*?)<!--<!\\[endif\\]-->|<!--\\s*\\[if[^\\]]*\\bmso\\b[^\\]]*\\]>.*?<!\\s*\\[endif\\]\\s*-->", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex MsoConditionalRegex();

    [GeneratedRegex("<!--\\s*\\[if\\s+gte\\s+vml\\b[^\\]]*\\]>.*?<!\\s*\\[endif\\]\\s*-->", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex VmlConditionalRegex();

    [GeneratedRegex("<!\\[if\\b[^\\]]*\\]>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex RevealedIfRegex();

    [GeneratedRegex("<!\\[endif\\]>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RevealedEndifRegex();

    [GeneratedRegex("<link\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex LinkRegex();

    /// <summary>
    /// Group 2 holds a quoted value and group 3 an unquoted one; callers use whichever group
    /// succeeded.
    /// </summary>
    [GeneratedRegex("\\brel\\s*=\\s*(?:(['\"])(.*?)\\1|([^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RelAttributeRegex();

    [GeneratedRegex("<use\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex UseRegex();

    /// <summary>
    /// Same group layout as RelAttributeRegex, and Match returns the first href or xlink:href in
    /// the tag.
    /// </summary>
    [GeneratedRegex("\\b(?:href|xlink:href)\\s*=\\s*(?:(['\"])(.*?)\\1|([^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HrefAttributeRegex();
}

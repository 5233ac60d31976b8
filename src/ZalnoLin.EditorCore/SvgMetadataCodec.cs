using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Reads and writes <see cref="DocumentMetadata"/> in an SVG document: the title and description
/// as the root's own <c>title</c> and <c>desc</c> children; author, keywords, date and copyright
/// as the Dublin Core <c>creator</c>, <c>subject</c>, <c>date</c> and <c>rights</c> elements in
/// its <c>metadata</c> child. Everything else in the document is left as found.
/// </summary>
public static class SvgMetadataCodec
{
    private const string DublinCoreNamespace = "http://purl.org/dc/elements/1.1/";

    private static readonly Regex RootRegex = new(@"<svg\b[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// The whitespace, comments, title, desc and metadata that open the root's content; each
    /// comment or element is one capture of "child". The first shape ends the run.
    /// </summary>
    private static readonly Regex HeadRegex = new(
        @"\G(?:\s+|(?<child><!--.*?-->|<(?<name>title|desc|metadata)\b[^>]*>.*?</\k<name>\s*>))*",
        RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex TagRegex = new(@"<[^>]*>", RegexOptions.Compiled);

    /// <summary>An element's name and its range, closing tag included.</summary>
    private sealed record Element(string Name, int Start, int End);

    private sealed record Head(int ContentStart, string RootTag, IReadOnlyList<Element> Children);

    public static DocumentMetadata Read(string svg)
    {
        if (HeadOf(svg) is not { } head)
        {
            return new DocumentMetadata();
        }

        var metadata = Child(head, "metadata");
        string DublinCore(string name) =>
            metadata is not null && DublinCoreElement(svg, metadata, name) is { } element ? ListText(svg, element) : "";
        return new DocumentMetadata
        {
            Title = Child(head, "title") is { } title ? Unescape(Inner(svg, title)).Trim() : "",
            Description = Child(head, "desc") is { } desc ? Unescape(Inner(svg, desc)).Trim() : "",
            Author = DublinCore("creator"),
            Keywords = DublinCore("subject"),
            Date = DublinCore("date"),
            Copyright = DublinCore("rights"),
        };
    }

    /// <summary>
    /// Present elements get the new text, absent ones with a value are added, and an empty value
    /// removes its element. Text without an svg root is returned as it is.
    /// </summary>
    public static string Write(DocumentMetadata metadata, string svg)
    {
        var root = RootRegex.Match(svg);
        if (!root.Success)
        {
            return svg;
        }

        if (root.Value.EndsWith("/>", StringComparison.Ordinal))
        {
            // A self-closing root has no room for children, so it is opened up first.
            if (metadata.IsEmpty)
            {
                return svg;
            }

            svg = svg.Remove(root.Index + root.Length - 2, 2).Insert(root.Index + root.Length - 2, "></svg>");
        }

        // Each step finds its places again in the text the step before produced.
        svg = WriteChild("title", metadata.Title, svg);
        svg = WriteChild("desc", metadata.Description, svg);
        svg = WriteDublinCore("creator", metadata.Author, svg);
        svg = WriteDublinCore("subject", metadata.Keywords, svg);
        svg = WriteDublinCore("date", metadata.Date, svg);
        svg = WriteDublinCore("rights", metadata.Copyright, svg);
        return svg;
    }

    private static string WriteChild(string name, string value, string svg)
    {
        var head = HeadOf(svg)!;
        if (Child(head, name) is { } existing)
        {
            return value.Length == 0 ? RemoveElement(svg, existing) : ReplaceInner(svg, existing, Escape(value));
        }

        if (value.Length == 0)
        {
            return svg;
        }

        // The title opens the root's content and the description follows it.
        var at = name == "desc" && Child(head, "title") is { } title ? title.End : head.ContentStart;
        return svg.Insert(at, NewlineOf(svg) + Indent(svg, head) + $"<{name}>{Escape(value)}</{name}>");
    }

    private static string WriteDublinCore(string name, string value, string svg)
    {
        var head = HeadOf(svg)!;
        var metadata = Child(head, "metadata");
        if (metadata is not null && DublinCoreElement(svg, metadata, name) is { } existing)
        {
            // An unchanged value keeps its markup, such as an agent or an rdf:Bag, as found.
            return value.Length == 0 ? RemoveElement(svg, existing)
                : ListText(svg, existing) == value ? svg
                : ReplaceInner(svg, existing, Escape(value));
        }

        if (value.Length == 0)
        {
            return svg;
        }

        var newline = NewlineOf(svg);
        var indent = Indent(svg, head);
        if (metadata is null)
        {
            // A new metadata element follows the root's other leading children and declares the
            // namespace for the elements it holds.
            var after = head.Children.Count > 0 ? head.Children[^1].End : head.ContentStart;
            return svg.Insert(after,
                $"{newline}{indent}<metadata xmlns:dc=\"{DublinCoreNamespace}\">{newline}{indent}{indent}"
                + $"<dc:{name}>{Escape(value)}</dc:{name}>{newline}{indent}</metadata>");
        }

        // An element added to an existing metadata declares the namespace itself unless the
        // metadata or the root already does, since an unbound prefix would break the document.
        var metadataTag = svg[metadata.Start..InnerStart(svg, metadata)];
        var declaration = $"xmlns:dc=\"{DublinCoreNamespace}\"";
        var element = metadataTag.Contains(declaration) || head.RootTag.Contains(declaration)
            ? $"<dc:{name}>{Escape(value)}</dc:{name}>"
            : $"<dc:{name} {declaration}>{Escape(value)}</dc:{name}>";
        // It goes in as the last child, on a line of its own before the closing tag's line.
        var close = InnerEnd(svg, metadata);
        var lineStart = close;
        while (lineStart > 0 && svg[lineStart - 1] is ' ' or '\t')
        {
            lineStart--;
        }

        return lineStart > 0 && svg[lineStart - 1] == '\n'
            ? svg.Insert(lineStart, indent + indent + element + newline)
            : svg.Insert(close, newline + indent + indent + element);
    }

    private static Head? HeadOf(string svg)
    {
        var root = RootRegex.Match(svg);
        if (!root.Success || root.Value.EndsWith("/>", StringComparison.Ordinal))
        {
            return null;
        }

        var contentStart = root.Index + root.Length;
        var children = HeadRegex.Match(svg, contentStart).Groups["child"].Captures
            .Select(capture => new Element(
                Regex.Match(capture.Value, @"^<(\w+)").Groups[1].Value, capture.Index, capture.Index + capture.Length))
            .ToList();
        return new Head(contentStart, root.Value, children);
    }

    private static Element? Child(Head head, string name) => head.Children.FirstOrDefault(child => child.Name == name);

    private static Element? DublinCoreElement(string svg, Element metadata, string name)
    {
        var match = new Regex($@"<dc:{name}\b[^>]*>.*?</dc:{name}\s*>", RegexOptions.Singleline)
            .Match(svg, metadata.Start, metadata.End - metadata.Start);
        return match.Success ? new Element(name, match.Index, match.Index + match.Length) : null;
    }

    private static int InnerStart(string svg, Element element) => svg.IndexOf('>', element.Start) + 1;

    private static int InnerEnd(string svg, Element element) =>
        svg.LastIndexOf("</", element.End - 1, element.End - element.Start, StringComparison.Ordinal);

    private static string Inner(string svg, Element element) => svg[InnerStart(svg, element)..InnerEnd(svg, element)];

    /// <summary>
    /// The element's text with nested markup taken out; separate pieces, such as the items of an
    /// rdf:Bag or the agent's name in a creator, are joined with ", ".
    /// </summary>
    private static string ListText(string svg, Element element) => string.Join(", ",
        TagRegex.Replace(Inner(svg, element), "\n")
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(Unescape));

    /// <summary>Keeps the element's own tags, so its attributes survive.</summary>
    private static string ReplaceInner(string svg, Element element, string text)
    {
        var start = InnerStart(svg, element);
        return svg.Remove(start, InnerEnd(svg, element) - start).Insert(start, text);
    }

    /// <summary>Takes the element's whole line when it stands on a line of its own.</summary>
    private static string RemoveElement(string svg, Element element)
    {
        var start = element.Start;
        while (start > 0 && svg[start - 1] is ' ' or '\t')
        {
            start--;
        }

        var end = element.End;
        while (end < svg.Length && svg[end] is ' ' or '\t')
        {
            end++;
        }

        if (start > 0 && svg[start - 1] == '\n')
        {
            start -= start > 1 && svg[start - 2] == '\r' ? 2 : 1;
        }
        else if (end < svg.Length && svg[end] is '\r' or '\n')
        {
            end += svg[end] == '\r' && end + 1 < svg.Length && svg[end + 1] == '\n' ? 2 : 1;
        }

        return svg.Remove(start, end - start);
    }

    /// <summary>The indentation of the root's first child line, or two spaces.</summary>
    private static string Indent(string svg, Head head)
    {
        var match = Regex.Match(svg[head.ContentStart..], @"^\r?\n([ \t]+)");
        return match.Success ? match.Groups[1].Value : "  ";
    }

    private static string NewlineOf(string text)
    {
        var lf = text.IndexOf('\n');
        return lf > 0 && text[lf - 1] == '\r' ? "\r\n" : "\n";
    }

    private static string Escape(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>"&amp;amp;" is decoded last, so "&amp;amp;lt;" reads as "&amp;lt;".</summary>
    private static string Unescape(string value) => value
        .Replace("&lt;", "<")
        .Replace("&gt;", ">")
        .Replace("&quot;", "\"")
        .Replace("&apos;", "'")
        .Replace("&#39;", "'")
        .Replace("&amp;", "&");
}

using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Spans the editor treats as single units: markdown and HTML images,
/// inline SVG elements and Mermaid or SVG fences.
/// </summary>
public static partial class AtomicSourceConstruct
{
    /// <summary>
    /// How far the window reaches past the offset on the side away from the
    /// construct, whose own side can be any length.
    /// </summary>
    private const int WindowReach = 8192;

    /// <summary>The four constructs, in one list.</summary>
    private static readonly Regex[] Patterns =
    [
        // "mermaid" or "svg" only; other fence tags are ordinary code blocks.
        DiagramFenceRegex(),
        SvgRegex(),
        HtmlImageRegex(),
        MarkdownImageRegex(),
    ];

    /// <summary>
    /// The atomic span adjacent to <paramref name="offset"/> in the
    /// document, as (start, length). <see cref="AtomicDirection.Forward"/>
    /// pairs the probe with the span's start, allowing only whitespace
    /// between; <see cref="AtomicDirection.Backward"/> with its end,
    /// directly.
    /// </summary>
    public static (int Start, int Length)? SpanAdjacentTo(int offset, string source, AtomicDirection direction)
    {
        ArgumentNullException.ThrowIfNull(source);
        // An offset outside the document returns null instead of throwing.
        if (offset < 0 || offset > source.Length)
        {
            return null;
        }

        // Looking forward, at most one blank line's worth of whitespace is
        // skipped to find the construct.
        var probe = offset;
        // Before any regex work, a caret not directly after '>', ')' or '`' is rejected.
        if (direction == AtomicDirection.Backward)
        {
            // Preceded directly by a tag close, parenthesis or backtick.
            if (offset == 0 || !IsCloser(source[offset - 1]))
            {
                return null;
            }
        }
        else
        {
            // Followed, across a single separator, by a tag open or fence.
            if (offset >= source.Length)
            {
                return null;
            }

            // If more than two newlines follow, the original offset comes back; that character is
            // whitespace, so the opener test below fails.
            probe = AfterBlockSeparator(offset, source);
            // '<' opens svg and img, '!' a Markdown image, '`' a fence.
            if (probe >= source.Length || !IsOpener(source[probe]))
            {
                return null;
            }
        }

        // The window runs to the document's edge on the construct's side, so a
        // long image or SVG is never cut, and WindowReach past the offset on the other.
        var windowStart = direction == AtomicDirection.Backward ? 0 : Math.Max(0, offset - WindowReach);
        var windowEnd = direction == AtomicDirection.Backward ? Math.Min(source.Length, offset + WindowReach) : source.Length;
        var window = source[windowStart..windowEnd];

        // Patterns are tried in array order, and the first qualifying match is returned.
        foreach (var pattern in Patterns)
        {
            foreach (Match match in pattern.Matches(window))
            {
                var start = windowStart + match.Index;
                var end = start + match.Length;
                // The character that must lie inside the match: the one before the caret when
                // looking left, the first one past the separator when looking right.
                var probed = direction == AtomicDirection.Backward ? offset - 1 : probe;
                if (probed < start || probed >= end)
                {
                    continue;
                }

                // Containing the probe is not enough; the span's edge must sit exactly at the
                // caret or probe.
                if (direction == AtomicDirection.Backward ? offset == end : probe == start)
                {
                    // Looking right, the span starts at the caret, so skipped whitespace is
                    // deleted too: offset 10, probe 12, end 30 gives (10, 20).
                    return direction == AtomicDirection.Backward
                        ? (start, end - start)
                        : (offset, end - offset);
                }
            }
        }

        return null;
    }

    private static bool IsCloser(char value) => value is '>' or ')' or '`';

    private static bool IsOpener(char value) => value is '<' or '!' or '`';

    /// <summary>
    /// Skips space, tab, carriage return and newline forward from
    /// <paramref name="offset"/>, allowing at most two newlines in total;
    /// past that, <paramref name="offset"/> is returned unchanged.
    /// </summary>
    private static int AfterBlockSeparator(int offset, string source)
    {
        // Two newlines allow one blank line: from 0 in "\n\n![a](b)" this returns 2. Trailing
        // whitespace alone returns source.Length.
        var position = offset;
        var newlines = 0;
        while (position < source.Length)
        {
            var character = source[position];
            if (character == '\n')
            {
                newlines++;
                if (newlines > 2)
                {
                    return offset;
                }
            }
            else if (character is not (' ' or '\t' or '\r'))
            {
                break;
            }

            position++;
        }

        return position;
    }

    /// <summary>
    /// Multiline makes ^ and $ line anchors; the lazy body ends at the first closing fence line. \b
    /// rejects tags such as "svgx".
    /// </summary>
    [GeneratedRegex(
        @"^[ \t]*```[ \t]*(?:mermaid|svg)\b[\s\S]*?^[ \t]*```[ \t]*(?=\r?$)",
        RegexOptions.CultureInvariant | RegexOptions.Multiline)]
    private static partial Regex DiagramFenceRegex();

    /// <summary>
    /// Singleline lets . cross newlines; the lazy body stops at the first &lt;/svg&gt;, so nested
    /// svg ends at the inner close.
    /// </summary>
    [GeneratedRegex(@"<svg\b[^>]*>.*?</svg>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SvgRegex();

    [GeneratedRegex(@"<img\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HtmlImageRegex();

    /// <summary>
    /// Alt text cannot contain ']' and the URL cannot contain ')'.
    /// </summary>
    [GeneratedRegex(@"!\[[^\]]*\]\([^)]*\)", RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownImageRegex();
}

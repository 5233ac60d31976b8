using System.Net;
using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Finds Mermaid source text in an exact editor block. Returns null unless the whole
/// block itself is Mermaid source or HTML produced for a Mermaid diagram.
/// </summary>
public static partial class MermaidExport
{
    /// <summary>
    /// Tries three forms in a fixed order: a whole Markdown fence, then a single `pre` or `div`
    /// element with a mermaid class, then bare source. The first form that matches decides the
    /// result. A null block throws; an empty or all-whitespace block returns null.
    /// </summary>
    public static string? SourceFromExactBlock(string block)
    {
        ArgumentNullException.ThrowIfNull(block);

        var trimmed = block.Trim();
        if (trimmed.Length == 0)
            return null;

        // Markdown fences are accepted only as the entire selected block.
        var fenced = MarkdownFenceSource(trimmed);
        if (!string.IsNullOrWhiteSpace(fenced))
            return fenced.Trim();

        // The rendered preview uses `<pre class="mermaid">`; code-specific containers can also
        // expose one nested `<code>` element containing HTML-encoded Mermaid source.
        var htmlElement = HtmlElementRegex().Match(trimmed);
        if (htmlElement.Success && HasMermaidClass(htmlElement.Groups[2].Value))
        {
            var inner = htmlElement.Groups[3].Value.Trim();
            if (inner.StartsWith("<code>", StringComparison.OrdinalIgnoreCase)
                && inner.EndsWith("</code>", StringComparison.OrdinalIgnoreCase))
                inner = inner[6..^7].Trim();

            // Decoding runs after unwrapping, so an encoded `&lt;code&gt;` in the source cannot be
            // mistaken for the wrapper tag.
            inner = WebUtility.HtmlDecode(inner).Trim();
            return inner.Length == 0 ? null : inner;
        }

        // Never interpret a wrapper as Mermaid, and do not accept arbitrary prose here.
        var lines = trimmed.Split('\n');
        // Any fence line here means the block is not one Mermaid fence, for example a fence in
        // another language or a fence with trailing text. A leading '<' means HTML that failed the
        // element check.
        if (lines.Any(static line => line.TrimStart().StartsWith("```", StringComparison.Ordinal)
                                     || line.TrimStart().StartsWith("~~~", StringComparison.Ordinal))
            || trimmed.StartsWith('<'))
            return null;

        return LooksLikeMermaid(trimmed) ? trimmed : null;
    }

    private static string? MarkdownFenceSource(string block)
    {
        // CRLF and lone CR are normalised to LF, so the fence lines compare without a trailing
        // '\r'.
        var lines = block.Replace("\r\n", "\n", StringComparison.Ordinal)
                         .Replace('\r', '\n')
                         .Split('\n');
        // Needs an opener, at least one content line and a closer. A fence with nothing between
        // its two lines returns null.
        if (lines.Length < 3)
            return null;

        var open = lines[0].Trim();
        if (open.Length < 3 || open[0] is not ('`' or '~'))
            return null;

        var marker = open[0];
        // For "````mermaid" this counts 4. The closer must then be four or more of the same
        // character and nothing else.
        var markerCount = open.TakeWhile(character => character == marker).Count();
        if (markerCount < 3)
            return null;

        var language = open[markerCount..].Trim();
        if (!language.Equals("mermaid", StringComparison.OrdinalIgnoreCase)
            && !language.Equals("mmd", StringComparison.OrdinalIgnoreCase))
            return null;

        var closing = lines[^1].Trim();
        if (closing.Length < markerCount || closing.Any(character => character != marker))
            return null;

        return string.Join('\n', lines[1..^1]);
    }

    private static bool HasMermaidClass(string attributes)
    {
        var match = ClassRegex().Match(attributes);
        if (!match.Success)
            return false;

        // Group 1 holds a double-quoted value and group 2 a single-quoted one; exactly one of them
        // succeeds.
        var value = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        // Classes are matched as whole whitespace-separated tokens, so "mermaid-diagram" alone
        // does not count.
        return value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Contains("mermaid", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parameter-free heuristic: skip blank lines, comments, Mermaid front matter, and
    /// init directives until the first Mermaid line. Accept only a line that starts a known
    /// Mermaid diagram family (followed by a space or line end); this avoids unrelated text.
    /// </summary>
    private static bool LooksLikeMermaid(string source)
    {
        var lines = source.Replace("\r\n", "\n", StringComparison.Ordinal)
                          .Replace('\r', '\n')
                          .Split('\n');
        var first = 0;

        // Mermaid front matter is between `---` and `---`.
        if (lines.Length > 1 && lines[0].Trim() == "---")
        {
            for (var index = 1; index < lines.Length; index++)
            {
                var line = lines[index].Trim();
                if (line is "---" or "...")
                {
                    first = index + 1;
                    break;
                }
            }
        }

        var insideDirective = false;
        for (var index = first; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (insideDirective)
            {
                // A directive spanning several lines is skipped up to and including the line that
                // contains "}%%".
                if (line.Contains("}%%", StringComparison.Ordinal))
                    insideDirective = false;
                continue;
            }

            if (line.Length == 0 || line == "---")
                continue;

            if (line.StartsWith("%%", StringComparison.Ordinal))
            {
                if (line.StartsWith("%%{", StringComparison.Ordinal)
                    && !line.Contains("}%%", StringComparison.Ordinal))
                    insideDirective = true;
                continue;
            }

            // Only the first meaningful line is judged; nothing after it is examined.
            return OpensWithDiagramKeyword(line);
        }

        return false;
    }

    /// <summary>True when the line starts one Mermaid diagram family, optionally with its
    /// end-of-line arguments. Keeps the keyword list (and the comment-stripping / first-keyword
    /// parsing) in one place instead of one `Regex.IsMatch` field per family.</summary>
    private static bool OpensWithDiagramKeyword(string line)
    {
        // Lowercasing matches the all-lowercase keyword sets, so "sequenceDiagram" becomes
        // "sequencediagram".
        var normalized = line.ToLowerInvariant();
        var comment = normalized.IndexOf("%%", StringComparison.Ordinal);
        if (comment >= 0)
            normalized = normalized[..comment];

        // ':' and ';' act as separators, so "graph LR;" yields the tokens "graph" and "lr".
        var tokens = normalized.Replace(':', ' ').Replace(';', ' ')
                              .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0 || !DiagramKeywords.Contains(tokens[0]))
            return false;

        var rest = tokens.AsSpan(1);
        return tokens[0] switch
        {
            // Mermaid accepts only a direction after graph/flowchart/gitGraph.
            "graph" or "flowchart" or "gitgraph" => rest.Length == 0
                || (rest.Length == 1 && FlowDirections.Contains(rest[0])),
            // `pie showData` is Mermaid's data-display flag, which may be followed by a
            // title. Any other argument must start a title, so a topic such as
            // "Pie Revenue Mix 2026" remains non-Mermaid.
            "pie" => (rest.Length > 0 && rest[0] == "showdata" ? 1 : 0) is var skipped
                && (skipped == rest.Length || rest[skipped] == "title"),
            "xychart-beta" => rest.Length == 0
                || rest.Length == 1 && rest[0] is "horizontal" or "vertical",
            _ => rest.Length == 0,
        };
    }

    private static readonly HashSet<string> DiagramKeywords = new(StringComparer.Ordinal)
    {
        "graph", "flowchart", "sequencediagram", "classdiagram", "classdiagram-v2",
        "statediagram", "statediagram-v2", "erdiagram", "journey", "gantt", "pie",
        "mindmap", "timeline", "gitgraph", "requirementdiagram", "quadrantchart",
        "xychart-beta", "block-beta",
    };

    private static readonly HashSet<string> FlowDirections = new(StringComparer.Ordinal)
    {
        "td", "tb", "bt", "rl", "lr",
    };

    /// <summary>
    /// \A and \z make the element span the whole block, and \1 forces the same closing tag.
    /// Singleline lets the content span lines, and the content holds no closing tag, so a block of
    /// two elements fails.
    /// </summary>
    [GeneratedRegex(@"\A<(pre|div)\b([^>]*)>((?:(?!</\1>).)*)</\1>\z",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HtmlElementRegex();

    [GeneratedRegex(@"\bclass\s*=\s*(?:""([^""]*)""|'([^']*)')",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ClassRegex();
}

/*
 * Maps between a source document and the plain text a reader sees once it is rendered as Markdown,
 * HTML or literal text. The constructor projects the source into units, each pairing one visible
 * character with the source range it came from, then collapses whitespace; Text holds those
 * characters in order, so Text index i is unit i. SourceRange turns a rendered selection, with its
 * context and relative position, back into a source range, and RenderedSelection builds such a
 * selection from a source range. Markdown projection runs the HTML projection first and then
 * strips Markdown syntax from the resulting units.
 */
namespace ZalnoLin.Interop;

/// <summary>
/// Ratio is the selection start's position among the rendered units, from 0 to 1, and Prefix and
/// Suffix are rendered context around the selection, which RenderedSelection limits to 80 units
/// each.
/// </summary>
public readonly record struct RenderedTextSelection(
    string Text,
    string Prefix,
    string Suffix,
    double Ratio);

public sealed class RenderedSourceMapper
{
    /// <summary>
    /// Dropped wherever they appear in Markdown; a ']' directly followed by '(' is handled earlier,
    /// together with the link target.
    /// </summary>
    private static readonly HashSet<char> MarkdownSyntax = ['!', '*', '_', '`', '[', ']'];

    /// <summary>
    /// Each of these tags renders as one space unit covering the whole tag, so text in adjacent
    /// blocks stays separated; any other tag renders nothing.
    /// </summary>
    private static readonly HashSet<string> BlockHtmlTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "address", "article", "aside", "blockquote", "br", "div", "dl",
        "fieldset", "figcaption", "figure", "footer", "form", "h1", "h2", "h3", "h4",
        "h5", "h6", "header", "hr", "li", "main", "nav", "ol", "p", "pre", "section",
        "table", "td", "th", "tr", "ul",
    };

    private readonly int sourceLength;

    /// <summary>
    /// Each unit is one rendered character, so units.Count equals Text.Length and a match index in
    /// Text is also a unit index.
    /// </summary>
    private readonly IReadOnlyList<Unit> units;

    public RenderedSourceMapper(string source, RenderMode mode)
    {
        ArgumentNullException.ThrowIfNull(source);
        sourceLength = source.Length;
        IReadOnlyList<Unit> raw = mode switch
        {
            RenderMode.Markdown => ProjectMarkdown(source),
            RenderMode.Html => ProjectHtml(source),
            _ => LiteralUnits(source),
        };

        // Normalization runs after projection so that spaces produced by block tags merge with the
        // real whitespace around them.
        units = Normalize(raw);
        Text = UnitsToString(units);
    }

    public string Text { get; }

    public SourceTextRange SourceRange(RenderedTextSelection rendered)
    {
        if (units.Count == 0) return new SourceTextRange(0, 0);

        string renderedText = NormalizeString(rendered.Text);
        string prefix = TakeLast(NormalizeString(rendered.Prefix), 80);
        string suffix = TakeFirst(NormalizeString(rendered.Suffix), 80);
        // The expected unit index breaks ties between repeated matches; for example, Ratio 0.5
        // with 101 units gives round(0.5 * 100) = 50.
        int expected = (int)Math.Round(Math.Clamp(rendered.Ratio, 0, 1) * Math.Max(0, units.Count - 1));

        // Matching tries the selected text first, then the suffix, then the prefix, and finally
        // falls back to the position given by Ratio alone.
        if (renderedText.Length > 0)
        {
            int? match = NearestOccurrence(Text, renderedText, expected);
            if (match is not null) return SourceRangeForProjectedRange(match.Value, renderedText.Length);
        }

        if (suffix.Length > 0)
        {
            int? match = NearestOccurrence(Text, suffix, expected);
            // A suffix match gives a caret just before the source of the suffix's first unit.
            if (match is not null) return new SourceTextRange(units[match.Value].SourceRange.Start, 0);
        }

        if (prefix.Length > 0)
        {
            int? match = NearestOccurrence(Text, prefix, expected);
            if (match is not null)
            {
                // A prefix match gives a caret just after the source end of the prefix's last
                // unit.
                int insertion = Math.Min(units.Count, match.Value + prefix.Length);
                return new SourceTextRange(Math.Min(insertion > 0 ? End(units[insertion - 1].SourceRange) : 0, sourceLength), 0);
            }
        }

        Unit nearestUnit = units[Math.Min(expected, units.Count - 1)];
        return new SourceTextRange(Math.Min(nearestUnit.SourceRange.Start, sourceLength), 0);
    }

    public RenderedTextSelection RenderedSelection(SourceTextRange sourceRange)
    {
        if (units.Count == 0) return new RenderedTextSelection("", "", "", 0);

        int location = Math.Clamp(sourceRange.Start, 0, sourceLength);
        int selectedEnd = Math.Clamp(location + Math.Max(0, sourceRange.Length), location, sourceLength);

        // The first unit whose source range ends after the location; a location inside a
        // multi-character entity or block tag therefore maps to that unit.
        int start = FindIndex(unit => End(unit.SourceRange) > location);
        if (start < 0) start = units.Count;
        int end = start;

        // For a real selection, every unit starting before the selected source end is included, so
        // partly covered units count as selected.
        if (sourceRange.Length > 0)
        {
            while (end < units.Count && units[end].SourceRange.Start < selectedEnd) end++;
        }
        else
        {
            // A caret maps to the first unit starting at or after it, or past the last unit, and
            // selects no text.
            int insertion = FindIndex(unit => unit.SourceRange.Start >= location);
            start = insertion >= 0 ? insertion : units.Count;
            end = start;
        }

        string selected = start < end ? UnitsToString(units.Skip(start).Take(end - start)) : "";
        // The 80-unit context window matches the 80 characters SourceRange keeps when it trims a
        // prefix or suffix.
        int prefixStart = Math.Max(0, start - 80);
        int suffixEnd = Math.Min(units.Count, end + 80);
        string prefix = UnitsToString(units.Skip(prefixStart).Take(start - prefixStart));
        string suffix = UnitsToString(units.Skip(end).Take(suffixEnd - end));
        // Ratio is the inverse of SourceRange's expected index; with 11 units and start 5 it is 5
        // / 10 = 0.5, which maps back to unit 5.
        double ratio = units.Count > 1 ? Math.Min(1, (double)start / (units.Count - 1)) : 0;
        return new RenderedTextSelection(selected, prefix, suffix, ratio);
    }

    private SourceTextRange SourceRangeForProjectedRange(int start, int length)
    {
        // An empty range or one past the last unit is placed at the end of the source.
        if (length <= 0 || start >= units.Count) return new SourceTextRange(sourceLength, 0);
        int last = Math.Min(units.Count - 1, start + length - 1);
        int sourceStart = units[start].SourceRange.Start;
        int sourceEnd = End(units[last].SourceRange);
        return new SourceTextRange(sourceStart, Math.Max(0, sourceEnd - sourceStart));
    }

    private static IReadOnlyList<Unit> ProjectHtml(string source)
    {
        List<Unit> result = [];
        int index = 0;
        string? ignoredRawTag = null;
        while (index < source.Length)
        {
            if (source[index] == '<')
            {
                // An unterminated comment is not skipped; its '<' then goes through tag parsing
                // below like any other.
                if (source.AsSpan(index).StartsWith("<!--".AsSpan(), StringComparison.Ordinal))
                {
                    int commentEnd = source.IndexOf("-->", index + 4, StringComparison.Ordinal);
                    if (commentEnd >= 0)
                    {
                        index = commentEnd + 3;
                        continue;
                    }
                }

                // Without a closing '>' the '<' is not a tag and is kept as a literal character.
                int tagEnd = TagEnd(source, index);
                if (tagEnd >= 0)
                {
                    string tag = source[(index + 1)..tagEnd];
                    string name = HtmlTagName(tag);
                    bool closing = tag.TrimStart().StartsWith("/", StringComparison.Ordinal);
                    // A script or style opening tag suppresses all text until a closing script or
                    // style tag.
                    if (name is "script" or "style") ignoredRawTag = closing ? null : name;
                    if (ignoredRawTag is null && BlockHtmlTags.Contains(name))
                        result.Add(new Unit(' ', new SourceTextRange(index, tagEnd - index + 1)));
                    index = tagEnd + 1;
                    continue;
                }
            }

            if (ignoredRawTag is not null)
            {
                index++;
                continue;
            }

            if (source[index] == '&')
            {
                (string Value, SourceTextRange Range)? decoded = DecodeEntity(source, index);
                if (decoded is not null)
                {
                    // Each decoded character maps to the whole entity, e.g. "&amp;" gives '&' with
                    // source length 5.
                    Append(decoded.Value.Value, decoded.Value.Range, result);
                    index = decoded.Value.Range.Start + decoded.Value.Range.Length;
                    continue;
                }
            }

            result.Add(new Unit(source[index], new SourceTextRange(index, 1)));
            index++;
        }

        return result;
    }

    private static IReadOnlyList<Unit> ProjectMarkdown(string source)
    {
        IReadOnlyList<Unit> html = ProjectHtml(source);
        List<Unit> result = [];
        bool atLineStart = true;
        int index = 0;
        while (index < html.Count)
        {
            Unit unit = html[index];
            char value = unit.Value;

            // At a line start, leading spaces and tabs are skipped before checking for a code
            // fence or a line marker.
            if (atLineStart)
            {
                int prefixIndex = index;
                while (prefixIndex < html.Count && html[prefixIndex].Value is '\t' or ' ') prefixIndex++;
                // A fence line of three backticks or tildes is dropped up to, but not including,
                // its newline, which is then kept and starts the next line.
                if (HasFence(prefixIndex, html))
                {
                    while (prefixIndex < html.Count && html[prefixIndex].Value != '\n') prefixIndex++;
                    index = prefixIndex;
                    atLineStart = false;
                    continue;
                }
                int markerIndex = SkipMarkdownLinePrefix(prefixIndex, html);
                // This also holds when only indentation was skipped, so leading indentation is
                // removed even without a marker.
                if (markerIndex != index)
                {
                    index = markerIndex;
                    atLineStart = false;
                    continue;
                }
            }

            // A link or image target, from "](" through its matching ")", is dropped with nested
            // parentheses counted; if unbalanced, the rest of the text is dropped.
            if (value == ']' && index + 1 < html.Count && html[index + 1].Value == '(')
            {
                index += 2;
                int depth = 1;
                while (index < html.Count && depth > 0)
                {
                    if (html[index].Value == '(') depth++;
                    if (html[index].Value == ')') depth--;
                    index++;
                }
                continue;
            }

            if (MarkdownSyntax.Contains(value)) { index++; continue; }

            result.Add(unit);
            // Skipped syntax characters leave this flag unchanged, so a line that opens with '*'
            // is still checked for a line prefix at its next character.
            atLineStart = value is '\n' or '\r';
            index++;
        }

        return result;
    }

    /// <summary>
    /// Returns the index just past a heading ("## "), quote ("&gt; " or "&gt;"), bullet ("- ", "*
    /// ", "+ ") or ordered-list ("12. ") marker, or start when none matches.
    /// </summary>
    private static int SkipMarkdownLinePrefix(int start, IReadOnlyList<Unit> units)
    {
        int index = start;
        while (index < units.Count && units[index].Value == '#') index++;
        if (index > start && index < units.Count && units[index].Value == ' ') return index + 1;
        if (index < units.Count && units[index].Value == '>') return index + (index + 1 < units.Count && units[index + 1].Value == ' ' ? 2 : 1);
        if (index + 1 < units.Count && units[index].Value is '-' or '*' or '+' && units[index + 1].Value == ' ') return index + 2;
        int digitStart = index;
        while (index < units.Count && char.IsAsciiDigit(units[index].Value)) index++;
        if (index > digitStart && index + 1 < units.Count && units[index].Value == '.' && units[index + 1].Value == ' ') return index + 2;
        return start;
    }

    private static bool HasFence(int index, IReadOnlyList<Unit> units)
        => index + 2 < units.Count && units[index].Value is '`' or '~' && units[index + 1].Value == units[index].Value && units[index + 2].Value == units[index].Value;

    /// <summary>
    /// Searches at most 16 characters for the ';', and returns null when HtmlDecode leaves the text
    /// unchanged, so an unknown entity stays literal.
    /// </summary>
    private static (string Value, SourceTextRange Range)? DecodeEntity(string source, int index)
    {
        int end = source.IndexOf(';', index, Math.Min(16, source.Length - index));
        if (end < 0) return null;
        string raw = source[index..(end + 1)];
        string decoded = System.Net.WebUtility.HtmlDecode(raw);
        return decoded == raw ? null : (decoded, new SourceTextRange(index, raw.Length));
    }

    /// <summary>
    /// Returns the index of the first '&gt;' after start that is outside a single- or double-quoted
    /// attribute value, or -1 if none exists.
    /// </summary>
    private static int TagEnd(string source, int start)
    {
        char? quote = null;
        for (int index = start + 1; index < source.Length; index++)
        {
            char value = source[index];
            if (quote is { } active)
            {
                if (value == active) quote = null;
                continue;
            }
            if (value is '"' or '\'') quote = value;
            else if (value == '>') return index;
        }
        return -1;
    }

    /// <summary>
    /// For example, " /DIV class=x" gives "div" and "br/" gives "br"; a tag starting with '!' gives
    /// an empty name.
    /// </summary>
    private static string HtmlTagName(string tag)
        => new string([.. tag.Trim().Trim('/').TakeWhile(char.IsLetterOrDigit)]).ToLowerInvariant();

    private static IReadOnlyList<Unit> LiteralUnits(string source)
        => [.. source.Select((value, index) => new Unit(value, new SourceTextRange(index, 1)))];

    private static void Append(string value, SourceTextRange range, ICollection<Unit> result)
    {
        foreach (char unit in value) result.Add(new Unit(unit, range));
    }

    /// <summary>
    /// Each whitespace run, including no-break spaces, becomes one space unit spanning the union of
    /// its sources, and runs at the start or end are dropped; "a \n b" gives 'a', a space covering
    /// source 1 to 4, and 'b'.
    /// </summary>
    private static IReadOnlyList<Unit> Normalize(IReadOnlyList<Unit> source)
    {
        List<Unit> result = [];
        SourceTextRange? pendingWhitespace = null;
        foreach (Unit unit in source)
        {
            if (char.IsWhiteSpace(unit.Value) || unit.Value == '\u00A0')
            {
                pendingWhitespace = pendingWhitespace is { } current ? Union(current, unit.SourceRange) : unit.SourceRange;
                continue;
            }

            if (pendingWhitespace is { } whitespace && result.Count > 0)
                result.Add(new Unit(' ', whitespace));
            pendingWhitespace = null;
            result.Add(unit);
        }

        return result;
    }

    private static SourceTextRange Union(SourceTextRange left, SourceTextRange right)
    {
        int start = Math.Min(left.Start, right.Start);
        int end = Math.Max(End(left), End(right));
        return new SourceTextRange(start, end - start);
    }

    /// <summary>
    /// Selection strings are collapsed the same way as the rendered units so they can match Text.
    /// </summary>
    private static string NormalizeString(string? value)
        => System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// Case-insensitive search for the occurrence closest to expected; ties keep the earlier one,
    /// and after each hit the search resumes past it, so overlapping occurrences are skipped.
    /// </summary>
    private static int? NearestOccurrence(string haystack, string needle, int expected)
    {
        int? best = null;
        int bestDistance = int.MaxValue;
        int search = 0;
        while (search <= haystack.Length)
        {
            int index = haystack.IndexOf(needle, search, StringComparison.OrdinalIgnoreCase);
            if (index < 0) break;
            int distance = Math.Abs(index - expected);
            if (distance < bestDistance) { best = index; bestDistance = distance; }
            search = index + Math.Max(1, needle.Length);
        }
        return best;
    }

    private int FindIndex(Func<Unit, bool> predicate)
    {
        for (int i = 0; i < units.Count; i++) if (predicate(units[i])) return i;
        return -1;
    }

    private static int End(SourceTextRange range) => range.Start + range.Length;

    private static string UnitsToString(IEnumerable<Unit> source)
        => new([.. source.Select(unit => unit.Value)]);

    private static string TakeFirst(string value, int count) => value.Length <= count ? value : value[..count];

    private static string TakeLast(string value, int count) => value.Length <= count ? value : value[^count..];

    private readonly record struct Unit(char Value, SourceTextRange SourceRange);
}

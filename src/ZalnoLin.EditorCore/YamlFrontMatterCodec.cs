using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Reads and writes the YAML front-matter block at the very top of a document buffer.
/// </summary>
/// <remarks>
/// The front matter holds six named fields (title, author, description, keywords, date,
/// copyright) inside a fenced block.
///
/// The block is split into top-level entries line by line. <see cref="Write"/> rewrites the known six fields
/// and leaves every other key, comment and blank line exactly as the author typed it. Bracketed and block list
/// forms are accepted on the way in; a value is written back as a plain or double-quoted scalar, and a list of
/// two or more values as a flow sequence (see <see cref="SetList"/>).
/// </remarks>
public static class YamlFrontMatterCodec
{
    private const string TitleKey = "title";

    private const string AuthorKey = "author";

    private const string DescriptionKey = "description";

    private const string KeywordsKey = "keywords";

    private const string DateKey = "date";

    private const string CopyrightKey = "copyright";

    private static readonly Regex FenceRegex =
        new(@"^(---|\.\.\.)[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly HashSet<char> YamlReserved =
        [ '#', ':', '{', '}', '[', ']', ',', '&', '*', '!', '|', '>', '\'', '"', '%', '@', '`' ];

    private static readonly HashSet<string> YamlBooleanish =
        new(["true", "false", "yes", "no", "on", "off", "null", "~"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The line break <paramref name="text"/> uses: <c>\r\n</c> when its first line ends in one, else <c>\n</c>.
    /// </summary>
    private static string NewlineOf(string text)
    {
        var first = text.IndexOf('\n');
        // A '\n' at index 0 has no preceding character, so it is treated as LF. Text with no
        // newline at all also falls back to "\n".
        return first > 0 && text[first - 1] == '\r' ? "\r\n" : "\n";
    }

    // ============================================================
    //  Range
    // ============================================================

    /// <summary>
    /// Returns the range of <paramref name="text"/> the front-matter block occupies, running from
    /// the opening <c>---</c> through the line after the closing fence, or <c>null</c> when the
    /// text carries no block — or only what parses as a horizontal rule.
    /// </summary>
    /// <remarks>
    /// <c>---</c> is also a Markdown horizontal rule, so a fence pair whose body holds no mapping
    /// key line — a heading, a paragraph, an ordinary list — is two rules framing ordinary prose,
    /// not a block.
    /// </remarks>
    public static (int Start, int Length)? FrontMatterRange(string text)
    {
        var open = OpeningFenceLength(text);
        // Defensive only: an opening fence length can never exceed the text it matched in.
        if (open is null || open.Value > text.Length)
        {
            return null;
        }

        // The search starts after the opening fence, so the opening "---" cannot match as its own
        // closer. A "..." closer is also accepted, as YAML allows.
        var fence = FenceRegex.Match(text, open.Value);
        if (!fence.Success)
        {
            return null;
        }

        // A fence pair counts as front matter only if some body line parses as a key. "---\n#
        // Heading\n---" is therefore two rules, not a block.
        if (!BodyLooksLikeYaml(text[open.Value..fence.Index]))
        {
            return null;
        }

        var end = fence.Index + fence.Length;
        // The range swallows the closing fence's line break, whether CRLF or LF. Removing it
        // therefore leaves no empty first line.
        if (end < text.Length && text[end] == '\r')
        {
            end++;
        }

        if (end < text.Length && text[end] == '\n')
        {
            end++;
        }

        return (0, end);
    }

    /// <summary>
    /// Length of the opening fence line in <paramref name="text"/> — <c>5</c> for <c>---\r\n</c>,
    /// <c>4</c> for <c>---\n</c> — or <c>null</c> when the text does not open with one.
    /// </summary>
    private static int? OpeningFenceLength(string text)
    {
        if (text.StartsWith("---\r\n", StringComparison.Ordinal))
        {
            return "---\r\n".Length;
        }

        return text.StartsWith("---\n", StringComparison.Ordinal) ? "---\n".Length : null;
    }

    /// <summary>
    /// Whether any line of the text between the fences opens a top-level mapping entry
    /// (see <see cref="ParseKey"/>).
    /// </summary>
    private static bool BodyLooksLikeYaml(string body) => body.Split('\n').Any(line => ParseKey(line) is not null);

    // ============================================================
    //  Properties insertion
    // ============================================================

    private static (string Key, string Value)[] TemplateLines(string cursor) =>
    [
        (TitleKey, cursor),
        (AuthorKey, string.Empty),
        (DateKey, DocumentMetadata.TodayIso()),
        (DescriptionKey, string.Empty),
        (KeywordsKey, "[]"),
        (CopyrightKey, string.Empty),
    ];

    // ============================================================
    //  Round trip
    // ============================================================

    private static string Line((string Key, string Value) entry) =>
        entry.Value.Length > 0 ? $"{entry.Key}: {entry.Value}" : $"{entry.Key}:";

    /// <summary>
    /// <paramref name="cursor"/>-titled template lines for <paramref name="text"/>: every field
    /// missing, in the order title, author, date, description, keywords, copyright.
    /// </summary>
    /// <remarks>
    /// <para><b>No block yet.</b> A whole fenced block holding every field, inserted at the start of the
    /// text.</para>
    ///
    /// <para><b>A block already exists.</b> The missing fields are inserted as new lines just inside the
    /// closing fence, so the author's own keys and comments are untouched.</para>
    ///
    /// <para>Returns <c>null</c> when every field is already present or the closing fence cannot be
    /// found.</para>
    /// </remarks>
    public static DocumentPropertiesInsertion? PropertiesTemplate(string text, string cursor)
    {
        (string Key, string Value)[] template = TemplateLines(cursor);
        var range = FrontMatterRange(text);
        var newline = NewlineOf(text);
        if (range is null)
        {
            var fields = string.Join(newline, template.Select(Line));
            // An empty document gets the block alone. Otherwise an extra blank line separates the
            // new block from the existing text.
            var separator = text.Length == 0 ? string.Empty : newline;
            return new DocumentPropertiesInsertion($"---{newline}{fields}{newline}---{newline}{separator}", 0);
        }

        var entries = ParseEntries(BodyText(text, range.Value));
        // Keys are matched case-insensitively. "Title:" therefore counts as present, and no second
        // title line is added.
        var missing = template.Where(line => EntryIndex(line.Key, entries) is null).ToList();
        // The missing lines go at the start of the closing fence's line, each followed by a
        // newline, so they land just inside the block.
        var insert = ClosingFenceLocation(text);
        return missing.Count == 0 || insert is null
            ? null
            : new DocumentPropertiesInsertion(string.Concat(missing.Select(line => Line(line) + newline)), insert.Value);
    }

    /// <summary>
    /// Start of the closing fence's line when <paramref name="text"/> carries a front-matter block, or <c>null</c>
    /// when it has none.
    /// </summary>
    /// <remarks>
    /// The fence length goes through <see cref="OpeningFenceLength"/> and the fence through the same pattern
    /// <see cref="FrontMatterRange"/> uses, so the two make the same call on the same text.
    /// </remarks>
    private static int? ClosingFenceLocation(string text)
    {
        var open = OpeningFenceLength(text);
        if (open is null || open.Value > text.Length)
        {
            return null;
        }

        var fence = FenceRegex.Match(text, open.Value);
        return fence.Success ? fence.Index : null;
    }

    // ============================================================
    //  Read
    // ============================================================

    /// <summary>
    /// The metadata held by <paramref name="text"/>'s front-matter block, or an empty
    /// <see cref="DocumentMetadata"/> when it has none.
    /// </summary>
    public static DocumentMetadata Read(string text)
    {
        var range = FrontMatterRange(text);
        if (range is null)
        {
            return new DocumentMetadata();
        }

        var entries = ParseEntries(BodyText(text, range.Value));
        return new DocumentMetadata
        {
            Title = Scalar(TitleKey, entries),
            Author = List(AuthorKey, entries),
            Description = Scalar(DescriptionKey, entries),
            Keywords = List(KeywordsKey, entries),
            Date = Scalar(DateKey, entries),
            Copyright = Scalar(CopyrightKey, entries),
        };
    }

    // ============================================================
    //  Write
    // ============================================================

    /// <summary>
    /// <paramref name="text"/> with <paramref name="metadata"/> written into its front-matter
    /// block. A block left without content is removed; text without a block gets a new one at its start.
    /// </summary>
    /// <remarks>
    /// An empty field removes its key; every other key keeps its lines as they stand.
    /// </remarks>
    public static string Write(DocumentMetadata metadata, string text)
    {
        var range = FrontMatterRange(text);
        // Without a block, the entries start empty and only the non-empty fields get added.
        var entries = range is null ? [] : ParseEntries(BodyText(text, range.Value));

        SetScalar(metadata.Title, TitleKey, entries);
        SetList(metadata.AuthorList, AuthorKey, entries);
        SetScalar(metadata.Date, DateKey, entries);
        SetScalar(metadata.Description, DescriptionKey, entries);
        SetList(metadata.KeywordList, KeywordsKey, entries);
        SetScalar(metadata.Copyright, CopyrightKey, entries);

        // Unknown keys, comments and blank lines are kept in their original order. Known keys keep
        // their position when replaced, and new ones are appended at the end.
        var body = entries.SelectMany(entry => entry.Lines).ToList();
        // A body of only blank lines still counts as empty, so the block is removed instead of
        // being written as an empty fence pair.
        var hasContent = body.Any(line => line.Trim().Length > 0);
        var newline = NewlineOf(text);
        if (!hasContent)
        {
            // A block that lost its last key removes itself; every other byte stays untouched.
            if (range is null)
            {
                return text;
            }

            var removed = text.Remove(range.Value.Start, range.Value.Length);
            // Blank lines left between the removed block and the text are stripped too. CRLF pairs
            // go first, then bare LFs.
            while (removed.StartsWith("\r\n", StringComparison.Ordinal))
            {
                removed = removed[2..];
            }

            while (removed.StartsWith("\n", StringComparison.Ordinal))
            {
                removed = removed[1..];
            }

            return removed;
        }

        var block = $"---{newline}{string.Join(newline, body)}{newline}---{newline}";
        if (range is not null)
        {
            return text.Remove(range.Value.Start, range.Value.Length).Insert(range.Value.Start, block);
        }

        // Prepending mirrors PropertiesTemplate: one blank line between the new block and the
        // existing text.
        return text.Length > 0 ? block + newline + text : block;
    }

    // ============================================================
    //  Block text
    // ============================================================

    /// <summary>
    /// The body between the fences: the range's first line is the opening fence and is dropped, and
    /// the body ends before the first line that reads <c>---</c> or <c>...</c> once trimmed.
    /// </summary>
    private static string BodyText(string text, (int Start, int Length) range)
    {
        var lines = text.Substring(range.Start, range.Length).Split('\n').ToList();
        // Split always yields at least one element, so the opening fence line is always dropped
        // here.
        if (lines.Count > 0)
        {
            lines.RemoveAt(0);
        }

        // The closing fence is found by trimmed text, the same rule FenceRegex applies, so
        // trailing spaces on the fence are tolerated.
        var closing = lines.FindIndex(line => line.Trim() is "---" or "...");
        if (closing >= 0)
        {
            lines = lines.Take(closing).ToList();
        }

        return string.Join("\n", lines);
    }

    private static List<Entry> ParseEntries(string body)
    {
        var entries = new List<Entry>();
        if (body.Length == 0)
        {
            return entries;
        }

        // Blank lines and comment lines gather into keyless entries of their own.
        var trivia = new List<string>();
        void FlushTrivia()
        {
            if (trivia.Count == 0)
            {
                return;
            }

            entries.Add(new Entry { Key = null, Lines = [.. trivia] });
            trivia.Clear();
        }

        foreach (var raw in body.Split('\n'))
        {
            // The body is split on '\n' alone, so a CRLF line keeps its '\r' unless it is trimmed
            // here. Write rejoins the lines with the document's own newline.
            var line = raw.TrimEnd('\r');
            var trimmed = line.Trim();
            // Trivia is detected on the trimmed line but stored untrimmed, so indentation and
            // '\r'-free text round-trip unchanged.
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                trivia.Add(line);
                continue;
            }

            if (ParseKey(line) is { } key)
            {
                FlushTrivia();
                entries.Add(new Entry { Key = key, Lines = [line] });
                continue;
            }

            // A line that is not a key and not trivia continues the previous entry. Trivia in
            // between goes with it, so a comment or blank line between a key and its indented
            // values stays with the key.
            if (entries.Count > 0)
            {
                entries[^1].Lines.AddRange(trivia);
                trivia.Clear();
            }

            FlushTrivia();
            if (entries.Count == 0)
            {
                // Stray lines before any key get a keyless entry of their own. They are written
                // back unchanged.
                entries.Add(new Entry { Key = null, Lines = [line] });
            }
            else
            {
                entries[^1].Lines.Add(line);
            }
        }

        FlushTrivia();
        return entries;
    }

    /// <summary>
    /// The mapping key when <paramref name="line"/> opens a top-level entry — a key flush against
    /// the margin with no space in it, followed by a colon that ends the line or is followed by
    /// whitespace — else <c>null</c>.
    /// </summary>
    private static string? ParseKey(string line)
    {
        // Indented lines, list dashes and comments can never start a top-level entry. This is what
        // lets nested values stay attached to the key above them.
        if (line.Length == 0 || line[0] is ' ' or '\t' or '-' or '#' or '\r')
        {
            return null;
        }

        var colon = line.IndexOf(':');
        if (colon < 0)
        {
            return null;
        }

        var key = line[..colon].Trim();
        if (key.Length == 0 || key.Contains(' '))
        {
            return null;
        }

        var after = colon + 1;
        return after < line.Length && line[after] is not (' ' or '\t' or '\r') ? null : key;
    }

    // ============================================================
    //  Reading fields
    // ============================================================

    private static int? EntryIndex(string key, List<Entry> entries)
    {
        var index = entries.FindIndex(entry => entry.Key is { } k
            && string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : null;
    }

    private static string Scalar(string key, List<Entry> entries)
    {
        if (EntryIndex(key, entries) is not { } index)
        {
            return string.Empty;
        }

        var entry = entries[index];
        var first = entry.Lines.Count > 0 ? entry.Lines[0] : string.Empty;
        var colon = first.IndexOf(':');
        if (colon < 0)
        {
            return string.Empty;
        }

        var rest = first[(colon + 1)..].Trim();
        if (rest.Length > 0)
        {
            // Block scalar indicators fold the indented lines into one line. Literal newlines from
            // "|" are not preserved.
            if (rest is "|" or ">" or "|-" or ">-")
            {
                return FoldedBlock(entry.Lines.Skip(1));
            }

            // A bracketed title is joined with ", ", so "[a, b]" reads as "a, b".
            return rest.StartsWith('[') ? string.Join(", ", FlowList(rest)) : Unquote(rest);
        }

        var blocks = BlockListItems(entry.Lines.Skip(1));
        // An empty inline value means the data sits on the following lines. Dash items are
        // preferred, and otherwise the indented lines are folded.
        return blocks.Count > 0 ? string.Join(", ", blocks) : FoldedBlock(entry.Lines.Skip(1));
    }

    private static string List(string key, List<Entry> entries)
    {
        if (EntryIndex(key, entries) is not { } index)
        {
            return string.Empty;
        }

        var entry = entries[index];
        var first = entry.Lines.Count > 0 ? entry.Lines[0] : string.Empty;
        var colon = first.IndexOf(':');
        if (colon < 0)
        {
            return string.Empty;
        }

        var rest = first[(colon + 1)..].Trim();
        // Unlike Scalar, a list value never treats "|" or ">" as block indicators. Such a value is
        // returned as the literal character.
        if (rest.StartsWith('['))
        {
            return string.Join(", ", FlowList(rest));
        }

        if (rest.Length > 0)
        {
            return Unquote(rest);
        }

        var blocks = BlockListItems(entry.Lines.Skip(1));
        return blocks.Count > 0 ? string.Join(", ", blocks) : FoldedBlock(entry.Lines.Skip(1));
    }

    private static List<string> BlockListItems(IEnumerable<string> lines)
    {
        var items = new List<string>();
        foreach (var value in from raw in lines
                              let trimmed = raw.Trim()
                              where trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed == "-"
                              let value = trimmed[1..].Trim()
                              where value.Length > 0
                              select value)
        {
            items.Add(Unquote(value));
        }

        return items;
    }

    /// <summary>
    /// The lines of a block folded to one space-joined line, with blank lines and comments dropped.
    /// </summary>
    private static string FoldedBlock(IEnumerable<string> lines) =>
        string.Join(" ", lines.Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')));

    // ============================================================
    //  Writing fields
    // ============================================================

    private static void SetScalar(string value, string key, List<Entry> entries)
    {
        if (value.Length == 0)
        {
            if (EntryIndex(key, entries) is { } index)
            {
                entries.RemoveAt(index);
            }

            return;
        }

        // Replacing a key collapses all its old lines, including nested ones, into the single new
        // line.
        ReplaceOrAppend($"{key}: {YamlScalar(value)}", key, entries);
    }

    /// <remarks>
    /// A single value writes as a plain or quoted scalar; two values or more write as a flow
    /// sequence on one line. An empty list removes the key.
    /// </remarks>
    private static void SetList(IReadOnlyList<string> values, string key, List<Entry> entries)
    {
        if (values.Count == 0)
        {
            if (EntryIndex(key, entries) is { } index)
            {
                entries.RemoveAt(index);
            }

            return;
        }

        var line = values.Count == 1
            ? $"{key}: {YamlScalar(values[0])}"
            : $"{key}: [{string.Join(", ", values.Select(YamlScalar))}]";
        ReplaceOrAppend(line, key, entries);
    }

    private static void ReplaceOrAppend(string line, string key, List<Entry> entries)
    {
        if (EntryIndex(key, entries) is { } index)
        {
            entries[index].Lines = [line];
        }
        else
        {
            entries.Add(new Entry { Key = key, Lines = [line] });
        }
    }

    private static string YamlScalar(string value)
    {
        if (IsPlainSafe(value))
        {
            return value;
        }

        // Backslash is escaped first, so the backslashes added for quotes, newlines and tabs are
        // not doubled again.
        var escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// A value YAML takes as the same plain string. Deliberately narrow: no YAML-special
    /// character, nothing boolean-ish, and the first character a letter or a digit.
    /// </summary>
    private static bool IsPlainSafe(string value)
    {
        // Leading or trailing whitespace would be lost in a plain scalar, and a line break would
        // split the entry, so such values are quoted.
        if (value.Length == 0 || value != value.Trim() || value.IndexOfAny(['\r', '\n']) >= 0)
        {
            return false;
        }

        // Requiring a letter or digit first rules out leading "-", "?", "." and the like, which
        // YAML reads specially.
        if (!char.IsLetter(value[0]) && !char.IsDigit(value[0]))
        {
            return false;
        }

        // A boolean-like word is quoted so it reads back as text. For example, "yes" is written as
        // "\"yes\"".
        return !value.Any(YamlReserved.Contains) && !YamlBooleanish.Contains(value);
    }

    // ============================================================
    //  Value parsing
    // ============================================================

    private sealed class Entry
    {
        public required string? Key { get; init; }

        /// <summary>
        /// Lines is settable because ReplaceOrAppend swaps in a fresh single-line list.
        /// </summary>
        public List<string> Lines { get; set; } = [];
    }

    /// <summary>
    /// An inline scalar, stripped of its quotes and of a trailing comment — so a budget value like
    /// <c>100MB # hard cap</c> reads as <c>100MB</c>.
    /// </summary>
    private static string Unquote(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length >= 2 && trimmed.StartsWith('"') && trimmed.EndsWith('"'))
        {
            // Double-quoted values decode only \n, \t, \" and \\, the escapes YamlScalar emits.
            // Any other backslash pair is kept verbatim, so a Windows-style path read back is
            // unchanged.
            return Regex.Replace(trimmed[1..^1], @"\\(.)", match => match.Groups[1].Value switch
            {
                "n" => "\n",
                "t" => "\t",
                "\"" => "\"",
                "\\" => "\\",
                _ => match.Value,
            });
        }

        if (trimmed.Length >= 2 && trimmed.StartsWith('\'') && trimmed.EndsWith('\''))
        {
            return trimmed[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }

        // A trailing comment is cut only when " #" has a space before the hash, so a value such as
        // C#7 keeps its hash. Wholly quoted values never reach this line, so a " #" inside quotes is
        // not treated as a comment; a quoted value before a comment is unquoted once the comment is cut.
        var comment = trimmed.IndexOf(" #", StringComparison.Ordinal);
        return comment < 0 ? trimmed : Unquote(trimmed[..comment]);
    }

    /// <summary>
    /// The elements of an <c>a, b, c</c> list body, quotes honoured — <c>["2026, a bare year"]</c> is
    /// one item, not two.
    /// </summary>
    private static List<string> FlowList(string raw)
    {
        var body = raw.Trim();
        if (body.StartsWith('['))
        {
            body = body[1..];
        }

        var close = body.LastIndexOf(']');
        if (close >= 0)
        {
            body = body[..close];
        }

        var items = new List<string>();
        var current = new System.Text.StringBuilder();
        char? quote = null;
        var escaped = false;
        // Commas inside a quoted item do not split it. The quote character is appended along with
        // the text so that Unquote can strip it afterwards. A doubled '' inside a single-quoted
        // item closes and reopens the quote, and the item stays whole.
        foreach (var ch in body)
        {
            if (quote is { } q)
            {
                current.Append(ch);
                if (ch == q && !escaped)
                {
                    quote = null;
                }

                escaped = q == '"' && ch == '\\' && !escaped;
                continue;
            }

            switch (ch)
            {
                case '"' or '\'':
                    quote = ch;
                    current.Append(ch);
                    continue;
                case ',':
                    items.Add(current.ToString());
                    current.Clear();
                    continue;
                default:
                    current.Append(ch);
                    break;
            }
        }

        items.Add(current.ToString());
        // Empty items are dropped, so "[]", "[a,]" and "[ , ]" yield no stray blank values. For
        // example, "[a, , b]" gives two items.
        return items.Select(Unquote).Where(item => item.Length > 0).ToList();
    }
}

/*
 * Decides, from the Markdown source string and a caret location alone, what the rendered pane's
 * editing keys should change. LineRange is the shared primitive, and most callers pass it location
 * - 1, so a caret just after a newline is judged by the line that newline ends. GetReturnAction
 * first asks EmptyListItemMarker (built on ListMarkerRangeAtBodyStart), then ListContinuation, and
 * otherwise falls back to a paragraph break. The Backspace and Delete extents keep backslash
 * escapes whole, and the hard-break and table helpers answer layout questions. No state is kept
 * between calls.
 */
namespace ZalnoLin.EditorCore;

/// <summary>
/// Pure source-model decisions for rendered-pane editing.  Windows owns cursor,
/// attributes, and the editor control; the accepted decisions live here so they can be
/// tested without a Win32 runtime or document window.
/// </summary>
public static class RenderPaneSourceEditing
{
    /// <summary>
    /// Shared by ListContinuation and ListItemIndent; each entry is a marker character followed by
    /// one space.
    /// </summary>
    private static readonly string[] BulletMarkers = ["- ", "* ", "+ "];

    /// <summary>
    /// Returns the line holding index, including its '\n' when present; for "ab\ncd", index 1 or 2
    /// gives (0, 3) and index 3 gives (3, 2).
    /// </summary>
    public static (int Start, int Length) LineRange(
        string source, int index)
    {
        ArgumentNullException.ThrowIfNull(source);
        index = Math.Clamp(index, 0, source.Length);
        var start = index;
        while (start > 0 && source[start - 1] != '\n') start--;
        var end = index;
        while (end < source.Length && source[end] != '\n') end++;
        // Including the newline makes Start + Length the next line's start, which GetReturnAction
        // and EmptyListItemMarker rely on.
        if (end < source.Length) end++;
        return (start, end - start);
    }

    /// <summary>Start of the source line containing a rendered-text location.</summary>
    public static int LineStart(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Out-of-range locations map to 0; for "ab\ncd", location 3 reads index 2 and so reports
        // 0, not 3.
        return location <= 0 || location > source.Length
            ? 0
            : LineRange(source, location - 1).Start;
    }

    /// <summary>Whether only whitespace precedes a rendered-text location.</summary>
    public static bool IsAtLineStart(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Out-of-range locations count as being at line start.
        return location <= 0 || location > source.Length ||
            string.IsNullOrWhiteSpace(source[LineRange(source, location - 1).Start..location]);
    }

    /// <summary>The action Return should perform at an image-free rendered caret.</summary>
    public static ReturnAction GetReturnAction(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        location = Math.Clamp(location, 0, source.Length);
        // A caret right after a bare marker ends the list by deleting the marker rather than
        // adding another item.
        if (EmptyListItemMarker(source, location) is { } marker)
        {
            var (deleteStart, deleteLength) = marker;
            var (lineStart, lineLength) = LineRange(source, Math.Max(0, location - 1));
            var lineEnd = Math.Min(lineStart + lineLength, source.Length);
            var tailIsBlank = string.IsNullOrWhiteSpace(source[lineEnd..]);
            // Nothing but whitespace after this line means the marker is simply removed; otherwise
            // a newline replaces it.
            return ReturnAction.Replace(deleteStart, deleteLength, tailIsBlank ? "" : "\n");
        }
        if (ListContinuation(source, location) is { } prefix)
            return ReturnAction.Insert(location, prefix);
        // Outside a list, Return opens a new paragraph with a blank line.
        return ReturnAction.Insert(location, "\n\n");
    }

    /// <summary>Source range of a rendered list-item marker at an empty body caret.</summary>
    public static (int Start, int Length)? EmptyListItemMarker(
        string source, int location)
    {
        if (ListMarkerRangeAtBodyStart(source, location) is not { } markerRange)
            return null;
        var (markerStart, markerLength) = markerRange;
        var (lineStart, lineLength) = LineRange(source, Math.Max(0, location - 1));
        // Characters from the caret to the line end, newline included; the whitespace test treats
        // that newline as blank.
        var afterCaret = Math.Max(0, lineStart + lineLength - location);
        return string.IsNullOrWhiteSpace(source[location..Math.Min(location + afterCaret, source.Length)])
            ? (markerStart, markerLength)
            : null;
    }

    /// <summary>Backspace removes two escaped literal bytes.</summary>
    public static int BackspaceExtent(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Below 2 there is no room for a backslash pair, so one character (or none at 0) is
        // removed.
        if (location < 2 || location > source.Length) return location > 0 ? 1 : 0;
        var slashes = 0;
        for (var i = location - 2; i >= 0 && source[i] == '\\'; i--) slashes++;
        // Counts backslashes before the character left of the caret; in `a\*` at 3 the count is 1
        // (odd), so both `\*` go, while `\\*` gives 2 and removes only `*`.
        return slashes % 2 == 1 ? 2 : 1;
    }

    /// <summary>Forward Delete removes the complete escaped adjacent literal.</summary>
    public static int CharacterExtent(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        // At the last character or outside the text, one character is removed.
        if (location < 0 || location + 1 >= source.Length) return 1;
        if (source[location] != '\\') return 1;
        var slashes = 0;
        for (var i = location - 1; i >= 0 && source[i] == '\\'; i--) slashes++;
        // An even run before this backslash means it starts an escape, so it and the next
        // character go together.
        return slashes % 2 == 0 ? 2 : 1;
    }

    /// <summary>Marker range when start-to-caret is list indentation plus marker.</summary>
    public static (int Start, int Length)? ListMarkerRangeAtBodyStart(
        string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (location <= 0 || location > source.Length) return null;
        var prefix = source[LineRange(source, location - 1).Start..location];
        var index = 0;
        while (index < prefix.Length && prefix[index] is '\t' or ' ') index++;
        var trimmed = prefix[index..];
        // The text between indentation and caret must be exactly a marker, e.g. "  12. " gives
        // start = line start + 2 and length 4.
        if (trimmed is not ("- " or "* " or "+ ") && !IsOrderedMarker(trimmed))
            return null;
        var markerStart = LineRange(source, Math.Max(0, location - 1)).Start + index;
        return (markerStart, location - markerStart);
    }

    /// <summary>Marker continuation from rendered list text adjacent to the caret.</summary>
    public static string? ListContinuation(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (location > source.Length) return null;
        var (start, length) = LineRange(source, Math.Max(0, location - 1));
        var line = source[start..(start + length)];
        var trimmed = line.Trim();
        var indent = LeadingWhitespace(line);
        foreach (var marker in BulletMarkers)
        {
            // Trim drops the trailing newline, so a line holding only "-" matches the bare marker.
            if (trimmed != marker.TrimEnd() && !trimmed.StartsWith(marker, StringComparison.Ordinal)) continue;
            // A bare marker gives "\n\n" to leave the list; otherwise the same marker repeats at
            // the same indentation.
            return trimmed == marker.TrimEnd() ? "\n\n" : "\n" + indent + marker;
        }
        var digits = LeadingDigits(trimmed);
        // A digit run too long for int fails TryParse and yields no continuation.
        if (digits.Length > 0 && int.TryParse(digits, out var number))
        {
            var tail = trimmed[digits.Length..];
            if (tail.StartsWith(". ", StringComparison.Ordinal) ||
                tail.StartsWith(") ", StringComparison.Ordinal))
            {
                var punctuation = tail.StartsWith(". ", StringComparison.Ordinal) ? "." : ")";
                // "3) item" at indent "  " yields "\n  4) ".
                return $"\n{indent}{number + 1}{punctuation} ";
            }
        }
        return null;
    }

    /// <summary>
    /// A hard break uses two trailing spaces; inside a list item it also indents the next line past
    /// a two-character marker so it stays in the item.
    /// </summary>
    public static string HardLineBreak(string source, int location)
    {
        ArgumentNullException.ThrowIfNull(source);
        // For "  - a" the indent is 2, so the result is two spaces, a newline and four spaces.
        return ListItemIndent(source, location) is { } indent
            ? "  \n" + new string(' ', indent + 2)
            : "  \n";
    }

    /// <summary>
    /// Indent is counted in characters, so a tab counts as one.
    /// </summary>
    public static int? ListItemIndent(string source, int location)
    {
        if (location > source.Length) return null;
        var (start, length) = LineRange(source, Math.Max(0, location - 1));
        var line = source[start..(start + length)];
        var indent = LeadingWhitespace(line).Length;
        var trimmed = line.Trim();
        foreach (var marker in BulletMarkers)
            if (trimmed.StartsWith(marker, StringComparison.Ordinal)) return indent;
        return StartsWithOrderedMarker(trimmed) ? indent : null;
    }

    /// <summary>Visible cells in one Markdown table row.</summary>
    public static int CountTableColumns(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var trimmed = line.Trim();
        if (trimmed.Length == 0) return 0;
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        // A trailing escaped pipe is cell content, not the row's closing border.
        if (trimmed.EndsWith('|') && !trimmed.EndsWith("\\|", StringComparison.Ordinal))
            trimmed = trimmed[..^1];
        // A row such as "||" strips to nothing yet still counts as one cell.
        if (trimmed.Length == 0) return 1;
        var count = 1;
        for (var i = 0; i < trimmed.Length; i++)
        {
            // Skips the escaped character so `\|` does not start a new cell.
            if (trimmed[i] == '\\') i++;
            else if (trimmed[i] == '|') count++;
        }
        return count;
    }

    /// <summary>
    /// Exact match only: digits followed by nothing but ". " or ") ".
    /// </summary>
    private static bool IsOrderedMarker(string text)
    {
        var digits = LeadingDigits(text);
        return digits.Length > 0 &&
            text[digits.Length..] is ". " or ") ";
    }

    /// <summary>
    /// Unlike IsOrderedMarker, allows item text after the marker.
    /// </summary>
    private static bool StartsWithOrderedMarker(string text)
    {
        var digits = LeadingDigits(text);
        return digits.Length > 0 &&
            (text[digits.Length..].StartsWith(". ", StringComparison.Ordinal) ||
            text[digits.Length..].StartsWith(") ", StringComparison.Ordinal));
    }

    private static string LeadingDigits(string text)
    {
        var index = 0;
        while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
        return text[..index];
    }

    private static string LeadingWhitespace(string line)
    {
        var index = 0;
        while (index < line.Length && line[index] is '\t' or ' ') index++;
        return line[..index];
    }
}

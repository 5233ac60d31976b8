namespace ZalnoLin.EditorCore;

/// <summary>
/// The text change a Format > Bold or Italic command produces in the source editor: a span to
/// replace plus where the selection should land afterwards.
/// </summary>
/// <remarks>
/// Offsets are UTF-16 code units.
/// </remarks>
public readonly record struct InlineFormatEdit(
    int Start,
    int Length,
    string Replacement,
    int SelectionStart,
    int SelectionLength);

/// <summary>
/// Decides the source rewrite behind Format > Bold and Italic while the Markdown pane is in
/// raw source mode.
/// </summary>
public static class MarkdownInlineFormatting
{
    /// <summary>Wraps, unwraps, or inserts an inline span around the current selection.</summary>
    public static InlineFormatEdit Apply(
        InlineFormat format, string text, int selectionStart, int selectionLength)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Out-of-range selections are clamped rather than thrown, so a stale caret still yields a
        // valid edit.
        selectionStart = Math.Clamp(selectionStart, 0, text.Length);
        selectionLength = Math.Clamp(selectionLength, 0, text.Length - selectionStart);
        string delimiter = format == InlineFormat.Bold ? "**" : "*";

        if (selectionLength == 0)
        {
            // Already typed the closing delimiter and clicked the command again: step past it
            // instead of stacking a second Bold around the same span.
            if (OffsetPastClosingDelimiter(text, selectionStart, delimiter) is { } offset)
                return new InlineFormatEdit(selectionStart, 0, "", offset, 0);

            // An empty selection inserts a delimiter pair with the caret between them, e.g. "****"
            // with the caret after two stars.
            string inserted = delimiter + delimiter;
            return new InlineFormatEdit(
                selectionStart, 0, inserted, selectionStart + delimiter.Length, 0);
        }

        string selected = text.Substring(selectionStart, selectionLength);

        // Toggle: the span already carries this delimiter, so it is peeled off.
        if (selected.Length >= delimiter.Length * 2
            && selected.StartsWith(delimiter, StringComparison.Ordinal)
            && selected.EndsWith(delimiter, StringComparison.Ordinal)
            && (format == InlineFormat.Bold
                || (selected.Length - selected.TrimStart('*').Length) % 2 == 1
                && (selected.Length - selected.TrimEnd('*').Length) % 2 == 1))
        {
            string inner = selected[delimiter.Length..^delimiter.Length];
            return new InlineFormatEdit(
                selectionStart, selectionLength, inner, selectionStart, inner.Length);
        }

        string wrapped = delimiter + selected + delimiter;
        return new InlineFormatEdit(
            selectionStart, selectionLength, wrapped, selectionStart, wrapped.Length);
    }

    /// <summary>
    /// Returns <paramref name="location"/> advanced past a closing <paramref name="delimiter"/>,
    /// or null when the caret does not sit on one that closes a span opened earlier on its line.
    /// </summary>
    static int? OffsetPastClosingDelimiter(string text, int location, string delimiter)
    {
        int length = delimiter.Length;
        if (length == 0 || location < 0 || location + length > text.Length) return null;
        if (!string.Equals(text.Substring(location, length), delimiter, StringComparison.Ordinal))
            return null;

        // For italic, a caret on "**" is a bold delimiter, not a closing '*', so no step is taken.
        if (length == 1 && location + 2 <= text.Length
            && text.Substring(location, 2) == delimiter + delimiter)
        {
            return null;
        }

        int lineStart = RenderPaneSourceEditing.LineRange(text, location).Start;
        if (location <= lineStart) return null;
        // Only steps over when the same delimiter appears earlier on the line, meaning this one
        // closes a span.
        if (!text[lineStart..location].Contains(delimiter, StringComparison.Ordinal)) return null;

        return location + length;
    }
}

namespace ZalnoLin.EditorCore;

/// <summary>
/// One snippet: a body inserted at the caret, usually by typing its name in the
/// palette.
///
/// A body carries a literal <c>$|</c> marker where the caret lands once it is
/// inserted.  Bodies without a marker leave the caret at their end.
/// </summary>
public sealed record Snippet(string Name, string Body, string? Group = null)
{
    /// <summary>The literal that marks where the caret lands after insertion.</summary>
    public const string CursorMarker = "$|";
}

/// <summary>
/// A snippet resolved for insertion: its text with the cursor marker taken out,
/// and the offset where the caret belongs.
/// </summary>
public readonly record struct SnippetInsertion(string Text, int CursorOffset)
{
    /// <summary>
    /// Only the first marker is removed; any later "$|" stays as literal text. The offset is a
    /// position in the returned text, so "a$|b" gives "ab" with offset 1.
    /// </summary>
    public static SnippetInsertion From(string body)
    {
        var marker = body.IndexOf(Snippet.CursorMarker, StringComparison.Ordinal);
        return marker >= 0
            ? new SnippetInsertion(body.Remove(marker, Snippet.CursorMarker.Length), marker)
            : new SnippetInsertion(body, body.Length);
    }
}

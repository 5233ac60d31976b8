// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the text model, its lines, locations and
// snapshots.

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// The text of one editor document, with line lookup, immutable snapshots and an undo stack.
/// </summary>
public sealed class TextDocument
{
    private string text = "";
    // Start offset of each line, built on first use after a change.
    private int[]? lineStarts;

    /// <summary>An empty document.</summary>
    public TextDocument()
    {
        UndoStack = new UndoStack(this);
    }

    /// <summary>The whole text. Setting it is one undoable change that replaces everything.</summary>
    public string Text
    {
        get => text;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            Replace(0, text.Length, value);
        }
    }

    /// <summary>Length of <see cref="Text"/> in UTF-16 units.</summary>
    public int TextLength => text.Length;

    /// <summary>The number of lines; an empty text has one.</summary>
    public int LineCount => LineStarts().Length;

    /// <summary>The changes made to this document, for undo and redo.</summary>
    public UndoStack UndoStack { get; }

    /// <summary>Raised after each change to the text, with where it happened.</summary>
    internal event EventHandler<DocumentChange>? Changed;

    /// <summary>Replaces <paramref name="length"/> units at <paramref name="offset"/> with <paramref name="newText"/>.</summary>
    public void Replace(int offset, int length, string newText)
    {
        ArgumentNullException.ThrowIfNull(newText);
        if (offset < 0 || offset > text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (length < 0 || offset + length > text.Length) throw new ArgumentOutOfRangeException(nameof(length));
        if (length == 0 && newText.Length == 0) return;

        var change = new DocumentChange(offset, text.Substring(offset, length), newText);
        // Recorded first, so a handler of the change already reads the undo stack as it will stay.
        UndoStack.Push(change);
        Apply(change);
    }

    /// <summary>Inserts <paramref name="newText"/> at <paramref name="offset"/>.</summary>
    public void Insert(int offset, string newText) => Replace(offset, 0, newText);

    /// <summary>Removes <paramref name="length"/> units at <paramref name="offset"/>.</summary>
    public void Remove(int offset, int length) => Replace(offset, length, "");

    /// <summary>The line holding <paramref name="offset"/> (0..<see cref="TextLength"/>).</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        if (offset < 0 || offset > text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        var starts = LineStarts();
        var index = Array.BinarySearch(starts, offset);
        // Not found: the complement is the index of the first start after offset.
        if (index < 0) index = ~index - 1;
        return LineAt(starts, index);
    }

    /// <summary>The line with 1-based number <paramref name="number"/>.</summary>
    public DocumentLine GetLineByNumber(int number)
    {
        var starts = LineStarts();
        if (number < 1 || number > starts.Length) throw new ArgumentOutOfRangeException(nameof(number));
        return LineAt(starts, number - 1);
    }

    /// <summary>The 1-based line and column of <paramref name="offset"/>.</summary>
    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    /// <summary>The offset of a 1-based line and column; a column past the line's end is clamped to it.</summary>
    internal int GetOffset(TextLocation location)
    {
        var line = GetLineByNumber(location.Line);
        return line.Offset + Math.Clamp(location.Column - 1, 0, line.Length);
    }

    /// <summary>An immutable copy of the current text, safe to read from another thread.</summary>
    public ITextSource CreateSnapshot() => new TextSnapshot(text);

    /// <summary>Applies a change without recording it (the undo stack calls this to undo and redo).</summary>
    internal void Apply(DocumentChange change)
    {
        text = string.Concat(text.AsSpan(0, change.Offset), change.InsertedText,
            text.AsSpan(change.Offset + change.RemovedText.Length));
        lineStarts = null;
        Changed?.Invoke(this, change);
    }

    private int[] LineStarts()
    {
        if (lineStarts != null) return lineStarts;
        var starts = new List<int> { 0 };
        for (var i = 0; i < text.Length; i++)
        {
            // "\r\n" is one delimiter; a lone "\r" or "\n" is one too.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            if (text[i] == '\r' || text[i] == '\n') starts.Add(i + 1);
        }
        return lineStarts = starts.ToArray();
    }

    private DocumentLine LineAt(int[] starts, int index)
    {
        var start = starts[index];
        var end = text.Length;
        if (index + 1 < starts.Length)
        {
            // The line's length leaves out its delimiter ("\r\n", "\n" or "\r").
            end = starts[index + 1];
            if (text[end - 1] == '\n') end--;
            if (end > start && text[end - 1] == '\r') end--;
        }
        return new DocumentLine(index + 1, start, end - start);
    }

    private sealed class TextSnapshot(string text) : ITextSource
    {
        public string Text { get; } = text;
    }
}

/// <summary>Read access to a text that does not change.</summary>
public interface ITextSource
{
    /// <summary>The whole text.</summary>
    string Text { get; }
}

/// <summary>One line of a <see cref="TextDocument"/> as it was when looked up.</summary>
public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber, int offset, int length)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
    }

    /// <summary>The 1-based line number.</summary>
    public int LineNumber { get; }

    /// <summary>Offset of the line's first character.</summary>
    public int Offset { get; }

    /// <summary>Length of the line without its delimiter.</summary>
    internal int Length { get; }
}

/// <summary>A 1-based line and column in a document.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>One change to the text: what was removed at an offset and what was put there.</summary>
internal sealed record DocumentChange(int Offset, string RemovedText, string InsertedText);

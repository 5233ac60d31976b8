// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the undo stack of a TextDocument.

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// The changes made to one <see cref="TextDocument"/>, undone and redone one by one, with the point
/// that matches the file as last loaded or saved.
/// </summary>
public sealed class UndoStack
{
    private readonly TextDocument document;
    // Changes below position are done; those from position on were undone and can be redone.
    private readonly List<DocumentChange> steps = [];
    private int position;
    // The position that matches the file; -1 when no reachable position does.
    private int originalPosition;

    internal UndoStack(TextDocument document)
    {
        this.document = document;
    }

    /// <summary>True while the text is back at the point marked by <see cref="MarkAsOriginalFile"/>.</summary>
    public bool IsOriginalFile => position == originalPosition;

    /// <summary>Marks the current point as the one that matches the file.</summary>
    public void MarkAsOriginalFile()
    {
        originalPosition = position;
    }

    /// <summary>Forgets every step; the current text stays the original file only if it was.</summary>
    public void ClearAll()
    {
        originalPosition = IsOriginalFile ? 0 : -1;
        steps.Clear();
        position = 0;
    }

    internal bool Undo()
    {
        if (position == 0) return false;
        position--;
        var change = steps[position];
        document.Apply(new DocumentChange(change.Offset, change.InsertedText, change.RemovedText));
        return true;
    }

    internal bool Redo()
    {
        if (position == steps.Count) return false;
        position++;
        document.Apply(steps[position - 1]);
        return true;
    }

    internal void Push(DocumentChange change)
    {
        // A new step drops the undone ones; a mark among them can no longer be reached.
        if (originalPosition > position) originalPosition = -1;
        steps.RemoveRange(position, steps.Count - position);
        steps.Add(change);
        position++;
    }
}

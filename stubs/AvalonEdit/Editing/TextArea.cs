// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the text area an editor exposes.

using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The editing surface of a <see cref="TextEditor"/>: its view, options and caret.</summary>
public sealed class TextArea
{
    internal TextArea(TextView textView, TextEditorOptions options)
    {
        TextView = textView;
        Options = options;
    }

    /// <summary>The view that draws the text and the registered background renderers.</summary>
    public TextView TextView { get; }

    /// <summary>The display options of the editor.</summary>
    public TextEditorOptions Options { get; }

    /// <summary>The caret, which tells when it moves.</summary>
    public Caret Caret { get; } = new();

    /// <summary>Raised when the selected range changes.</summary>
    public event EventHandler? SelectionChanged;

    internal void OnSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>The caret of a <see cref="TextArea"/>.</summary>
public sealed class Caret
{
    internal Caret()
    {
    }

    /// <summary>Raised when the caret moves to another offset.</summary>
    public event EventHandler? PositionChanged;

    internal void OnPositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}

// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the text area an editor exposes.

using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The editing surface of a <see cref="TextEditor"/>: its view and its options.</summary>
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

    /// <summary>Raised when the selection or the caret moves.</summary>
    public event EventHandler? SelectionChanged;

    internal void OnSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);
}

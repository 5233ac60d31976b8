// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the editor control, a plain text box kept in
// step with a TextDocument, with the view layer laid over it.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// A text editor control that shows and edits one <see cref="TextDocument"/> at a time. Typing in
/// it edits the document; changes made to the document show in it.
/// </summary>
public class TextEditor : Control
{
    private readonly Grid root = new();
    private readonly TextBox textBox = new();
    private readonly TextView textView;
    private readonly LineNumberMargin lineNumbers;
    private TextDocument document = new();
    // Set while the text box is being brought in step with the document, so its own change
    // notification is not taken for typing.
    private bool syncing;
    // The selection and caret last reported, so each event is raised only for a real move.
    private (int Start, int Length) reportedSelection;
    private int reportedCaret;

    /// <summary>An editor showing a new empty document.</summary>
    public TextEditor()
    {
        textBox.AcceptsReturn = true;
        textBox.AcceptsTab = true;
        // The document's undo stack is the only one, so undo also covers changes made through it.
        textBox.IsUndoEnabled = false;
        textBox.BorderThickness = new Thickness(0);
        textBox.TextWrapping = TextWrapping.NoWrap;
        textBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = SystemColors.WindowBrush;
        root.SetBinding(Panel.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        textBox.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        textBox.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        textBox.SetBinding(ContextMenuProperty, new Binding(nameof(ContextMenu)) { Source = this });
        textBox.TextChanged += TextBox_TextChanged;
        textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
        var options = new TextEditorOptions();
        textView = new TextView(textBox, options, () => document);
        lineNumbers = new LineNumberMargin(textBox, () => document) { Visibility = Visibility.Collapsed };
        // Scrolling moves the text under the view layer and the line numbers, so both are drawn
        // again; a caret move moves the current line.
        textBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) =>
        {
            textView.InvalidateVisual();
            lineNumbers.InvalidateVisual();
        }));
        TextArea = new TextArea(textView, options);
        textBox.SelectionChanged += (_, _) =>
        {
            textView.InvalidateVisual();
            // While the text box is brought in step its selection passes through in-between
            // states; the settled one is reported once afterwards.
            if (!syncing) ReportCaretAndSelection();
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(textBox, 1);
        Grid.SetColumn(textView, 1);
        root.Children.Add(lineNumbers);
        root.Children.Add(textBox);
        root.Children.Add(textView);
        AddVisualChild(root);
        // Focus() on the editor is passed on to the text box; Tab goes straight to the text box.
        Focusable = true;
        IsTabStop = false;
        document.Changed += Document_Changed;
    }

    /// <summary>Raised after every change of the text, and when another document is shown.</summary>
    public event EventHandler? TextChanged;

    /// <summary>The document shown and edited. Setting it shows the new document from its start.</summary>
    public TextDocument Document
    {
        get => document;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(document, value)) return;
            document.Changed -= Document_Changed;
            document = value;
            document.Changed += Document_Changed;
            SetBoxText(document.Text);
            OnTextChanged();
            ReportCaretAndSelection();
        }
    }

    /// <summary>The editing surface: its view and options.</summary>
    public TextArea TextArea { get; }

    /// <summary>Whether long lines wrap at the editor's width.</summary>
    public bool WordWrap
    {
        get => textBox.TextWrapping == TextWrapping.Wrap;
        set
        {
            textBox.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
            textBox.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        }
    }

    /// <summary>Whether line numbers are shown left of the text.</summary>
    public bool ShowLineNumbers
    {
        get => lineNumbers.Visibility == Visibility.Visible;
        set => lineNumbers.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The highlighting of the document, or null for none.</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    /// <summary>
    /// The caret's offset. Setting it to an end of the selection keeps the selection; any other
    /// offset clears it.
    /// </summary>
    public int CaretOffset
    {
        get => textBox.CaretIndex;
        set
        {
            var offset = Math.Clamp(value, 0, document.TextLength);
            var start = textBox.SelectionStart;
            if (textBox.SelectionLength > 0 && (offset == start || offset == start + textBox.SelectionLength)) return;
            textBox.Select(offset, 0);
        }
    }

    /// <summary>Offset where the selection starts.</summary>
    public int SelectionStart => textBox.SelectionStart;

    /// <summary>Length of the selection; 0 when nothing is selected.</summary>
    public int SelectionLength => textBox.SelectionLength;

    /// <summary>The selected text; empty when nothing is selected.</summary>
    public string SelectedText => textBox.SelectedText;

    /// <summary>How far the text is scrolled to the right.</summary>
    public double HorizontalOffset => textBox.HorizontalOffset;

    /// <summary>How far the text is scrolled down.</summary>
    public double VerticalOffset => textBox.VerticalOffset;

    /// <summary>Selects <paramref name="length"/> units from <paramref name="start"/>, clamped into the text.</summary>
    public void Select(int start, int length)
    {
        start = Math.Clamp(start, 0, document.TextLength);
        textBox.Select(start, Math.Clamp(length, 0, document.TextLength - start));
    }

    /// <summary>Scrolls so the 1-based line <paramref name="line"/> is in view.</summary>
    public void ScrollToLine(int line)
    {
        var offset = document.GetLineByNumber(Math.Clamp(line, 1, document.LineCount)).Offset;
        textBox.UpdateLayout();
        var row = textBox.GetLineIndexFromCharacterIndex(offset);
        if (row >= 0) textBox.ScrollToLine(row);
    }

    /// <summary>Scrolls to <paramref name="offset"/> pixels from the left.</summary>
    public void ScrollToHorizontalOffset(double offset)
    {
        textBox.ScrollToHorizontalOffset(offset);
    }

    /// <summary>Scrolls to <paramref name="offset"/> pixels from the top.</summary>
    public void ScrollToVerticalOffset(double offset)
    {
        textBox.ScrollToVerticalOffset(offset);
    }

    /// <summary>Undoes the last step of the document's undo stack. False when there is none.</summary>
    public bool Undo() => document.UndoStack.Undo();

    /// <summary>Redoes the last undone step. False when there is none.</summary>
    public bool Redo() => document.UndoStack.Redo();

    /// <inheritdoc />
    protected override int VisualChildrenCount => 1;

    /// <inheritdoc />
    protected override Visual GetVisualChild(int index) =>
        index == 0 ? root : throw new ArgumentOutOfRangeException(nameof(index));

    /// <inheritdoc />
    protected override Size MeasureOverride(Size constraint)
    {
        root.Measure(constraint);
        return root.DesiredSize;
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    /// <summary>Focus given to the editor goes on to the text box, where typing happens.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) textBox.Focus();
    }

    private void OnTextChanged()
    {
        textView.InvalidateVisual();
        // The margin widens when the last line number gains a digit.
        lineNumbers.InvalidateMeasure();
        lineNumbers.InvalidateVisual();
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (syncing) return;
        // The edit is the one span between the common start and the common end of the old and
        // new text.
        var before = document.Text;
        var after = textBox.Text;
        var prefix = 0;
        var limit = Math.Min(before.Length, after.Length);
        while (prefix < limit && before[prefix] == after[prefix]) prefix++;
        var suffix = 0;
        while (suffix < limit - prefix && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
        syncing = true;
        try
        {
            document.Replace(prefix, before.Length - prefix - suffix, after.Substring(prefix, after.Length - prefix - suffix));
        }
        finally
        {
            syncing = false;
        }
        OnTextChanged();
    }

    private void Document_Changed(object? sender, DocumentChange change)
    {
        if (syncing) return;
        // A change made through the document (or undo/redo) is put into the text box as the same
        // edit, so the scroll position stays; the selection moves with the text around it.
        var start = textBox.SelectionStart;
        var end = start + textBox.SelectionLength;
        var removedEnd = change.Offset + change.RemovedText.Length;
        int Map(int offset) => offset <= change.Offset ? offset
            : offset >= removedEnd ? offset - change.RemovedText.Length + change.InsertedText.Length
            : change.Offset + change.InsertedText.Length;
        syncing = true;
        try
        {
            textBox.Select(change.Offset, change.RemovedText.Length);
            textBox.SelectedText = change.InsertedText;
            textBox.Select(Map(start), Map(end) - Map(start));
        }
        finally
        {
            syncing = false;
        }
        OnTextChanged();
        ReportCaretAndSelection();
    }

    /// <summary>Raises SelectionChanged when the selected range changed, and the caret's
    /// PositionChanged when the caret moved, since they were last reported.</summary>
    private void ReportCaretAndSelection()
    {
        var selection = SelectionLength == 0 ? (0, 0) : (SelectionStart, SelectionLength);
        if (selection != reportedSelection)
        {
            reportedSelection = selection;
            TextArea.OnSelectionChanged();
        }
        if (CaretOffset != reportedCaret)
        {
            reportedCaret = CaretOffset;
            TextArea.Caret.OnPositionChanged();
        }
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The text box's own undo is off, so its undo keys go to the document's undo stack.
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.Control && e.Key == Key.Z)
        {
            Undo();
            e.Handled = true;
        }
        else if ((modifiers == ModifierKeys.Control && e.Key == Key.Y) ||
                 (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.Z))
        {
            Redo();
            e.Handled = true;
        }
    }

    private void SetBoxText(string text)
    {
        syncing = true;
        try
        {
            textBox.Text = text;
        }
        finally
        {
            syncing = false;
        }
    }
}

/// <summary>Display options of a <see cref="TextEditor"/>.</summary>
public sealed class TextEditorOptions
{
    private bool highlightCurrentLine;

    /// <summary>Whether the line holding the caret is marked.</summary>
    public bool HighlightCurrentLine
    {
        get => highlightCurrentLine;
        set
        {
            highlightCurrentLine = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised after an option changes, so the view draws again.</summary>
    internal event EventHandler? Changed;
}

/// <summary>A position in the text as the view places it.</summary>
public readonly struct TextViewPosition
{
    /// <summary>The position at <paramref name="location"/>.</summary>
    public TextViewPosition(TextLocation location)
    {
        Location = location;
    }

    /// <summary>The 1-based line and column.</summary>
    public TextLocation Location { get; }
}

/// <summary>The editor's commands (the app refers to the type only).</summary>
public static class AvalonEditCommands
{
}

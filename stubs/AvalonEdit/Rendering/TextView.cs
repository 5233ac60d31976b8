// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the view layer that background renderers draw
// on, laid over the editor's text box.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>
/// A transparent layer over the editor's text box. It draws the registered background renderers and
/// answers position questions from the text box's own line layout.
/// </summary>
public sealed class TextView : FrameworkElement
{
    // A light tint over the line holding the caret.
    private static readonly Brush CurrentLineBrush = CreateCurrentLineBrush();
    private readonly TextBox textBox;
    private readonly TextEditorOptions options;
    private readonly Func<TextDocument> getDocument;

    internal TextView(TextBox textBox, TextEditorOptions options, Func<TextDocument> document)
    {
        this.textBox = textBox;
        this.options = options;
        getDocument = document;
        options.Changed += (_, _) => InvalidateVisual();
        IsHitTestVisible = false;
    }

    /// <summary>The document shown.</summary>
    public TextDocument Document => getDocument();

    /// <summary>The renderers drawn on this view, in order.</summary>
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

    /// <summary>
    /// True once the text box has laid out its lines; before that <see cref="VisualLines"/> is empty
    /// and positions cannot be asked for.
    /// </summary>
    public bool VisualLinesValid => textBox.IsLoaded && textBox.GetFirstVisibleLineIndex() >= 0;

    /// <summary>One entry per document line at least partly in view, top to bottom.</summary>
    public IReadOnlyList<VisualLine> VisualLines
    {
        get
        {
            var lines = new List<VisualLine>();
            if (!VisualLinesValid) return lines;
            var document = Document;
            var first = textBox.GetFirstVisibleLineIndex();
            var last = textBox.GetLastVisibleLineIndex();
            if (last < first) return lines;
            // Text box lines are wrapped rows; each row's start offset names its document line.
            var firstNumber = LineOfRow(document, first);
            var lastNumber = LineOfRow(document, last);
            for (var number = firstNumber; number <= lastNumber; number++)
            {
                var line = document.GetLineByNumber(number);
                lines.Add(new VisualLine(line, line));
            }
            return lines;
        }
    }

    /// <summary>How far the text is scrolled, in device-independent pixels.</summary>
    public Vector ScrollOffset => new(textBox.HorizontalOffset, textBox.VerticalOffset);

    /// <summary>Redraws the renderers of <paramref name="layer"/> (all share this one layer).</summary>
    public void InvalidateLayer(KnownLayer layer)
    {
        InvalidateVisual();
    }

    /// <summary>
    /// The top or bottom left corner of the character at <paramref name="position"/>, in document
    /// coordinates (view coordinates plus <see cref="ScrollOffset"/>).
    /// </summary>
    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPosition)
    {
        var offset = Document.GetOffset(position.Location);
        var rect = textBox.GetRectFromCharacterIndex(offset);
        if (rect.IsEmpty) throw new InvalidOperationException("The text box has no layout yet.");
        var y = yPosition == VisualYPosition.LineTop ? rect.Top : rect.Bottom;
        return new Point(rect.Left + textBox.HorizontalOffset, y + textBox.VerticalOffset);
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        if (options.HighlightCurrentLine && VisualLinesValid)
        {
            var document = Document;
            var line = document.GetLineByOffset(Math.Clamp(textBox.CaretIndex, 0, document.TextLength));
            var top = textBox.GetRectFromCharacterIndex(line.Offset);
            var bottom = textBox.GetRectFromCharacterIndex(line.Offset + line.Length);
            if (!top.IsEmpty && !bottom.IsEmpty)
                drawingContext.DrawRectangle(CurrentLineBrush, null,
                    new Rect(0, top.Top, ActualWidth, Math.Max(bottom.Bottom - top.Top, 0)));
        }
        foreach (var renderer in BackgroundRenderers) renderer.Draw(this, drawingContext);
    }

    private static Brush CreateCurrentLineBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(0x20, 0x80, 0x80, 0x80));
        brush.Freeze();
        return brush;
    }

    private int LineOfRow(TextDocument document, int row)
    {
        var offset = Math.Clamp(textBox.GetCharacterIndexFromLineIndex(row), 0, document.TextLength);
        return document.GetLineByOffset(offset).LineNumber;
    }
}

/// <summary>The document lines one visual line shows.</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine firstDocumentLine, DocumentLine lastDocumentLine)
    {
        FirstDocumentLine = firstDocumentLine;
        LastDocumentLine = lastDocumentLine;
    }

    /// <summary>The first document line shown.</summary>
    public DocumentLine FirstDocumentLine { get; }

    /// <summary>The last document line shown.</summary>
    public DocumentLine LastDocumentLine { get; }
}

/// <summary>Draws on a <see cref="TextView"/> layer.</summary>
public interface IBackgroundRenderer
{
    /// <summary>The layer drawn on.</summary>
    KnownLayer Layer { get; }

    /// <summary>Draws onto <paramref name="drawingContext"/> in view coordinates.</summary>
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>The layers of a <see cref="TextView"/>.</summary>
public enum KnownLayer
{
    /// <summary>The layer of the caret.</summary>
    Caret,
}

/// <summary>Which edge of a line <see cref="TextView.GetVisualPosition"/> returns.</summary>
public enum VisualYPosition
{
    /// <summary>The top of the line.</summary>
    LineTop,

    /// <summary>The bottom of the line.</summary>
    LineBottom,
}

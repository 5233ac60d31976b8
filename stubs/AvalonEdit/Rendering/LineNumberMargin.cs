// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the line numbers shown left of the text.

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>Draws the number of each document line beside the text box row it starts on.</summary>
internal sealed class LineNumberMargin : FrameworkElement
{
    private const double Padding = 4;
    private readonly TextBox textBox;
    private readonly Func<TextDocument> document;

    internal LineNumberMargin(TextBox textBox, Func<TextDocument> document)
    {
        this.textBox = textBox;
        this.document = document;
        IsHitTestVisible = false;
    }

    /// <summary>Wide enough for the number of the last line.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var digits = document().LineCount.ToString(CultureInfo.InvariantCulture).Length;
        return new Size(Format(new string('9', digits)).Width + 2 * Padding, 0);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var text = document();
        if (!textBox.IsLoaded) return;
        var first = textBox.GetFirstVisibleLineIndex();
        var last = textBox.GetLastVisibleLineIndex();
        if (first < 0) return;
        for (var row = first; row <= last; row++)
        {
            var offset = textBox.GetCharacterIndexFromLineIndex(row);
            if (offset < 0 || offset > text.TextLength) continue;
            var line = text.GetLineByOffset(offset);
            // A row that does not start its line continues a wrapped line and gets no number.
            if (line.Offset != offset) continue;
            var rect = textBox.GetRectFromCharacterIndex(offset);
            if (rect.IsEmpty) continue;
            var number = Format(line.LineNumber.ToString(CultureInfo.InvariantCulture));
            drawingContext.DrawText(number, new Point(ActualWidth - Padding - number.Width, rect.Top));
        }
    }

    private FormattedText Format(string text) => new(
        text,
        CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight,
        new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch),
        textBox.FontSize,
        Brushes.Gray,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);
}

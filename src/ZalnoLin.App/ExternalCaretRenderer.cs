/*
 * Draws a 2-pixel-wide orange bar in AvalonEdit's caret layer at a character offset supplied from
 * outside. SetCaret and SetVisible only store state and invalidate the layer, and the Draw that
 * follows reads that state. Draw clamps the offset, skips lines scrolled out of view, converts the
 * offset to view coordinates and fills the rectangle.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ZalnoLin.App
{
    /// <summary>
    /// 让 AvalonEdit 在指定字符处画扩展尺寸（2 像素宽）的光标竖线。
    /// </summary>
    internal sealed class ExternalCaretRenderer : IBackgroundRenderer
    {
        /// <summary>
        /// One frozen brush is shared by every instance and cannot be changed after creation.
        /// </summary>
        private static readonly Brush CaretBrush = CreateCaretBrush();
        private const double CaretWidth = 2.0;

        private readonly TextView tv;
        private int caretOffset = 0;
        private bool visible = false;

        public ExternalCaretRenderer(TextView textView)
        {
            tv = textView;
        }

        public KnownLayer Layer => KnownLayer.Caret;

        public void SetCaret(int offset)
        {
            // While hidden, only the offset is stored; the next SetVisible(true) invalidates the
            // layer and draws it.
            if (caretOffset == offset) return;
            caretOffset = offset;
            if (visible) tv.InvalidateLayer(Layer);
        }

        public void SetVisible(bool value)
        {
            if (visible == value) return;
            visible = value;
            tv.InvalidateLayer(Layer);
        }

        public void Draw(TextView drawingTextView, DrawingContext drawingContext)
        {
            // Without valid visual lines, position lookups cannot be relied on, so the frame is
            // skipped.
            if (!visible || !drawingTextView.VisualLinesValid || drawingTextView.VisualLines.Count == 0) return;
            TextDocument? doc = drawingTextView.Document;
            if (doc is null) return;

            // An offset past the text snaps to its end, e.g. 120 in a 100-character document
            // becomes 100.
            int offset = Math.Clamp(caretOffset, 0, doc.TextLength);
            DocumentLine caretLine = doc.GetLineByOffset(offset);

            // 只在光标行在可见范围内时画（滚出去了就不画，避免在错误位置画）。
            if (caretLine.LineNumber < drawingTextView.VisualLines[0].FirstDocumentLine.LineNumber ||
                caretLine.LineNumber > drawingTextView.VisualLines[drawingTextView.VisualLines.Count - 1].LastDocumentLine.LineNumber)
            {
                return;
            }

            try
            {
                // The offset becomes a line and column so AvalonEdit can measure the visual line.
                TextViewPosition pos = new(doc.GetLocation(offset));
                Point top    = drawingTextView.GetVisualPosition(pos, VisualYPosition.LineTop);
                Point bottom = drawingTextView.GetVisualPosition(pos, VisualYPosition.LineBottom);

                // 减去 editor 自身滚动偏移。
                Vector scrollOffset = drawingTextView.ScrollOffset;

                // Height is at least 1 pixel, so a zero-height line still gets a visible bar.
                double lineH = Math.Max(bottom.Y - top.Y, 1.0);
                Rect rect = new(
                    top.X - scrollOffset.X,
                    top.Y - scrollOffset.Y,
                    CaretWidth,
                    lineH);

                drawingContext.DrawRectangle(CaretBrush, null, rect);
            }
            catch (ArgumentException)
            {
                // 光标位置已经越界（文本刚改完等瞬间），跳过这一帧。
            }
            catch (InvalidOperationException)
            {
                // 编辑器未就绪，跳过。
            }
        }

        private static Brush CreateCaretBrush()
        {
            // The brush is frozen before it is shared.
            SolidColorBrush b = new(Color.FromRgb(0xFF, 0x95, 0x00));
            b.Freeze();
            return b;
        }
    }
}

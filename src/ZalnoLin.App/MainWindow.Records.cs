/*
 * Private nested records carry a checked Mermaid text range, a snapshot of one document's editor
 * state, and image bytes with MIME type and file name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ZalnoLin.EditorCore;

namespace ZalnoLin.App;

public partial class MainWindow : Window
{
    private sealed partial record PaneVisibilityOption;

    private sealed record ValidatedMermaidSelection(Guid DocumentId, int Start, int Length, string Source);

    /// <summary>
    /// Record equality compares TextSnapshot and DataUriSidecar by reference, not by content.
    /// </summary>
    private sealed record SessionDocumentCapture(
        Guid Id,
        string? FilePath,
        string Mode,
        bool IsDirty,
        ICSharpCode.AvalonEdit.Document.ITextSource? TextSnapshot,
        int SelectionStart,
        int SelectionLength,
        int CaretOffset,
        double VerticalOffset,
        double HorizontalOffset,
        string? SelectedTransformId,
        IReadOnlyDictionary<string, string>? DataUriSidecar,
        string? UntitledName,
        string? SessionTitle,
        DateTimeOffset CreatedUtc,
        DateTimeOffset ModifiedUtc,
        PaneVisibility PaneVisibility);

    /// <summary>
    /// Equality compares Bytes by array reference, not by content.
    /// </summary>
    private readonly record struct ImagePayload(byte[] Bytes, string MimeType, string FileName);
}

using System;
using System.Collections.Generic;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;
using ZalnoLin.EditorCore;

namespace ZalnoLin.App;

public partial class MainWindow : Window
{
    private sealed partial record PaneVisibilityOption;

    /// <summary>
    /// Selection checked as a diagram, tied to one document by id; Start and Length index into that
    /// document's text.
    /// </summary>
    private sealed record ValidatedMermaidSelection(Guid DocumentId, int Start, int Length, string Source);

    /// <summary>
    /// Per-document state captured for restoring after relaunch; TextSnapshot holds the text as an
    /// ITextSource.
    /// </summary>
    private sealed record SessionDocumentCapture(
        Guid Id,
        string? FilePath,
        string Mode,
        bool IsDirty,
        ITextSource TextSnapshot,
        int SelectionStart,
        int SelectionLength,
        int CaretOffset,
        double VerticalOffset,
        double HorizontalOffset,
        string? SelectedTransformId,
        IReadOnlyDictionary<string, string> DataUriSidecar,
        string? UntitledName,
        string? SessionTitle,
        DateTimeOffset CreatedUtc,
        DateTimeOffset ModifiedUtc,
        PaneVisibility PaneVisibility);

    /// <summary>
    /// Image bytes carried with their MIME type and a file name.
    /// </summary>
    private readonly record struct ImagePayload(byte[] Bytes, string MimeType, string FileName);
}

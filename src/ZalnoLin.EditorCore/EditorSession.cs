namespace ZalnoLin.EditorCore;

/// <summary>The open tabs as saved between runs, and which of them was active.</summary>
public sealed record EditorSessionSnapshot(
    int Version,
    Guid? ActiveDocumentId,
    IReadOnlyList<EditorSessionDocument> Documents);

/// <summary>
/// One saved tab. TextPayload and DataUriSidecarPayload are <see cref="EditorSessionCodec"/>
/// payloads; TextPayload is null for a clean file-backed tab, which is read from disk again.
/// </summary>
public sealed record EditorSessionDocument(
    Guid Id,
    string? FilePath,
    string Mode,
    bool RequiresSaveAfterRestore,
    string? TextPayload,
    int SelectionStart,
    int SelectionLength,
    int CaretOffset,
    double VerticalOffset,
    double HorizontalOffset,
    string? SelectedTransformId,
    string? DataUriSidecarPayload,
    string? UntitledName,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? ModifiedUtc,
    string? SessionTitle,
    PaneVisibility PaneVisibility);

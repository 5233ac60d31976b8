namespace ZalnoLin.EditorCore;

/// <summary>Outcome of stamping Document Information onto an exported PDF.</summary>
/// <param name="Written">True when metadata was written in place.</param>
/// <param name="Reason">Set only when metadata needed writing but could not be.</param>
public sealed record PdfMetadataResult(bool Written, string? Reason);

/*
 * Immutable records for a find-in-files search: a request carrying documents, per-file results
 * that each hold a list of hits, and progress snapshots combining those results with counts and
 * flags.
 */
namespace ZalnoLin.EditorCore;

public sealed record FindInFilesHit(
    int Start,
    int Length,
    int Line,
    int Column,
    string MatchText,
    string Before,
    string After);

/// <summary>
/// DocumentId and FilePath are both nullable, so a result may carry neither of them.
/// </summary>
public sealed record FindInFilesFileResult(
    string Id,
    Guid? DocumentId,
    string? FilePath,
    string Title,
    string Detail,
    IReadOnlyList<FindInFilesHit> Hits);

public sealed record FindInFilesDocument(
    Guid Id,
    string Title,
    string Detail,
    string Text);

public sealed record FindInFilesRequest(
    TextSearchOptions Options,
    FindInFilesScope Scope,
    FindInFilesFilters Filters,
    string? Folder,
    IReadOnlyList<FindInFilesDocument> Documents);

/// <summary>
/// Truncated and Finished are independent flags.
/// </summary>
public sealed record FindInFilesProgress(
    IReadOnlyList<FindInFilesFileResult> Results,
    int FilesSearched,
    int FilesToSearch,
    int TotalHits,
    bool Truncated,
    bool Finished);

/*
 * Holds the rewritten HTML plus counts of unresolved references and resource keys.
 */
namespace ZalnoLin.Mhtml;

public sealed record MhtmlImportResult(
    string Html,
    int UnresolvedReferenceCount,
    int EmbeddedResourceKeyCount = 0,
    IReadOnlyList<string>? UnresolvedReferences = null);

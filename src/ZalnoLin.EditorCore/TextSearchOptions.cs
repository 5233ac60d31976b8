/*
 * Search query plus four flags, each false unless set.
 */
namespace ZalnoLin.EditorCore;

public sealed record TextSearchOptions(
    string Query,
    bool UseRegex = false,
    bool MatchCase = false,
    bool WholeWord = false,
    bool MatchAccents = false);

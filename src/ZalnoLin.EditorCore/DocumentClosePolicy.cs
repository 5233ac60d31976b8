namespace ZalnoLin.EditorCore;

/// <summary>What closing a tab does to the tab list.</summary>
public static class DocumentClosePolicy
{
    /// <summary>
    /// Closing the sole tab exits when that tab is an empty untitled one, and otherwise leaves a
    /// blank tab in its place; with more tabs the tab is simply removed.
    /// </summary>
    public static DocumentCloseDisposition GetDisposition(int documentCount, bool isEmptyUntitled) =>
        documentCount > 1 ? DocumentCloseDisposition.Remove
        : isEmptyUntitled ? DocumentCloseDisposition.ExitApplication
        : DocumentCloseDisposition.ReplaceWithBlank;
}

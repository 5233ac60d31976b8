namespace ZalnoLin.EditorCore;

/// <summary>
/// Which files a folder search reads. TypePatterns is used only by the Patterns type filter;
/// files larger than MaxFileBytes are skipped.
/// </summary>
public sealed record FindInFilesFilters
{
    public bool Recursive { get; init; }

    public bool IncludeHidden { get; init; }

    public FindInFilesTypeFilter TypeFilter { get; init; }

    public string TypePatterns { get; init; } = "";

    public string ExcludePatterns { get; init; } = "";

    public long MaxFileBytes { get; init; } = 10 * 1024 * 1024;
}

namespace ZalnoLin.App;

/// <summary>The rendered page's matches: how many, which is current, and up to 1000 snippets.</summary>
public sealed record RenderedFindResult(int Count, int? Index, IReadOnlyList<RenderedFindSnippet> Snippets)
{
    public static RenderedFindResult Empty { get; } = new(0, null, Array.Empty<RenderedFindSnippet>());
}

/// <summary>One match as the page shows it, with the text on either side.</summary>
public sealed record RenderedFindSnippet(string Before, string Match, string After);

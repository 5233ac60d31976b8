// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: highlighting definitions and their manager.

namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A syntax highlighting definition, as loaded from a grammar.</summary>
public interface IHighlightingDefinition
{
}

/// <summary>
/// The one place highlighting definitions are resolved from. Its assembly embeds the bundled
/// grammars as resources.
/// </summary>
public sealed class HighlightingManager
{
    private HighlightingManager()
    {
    }

    /// <summary>The shared manager.</summary>
    public static HighlightingManager Instance { get; } = new();
}

/// <summary>
/// A definition read from a valid grammar. The stand-in draws no highlighting, so it keeps nothing
/// of the grammar.
/// </summary>
internal sealed class HighlightingDefinition : IHighlightingDefinition
{
}

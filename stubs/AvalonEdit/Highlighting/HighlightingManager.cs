// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: highlighting definitions and their manager.

using System.Text.RegularExpressions;
using System.Windows.Media;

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

/// <summary>A definition read from a grammar: its named colours and its main rule set.</summary>
internal sealed record HighlightingDefinition(
    string Name,
    IReadOnlyDictionary<string, Brush> Colors,
    HighlightingRuleSet MainRuleSet) : IHighlightingDefinition;

/// <summary>Rules, keyword lists and spans, tried in the order the grammar lists them.</summary>
internal sealed record HighlightingRuleSet(
    IReadOnlyList<HighlightingRule> Rules,
    IReadOnlyList<HighlightingSpan> Spans);

/// <summary>Text matching <paramref name="Pattern"/> takes the colour <paramref name="Color"/>.</summary>
internal sealed record HighlightingRule(Regex Pattern, string Color);

/// <summary>
/// From a match of <paramref name="Begin"/> to one of <paramref name="End"/> (or the line's end when
/// there is none) the text takes the colour <paramref name="Color"/>.
/// </summary>
internal sealed record HighlightingSpan(Regex Begin, Regex? End, string? Color);

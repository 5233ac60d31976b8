// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: reads and checks a grammar (XSHD).

using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

/// <summary>
/// Reads a grammar: a <c>SyntaxDefinition</c> root holding <c>Color</c> elements (name, foreground)
/// and one <c>RuleSet</c> (optional ignoreCase) of <c>Rule</c> (color, pattern as text),
/// <c>Keywords</c> (color, <c>Word</c> children) and <c>Span</c> (optional color, <c>Begin</c>,
/// optional <c>End</c>) elements.
/// </summary>
public static class HighlightingLoader
{
    /// <summary>The XML namespace of the grammar's elements.</summary>
    internal const string Namespace = "urn:zalnolin:syntax-definition";

    /// <summary>
    /// Reads the grammar from <paramref name="reader"/>. The bundled grammars name no other
    /// definition, so nothing is looked up through <paramref name="resolver"/>.
    /// </summary>
    /// <exception cref="FormatException">The grammar does not form a valid definition.</exception>
    public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(resolver);
        var root = XDocument.Load(reader).Root ?? throw new FormatException("The grammar is empty.");
        XNamespace ns = Namespace;
        if (root.Name != ns + "SyntaxDefinition")
            throw new FormatException($"The grammar's root is {root.Name}, not {ns + "SyntaxDefinition"}.");

        var colors = new HashSet<string>();
        XElement? ruleSet = null;
        foreach (var element in root.Elements())
        {
            if (element.Name == ns + "Color")
            {
                var name = Required(element, "name");
                CheckColor(Required(element, "foreground"));
                if (!colors.Add(name))
                    throw new FormatException($"The colour {name} is defined twice.");
            }
            else if (element.Name == ns + "RuleSet")
            {
                if (ruleSet != null) throw new FormatException("The grammar has more than one RuleSet.");
                ruleSet = element;
            }
            else throw new FormatException($"Unknown element {element.Name.LocalName} in the grammar.");
        }
        if (ruleSet == null) throw new FormatException("The grammar has no RuleSet.");

        CheckRuleSet(ruleSet, ns, colors);
        return new HighlightingDefinition();
    }

    private static void CheckRuleSet(XElement ruleSet, XNamespace ns, HashSet<string> colors)
    {
        var ignoreCase = ruleSet.Attribute("ignoreCase") is { } attribute && XmlConvert.ToBoolean(attribute.Value);
        var options = RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        foreach (var element in ruleSet.Elements())
        {
            if (element.Name == ns + "Rule")
            {
                CheckRegex(element.Value, options);
                CheckColorName(element, colors);
            }
            else if (element.Name == ns + "Keywords")
            {
                var words = element.Elements(ns + "Word").Select(word => Regex.Escape(word.Value.Trim())).ToList();
                if (words.Count == 0 || words.Any(word => word.Length == 0))
                    throw new FormatException("A Keywords list needs non-empty Word elements.");
                // A keyword matches only as a whole word.
                CheckRegex(@"\b(?:" + string.Join("|", words) + @")\b", options);
                CheckColorName(element, colors);
            }
            else if (element.Name == ns + "Span")
            {
                var begin = element.Element(ns + "Begin") ?? throw new FormatException("A Span has no Begin.");
                CheckRegex(begin.Value, options);
                if (element.Element(ns + "End") is { } end) CheckRegex(end.Value, options);
                if (element.Attribute("color") != null) CheckColorName(element, colors);
            }
            else throw new FormatException($"Unknown element {element.Name.LocalName} in the RuleSet.");
        }
    }

    private static string Required(XElement element, string attribute) =>
        element.Attribute(attribute)?.Value is { Length: > 0 } value
            ? value
            : throw new FormatException($"{element.Name.LocalName} needs a {attribute} attribute.");

    private static void CheckColorName(XElement element, HashSet<string> colors)
    {
        var name = Required(element, "color");
        if (!colors.Contains(name)) throw new FormatException($"The colour {name} is not defined.");
    }

    private static void CheckColor(string value)
    {
        try
        {
            _ = (Color)ColorConverter.ConvertFromString(value);
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException)
        {
            throw new FormatException($"{value} is not a colour.", exception);
        }
    }

    private static void CheckRegex(string pattern, RegexOptions options)
    {
        if (pattern.Length == 0) throw new FormatException("A pattern is empty.");
        try
        {
            _ = new Regex(pattern, options);
        }
        catch (ArgumentException exception)
        {
            throw new FormatException($"{pattern} is not a valid pattern.", exception);
        }
    }
}

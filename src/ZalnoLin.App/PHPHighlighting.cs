/*
 * Loads the PHP grammar bundled with AvalonEdit, edits its XML and compiles the result into a
 * highlighting definition that is built on first use. The edits make the main rule set
 * case-insensitive, add a Variable colour with a rule for $names, prepend extra keywords coloured
 * as ControlStatements, and stop "#" line comments from matching "#[" attributes.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ZalnoLin.App;

internal static class PHPHighlighting
{
    /// <summary>
    /// Lazy's default mode runs Create once even under concurrent first access, and a thrown
    /// exception is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<IHighlightingDefinition> definition = new(Create);
    internal static IHighlightingDefinition Definition => definition.Value;

    private static IHighlightingDefinition Create()
    {
        using Stream stream = typeof(HighlightingManager).Assembly
            .GetManifestResourceStream("ICSharpCode.AvalonEdit.Highlighting.Resources.PHP-Mode.xshd")
            ?? throw new InvalidOperationException("The bundled PHP grammar is missing.");

        XDocument xshd = XDocument.Load(stream);
        XElement root = xshd.Root!;
        XNamespace ns = root.Name.Namespace;
        XElement ruleSet = root.Element(ns + "RuleSet")!;

        // Keywords then match in any case, so "ECHO" is coloured like "echo".
        ruleSet.SetAttributeValue("ignoreCase", true);
        root.AddFirst(new XElement(ns + "Color",
            new XAttribute("name", "Variable"),
            new XAttribute("foreground", "RoyalBlue")));
        ruleSet.AddFirst(new XElement(ns + "Rule",
            new XAttribute("color", "Variable"),
            @"\$[A-Za-z_\u0080-\uFFFF][\w\u0080-\uFFFF]*"));

        string[] keywords = ("abstract as callable catch const declare die echo empty enddeclare " +
            "endfor endforeach endswitch enum eval extends final finally fn from global if " +
            "implements include_once insteadof interface isset list match namespace null parent " +
            "print protected readonly require_once self static throw trait try unset use yield")
            .Split(' ');

        ruleSet.AddFirst(new XElement(ns + "Keywords",
            new XAttribute("color", "ControlStatements"),
            keywords.Select(word => new XElement(ns + "Word", word))));

        // The "#" line comment must not also swallow "#[...]" attributes.
        ruleSet.Elements(ns + "Span")
            .First(span => span.Element(ns + "Begin")?.Value == @"\#")
            .Element(ns + "Begin")!.Value = @"\#(?!\[)";

        using XmlReader reader = xshd.CreateReader();
        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
    }
}

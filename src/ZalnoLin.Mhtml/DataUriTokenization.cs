/*
 * Replaces image data: URIs in HTML attributes, CSS url() and Markdown image links with short
 * sentinel tokens, keeping the full URIs in a key-to-URI sidecar, and reverses that. Tokenize
 * reuses the key of an identical URI already in the sidecar or mints a new one. Detokenize
 * restores sidecar values, and Prune trims the sidecar to keys still referenced. Tokens whose key
 * has no sidecar entry stay verbatim and are counted as unresolved.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoLin.Mhtml;

public sealed record DataUriTokenizationResult(string EditorText, IReadOnlyDictionary<string, string> Sidecar, int UnresolvedTokenCount);

public sealed record DataUriDetokenizationResult(string Text, int UnresolvedTokenCount);

public static partial class DataUriTokenization
{
    public const string SentinelPrefix = "[[brarinix-data-uri:";

    public static DataUriTokenizationResult Tokenize(
        string text,
        IReadOnlyDictionary<string, string>? existingSidecar = null)
    {
        // The caller's sidecar is copied, not mutated, and the result always carries a new
        // ordinal-keyed dictionary.
        var sidecar = existingSidecar == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(existingSidecar, StringComparer.Ordinal);
        // Counted on the input before new tokens are written; freshly minted tokens always have
        // entries, so only pre-existing dangling tokens count.
        var unresolved = TokenRegex()
            .Matches(text)
            .Count(match => !sidecar.ContainsKey(match.Groups[2].Value));
        // The three patterns yield matches grouped by pattern, so sorting by offset is needed for
        // the single left-to-right copy below.
        var matches = DataUriMatches(text)
            .OrderBy(match => match.Index)
            .ToArray();
        if (matches.Length == 0)
        {
            return new DataUriTokenizationResult(text, sidecar, unresolved);
        }

        // Reverse lookup so a repeated URI, or one already in the sidecar, shares one key; TryAdd
        // keeps the first key when sidecar values repeat.
        var byValue = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in sidecar)
        {
            byValue.TryAdd(value, key);
        }

        var output = new StringBuilder(Math.Min(text.Length, 4 * 1024 * 1024));
        var copyUntil = 0;
        foreach (var match in matches)
        {
            // A match starting inside text already replaced overlaps an earlier match and is
            // dropped.
            if (match.Index < copyUntil)
            {
                continue;
            }

            output.Append(text, copyUntil, match.Index - copyUntil);
            var value = text.Substring(match.Index, match.Length);
            var key = byValue.TryGetValue(value, out var existingKey)
                ? existingKey
                : UniqueKey(sidecar);
            sidecar[key] = value;
            byValue[value] = key;
            // Only the URI is replaced, so quotes, url( ) or Markdown brackets stay:
            // src="data:image/png;base64,AAAA" becomes src="[[brarinix-data-uri:image/png:KEY]]".
            output.Append(SentinelPrefix).Append(match.MimeType).Append(':').Append(key).Append("]]");
            copyUntil = match.Index + match.Length;
        }

        output.Append(text, copyUntil, text.Length - copyUntil);
        return new DataUriTokenizationResult(output.ToString(), sidecar, unresolved);
    }

    public static DataUriDetokenizationResult Detokenize(string text, IReadOnlyDictionary<string, string> sidecar)
    {
        var unresolved = 0;
        var result = TokenRegex().Replace(text, match =>
        {
            var key = match.Groups[2].Value;
            // With a null sidecar every token stays verbatim and is counted.
            if (sidecar != null && sidecar.TryGetValue(key, out var value))
            {
                return value;
            }

            unresolved++;
            return match.Value;
        });
        return new DataUriDetokenizationResult(result, unresolved);
    }

    public static IReadOnlyDictionary<string, string> Prune(string text, IReadOnlyDictionary<string, string> sidecar)
    {
        if (sidecar == null || sidecar.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        var pruned = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys referenced several times are written once; unreferenced entries are dropped.
        foreach (var match in TokenRegex().Matches(text).Cast<Match>())
        {
            var key = match.Groups[2].Value;
            if (sidecar.TryGetValue(key, out var value))
            {
                pruned[key] = value;
            }
        }

        return pruned;
    }

    public static int TokenCount(string text) => TokenRegex().Matches(text).Count;

    /// <summary>
    /// The token pattern, shared with <see cref="AssetUrlExpansion"/> so that both sides agree
    /// on what counts as a token.
    /// </summary>
    internal static Regex TokenPattern() => TokenRegex();

    private static IEnumerable<DataUriMatch> DataUriMatches(string text)
    {
        var seen = new HashSet<(int Index, int Length)>();
        foreach (var regex in new[] { HtmlDataUriRegex(), CssDataUriRegex(), MarkdownDataUriRegex() })
        {
            foreach (Match match in regex.Matches(text))
            {
                var value = match.Groups["value"];
                var mime = match.Groups["mime"];
                // A value span already found by an earlier pattern is yielded once.
                if (!value.Success || !mime.Success || !seen.Add((value.Index, value.Length)))
                {
                    continue;
                }

                yield return new DataUriMatch(value.Index, value.Length, mime.Value);
            }
        }
    }

    private static string UniqueKey(IReadOnlyDictionary<string, string> sidecar)
    {
        string key;
        do
        {
            // Eight lowercase hex digits, matching the key part of TokenRegex; retried until
            // unused, and Tokenize adds each key at once, so keys within one call stay distinct.
            key = Guid.NewGuid().ToString("N")[..8];
        }
        while (sidecar.ContainsKey(key));
        return key;
    }

    /// <summary>
    /// Group 1 is the MIME type and group 2 the key; captured MIME types contain no colon or
    /// bracket, so every emitted token matches.
    /// </summary>
    [GeneratedRegex(@"\[\[brarinix-data-uri:([^:\]]+):([0-9A-Fa-f]{8})\]\]", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();

    [GeneratedRegex(@"\b(?:src|href|poster|data|xlink:href)\s*=\s*['""](?<value>data:(?<mime>image/[A-Za-z0-9.+-]+);base64,[^'""]*)['""]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlDataUriRegex();

    [GeneratedRegex(@"url\(\s*['""]?(?<value>data:(?<mime>image/[A-Za-z0-9.+-]+);base64,[^'"")\s]+)['""]?\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CssDataUriRegex();

    [GeneratedRegex(@"!\[[^\]]*\]\((?<value>data:(?<mime>image/[A-Za-z0-9.+-]+);base64,[^)\s]+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownDataUriRegex();

    /// <summary>
    /// Index and Length cover only the data: URI, not its surrounding wrapper.
    /// </summary>
    private sealed record DataUriMatch(int Index, int Length, string MimeType);
}

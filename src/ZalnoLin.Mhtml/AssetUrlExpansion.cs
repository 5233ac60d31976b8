using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoLin.Mhtml;

/// <summary>
/// Transforms a document's <c>data:</c>-URI tokens into their expanded forms: synthetic asset
/// URLs (<see cref="Linking"/>) or inline <c>data:</c> URIs (<see cref="Embedding"/>). The
/// sidecar owns the URI bodies, which live in no text, so both directions need it. Each
/// expansion records the seams between source and render offsets in one pass.
/// </summary>
public static class AssetUrlExpansion
{
    /// <summary>The synthetic host an expanded token's URL names.</summary>
    public const string AssetHost = "brarinix-asset.local";

    private const string AssetPrefix = "https://" + AssetHost + "/";

    /// <summary>The synthetic URL an asset key renders as.</summary>
    public static string AssetUrl(string key) => AssetPrefix + key;

    /// <summary>Recovers the asset key from a synthetic asset URI, or null for any other URI.</summary>
    public static string? KeyFor(Uri uri)
    {
        // Only the host is compared, case-insensitively; the scheme is not looked at.
        if (!uri.Host.Equals(AssetHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Trim drops the leading slash of the path; a bare host yields no key.
        var key = uri.AbsolutePath.Trim('/');
        return key.Length == 0 ? null : key;
    }

    /// <summary>
    /// Expands every sidecar-backed token to its asset URL. Tokens without a sidecar entry are
    /// left verbatim — mirroring detokenize — and counted on the result.
    /// </summary>
    public static RenderSourceExpansion Linking(string text, IReadOnlyDictionary<string, string>? sidecar)
        => Expand(text, sidecar, (key, _) => AssetUrl(key));

    /// <summary>
    /// Expands every sidecar-backed token to its inline <c>data:</c> URI. Tokens without a
    /// sidecar entry are left verbatim — the same rule as
    /// <see cref="DataUriTokenization.Detokenize"/> and <see cref="Linking"/>.
    /// </summary>
    public static RenderSourceExpansion Embedding(string text, IReadOnlyDictionary<string, string>? sidecar)
        => Expand(text, sidecar, (_, dataUri) => dataUri);

    /// <summary>
    /// The shared expansion core, parameterised only by what a resolved token is replaced with.
    /// </summary>
    private static RenderSourceExpansion Expand(
        string text,
        IReadOnlyDictionary<string, string>? sidecar,
        Func<string, string, string> replacement)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The tokenizer's own pattern, so only sentinel tokens expand; raw data URIs in the text
        // pass through untouched.
        var matches = DataUriTokenization.TokenPattern().Matches(text);
        if (matches.Count == 0)
        {
            // No tokens: an identity result with the original text and zero unresolved.
            return new RenderSourceExpansion(text, [], 0);
        }

        var spans = new List<ExpansionSpan>(matches.Count);
        var render = new StringBuilder(text.Length);
        var copiedUntil = 0;
        var unresolved = 0;

        foreach (Match match in matches)
        {
            var mimeType = match.Groups[1].Value;
            var key = match.Groups[2].Value;
            // copiedUntil is not advanced, so the unresolved token is copied verbatim with the
            // next gap and gets no span.
            if (sidecar == null || !sidecar.TryGetValue(key, out var dataUri))
            {
                unresolved++;
                continue;
            }

            render.Append(text, copiedUntil, match.Index - copiedUntil);
            // Taken after the gap is copied, so it is the replacement's offset in render text.
            var renderStart = render.Length;
            var replacementText = replacement(key, dataUri);
            render.Append(replacementText);
            spans.Add(new ExpansionSpan(match.Index, match.Length, renderStart, replacementText.Length, key, mimeType));
            // Matches come left to right and never overlap, so spans stay ordered by source start.
            copiedUntil = match.Index + match.Length;
        }

        render.Append(text, copiedUntil, text.Length - copiedUntil);
        return new RenderSourceExpansion(render.ToString(), spans, unresolved);
    }
}

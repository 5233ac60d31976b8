using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// One cleared top-level block and its live replacement.  Adopt it into
/// the rendered buffer only with a whole-buffer attribute clear; otherwise a
/// narrower ready-bit clear can leave older output across the block.
/// </summary>
public readonly record struct SelectiveRenderPatch(int BlockStart, string Chunk, int Delta);

/// <summary>
/// The source difference between the committed render and the current editor.
/// </summary>
public readonly record struct SelectiveRenderChange(int Start, int Length, int NewLength)
{
    public int End => Start + Length;

    public int Delta => NewLength - Length;
}

/// <summary>
/// Char-level comparison and replacement-block selection for the deferred
/// selective render.  The render worker consults it only after
/// verifying that the generation applied to the buffer is committed verbatim.
/// </summary>
public static partial class SelectiveRender
{
    /// <summary>
    /// The smallest source region containing every difference between two
    /// models.  The prefix is capped so a replacement cannot split a surrogate
    /// pair; the suffix starts at the retained old model and is capped as
    /// well.
    /// </summary>
    public static SelectiveRenderChange? ChangedRange(
        string oldText, string newText)
    {
        ArgumentNullException.ThrowIfNull(oldText);
        ArgumentNullException.ThrowIfNull(newText);

        var oldLength = oldText.Length;
        var newLength = newText.Length;
        var prefix = 0;
        var maximumPrefix = Math.Min(oldLength, newLength);
        while (prefix < maximumPrefix && oldText[prefix] == newText[prefix])
            prefix++;
        // Backs off one character so the change never starts between a high and low surrogate.
        if (prefix > 0 && prefix < maximumPrefix &&
            char.IsHighSurrogate(oldText[prefix - 1]))
            prefix--;

        var suffix = 0;
        // Keeps the suffix from overlapping the prefix when one text is contained in the other, so
        // lengths never go negative.
        var maximumSuffix = Math.Min(oldLength, newLength) - prefix;
        while (suffix < maximumSuffix &&
            oldText[oldLength - 1 - suffix] == newText[newLength - 1 - suffix])
            suffix++;
        // Likewise keeps the change from ending between a surrogate pair.
        if (suffix > 0 && suffix < maximumSuffix &&
            char.IsLowSurrogate(oldText[oldLength - suffix]))
            suffix--;

        var change = new SelectiveRenderChange(prefix, oldLength - prefix - suffix,
            newLength - prefix - suffix);
        // Identical texts give null.
        return change.Length > 0 || change.NewLength > 0 ? change : null;
    }

    /// <summary>
    /// The top-level replacement for <paramref name="displayed"/>, or
    /// <see langword="null"/> when the pair is not a safe patch candidate.
    ///
    /// The caller supplies the raw range of the block under the pre-edit model
    /// after Core has normalized any line-ending style.  The edit must remain
    /// wholly inside that pre-edit block and the live source must have exactly
    /// <c>Extent + Delta</c> characters at its start.  Blank-line topology
    /// across ``` and ~~~ fences and document-wide link/footnote definitions
    /// are deliberately rejected, including at Core level for Windows callers.
    /// </summary>
    public static SelectiveRenderPatch? Patch(string displayed, string live,
        Func<int, (int Start, int Extent)?> blockSpan)
    {
        ArgumentNullException.ThrowIfNull(displayed);
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(blockSpan);
        if (HasDocumentWideDefinitions(displayed) || HasDocumentWideDefinitions(live))
            return null;
        if (ChangedRange(displayed, live) is not { } change) return null;

        // The edit must sit wholly inside one pre-edit block, and the new text must still reach
        // live's end, or the patch cannot be placed.
        if (blockSpan(change.Start) is not { } span) return null;
        var (start, extent) = span;
        if (start < 0 || extent < 0 || start + extent > displayed.Length) return null;
        if (change.Start < start || change.End > start + extent) return null;
        // The block grows or shrinks by the edit's delta; a 10-character block with 3 characters
        // inserted becomes a 13-character chunk.
        var newExtent = extent + change.Delta;
        if (newExtent < 0 || start + newExtent > live.Length) return null;
        var chunk = live[start..(start + newExtent)];

        // A replacement block is top-level blank-line bounded by construction:
        // its boundaries are either existing blank separators or the first/last
        // top-level block of the document.  An odd fence count in either the
        // pre-edit block or replacement can toggle the fence state across that
        // boundary, and a following paragraph can silently merge into a code
        // span/block.  Keep this check in Core so the proven behavior does not
        // depend on Windows' list of caller-side guards.
        if (ContainsFence(displayed[start..(start + extent)]) || ContainsFence(chunk))
            return null;

        return new SelectiveRenderPatch(start, chunk, change.Delta);
    }

    /// <summary>
    /// Link/footnote definitions are document-wide references.  Reusing a
    /// block's attributes cannot update a definition consumed elsewhere, so
    /// the patch is abandoned.
    /// </summary>
    public static bool HasDocumentWideDefinitions(string source)
    {
        // Any footnote marker rejects the patch without checking for a definition, since a
        // footnote reference also depends on text outside the block.
        if (source.Contains("[^", StringComparison.Ordinal)) return true;
        // Cheap substring test before running the regex.
        if (!source.Contains("]:", StringComparison.Ordinal)) return false;
        return LinkDefinitionRegex().IsMatch(source);
    }

    /// <summary>Backtick or tilde fence anywhere in the region.</summary>
    public static bool ContainsFence(string text) =>
        text.Contains("```", StringComparison.Ordinal) ||
        text.Contains("~~~", StringComparison.Ordinal);

    /// <summary>
    /// Matches a link definition label at a line start with up to three spaces of indent, as in "
    /// [id]:".
    /// </summary>
    [GeneratedRegex(
        @"^ {0,3}\[[^\]]+\]:",
        RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex LinkDefinitionRegex();
}

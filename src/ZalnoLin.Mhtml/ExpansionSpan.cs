namespace ZalnoLin.Mhtml;

/// <summary>
/// One token → replacement seam: the span in source text that a data-URI token occupies and
/// the span its replacement occupies in render text.
/// </summary>
public sealed record ExpansionSpan(int SourceStart, int SourceLength, int RenderStart, int RenderLength, string Key, string MimeType)
{
    /// <summary>
    /// Exclusive end: an offset equal to SourceEnd lies just after the token.
    /// </summary>
    public int SourceEnd => SourceStart + SourceLength;

    public int RenderEnd => RenderStart + RenderLength;
}

/// <summary>
/// The result of linking or embedding asset URLs into source text: the render text, the seams
/// between the two index spaces, and how many tokens had no sidecar entry (left verbatim).
/// </summary>
public sealed class RenderSourceExpansion
{
    public static readonly RenderSourceExpansion Empty = new("", Array.Empty<ExpansionSpan>(), 0);

    public RenderSourceExpansion(string text, IReadOnlyList<ExpansionSpan> spans, int unresolvedTokenCount)
    {
        Text = text;
        Spans = spans;
        UnresolvedTokenCount = unresolvedTokenCount;
    }

    /// <summary>The render text.</summary>
    public string Text { get; }

    /// <summary>
    /// The seams, ordered by source start and non-overlapping — the tokenizer's matches never
    /// nest. Empty means identity: no tokens were resolved, render offset equals source offset.
    /// </summary>
    public IReadOnlyList<ExpansionSpan> Spans { get; }

    /// <summary>Tokens with no sidecar entry; they expand to themselves and stay ordinary text.</summary>
    public int UnresolvedTokenCount { get; }

    /// <summary>True when no token was resolved — no seams, no transformation.</summary>
    public bool IsIdentity => Spans.Count == 0;

    /// <summary>Maps a source-text offset to its render-text offset.</summary>
    public int ToRender(int sourceOffset)
    {
        if (Spans.Count == 0)
        {
            return sourceOffset;
        }

        // Sum of render-minus-source length over the spans wholly before the offset. Example: a
        // 40-char token at source 10 expanded to 30 chars gives delta -10, so source 60 maps to
        // render 50.
        var delta = 0;
        foreach (var span in Spans)
        {
            if (sourceOffset < span.SourceStart)
            {
                // Spans are ordered by source start, so no later span can come before the offset.
                break;
            }

            // The end is exclusive, so an offset at SourceEnd falls through and is shifted by this
            // span's delta.
            if (sourceOffset < span.SourceEnd)
            {
                // Inside a token: the offset has no render counterpart, so it collapses to the
                // span's start.
                return span.RenderStart;
            }

            delta += span.RenderLength - span.SourceLength;
        }

        return sourceOffset + delta;
    }

    /// <summary>
    /// Maps a render-text offset back to its source-text offset. A render offset inside an
    /// expanded span collapses to the span's source start — the span is atomic from the
    /// authored side.
    /// </summary>
    public int ToSource(int renderOffset)
    {
        if (Spans.Count == 0)
        {
            return renderOffset;
        }

        var delta = 0;
        foreach (var span in Spans)
        {
            // Render starts follow the same order as source starts, so the early exit holds here
            // too.
            if (renderOffset < span.RenderStart)
            {
                break;
            }

            if (renderOffset < span.RenderEnd)
            {
                return span.SourceStart;
            }

            delta += span.RenderLength - span.SourceLength;
        }

        return renderOffset - delta;
    }
}

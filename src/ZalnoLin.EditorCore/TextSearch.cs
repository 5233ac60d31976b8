/*
 * Finds every occurrence of a query in a string and replaces them, as set by a TextSearchOptions
 * value. FindAll chooses regex, ordinal or accent-insensitive range finding, then BuildMatches
 * turns ascending start/length ranges into matches with a 1-based line and single-line display
 * text. ReplaceAll reuses FindAll and ReplacementFor. Bad patterns and regex timeouts return error
 * text instead of throwing.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Line is 1-based; MatchText and Context are shortened single-line renderings, not exact slices of
/// the text.
/// </summary>
public sealed record TextSearchMatch(int Start, int Length, int Line, string MatchText, string Context);

public sealed record TextSearchResult(IReadOnlyList<TextSearchMatch> Matches, string? Error = null);

public sealed record TextReplacementResult(string Text, int Count, string? Error = null);

/// <summary>Pure text search and replacement semantics.</summary>
public static class TextSearch
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    public static TextSearchResult FindAll(string text, TextSearchOptions options)
    {
        if (string.IsNullOrEmpty(options.Query)) return new([]);
        try
        {
            // Invalid patterns throw ArgumentException and slow ones RegexMatchTimeoutException
            // after the one-second limit; both become an empty result with a message.
            var ranges = options.UseRegex ? RegexRanges(text, options) : LiteralRanges(text, options);
            return new(BuildMatches(text, ranges));
        }
        catch (ArgumentException ex) { return new([], $"Invalid regular expression: {ex.Message}"); }
        catch (RegexMatchTimeoutException) { return new([], "Regular expression search took too long."); }
    }

    /// <summary>Expands regex replacement syntax. Literal replacement text is returned unchanged.</summary>
    public static string ReplacementFor(string text, TextSearchMatch match, TextSearchOptions options, string replacement)
    {
        if (!options.UseRegex) return replacement;
        try
        {
            // Rerunning on the full text from match.Start keeps lookbehinds seeing what the search
            // saw; $-references expand only when the rerun lands on the same start and length,
            // else the replacement is used as typed.
            var captured = CreateRegex(options).Match(text, match.Start);
            return captured.Success && captured.Index == match.Start && captured.Length == match.Length
                ? captured.Result(replacement)
                : replacement;
        }
        catch (ArgumentException) { return replacement; }
        catch (RegexMatchTimeoutException) { return replacement; }
    }

    public static TextReplacementResult ReplaceAll(string text, TextSearchOptions options, string replacement)
    {
        var result = FindAll(text, options);
        if (result.Error is not null || result.Matches.Count == 0) return new(text, 0, result.Error);

        var updated = text;
        // Working from the last match back keeps each earlier Start valid, and passing the
        // original text gives ReplacementFor the same regex context FindAll had.
        foreach (var match in result.Matches.Reverse())
        {
            string next = ReplacementFor(text, match, options, replacement);
            updated = updated.Remove(match.Start, match.Length).Insert(match.Start, next);
        }
        return new(updated, result.Matches.Count);
    }

    internal static List<(int Start, int Length)> LiteralRanges(string text, TextSearchOptions options)
    {
        if (!options.MatchAccents) return AccentInsensitiveRanges(text, options);
        var ranges = new List<(int, int)>();
        var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int offset = 0;
        while (offset <= text.Length - options.Query.Length)
        {
            int start = text.IndexOf(options.Query, offset, comparison);
            if (start < 0) break;
            if (!options.WholeWord || IsWholeWord(text, start, options.Query.Length))
                ranges.Add((start, options.Query.Length));
            // Searching resumes after the whole match, so hits never overlap: "aa" in "aaaa" gives
            // starts 0 and 2.
            offset = start + Math.Max(options.Query.Length, 1);
        }
        return ranges;
    }

    private static List<(int Start, int Length)> AccentInsensitiveRanges(string text, TextSearchOptions options)
    {
        var ranges = new List<(int, int)>();
        var compareInfo = CultureInfo.InvariantCulture.CompareInfo;
        var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        string expectedText = StripCombiningMarks(options.Query);

        int offset = 0;
        while (offset < text.Length)
        {
            // This search always ignores case and nonspacing marks; length is the matched span in
            // text, which can differ from the query length.
            int start = compareInfo.IndexOf(
                text.AsSpan(offset), options.Query,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace, out int length);
            if (start < 0) break;
            start += offset;
            string matchedText = length > 0 ? text.Substring(start, length) : "";
            // The candidate is rechecked with marks stripped and MatchCase applied: query "cafe"
            // keeps "Café" only without MatchCase. Rejected candidates advance one character.
            if (length == 0 || !string.Equals(StripCombiningMarks(matchedText), expectedText, comparison))
            {
                offset = start + 1;
                continue;
            }
            if (!options.WholeWord || IsWholeWord(text, start, length))
                ranges.Add((start, length));
            offset = start + length;
        }
        return ranges;
    }

    private static string StripCombiningMarks(string value)
    {
        // FormD splits é into e plus a combining mark, which is then dropped.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(normalized.Length);
        foreach (char character in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                result.Append(character);
        return result.ToString();
    }

    private static List<(int Start, int Length)> RegexRanges(string text, TextSearchOptions options)
    {
        var ranges = new List<(int, int)>();
        foreach (Match match in CreateRegex(options).Matches(text))
        {
            // Zero-length matches, such as from ^, mark no text and are skipped.
            if (match.Length == 0) continue;
            if (!options.WholeWord || IsWholeWord(text, match.Index, match.Length))
                ranges.Add((match.Index, match.Length));
        }
        return ranges;
    }

    private static Regex CreateRegex(TextSearchOptions options)
    {
        var regexOptions = RegexOptions.CultureInvariant;
        if (!options.MatchCase) regexOptions |= RegexOptions.IgnoreCase;
        return new(options.Query, regexOptions, RegexTimeout);
    }

    /// <summary>
    /// Only the characters just outside the range are tested; text edges count as boundaries.
    /// </summary>
    internal static bool IsWholeWord(string text, int start, int length) =>
        (start == 0 || !IsWordCharacter(text[start - 1])) &&
        (start + length >= text.Length || !IsWordCharacter(text[start + length]));

    private static bool IsWordCharacter(char character) => char.IsLetterOrDigit(character) || character == '_';

    private static IReadOnlyList<TextSearchMatch> BuildMatches(string text, IReadOnlyList<(int Start, int Length)> ranges)
    {
        var matches = new List<TextSearchMatch>(ranges.Count);
        int line = 1, lineStart = 0, countedTo = 0, cachedLineStart = -1, cachedLineEnd = 0;

        foreach (var (start, length) in ranges)
        {
            // countedTo only moves forward, so ascending ranges scan the text for newlines once in
            // total.
            for (; countedTo < start; countedTo++)
                if (text[countedTo] == '\n') { line++; lineStart = countedTo + 1; }

            if (cachedLineStart != lineStart)
            {
                cachedLineStart = lineStart;
                cachedLineEnd = text.IndexOf('\n', start);
                if (cachedLineEnd < 0) cachedLineEnd = text.Length;
            }

            string context = CompactContext(text, lineStart, cachedLineEnd, start, length);
            string segment = CompactSegment(text, start, length);
            matches.Add(new(start, length, line, segment, context));
        }
        return matches;
    }

    private static string CompactContext(string text, int lineStart, int lineEnd, int matchStart, int matchLength)
    {
        int lineLength = Math.Max(0, lineEnd - lineStart);
        if (lineLength <= 140) return Normalize(text.Substring(lineStart, lineLength));

        // Longer lines show a 140-character window centred on the match and clamped to the line:
        // for a 1000-character line at offset 0 and a 10-character match at 500, contextStart is
        // 435 and both ellipses leave 134 source characters.
        int contextStart = Math.Clamp(matchStart + Math.Min(matchLength, 140) / 2 - 70,
            lineStart, lineEnd - 140);
        string prefix = contextStart > lineStart ? "..." : "";
        string suffix = contextStart + 140 < lineEnd ? "..." : "";
        int sourceLength = 140 - prefix.Length - suffix.Length;
        return prefix + Normalize(text[contextStart..(contextStart + sourceLength)]) + suffix;
    }

    private static string CompactSegment(string text, int start, int length)
    {
        int sourceLength = Math.Min(length, 140);
        string normalized = Normalize(text.Substring(start, sourceLength));
        // Results stay within 140 characters: a plain 200-character match keeps its first 137
        // normalized characters plus "..."; the normalized length is checked because writing
        // newlines as \n lengthens text.
        return length <= 140 && normalized.Length <= 140
            ? normalized
            : normalized[..Math.Min(137, normalized.Length)] + "...";
    }

    /// <summary>
    /// Newlines become a literal backslash-n so results stay on one line.
    /// </summary>
    private static string Normalize(string text) => text.Replace("\t", " ").Replace("\r", "").Replace("\n", "\\n");
}

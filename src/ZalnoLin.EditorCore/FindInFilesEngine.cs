/*
 * Searches for a query across the open documents or the files under a folder, and turns each match
 * into a hit with its line, column and a one-line snippet. Run builds a matcher from the options
 * and takes its texts either from the request's documents or from CandidateFiles. CandidateFiles
 * walks the tree with hidden, exclude, size and type filters, and each file is then read through
 * ReadText and DecodeText. Hits converts a text's match ranges into results, which Run batches to
 * the report callback. One hit counter, capped by MaxHits, is shared by every text in a run, and
 * compiled glob patterns are cached for the whole process.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// The non-UI core of find-in-files: scope enumeration, glob expansion, the size / binary /
/// encoding filters, and the line-and-snippet extraction that turns offset hits into navigable
/// results. Offsets stay UTF-16 code units to match the rest of the app.
/// </summary>
public static class FindInFilesEngine
{
    /// <summary>
    /// A regex that runs longer than this on one text throws RegexMatchTimeoutException, which
    /// Search catches, so that text yields no hits.
    /// </summary>
    static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    const int SnippetContext = 70;

    /// <summary>
    /// The cap applies to a whole run, summed over all texts; once it is reached, the current
    /// text's ranges are cut to what remains and the loops stop.
    /// </summary>
    const int MaxHits = 20000;

    public static Func<string, List<(int Start, int Length)>>? Matcher(
        TextSearchOptions options)
    {
        if (string.IsNullOrEmpty(options.Query)) return null;
        if (options.UseRegex)
        {
            // Multiline makes ^ and $ match at each line break rather than only at the ends of the
            // text.
            var regexOptions = RegexOptions.Multiline | RegexOptions.CultureInvariant;
            if (!options.MatchCase) regexOptions |= RegexOptions.IgnoreCase;
            // An invalid pattern throws here, and Run calls Matcher without a handler, so the
            // error reaches Run's caller before any report is sent.
            var regex = new Regex(options.Query, regexOptions, RegexTimeout);
            bool wholeWord = options.WholeWord;
            return text =>
            {
                var ranges = new List<(int Start, int Length)>();
                // Empty matches, such as those from ^ or a*, are dropped; with whole word on, each
                // match is checked on its own span in the full text.
                foreach (Match match in regex.Matches(text))
                    if (match.Length > 0 && (!wholeWord || TextSearch.IsWholeWord(text, match.Index, match.Length)))
                        ranges.Add((match.Index, match.Length));
                return ranges;
            };
        }

        return text => TextSearch.LiteralRanges(text, options);
    }

    /// <param name="ranges">Sorted by Start, produced by the matchers above.</param>
    public static List<FindInFilesHit> Hits(string text, IReadOnlyList<(int Start, int Length)> ranges)
    {
        var hits = new List<FindInFilesHit>(ranges.Count);
        int line = 1, scanTo = 0, lineStart = 0;
        foreach (var (start, length) in ranges)
        {
            int s = Math.Clamp(start, 0, text.Length);
            // A range that starts before the previous one restarts the scan from the top, so line
            // numbers stay right even for unsorted input.
            if (s < scanTo) { line = 1; scanTo = 0; lineStart = 0; }
            while (scanTo < s)
            {
                if (text[scanTo] == '\n') { line++; lineStart = scanTo + 1; }
                scanTo++;
            }

            int newline = text.IndexOf('\n', s);
            int lineEnd = newline < 0 ? text.Length : newline;
            while (lineEnd > lineStart && text[lineEnd - 1] == '\r') lineEnd--;
            // The shown match stops at the line end, so a multi-line match shows only its first
            // line. Math.Max keeps matchEnd at or after s when s sits on a trailing CR or LF
            // beyond lineEnd, which keeps the slices below valid.
            int matchEnd = Math.Min(s + length, Math.Max(lineEnd, s));
            matchEnd = Math.Min(matchEnd, text.Length);
            // The window takes at most SnippetContext characters on each side and never goes past
            // the line; an ellipsis marks each side that was cut.
            int windowStart = Math.Max(lineStart, s - SnippetContext);
            int windowEnd = Math.Min(lineEnd, matchEnd + SnippetContext);
            hits.Add(new FindInFilesHit(
                start, length, line, s - lineStart,
                Compact(text[s..matchEnd]),
                (windowStart > lineStart ? "…" : "") + Compact(text[windowStart..s]).TrimStart(' ', '\t'),
                Compact(windowEnd <= matchEnd ? "" : text[matchEnd..windowEnd]) + (windowEnd < lineEnd ? "…" : "")));
        }
        return hits;
    }

    /// <summary>
    /// CRLF is replaced before lone LF and CR, so a Windows line break becomes one ⏎ rather than
    /// two.
    /// </summary>
    static string Compact(string text) => text
        .Replace("\t", " ")
        .Replace("\r\n", "⏎")
        .Replace("\n", "⏎")
        .Replace("\r", "⏎");

    /// <summary>
    /// Commas, semicolons and whitespace all separate entries, and empty entries are dropped, so a
    /// single pattern can't contain a space.
    /// </summary>
    static IEnumerable<string> SplitList(string list) => list.Split(
        [',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    public static List<string> Patterns(string list) => SplitList(list)
        .Select(pattern =>
        {
            // Examples: 'cs' and '.cs' both become '*.cs', 'main.c' and '.tar.gz' stay exact
            // names, 'Makefile' becomes '*.Makefile', and anything with *, ? or [ is kept as
            // written.
            if (pattern.IndexOfAny(['*', '?', '[']) >= 0) return pattern;
            if (pattern.StartsWith('.') && !pattern[1..].Contains('.')) return "*" + pattern;
            return pattern.Contains('.') ? pattern : "*." + pattern;
        })
        .ToList();

    public static List<string> ExcludePatterns(string list) => SplitList(list).ToList();

    /// <summary>
    /// Holds one compiled regex per distinct pattern string, shared across threads and runs; this
    /// class only ever adds entries.
    /// </summary>
    static readonly ConcurrentDictionary<string, Regex> GlobCache = new(StringComparer.Ordinal);

    /// <param name="pattern">`*` any run, `?` one character, `[abc]` a set.</param>
    public static bool Glob(string pattern, string name) =>
        GlobCache.GetOrAdd(pattern, BuildGlob).IsMatch(name);

    /// <summary>
    /// The pattern is anchored to the whole name and matched case-insensitively, and Singleline
    /// lets * and ? match any character. Example: '*.c[sx]' becomes '^.*\.c[sx]$'.
    /// </summary>
    static Regex BuildGlob(string pattern)
    {
        var regex = new StringBuilder("^");
        for (int index = 0; index < pattern.Length; index++)
        {
            char character = pattern[index];
            if (character == '*') regex.Append(".*");
            else if (character == '?') regex.Append('.');
            else if (character == '[')
            {
                // The search for ']' starts two characters past '[', so a set holds at least one
                // character; a '[' with no closing ']' is matched literally.
                int close = index + 2 <= pattern.Length ? pattern.IndexOf(']', index + 2) : -1;
                if (close < 0) { regex.Append(@"\["); continue; }
                string set = pattern[(index + 1)..close];
                bool negated = set.StartsWith('!') || set.StartsWith('^');
                if (negated) set = set[1..];
                regex.Append('[');
                if (negated) regex.Append('^');
                // Only backslash and '[' are escaped inside the set, so ranges such as a-z keep
                // their regex meaning.
                regex.Append(set.Replace(@"\", @"\\").Replace("[", @"\["));
                regex.Append(']');
                index = close;
            }
            else regex.Append(Regex.Escape(character.ToString()));
        }
        regex.Append('$');
        return new Regex(regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Only the bare entry name is tested, so an excluded name is skipped at any depth.
    /// </summary>
    public static bool IsExcluded(string name, IReadOnlyList<string> patterns) =>
        patterns.Any(pattern => Glob(pattern, name));

    public static bool PassesTypeFilter(
        string path, FindInFilesFilters filters, IReadOnlyList<string> typePatterns)
    {
        string extension = Path.GetExtension(path);
        switch (filters.TypeFilter)
        {
            case FindInFilesTypeFilter.SupportedText:
                return !FindInFilesDefaults.BinaryExtensions.Contains(extension)
                    && (FileTypes.OpenWithExtensions.Contains(extension.ToLowerInvariant())
                        || Snippets.IsShellFile(path));
            case FindInFilesTypeFilter.AllFiles:
                return !FindInFilesDefaults.BinaryExtensions.Contains(extension);
            // In pattern mode an empty pattern list lets no file through, because Any over nothing
            // is false.
            case FindInFilesTypeFilter.Patterns:
            default:
                string name = Path.GetFileName(path);
                return typePatterns.Any(pattern => Glob(pattern, name));
        }
    }

    static bool IsHidden(FileSystemInfo info) =>
        info.Name.StartsWith('.') || info.Attributes.HasFlag(FileAttributes.Hidden);

    /// <summary>
    /// Every file the scope covers that passes glob and type-filtering, as absolute paths in a
    /// stable order. Walks with an explicit stack: no recursion-depth risk however deep the tree.
    /// </summary>
    public static List<string> CandidateFiles(
        string root, FindInFilesFilters filters, CancellationToken token = default)
    {
        List<string> excluded = ExcludePatterns(filters.ExcludePatterns);
        List<string> typePatterns = Patterns(filters.TypePatterns);
        List<string> files = [];
        var pending = new Stack<DirectoryInfo>();
        // A missing or unreadable root throws when it is enumerated, the catch below handles it,
        // and the result is an empty list.
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            if (token.IsCancellationRequested) break;
            IEnumerable<FileSystemInfo> entries;
            List<DirectoryInfo> directories = [];
            // ToList forces the whole listing inside the try, so an error partway through skips
            // that directory instead of escaping the loop.
            try { entries = pending.Pop().EnumerateFileSystemInfos().ToList(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
            { continue; }
            foreach (var entry in entries)
            {
                if (token.IsCancellationRequested) break;
                // The hidden and exclude tests run before the directory check, so a hidden or
                // excluded folder is never descended into.
                if (!filters.IncludeHidden && IsHidden(entry)) continue;
                if (IsExcluded(entry.Name, excluded)) continue;
                if (entry is DirectoryInfo directory)
                {
                    // Reparse points such as symlinks and junctions are not followed, so a link
                    // back to an ancestor can't make the walk loop.
                    if (filters.Recursive && !directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        directories.Add(directory);
                    continue;
                }
                if (entry is FileInfo file)
                {
                    long length;
                    try { length = file.Length; } catch (IOException) { continue; }
                    if (length <= filters.MaxFileBytes && PassesTypeFilter(file.FullName, filters, typePatterns))
                        files.Add(file.FullName);
                }
            }
            // Reverse-sorted push keeps the final file order lexicographic per directory.
            foreach (var directory in directories.OrderByDescending(item => item.Name, StringComparer.OrdinalIgnoreCase))
                pending.Push(directory);
        }

        // Sorting the full paths gives a stable order whatever the traversal was, including after
        // cancellation.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <returns>Null for unreadable, oversized, or binary files.</returns>
    public static string? ReadText(string path, long maxBytes)
    {
        byte[] data;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > maxBytes) return null;
            data = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        { return null; }
        return DecodeText(data);
    }

    /// <summary>
    /// Only the first 8192 bytes are checked for NUL, so a zero byte later in the file doesn't mark
    /// it as binary; an empty array decodes to an empty string.
    /// </summary>
    public static string? DecodeText(byte[] data)
    {
        // The UTF-16 byte order marks are tested before the NUL check because UTF-16 text is full
        // of zero bytes, so UTF-16 without a mark counts as binary. Example: FF FE 41 00 decodes
        // to 'A'.
        bool utf16Le = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE;
        bool utf16Be = data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF;
        if (utf16Le) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        if (utf16Be) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        // A NUL byte means binary: skip rather than return mojibake the user can't search.
        if (Array.IndexOf(data, (byte)0, 0, Math.Min(data.Length, 8192)) >= 0) return null;
        // Skipping the UTF-8 byte order mark keeps a leading U+FEFF out of the text, so it can't
        // shift every offset by one.
        int offset = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        // Strict UTF-8 throws on invalid bytes; the fallback then decodes the same bytes as Latin-1,
        // which can't fail.
        try { return new UTF8Encoding(false, true).GetString(data, offset, data.Length - offset); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(data, offset, data.Length - offset); }
    }

    /// <summary>The folder under root a path lives in, for the group header.</summary>
    public static string RelativeFolder(string path, string root)
    {
        // Example: root C:\src and path C:\src\app\x.cs give 'app', a file directly in root gives
        // '', and a folder outside root comes back as its full path.
        string folder = Path.GetFullPath(Path.GetDirectoryName(path) ?? "");
        string rootPath = Path.GetFullPath(root);
        return folder.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
            ? folder[rootPath.Length..].Trim('/', '\\')
            : folder;
    }

    /// <summary>
    /// Offset range for a line/column match location: columns are UTF-16 code units from the
    /// line start. Out-of-range input clamps.
    /// </summary>
    public static (int Start, int Length) RangeInText(string text, int line, int column, int length)
    {
        int position = 0;
        for (int current = 1; current < line; current++)
        {
            int newline = text.IndexOf('\n', position);
            if (newline < 0) break;
            position = newline + 1;
        }

        int lineEnd = text.IndexOf('\n', position);
        int end = lineEnd < 0 ? text.Length : lineEnd;
        int start = Math.Min(position + Math.Max(0, column), end);
        return (start, Math.Clamp(length, 0, text.Length - start));
    }

    /// <summary>
    /// The enumeration behind every Find In Files scope, on whatever thread the caller runs it.
    /// Offsets within each file come from that file's own text.
    /// </summary>
    /// <param name="report">Called with the flushed listing batch and a progress snapshot.</param>
    public static void Run(
        FindInFilesRequest request, Action<FindInFilesProgress> report, CancellationToken token)
    {
        var matcher = Matcher(request.Options);
        if (matcher is null) // an empty query matches nothing
        {
            report(new FindInFilesProgress([], 0, 0, 0, false, true));
            return;
        }

        var batch = new List<FindInFilesFileResult>();
        int hitCount = 0, searched = 0, toSearch = 0;
        bool hitLimit = false;
        // Flush hands the current list to report and starts a new one, so a delivered batch is
        // never changed afterwards; the counts in each snapshot are cumulative.
        void Flush(bool finished)
        {
            var results = batch;
            batch = [];
            report(new FindInFilesProgress(results, searched, toSearch, hitCount, hitLimit, finished));
        }

        void Search(string text, string id, Guid? documentId, string? filePath, string title, string detail)
        {
            List<(int Start, int Length)> ranges;
            // A regex timeout drops this text without hits, but the caller still counts it as
            // searched.
            try { ranges = matcher(text); }
            catch (RegexMatchTimeoutException) { return; }
            if (ranges.Count == 0) return;
            int allowance = MaxHits - hitCount;
            if (ranges.Count > allowance)
            {
                ranges = ranges.Take(Math.Max(0, allowance)).ToList();
                hitLimit = true;
            }
            if (ranges.Count == 0) return;
            var hits = Hits(text, ranges);
            hitCount += hits.Count;
            batch.Add(new FindInFilesFileResult(
                id, documentId, filePath, title, detail, hits));
        }

        switch (request.Scope)
        {
            case FindInFilesScope.OpenTabs:
                // Open tabs are never flushed midway, so all of their results arrive in the final
                // report.
                toSearch = request.Documents.Count;
                foreach (var document in request.Documents)
                {
                    if (token.IsCancellationRequested || hitLimit) break;
                    Search(document.Text, document.Id.ToString("N"), document.Id,
                        null, document.Title, document.Detail);
                    searched++;
                }

                break;
            case FindInFilesScope.Folder:
                if (request.Folder is not { } folder) break;
                var paths = CandidateFiles(folder, request.Filters, token);
                toSearch = paths.Count;
                // The total is sent before any file is read, so progress can show it while the
                // search runs.
                report(new FindInFilesProgress([], 0, toSearch, 0, false, false));
                for (int index = 0; index < paths.Count; index++)
                {
                    if (token.IsCancellationRequested || hitLimit) break;
                    string path = paths[index];
                    // Unreadable, oversized and binary files return null here and still count as
                    // searched.
                    string? content = ReadText(path, request.Filters.MaxFileBytes);
                    if (content is not null)
                        Search(content, path, null, path, Path.GetFileName(path),
                            RelativeFolder(path, folder));
                    searched++;
                    if ((index + 1) % 25 == 0) Flush(false);
                }

                break;
        }

        // Whether the loop ended by finishing, by cancellation or at the hit limit, a report
        // marked finished follows.
        Flush(true);
    }
}

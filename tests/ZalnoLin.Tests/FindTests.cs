/*
 * Exercises the find-in-files engine and the text search helpers: folder and open-tab scopes, file
 * filters, binary and size limits, type patterns and globs, text decoding, context cutting, range
 * clamping, and literal and regex search and replace. Each test instance gets a fresh temporary
 * folder from the field initializer, and Dispose deletes it, so Write can build nested trees
 * without clashing with other tests. Run gathers every progress batch the engine reports and keeps
 * the last one, whose counters and Finished flag describe the whole search.
 */
using System.Text;
using Xunit;
using ZalnoLin.EditorCore;

namespace ZalnoLin.Tests;

public sealed class FindTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test searches its own empty folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("zalnolin-find-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private void Write(string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        // Creates folders such as "sub" or ".hidden" first, so a relative path with slashes can be
        // written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Runs a search the way the Find in Files panel does and gathers every batch.</summary>
    private static (List<FindInFilesFileResult> Results, FindInFilesProgress Last) Run(FindInFilesRequest request)
    {
        var results = new List<FindInFilesFileResult>();
        FindInFilesProgress? last = null;
        // The callback can fire several times. Results accumulate across batches while last is
        // overwritten, so after the call it holds the final report. The last! below relies on at
        // least one report, which the empty-query test shows is sent even when nothing is
        // searched.
        FindInFilesEngine.Run(request, progress => { results.AddRange(progress.Results); last = progress; }, CancellationToken.None);
        return (results, last!);
    }

    /// <summary>
    /// Searches root for "needle" and returns each hit file relative to root with forward slashes,
    /// so expectations read the same on every platform. The expected lists are in ordinal order, so
    /// they also pin the order of results.
    /// </summary>
    private List<string> Names(FindInFilesFilters filters) =>
        Run(new FindInFilesRequest(new TextSearchOptions("needle"), FindInFilesScope.Folder, filters, root, []))
            .Results.Select(result => Path.GetRelativePath(root, result.FilePath!).Replace('\\', '/')).ToList();

    [Fact]
    public void FolderSearchFindsHitsWithLineAndContext()
    {
        Write("a.md", "first line\n  the needle here\n");
        Write("sub/b.txt", "needle");

        var (results, last) = Run(new FindInFilesRequest(
            new TextSearchOptions("needle"), FindInFilesScope.Folder,
            new FindInFilesFilters { Recursive = true }, root, []));

        Assert.True(last.Finished);
        Assert.Equal(2, last.FilesSearched);
        Assert.Equal(2, last.TotalHits);
        // Title is the bare file name and Detail is the folder relative to root: empty for a
        // top-level file, "sub" for sub/b.txt.
        var a = results.Single(result => result.Title == "a.md");
        Assert.Null(a.DocumentId);
        Assert.Equal("", a.Detail);
        var hit = Assert.Single(a.Hits);
        // Line counts from 1. Column 6 is the zero-based offset of "needle" in "  the needle
        // here". Before drops the leading indentation, leaving "the ".
        Assert.Equal((2, 6, "needle", "the ", " here"), (hit.Line, hit.Column, hit.MatchText, hit.Before, hit.After));
        Assert.Equal("sub", results.Single(result => result.Title == "b.txt").Detail);
    }

    [Fact]
    public void FolderFiltersPickTheFiles()
    {
        Write("a.md", "needle");
        Write("notes.log", "needle");
        Write(".hidden/c.md", "needle");
        Write("sub/d.md", "needle");
        Write("build/e.md", "needle");
        Write("image.png", "needle");

        // Default filters do not enter subfolders and skip notes.log and image.png, so only a.md
        // is found.
        Assert.Equal(["a.md"], Names(new FindInFilesFilters()));
        // "build" excludes that folder by name, and .hidden stays out because hidden folders are
        // skipped unless IncludeHidden is set.
        Assert.Equal(["a.md", "sub/d.md"], Names(new FindInFilesFilters { Recursive = true, ExcludePatterns = "build" }));
        Assert.Equal([".hidden/c.md", "a.md", "build/e.md", "sub/d.md"], Names(new FindInFilesFilters { Recursive = true, IncludeHidden = true }));
        // AllFiles admits notes.log, yet image.png is still absent although its bytes are the
        // plain text "needle".
        Assert.Equal(["a.md", "notes.log"], Names(new FindInFilesFilters { TypeFilter = FindInFilesTypeFilter.AllFiles }));
        // "log" becomes the glob "*.log", as TypePatternsBecomeGlobs shows.
        Assert.Equal(["notes.log"], Names(new FindInFilesFilters { TypeFilter = FindInFilesTypeFilter.Patterns, TypePatterns = "log" }));
        // Exclude patterns are split on commas, and spaces around each pattern are ignored.
        Assert.Equal(["a.md"], Names(new FindInFilesFilters { ExcludePatterns = "*.log, *.png", TypeFilter = FindInFilesTypeFilter.AllFiles }));
    }

    [Fact]
    public void FolderSearchSkipsBinaryAndOversizedFiles()
    {
        // The NUL byte marks a.txt as binary. b.txt is 107 bytes, over the 50-byte limit. Only the
        // 6-byte c.txt is searched.
        File.WriteAllBytes(Path.Combine(root, "a.txt"), [(byte)'n', 0, (byte)'e']);
        Write("b.txt", "needle " + new string('x', 100));
        Write("c.txt", "needle");

        Assert.Equal(["c.txt"], Names(new FindInFilesFilters { MaxFileBytes = 50 }));
    }

    [Fact]
    public void OpenTabSearchReportsTheDocument()
    {
        var id = Guid.NewGuid();
        // OpenTabs needs no root and searches each supplied document's text. MatchCase skips the
        // lowercase word, so the one hit starts at 7. FilesSearched still counts the second
        // document, which has no hit and so no result.
        var (results, last) = Run(new FindInFilesRequest(
            new TextSearchOptions("Needle", MatchCase: true), FindInFilesScope.OpenTabs, new FindInFilesFilters(), null,
            [new FindInFilesDocument(id, "Untitled 1", "unsaved", "needle Needle"), new FindInFilesDocument(Guid.NewGuid(), "x", "", "none")]));

        var result = Assert.Single(results);
        Assert.Equal(id, result.DocumentId);
        Assert.Null(result.FilePath);
        Assert.Equal("Untitled 1", result.Title);
        Assert.Equal(7, Assert.Single(result.Hits).Start);
        Assert.Equal(2, last.FilesSearched);
    }

    [Fact]
    public void EmptyQueryFinishesAtOnce()
    {
        Write("a.md", "needle");

        // An empty query opens no files, yet a final report with Finished set is still sent.
        var (results, last) = Run(new FindInFilesRequest(
            new TextSearchOptions(""), FindInFilesScope.Folder, new FindInFilesFilters(), root, []));

        Assert.Empty(results);
        Assert.True(last.Finished);
        Assert.Equal(0, last.FilesSearched);
    }

    /// <summary>
    /// A bare extension, with or without its dot, becomes "*.ext". Text that already has a dot
    /// inside it or holds wildcards is kept as written.
    /// </summary>
    [Theory]
    [InlineData("cs", "*.cs")]
    [InlineData(".cs", "*.cs")]
    [InlineData("a.b", "a.b")]
    [InlineData("*.m?", "*.m?")]
    public void TypePatternsBecomeGlobs(string written, string glob) =>
        Assert.Equal([glob], FindInFilesEngine.Patterns(written));

    /// <summary>
    /// The whole name must match, and case is ignored. "?" is exactly one character, so it fails on
    /// "ab". A bracket set matches one listed character and "!" negates it. An empty "[]" is taken
    /// literally.
    /// </summary>
    [Theory]
    [InlineData("*.md", "README.MD", true)]
    [InlineData("?.md", "ab.md", false)]
    [InlineData("[ab].txt", "b.txt", true)]
    [InlineData("[!ab].txt", "b.txt", false)]
    [InlineData("[].txt", "[].txt", true)]
    public void GlobMatchesTheWholeName(string pattern, string name, bool matches) =>
        Assert.Equal(matches, FindInFilesEngine.Glob(pattern, name));

    [Fact]
    public void DecodeTextHonoursMarksAndFallsBackToLatin1()
    {
        Assert.Equal("hé", FindInFilesEngine.DecodeText([0xFF, 0xFE, (byte)'h', 0, 0xE9, 0]));
        Assert.Equal("hé", FindInFilesEngine.DecodeText([0xEF, 0xBB, 0xBF, (byte)'h', 0xC3, 0xA9]));
        Assert.Equal("hé", FindInFilesEngine.DecodeText([(byte)'h', 0xE9]));
        Assert.Null(FindInFilesEngine.DecodeText([(byte)'h', 0, (byte)'i']));
    }

    [Fact]
    public void LongLinesAreCutWithEllipses()
    {
        // Hits takes (start, length) pairs. Here the match sits between two 100-character runs,
        // and both sides are cut: After keeps 70 characters plus one ellipsis.
        var text = new string('a', 100) + "needle" + new string('b', 100);
        var hit = Assert.Single(FindInFilesEngine.Hits(text, [(100, 6)]));

        Assert.StartsWith("…", hit.Before);
        Assert.EndsWith("…", hit.After);
        Assert.Equal(70, hit.After.Length - 1);
    }

    [Theory]
    [InlineData(2, 3, 4, 6, 3)]
    [InlineData(9, 0, 1, 3, 1)]
    [InlineData(1, 99, 5, 2, 5)]
    public void RangeInTextClamps(int line, int column, int length, int start, int clampedLength) =>
        Assert.Equal((start, clampedLength), FindInFilesEngine.RangeInText("ab\ncdefgh", line, column, length));

    [Fact]
    public void ReplaceAllExpandsGroups()
    {
        // $2$1 swaps the groups: "a1" becomes "1a" and "b22" becomes "22b", two replacements.
        var result = TextSearch.ReplaceAll("a1 b22", new TextSearchOptions(@"(\w)(\d+)", UseRegex: true), "$2$1");

        Assert.Equal(("1a 22b", 2), (result.Text, result.Count));
    }

    [Fact]
    public void FindAllReportsLinesAndContext()
    {
        var matches = TextSearch.FindAll("one\n\ttwo two", new TextSearchOptions("TWO")).Matches;

        Assert.Equal([(5, 2), (9, 2)], matches.Select(match => (match.Start, match.Line)));
        Assert.Equal(" two two", matches[0].Context);
    }

    /// <summary>
    /// By default accents are ignored, so "cafe" also matches "café". MatchAccents needs the exact
    /// letters. MatchCase finds no "Cafe". WholeWord skips the "cat" inside "concat". Matches do
    /// not overlap, so "aaaa" holds two "aa".
    /// </summary>
    [Theory]
    [InlineData("cafe", false, false, false, "café cafe", 2)]
    [InlineData("cafe", true, false, false, "café cafe", 1)]
    [InlineData("Cafe", false, true, false, "café cafe", 0)]
    [InlineData("cat", true, false, true, "cat concat", 1)]
    [InlineData("aa", true, false, false, "aaaa", 2)]
    public void LiteralSearchRules(string query, bool matchAccents, bool matchCase, bool wholeWord, string text, int count) =>
        Assert.Equal(count, TextSearch.FindAll(text, new TextSearchOptions(query, MatchCase: matchCase, WholeWord: wholeWord, MatchAccents: matchAccents)).Matches.Count);

    [Fact]
    public void InvalidRegexIsAnErrorNotAnException()
    {
        // "(" is not a valid pattern. ReplaceAll returns the text unchanged with count 0 and an
        // Error message instead of throwing.
        var result = TextSearch.ReplaceAll("abc", new TextSearchOptions("(", UseRegex: true), "x");

        Assert.Equal(("abc", 0), (result.Text, result.Count));
        Assert.StartsWith("Invalid regular expression", result.Error);
    }
}

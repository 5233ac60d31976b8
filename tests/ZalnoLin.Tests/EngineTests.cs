/*
 * Exercises the editor jobs that go through SwiftEngine: rendering by mode, editor renders
 * carrying data-src spans and data-srcmap breakpoints, one-block fragments, Markdown escaping,
 * markup conversion with metadata, rich paste, text and SVG transforms, Word packages, ASCII
 * string extraction and the document outline. Several tests check the engine's output against C#
 * code that reads it. MappedBlocks and TopLevelSpans pull spans out of the page with regular
 * expressions, and Resolve turns a breakpoint map into a source offset. The rendered page,
 * RenderedSourceMapper, SelectiveRender and DocumentOutline must therefore all agree on the same
 * UTF-16 offsets into one source.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;

namespace ZalnoLin.Tests;

/// <summary>The engine-backed jobs, run through the engine stand-in (stubs/engine).</summary>
public sealed class EngineTests
{
    // Non-BMP characters make UTF-16 offsets differ from UTF-8 byte offsets.
    private const string Source = "# Tïtle 😀\n\nSome **bold** text 😀 and `code` here\n\n- item one\n- item two\n";

    [Fact]
    public void EngineMeetsTheRequiredAbi() =>
        Assert.True(SwiftEngine.AbiVersion >= SwiftEngine.RequiredAbiVersion);

    /// <summary>
    /// The detected mode is adopted only for an empty, unnamed, clean Plain document. Pasted prose
    /// that looks like nothing gives null.
    /// </summary>
    [Theory]
    [InlineData("# Notes\n\n- one\n- two", RenderMode.Markdown)]
    [InlineData("just some words", null)]
    public void PasteIntoAFreshDocumentAdoptsTheDetectedMode(string pasted, RenderMode? expected) =>
        Assert.Equal(expected, PasteModeDetector.ModeToAdopt("", null, false, RenderMode.Plain, pasted));

    /// <summary>
    /// Each row breaks exactly one of those conditions: existing text, a path, dirty state, a
    /// non-Plain mode, or an empty paste.
    /// </summary>
    [Theory]
    [InlineData("x", null, false, RenderMode.Plain, "# Title")]
    [InlineData("", "/notes.txt", false, RenderMode.Plain, "# Title")]
    [InlineData("", null, true, RenderMode.Plain, "# Title")]
    [InlineData("", null, false, RenderMode.Html, "# Title")]
    [InlineData("", null, false, RenderMode.Plain, "")]
    public void PasteKeepsTheModeOfAnyOtherDocument(
        string current, string? path, bool dirty, RenderMode mode, string pasted) =>
        Assert.Null(PasteModeDetector.ModeToAdopt(current, path, dirty, mode, pasted));

    [Fact]
    public void AutoRenderReportsTheModeItUsed()
    {
        // Auto must report the mode it picked so the caller can switch to it.
        var auto = SwiftEngine.RenderDocument("# Title\n\nText", RenderMode.Auto, RenderTheme.Dark);
        var plain = SwiftEngine.RenderDocument("# Title", RenderMode.Plain, RenderTheme.Light);

        Assert.Equal(RenderMode.Markdown, auto.Mode);
        Assert.Contains("Title", PreviewHtmlParts.Split(auto.Html)!.Value.Body);
        Assert.Equal(RenderMode.Plain, plain.Mode);
        // Plain mode shows the Markdown markers literally. Splitting out the body keeps head text
        // from satisfying the check.
        Assert.Contains("# Title", PreviewHtmlParts.Split(plain.Html)!.Value.Body);
    }

    [Fact]
    public void EditorRenderMapsRenderedTextToTheSourceLikeTheMapper()
    {
        // Inside inline markup and after a non-BMP character of the same block.
        const string word = "code";
        // The offset is found twice: once from the rendered block's breakpoint map through
        // Resolve, and once from RenderedSourceMapper given only the selected word. Both must land
        // on "code" in the source despite the emoji earlier in that block.
        var html = SwiftEngine.RenderMarkdownEditor(Source, RenderTheme.Light, emitSourceSpans: true);
        var block = MappedBlocks(html).Single(b => b.Text.Contains(word));
        var offset = Resolve(block.Map, block.Text.IndexOf(word, StringComparison.Ordinal));
        var mapped = new RenderedSourceMapper(Source, RenderMode.Markdown)
            .SourceRange(new RenderedTextSelection(word, "", "", 0.5));

        Assert.Equal(word, Source.Substring(offset, word.Length));
        Assert.InRange(offset, block.Start, block.Start + block.Length);
        Assert.Equal(new SourceTextRange(offset, word.Length), mapped);
    }

    [Fact]
    public void CaretAfterTheLastCharacterMapsBackToTheEnd()
    {
        var mapper = new RenderedSourceMapper(Source, RenderMode.Markdown);
        // Source.Length sits after the trailing newline.
        var rendered = mapper.RenderedSelection(new SourceTextRange(Source.Length, 0));

        Assert.Equal("", rendered.Suffix);
        // Mapped back, that caret lands at the end of the trimmed text, so trailing whitespace has
        // no rendered position.
        Assert.Equal(new SourceTextRange(Source.TrimEnd().Length, 0), mapper.SourceRange(rendered));
    }

    [Fact]
    public void EditorRenderSpansTopLevelBlocksAndTheOutlineHeading()
    {
        var html = SwiftEngine.RenderMarkdownEditor(Source, RenderTheme.System, emitSourceSpans: true);
        // Top-level spans cover block text without the blank lines between blocks, and the list
        // span holds both items.
        var blocks = TopLevelSpans(html).Select(span => Source.Substring(span.Start, span.Length));
        var heading = SwiftEngine.DocumentOutline(Source, RenderMode.Markdown).Single();

        Assert.Equal(["# Tïtle 😀", "Some **bold** text 😀 and `code` here", "- item one\n- item two"], blocks);
        // The outline heading's Location equals the span the page uses for that block, so jumping
        // from the outline and jumping from the page agree.
        Assert.Equal(TopLevelSpans(html)[0].Start, heading.Location);
        // Without emitSourceSpans the page carries no data-src at all.
        Assert.DoesNotContain("data-src", SwiftEngine.RenderMarkdownEditor(Source, RenderTheme.System, false));
    }

    [Fact]
    public void FragmentOfAnEditedBlockCarriesDocumentOffsets()
    {
        var live = Source.Replace("Some", "Now some", StringComparison.Ordinal);
        var spans = TopLevelSpans(SwiftEngine.RenderMarkdownEditor(Source, RenderTheme.System, true));
        // The locator treats a span's end as inside, so a caret at a block's end still finds that
        // block. The nullable cast makes FirstOrDefault return null when no span holds the offset.
        var patch = SelectiveRender.Patch(Source, live,
            offset => spans.Where(s => offset >= s.Start && offset <= s.Start + s.Length)
                .Select(s => ((int, int)?)(s.Start, s.Length)).FirstOrDefault())!.Value;

        // Passing BlockStart makes the fragment's data-src and map offsets document offsets, so
        // the patched block maps like a full render.
        var fragment = SwiftEngine.RenderMarkdownFragment(patch.Chunk, patch.BlockStart);
        var block = MappedBlocks(fragment).Single();

        Assert.DoesNotContain("<body", fragment);
        Assert.Equal((patch.BlockStart, patch.Chunk.Length), (block.Start, block.Length));
        Assert.Equal("bold", live.Substring(Resolve(block.Map, block.Text.IndexOf("bold", StringComparison.Ordinal)), 4));
        // A negative block start is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => SwiftEngine.RenderMarkdownFragment("x", -1));
    }

    /// <summary>
    /// Prose escapes inline markers everywhere, but "#", "1." and "-" only when atLineStart is
    /// true. A table cell escapes the pipe and turns a newline into &lt;br&gt;. A code block leaves
    /// the text untouched.
    /// </summary>
    [Theory]
    [InlineData("a*b [c]", MarkdownInsertionContext.Prose, false, "a\\*b \\[c\\]")]
    [InlineData("# x\n1. y\n- z", MarkdownInsertionContext.Prose, true, "\\# x\n1\\. y\n\\- z")]
    [InlineData("# x", MarkdownInsertionContext.Prose, false, "# x")]
    [InlineData("a|b\nc", MarkdownInsertionContext.TableCell, false, "a\\|b<br>c")]
    [InlineData("*x* | y", MarkdownInsertionContext.CodeBlock, true, "*x* | y")]
    public void EscapeMarkdownContentFollowsTheInsertionContext(
        string input, MarkdownInsertionContext context, bool atLineStart, string expected) =>
        Assert.Equal(expected, SwiftEngine.EscapeMarkdownContent(input, context, atLineStart));

    [Fact]
    public void ConvertMarkupBothWaysCarriesTheMetadata()
    {
        const string markdown = "---\ntitle: Report\nauthor: Ann\n---\n# Summary\n\nSome **bold** text.\n";

        // The YAML front matter has to become the HTML head title rather than body text.
        var html = MarkupMetadataCarry.IntoHtml(
            SwiftEngine.ConvertMarkup(markdown, MarkupConversion.MarkdownToHtml), markdown, "fallback");
        // Converting back restores front matter with the author and keeps the body Markdown
        // intact.
        var back = MarkupMetadataCarry.IntoMarkdown(
            SwiftEngine.ConvertMarkup(html, MarkupConversion.HtmlToMarkdown), html);

        Assert.Equal("Report", DocumentMetadataCodec.Read(html, DocumentMetadataFormat.HtmlHead).Title);
        Assert.DoesNotContain("title: Report", PreviewHtmlParts.Split(html)!.Value.Body);
        Assert.Equal(["Summary"], SwiftEngine.DocumentOutline(html, RenderMode.Html).Select(h => h.Title));
        Assert.Equal("Ann", DocumentMetadataCodec.Read(back, DocumentMetadataFormat.YamlFrontMatter).Author);
        Assert.Contains("# Summary\n\nSome **bold** text.", back);
    }

    [Fact]
    public void RichPasteKeepsTheTextAndMapsTheSelection()
    {
        // The selection 5..12 covers "c and d" in the input and has to be remapped onto the same
        // words after escaping. Plain mode is rejected.
        var markdown = SwiftEngine.PrepareRichPaste("a*b\n\nc and d", 5, 7, RenderMode.Markdown);
        var html = SwiftEngine.PrepareRichPaste("a*b\n\nc and d", 5, 7, RenderMode.Html);

        Assert.StartsWith("a\\*b", markdown.Text);
        Assert.Contains("a*b", PreviewHtmlParts.Split(html.Text)!.Value.Body);
        Assert.All([markdown, html], d => Assert.Equal("c and d", d.Text.Substring(d.SelectionStart, d.SelectionLength)));
        Assert.Throws<ArgumentException>(() => SwiftEngine.PrepareRichPaste("x", 0, 0, RenderMode.Plain));
    }

    [Fact]
    public void RankedTransformsPutTheFittingOneFirst()
    {
        // Ranked transforms are ordered by fit, so index 0 is expected to be the one that suits
        // this input.
        var first = SwiftEngine.RankedTransforms("SGVsbG8gV29ybGQ=")[0];

        Assert.Equal("base64-decode", first.Id);
        Assert.Equal("Hello World", SwiftEngine.ApplyTransform(first.Id, "SGVsbG8gV29ybGQ="));
    }

    [Fact]
    public void UnknownTransformRaisesTheEngineError()
    {
        // Failures surface as SwiftEngineException with a nonzero engine status and a message that
        // names the unknown transform.
        var error = Assert.Throws<SwiftEngineException>(() => SwiftEngine.ApplyTransform("no-such", "x"));
        Assert.NotEqual(0, error.Status);
        Assert.Contains("no-such", error.Message);
    }

    [Fact]
    public void SvgTransformIsAppliedOrRefusedWithAMessage()
    {
        const string svg = "<svg>\n  <rect x=\"1\"/>\n</svg>";

        // Offset 10 falls inside "<rect", after "<svg>", the newline and two spaces.
        var outcome = SwiftEngine.ApplySvgTransform(svg, "rotate(15)", 10, 0);
        var refused = SwiftEngine.ApplySvgTransform(svg, "spin(15)", 10, 0);

        Assert.True(outcome.Applied);
        // On success the selection covers exactly the inserted attribute.
        Assert.Equal(" transform=\"rotate(15)\"", outcome.Text.Substring(outcome.SelectionStart, outcome.SelectionLength));
        Assert.False(refused.Applied);
        // A refused transform returns the text unchanged and a non-empty message for the user.
        Assert.Equal(svg, refused.Text);
        Assert.NotEmpty(refused.Message);
    }

    [Fact]
    public void WordPackageIsRecognisedAndConverted()
    {
        var docx = WordPackage();

        // A zip counts as a Word package only with the Word entries. A zip with only readme.txt,
        // or an empty array, does not.
        Assert.True(SwiftEngine.IsWordPackage(docx));
        Assert.False(SwiftEngine.IsWordPackage(Zip(("readme.txt", "x"))));
        Assert.False(SwiftEngine.IsWordPackage([]));

        var html = SwiftEngine.ConvertWord(docx, WordConversionKind.Html, "fallback", "/docs/q3.docx");
        var markdown = SwiftEngine.ConvertWord(docx, WordConversionKind.Markdown, "fallback", "/docs/q3.docx");
        var metadata = SwiftEngine.ConvertWord(docx, WordConversionKind.Metadata, "fallback", "/docs/q3.docx");

        // The title comes from core.xml and the Heading1 style becomes an outline heading in both
        // HTML and Markdown output.
        Assert.Equal("Q3", DocumentMetadataCodec.Read(html, DocumentMetadataFormat.HtmlHead).Title);
        Assert.Equal(["Quarterly Report"], SwiftEngine.DocumentOutline(html, RenderMode.Html).Select(h => h.Title));
        Assert.Equal(["Quarterly Report"], SwiftEngine.DocumentOutline(markdown, RenderMode.Markdown).Select(h => h.Title));
        // The two runs are joined and &amp; is decoded.
        Assert.Contains("Sales & growth", markdown);
        Assert.Contains("Author: Ann", metadata);
        // The metadata output lists the core properties and the path passed in.
        Assert.Contains("File: /docs/q3.docx", metadata);
    }

    [Fact]
    public void AsciiStringsAreExtractedAndPreviewed()
    {
        // "Hello World" starts at byte 2. The UTF-16 run starts at 15, after 11 ASCII bytes and
        // two control bytes.
        byte[] bytes = [0, 1, .. "Hello World"u8, 0, 2, .. Encoding.Unicode.GetBytes("Wide String"), 0xFF, .. "ab#$%^&*!"u8];

        var rows = SwiftEngine.ExtractAscii(bytes, new AsciiExtractOptions(Utf16: true));
        var page = AsciiPreview.Html(rows, showOffsets: true, "sample.bin", RenderTheme.Light);

        // The trailing run of punctuation yields no row, and the UTF-16 row is flagged as wide.
        Assert.Equal([new AsciiString(2, "Hello World", false), new AsciiString(15, "Wide String", true)], rows);
        Assert.Contains("sample.bin — 2 strings", page);
        // Offsets are shown as eight hex digits, so 15 appears as 0000000F.
        Assert.Contains("0000000F", page);
    }

    /// <summary>
    /// Headings inside code fences, comments and scripts are ignored. The Markdown title keeps its
    /// raw text minus the closing hashes, while the HTML title is decoded and stripped of tags.
    /// Location and Length cover the whole heading source, and the rendered page must carry a
    /// data-src starting at that same location.
    /// </summary>
    [Theory]
    [InlineData(RenderMode.Markdown, "# One\n```\n# not\n```\n## T&amp;wo ##\n", "## T&amp;wo ##", "T&amp;wo")]
    [InlineData(RenderMode.Html, "<h1>One</h1><!-- <h2>x</h2> --><script>'<h2>y</h2>'</script><h2 id=\"t\">T&amp;<b>wo</b></h2>",
        "<h2 id=\"t\">T&amp;<b>wo</b></h2>", "T&wo")]
    public void OutlineListsHeadingsWithTheirSource(RenderMode mode, string text, string second, string title)
    {
        var outline = SwiftEngine.DocumentOutline(text, mode);

        // A missing HeadingOrdinal becomes -1, so it cannot pass for an ordinal.
        Assert.Equal([(1, "One", 0), (2, title, 1)], outline.Select(h => (h.Level, h.Title, h.HeadingOrdinal ?? -1)));
        Assert.Equal(second, text.Substring(outline[1].Location, outline[1].Length));
        var page = mode == RenderMode.Html
            ? SwiftEngine.Render(text, mode, RenderTheme.System)
            : SwiftEngine.RenderMarkdownEditor(text, RenderTheme.System, emitSourceSpans: true);
        Assert.Contains($"data-src=\"{outline[1].Location},", page);
    }

    [Fact]
    public void OutlineRefusesOtherModes() =>
        Assert.Throws<ArgumentException>(() => SwiftEngine.DocumentOutline("# x", RenderMode.Plain));

    private sealed record MappedBlock(int Start, int Length, string Map, string Text);

    /// <summary>
    /// Matches a block element carrying data-src and data-srcmap up to the same closing tag through
    /// the backreference. Inner tags are stripped and entities decoded, which leaves the text whose
    /// positions the map counts. The lazy match would stop at the first closing tag of a nested
    /// element of the same name.
    /// </summary>
    private static List<MappedBlock> MappedBlocks(string html) =>
        [.. Regex.Matches(html, "<(pre|p|h[1-6]|li)\\s[^>]*data-src=\"(\\d+),(\\d+)\" data-srcmap=\"([^\"]*)\">(.*?)</\\1>", RegexOptions.Singleline)
            .Select(m => new MappedBlock(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Value,
                WebUtility.HtmlDecode(Regex.Replace(m.Groups[5].Value, "<[^>]+>", ""))))];

    /// <summary>The data-src spans not inside an earlier one, as the page's top-level lookup reads them.</summary>
    private static List<(int Start, int Length)> TopLevelSpans(string html)
    {
        List<(int Start, int Length)> spans = [];
        foreach (Match m in Regex.Matches(html, "data-src=\"(\\d+),(\\d+)\""))
        {
            var (start, length) = (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            // A span is kept only if it starts at or after the end of the last kept one, so spans
            // nested inside it, such as the li spans within a list, are skipped.
            if (spans.Count == 0 || start >= spans[^1].Start + spans[^1].Length) spans.Add((start, length));
        }
        return spans;
    }

    /// <summary>The page's resolve(): the last breakpoint at or before the text offset, then one to one.</summary>
    private static int Resolve(string map, int textOffset)
    {
        // The map is comma-separated "text:source" pairs. With "0:10,5:20" and offset 7, the pair
        // 5:20 wins and the result is 20+7-5 = 22.
        var best = (Text: 0, Source: -1);
        foreach (var pair in map.Split(','))
        {
            var parts = pair.Split(':').Select(int.Parse).ToArray();
            // Stopping at the first larger pair relies on the pairs being in ascending text order.
            if (parts[0] > textOffset) break;
            best = (parts[0], parts[1]);
        }
        return best.Source + textOffset - best.Text;
    }

    private static byte[] WordPackage()
    {
        // Declares the WordprocessingML namespace that the document entry's w: prefix needs.
        const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        return Zip(
            ("[Content_Types].xml", "<?xml version=\"1.0\"?><Types/>"),
            ("word/document.xml", $"<?xml version=\"1.0\"?><w:document {w}><w:body>"
                + "<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Quarterly Report</w:t></w:r></w:p>"
                + "<w:p><w:r><w:t xml:space=\"preserve\">Sales &amp; </w:t></w:r><w:r><w:t>growth</w:t></w:r></w:p>"
                + "</w:body></w:document>"),
            ("docProps/core.xml", "<cp:coreProperties xmlns:cp=\"c\" xmlns:dc=\"d\"><dc:title>Q3</dc:title>"
                + "<dc:creator>Ann</dc:creator></cp:coreProperties>"));
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because ZipArchive writes the central
        // directory on dispose.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // Each writer is disposed before the next entry is created. That flushes the text,
                // and in Create mode only one entry may be open at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }
}

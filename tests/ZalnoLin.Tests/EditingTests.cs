/*
 * Unit tests that fix the exact results of the editor core's pure editing helpers: Mermaid block
 * extraction, data URI images, snippet palettes and caret markers, Markdown bold and italic
 * toggling, atomic source spans, list-aware Return and escape-aware Backspace and Delete,
 * one-block selective rendering, HTML clipboard payloads, line endings and pane visibility. Each
 * test passes literal input to a static helper and compares the whole result, so the tests share
 * no state and need no call order. The only glue is RenderPaneBlock, which gives
 * SelectiveRender.Patch the block locator it needs.
 */
using System.Text;
using Xunit;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;

namespace ZalnoLin.Tests;

public sealed class EditingTests
{
    /// <summary>
    /// Both backtick and tilde fences with a mermaid or mmd info string are accepted, CRLF
    /// included. So is a pre element whose class list holds the whole word mermaid, with HTML
    /// entities decoded. A bare source that opens with an init directive comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("```mermaid\ngraph TD\n  A --> B\n```", "graph TD\n  A --> B")]
    [InlineData("~~~~mmd\r\npie title Pets\r\n~~~~", "pie title Pets")]
    [InlineData("<pre class=\"mermaid big\"><code>graph LR\n  A --&gt; B</code></pre>", "graph LR\n  A --> B")]
    [InlineData("%%{init: {\n 'theme':'dark'}}%%\nsequenceDiagram\n  A->>B: hi", "%%{init: {\n 'theme':'dark'}}%%\nsequenceDiagram\n  A->>B: hi")]
    public void MermaidExportTakesAnExactBlock(string block, string source) =>
        Assert.Equal(source, MermaidExport.SourceFromExactBlock(block));

    /// <summary>
    /// Null is expected for trailing text after the closing fence, a foreign fence language, a
    /// class that only starts with mermaid, and plain lines that merely open like a diagram
    /// keyword.
    /// </summary>
    [Theory]
    [InlineData("```mermaid\ngraph TD\n```\nmore")]
    [InlineData("```js\ngraph TD\n```")]
    [InlineData("<pre class=\"mermaid-diagram\">graph TD</pre>")]
    [InlineData("Pie Revenue Mix 2026")]
    [InlineData("graph TD sideways")]
    public void MermaidExportRefusesPartialOrForeignBlocks(string block) =>
        Assert.Null(MermaidExport.SourceFromExactBlock(block));

    [Fact]
    public void DataUriImageIsBuiltFoundAndDecoded()
    {
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47];
        // The extension is matched ignoring case, so ".PNG" still yields the image/png MIME type
        // in the URI.
        var dataUri = DataUriImages.DataUri(bytes, ".PNG");

        // FirstImage has to find the URI inside an img src attribute that sits among other markup.
        var image = DataUriImages.FirstImage($"<p>x</p><img src=\"{dataUri}\">")!;

        Assert.Equal("data:image/png;base64,iVBORw==", dataUri);
        Assert.Equal(("image/png", "png"), (image.MimeType, image.FileExtension));
        Assert.Equal(bytes, image.DecodedBytes());
        // Invalid base64 makes DecodedBytes return null instead of throwing.
        Assert.Null(new DataUriImage("image/png", "@@@").DecodedBytes());
        // A data URI whose MIME type is not an image is never reported.
        Assert.Null(DataUriImages.FirstImage("data:application/pdf;base64,AAAA"));
    }

    /// <summary>
    /// HTML escapes quotes in the alt text as &amp;quot; while Markdown keeps them. When the
    /// selection is already an image, only its URL is swapped and the alt, width and title stay.
    /// Svg mode yields the bare URI and Json mode yields null.
    /// </summary>
    [Theory]
    [InlineData(RenderMode.Html, "", "<img alt=\"a &quot;b&quot;.png\" src=\"D\">")]
    [InlineData(RenderMode.Html, "<img alt=\"x\" src=\"old.png\" width=\"3\">", "<img alt=\"x\" src=\"D\" width=\"3\">")]
    [InlineData(RenderMode.Markdown, "", "![a \"b\".png](D)")]
    [InlineData(RenderMode.Markdown, "![x](old.png \"t\")", "![x](D \"t\")")]
    [InlineData(RenderMode.Svg, "", "D")]
    [InlineData(RenderMode.Json, "", null)]
    public void DataUriInsertionFollowsTheMode(RenderMode mode, string selection, string? expected) =>
        Assert.Equal(expected, DataUriImages.InsertionText("D", "a \"b\".png", mode, selection));

    /// <summary>
    /// The extension is the lower-cased MIME subtype, with jpeg shortened to jpg and anything from
    /// a plus sign on dropped.
    /// </summary>
    [Theory]
    [InlineData("image/JPEG", "jpg")]
    [InlineData("image/x-portable+thing", "x-portable")]
    public void DataUriFileExtensions(string mimeType, string extension) =>
        Assert.Equal(extension, new DataUriImage(mimeType, "").FileExtension);

    /// <summary>
    /// Surrounding whitespace is trimmed and both 0x and 0X mean hex. 0xFFFFFFFF is above
    /// int.MaxValue, so it yields null rather than wrapping to a negative offset.
    /// </summary>
    [Theory]
    [InlineData("42", 42)]
    [InlineData(" 0x1A ", 26)]
    [InlineData("0X10", 16)]
    [InlineData("0xFFFFFFFF", null)]
    [InlineData(null, null)]
    public void SourceOffsetParsing(string? input, int? offset) =>
        Assert.Equal(offset, SourceOffsetParser.Parse(input));

    /// <summary>
    /// The path outranks the mode: a RoboKeys extension, a shell dotfile or a .sh name in any case
    /// picks that palette even in Html or Markdown mode. Json mode still gets an empty list for
    /// run.sh.
    /// </summary>
    [Theory]
    [InlineData(RenderMode.Html, null, "Html+Svg")]
    [InlineData(RenderMode.Markdown, "notes.md", "Markdown+Mermaid")]
    [InlineData(RenderMode.Svg, null, "Svg")]
    [InlineData(RenderMode.Mermaid, null, "Mermaid")]
    [InlineData(RenderMode.Markdown, @"C:\macros\go.RoboKeys", "RoboKeys")]
    [InlineData(RenderMode.Html, "/home/u/.bashrc", "Shell")]
    [InlineData(RenderMode.Markdown, "run.SH", "Shell")]
    [InlineData(RenderMode.Json, "run.sh", "")]
    public void SnippetPaletteFollowsModeAndPath(RenderMode mode, string? path, string palette)
    {
        // Attribute arguments must be constants, so the palettes are named by string and resolved
        // to their static lists here.
        IReadOnlyList<Snippet> expected = palette switch
        {
            "Html+Svg" => Snippets.HtmlWithSvg,
            "Markdown+Mermaid" => Snippets.MarkdownWithMermaid,
            "Svg" => Snippets.Svg,
            "Mermaid" => Snippets.Mermaid,
            "RoboKeys" => Snippets.RoboKeys,
            "Shell" => Snippets.Shell,
            _ => [],
        };

        Assert.Equal(expected, Snippets.For(mode, path));
    }

    [Fact]
    public void MergedPalettesNestTheSecondList()
    {
        var merged = Snippets.HtmlWithSvg;

        // No snippet is lost or duplicated in the merge.
        Assert.Equal(Snippets.Html.Count + Snippets.Svg.Count, merged.Count);
        // Entries from the second list keep their own group under a prefix naming that list.
        Assert.Equal("SVG/Shapes", merged.Single(snippet => snippet.Name == "Rect").Group);
        Assert.Equal("Mermaid/Flowchart/Common", Snippets.MarkdownWithMermaid.Single(snippet => snippet.Name == "Decision").Group);
    }

    /// <summary>
    /// The first "$|" is removed and its index becomes the caret offset, so "&lt;b&gt;$|&lt;/b&gt;"
    /// gives caret 3. Later markers stay as literal text. With no marker the caret goes to the end,
    /// which is 4 for "&lt;br&gt;".
    /// </summary>
    [Theory]
    [InlineData("<b>$|</b>", "<b></b>", 3)]
    [InlineData("a$|b$|", "ab$|", 1)]
    [InlineData("<br>", "<br>", 4)]
    public void SnippetInsertionPlacesTheCaret(string body, string text, int offset) =>
        Assert.Equal(new SnippetInsertion(text, offset), SnippetInsertion.From(body));

    [Fact]
    public void HorizontalRuleSnippetIsNotASetextUnderline() =>
        Assert.StartsWith("\n\n---", Snippets.Markdown.Single(snippet => snippet.Name == "Horizontal Rule").Body);

    /// <summary>
    /// Each row gives the range to replace, its replacement, then the new selection. Example: Bold
    /// on "hi" at 4..6 replaces it with "**hi**" and selects 4..10. Italic on bold text adds one
    /// more star pair, and on "***hi***" it removes one pair. An empty selection inserts a marker
    /// pair with the caret between them. A caret just before a closing "**" only moves past it. An
    /// out-of-range start 5 on "ab" is clamped to the end at 2.
    /// </summary>
    [Theory]
    [InlineData(InlineFormat.Bold, "say hi", 4, 2, 4, 2, "**hi**", 4, 6)]
    [InlineData(InlineFormat.Bold, "say **hi**", 4, 6, 4, 6, "hi", 4, 2)]
    [InlineData(InlineFormat.Italic, "say **hi**", 4, 6, 4, 6, "***hi***", 4, 8)]
    [InlineData(InlineFormat.Italic, "***hi***", 0, 8, 0, 8, "**hi**", 0, 6)]
    [InlineData(InlineFormat.Italic, "*hi*", 0, 4, 0, 4, "hi", 0, 2)]
    [InlineData(InlineFormat.Italic, "ab", 1, 0, 1, 0, "**", 2, 0)]
    [InlineData(InlineFormat.Bold, "**hi**", 4, 0, 4, 0, "", 6, 0)]
    [InlineData(InlineFormat.Italic, "*hi**", 3, 0, 3, 0, "**", 4, 0)]
    [InlineData(InlineFormat.Bold, "ab", 5, 9, 2, 0, "****", 4, 0)]
    public void BoldAndItalicWrapUnwrapOrInsert(
        InlineFormat format, string text, int start, int length,
        int editStart, int editLength, string replacement, int selectionStart, int selectionLength) =>
        Assert.Equal(
            new InlineFormatEdit(editStart, editLength, replacement, selectionStart, selectionLength),
            MarkdownInlineFormatting.Apply(format, text, start, length));

    /// <summary>
    /// The span covers the image, img tag, svg element or mermaid or svg fence touching the caret
    /// on the given side. Looking forward from a line end, it also takes the line breaks before the
    /// construct. For "x\r\n```svg...```" at offset 1 that is 2+6+2+6+2+3 = 21 characters. Looking
    /// back from a fence end, it stops before the fence's final newline.
    /// </summary>
    [Theory]
    [InlineData("x ![a](b.png)", 13, AtomicDirection.Backward, 2, 11)]
    [InlineData("x ![a](b.png) y", 2, AtomicDirection.Forward, 2, 11)]
    [InlineData("x\n\n<img src=\"a\">", 1, AtomicDirection.Forward, 1, 15)]
    [InlineData("<svg><rect/></svg>z", 18, AtomicDirection.Backward, 0, 18)]
    [InlineData("```mermaid\ngraph TD\n```\n", 23, AtomicDirection.Backward, 0, 23)]
    [InlineData("```mermaid\r\ngraph TD\r\n```\r\nx", 25, AtomicDirection.Backward, 0, 25)]
    [InlineData("x\r\n```svg\r\n<svg/>\r\n```\r\ny", 1, AtomicDirection.Forward, 1, 21)]
    public void AtomicSpansSitAtTheCaret(string source, int offset, AtomicDirection direction, int start, int length) =>
        Assert.Equal((start, length), AtomicSourceConstruct.SpanAdjacentTo(offset, source, direction));

    [Fact]
    public void LongAtomicSpansAreWhole()
    {
        // A 9000-character data URI must not cut the match short in either direction.
        var image = "![a](data:image/png;base64," + new string('A', 9000) + " \"t\")";
        Assert.Equal((2, image.Length), AtomicSourceConstruct.SpanAdjacentTo(2 + image.Length, "x " + image, AtomicDirection.Backward));
        Assert.Equal((2, image.Length), AtomicSourceConstruct.SpanAdjacentTo(2, "x " + image + " y", AtomicDirection.Forward));
    }

    /// <summary>
    /// Null is expected for a caret inside the image, a caret one word away, more than one blank
    /// line between, a non-diagram fence, and an offset past the end.
    /// </summary>
    [Theory]
    [InlineData("x ![a](b.png)", 12, AtomicDirection.Backward)]
    [InlineData("x ![a](b.png)", 0, AtomicDirection.Forward)]
    [InlineData("x\n\n\n![a](b)", 1, AtomicDirection.Forward)]
    [InlineData("```js\nx\n```", 11, AtomicDirection.Backward)]
    [InlineData("ab", 9, AtomicDirection.Backward)]
    public void NoAtomicSpanAwayFromTheCaret(string source, int offset, AtomicDirection direction) =>
        Assert.Null(AtomicSourceConstruct.SpanAdjacentTo(offset, source, direction));

    /// <summary>
    /// In a list item, Return inserts a newline plus the same indent and marker, and an ordered
    /// number goes up with its delimiter kept, so 9) becomes 10). On an empty item the marker is
    /// deleted instead, which ends the list. Plain text gets a paragraph break.
    /// </summary>
    [Theory]
    [InlineData("  * a\n", 5, 5, 0, "\n  * ")]
    [InlineData("1. a", 4, 4, 0, "\n2. ")]
    [InlineData("9) nine", 7, 7, 0, "\n10) ")]
    [InlineData("- a\n- ", 6, 4, 2, "")]
    [InlineData("- \nmore", 2, 0, 2, "\n")]
    [InlineData("text", 4, 4, 0, "\n\n")]
    public void ReturnContinuesOrEndsLists(string source, int location, int start, int length, string insertion) =>
        Assert.Equal(new ReturnAction(start, length, insertion), RenderPaneSourceEditing.GetReturnAction(source, location));

    /// <summary>
    /// A backslash escape goes as one unit of two characters. In a\\* the star is not escaped,
    /// because the backslash before it is itself escaped, so only one character goes. An empty text
    /// gives 0.
    /// </summary>
    [Theory]
    [InlineData(@"a\*", 3, 2)]
    [InlineData(@"a\\*", 4, 1)]
    [InlineData("a", 1, 1)]
    [InlineData("", 0, 0)]
    public void BackspaceTakesEscapesWhole(string source, int location, int extent) =>
        Assert.Equal(extent, RenderPaneSourceEditing.BackspaceExtent(source, location));

    /// <summary>
    /// Forward delete mirrors Backspace: "\*" goes whole, the second backslash of a pair goes
    /// alone, and a trailing lone backslash is one character.
    /// </summary>
    [Theory]
    [InlineData(@"\*a", 0, 2)]
    [InlineData(@"\\*", 1, 1)]
    [InlineData(@"a\", 1, 1)]
    public void DeleteTakesEscapesWhole(string source, int location, int extent) =>
        Assert.Equal(extent, RenderPaneSourceEditing.CharacterExtent(source, location));

    /// <summary>
    /// Two trailing spaces and a newline are followed by the indent that keeps the next line in the
    /// item: four spaces after "  - ", two after "1. ", none outside a list.
    /// </summary>
    [Theory]
    [InlineData("  - a", 5, "  \n    ")]
    [InlineData("1. a", 4, "  \n  ")]
    [InlineData("plain", 5, "  \n")]
    public void HardLineBreakStaysInTheItem(string source, int location, string insertion) =>
        Assert.Equal(insertion, RenderPaneSourceEditing.HardLineBreak(source, location));

    /// <summary>
    /// Leading and trailing pipes add no column, an escaped pipe is not a separator, "||" counts as
    /// one cell, and a blank line counts none.
    /// </summary>
    [Theory]
    [InlineData("| a | b |", 2)]
    [InlineData(@"a \| b | c", 2)]
    [InlineData("||", 1)]
    [InlineData("  ", 0)]
    public void TableColumnsAreCounted(string line, int columns) =>
        Assert.Equal(columns, RenderPaneSourceEditing.CountTableColumns(line));

    [Fact]
    public void SelectiveRenderPatchesOneBlock()
    {
        const string displayed = "# Title\n\nfirst para\n\nsecond";
        // "the " is inserted at offset 9, where "first para" begins, after "# Title" (7) and the
        // blank line (2).
        var live = displayed.Replace("first", "the first");

        var patch = RenderPaneBlock(displayed, live);

        // The patch gives the block start, that block's text taken from the live copy, and the
        // length change of 4. ChangedRange reports it as 0 removed and 4 inserted at 9, and
        // identical texts give null.
        Assert.Equal(new SelectiveRenderPatch(9, "the first para", 4), patch);
        Assert.Equal(new SelectiveRenderChange(9, 0, 4), SelectiveRender.ChangedRange(displayed, live));
        Assert.Null(SelectiveRender.ChangedRange("same", "same"));
    }

    /// <summary>Patches with the block the edit falls in: blank-line-separated paragraphs.</summary>
    private static SelectiveRenderPatch? RenderPaneBlock(string displayed, string live) =>
        SelectiveRender.Patch(displayed, live, offset =>
        {
            // The backward search starts one character before the offset, and LastIndexOf needs
            // the whole separator to end at or before that index. For offset 9 it starts at 8 and
            // finds the separator at 7, so the block starts at 9. With no separator the block
            // starts at 0.
            var start = displayed.LastIndexOf("\n\n", Math.Max(0, offset - 1), StringComparison.Ordinal);
            start = start < 0 ? 0 : start + 2;
            // The block ends at the next blank line at or after the offset, or at the end of the
            // text. For offset 9 that is the separator at 19, giving length 10.
            var end = displayed.IndexOf("\n\n", offset, StringComparison.Ordinal);
            return (start, (end < 0 ? displayed.Length : end) - start);
        });

    /// <summary>
    /// Null is expected when the edited block is tied to text outside it: a link reference defined
    /// in another block, a footnote reference, or a code fence opened earlier.
    /// </summary>
    [Theory]
    [InlineData("a\n\nb [x]\n\n[x]: http://e", "a\n\nbc [x]\n\n[x]: http://e")]
    [InlineData("a[^1]\n\nb", "a[^1]\n\nbc")]
    [InlineData("a\n\n```\nb", "a\n\n```\nbc")]
    public void SelectiveRenderRefusesUnsafePatches(string displayed, string live) =>
        Assert.Null(RenderPaneBlock(displayed, live));

    [Fact]
    public void ChangedRangeKeepsSurrogatePairsWhole()
    {
        // The two emoji differ only in their low surrogate, yet the change must start at 1 and
        // cover both UTF-16 units on each side.
        var change = SelectiveRender.ChangedRange("a\U0001F600b", "a\U0001F601b")!.Value;

        Assert.Equal(new SelectiveRenderChange(1, 2, 2), change);
    }

    [Fact]
    public void PreviewHtmlSplitsAroundTheBody()
    {
        // The "<body>" inside the script string must not be taken for the real body tag.
        const string html = "<html><head><script>var s=\"<body>\";</script></head><body class=\"x\"><p>a</p></body></html>";

        var parts = PreviewHtmlParts.Split(html)!.Value;

        // The shell keeps the body tag with its attributes and an empty body, so a body can be put
        // back in later.
        Assert.Equal("<html><head><script>var s=\"<body>\";</script></head><body class=\"x\"></body></html>", parts.Shell);
        Assert.Equal("<p>a</p>", parts.Body);
        Assert.Null(PreviewHtmlParts.Split("<p>no body</p>"));
        Assert.Null(PreviewHtmlParts.Split(""));
    }

    [Fact]
    public void HtmlClipboardFormatWrapsAndExtracts()
    {
        const string fragment = "<b>é</b>";

        // The header offsets are UTF-8 byte offsets. "é" takes two bytes, so character offsets
        // would not find the fragment.
        var payload = HtmlClipboardFormat.Wrap(fragment);

        var bytes = Encoding.UTF8.GetBytes(payload);
        // Reads a header line "Name:digits" and parses the number after the colon.
        int Offset(string name) => int.Parse(payload.Split("\r\n").Single(line => line.StartsWith(name + ":"))[(name.Length + 1)..]);
        Assert.Equal(fragment, Encoding.UTF8.GetString(bytes, Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment")));
        Assert.Equal("<html>", Encoding.UTF8.GetString(bytes, Offset("StartHTML"), 6));
        // EndHTML equals the total byte count, so the payload ends exactly at the document end.
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        Assert.Equal(fragment, HtmlClipboardFormat.Extract(payload));
    }

    /// <summary>
    /// With a header, the offsets are used: 13+26+24 header bytes plus 10 padding put
    /// "&lt;i&gt;x&lt;/i&gt;" at 73..81. Without one, the body content is taken, else the text from
    /// the first tag on, else the text unchanged.
    /// </summary>
    [Theory]
    [InlineData("Version:0.9\r\nStartFragment:0000000073\r\nEndFragment:0000000081\r\nxxxxxxxxxx<i>x</i>", "<i>x</i>")]
    [InlineData("<html><body><p>b</p></body></html>", "<p>b</p>")]
    [InlineData("junk <p>c</p>", "<p>c</p>")]
    [InlineData("plain", "plain")]
    public void HtmlClipboardExtractFallsBack(string payload, string fragment) =>
        Assert.Equal(fragment, HtmlClipboardFormat.Extract(payload));

    [Theory]
    [InlineData("a\r\nb\rc\n", "a\nb\nc\n", "a\r\nb\r\nc\r\n")]
    [InlineData("none", "none", "none")]
    public void LineEndingsConvert(string text, string lf, string crlf)
    {
        // A lone \r counts as a line ending too.
        Assert.Equal(lf, LineEndings.ToLF(text));
        Assert.Equal(crlf, LineEndings.ToCrlf(text));
        // ToCrlf must not double an existing \r\n.
        Assert.Equal(crlf, LineEndings.ToCrlf(crlf));
        Assert.Equal(text.Contains('\r'), LineEndings.ContainsCarriageReturn(text));
    }

    /// <summary>
    /// The cycle is Both, then RenderOnly, then SourceOnly, then back to Both.
    /// </summary>
    [Theory]
    [InlineData(PaneVisibility.Both, PaneVisibility.RenderOnly)]
    [InlineData(PaneVisibility.RenderOnly, PaneVisibility.SourceOnly)]
    [InlineData(PaneVisibility.SourceOnly, PaneVisibility.Both)]
    public void PaneVisibilityCycles(PaneVisibility current, PaneVisibility next) =>
        Assert.Equal(next, PaneVisibilityCycle.Next(current));

    [Fact]
    public void UnknownPaneVisibilityIsValidatedToBoth()
    {
        Assert.Equal(PaneVisibility.SourceOnly, PaneVisibilityCycle.Validated(PaneVisibility.SourceOnly));
        // An out-of-range enum value falls back to Both.
        Assert.Equal(PaneVisibility.Both, PaneVisibilityCycle.Validated((PaneVisibility)(-1)));
    }
}

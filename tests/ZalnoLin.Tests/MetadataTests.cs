using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using ZalnoLin.EditorCore;

namespace ZalnoLin.Tests;

public sealed class MetadataTests
{
    /// <summary>
    /// The templates put this date on their date line.
    /// </summary>
    private static readonly string Today = DocumentMetadata.TodayIso();

    [Fact]
    public void HtmlHeadWriteRewritesInsertsAndRemoves()
    {
        const string html = "<html>\n<head>\n  <title>Old</title>\n  <meta name=\"author\" content=\"A\">\n</head>\n<body></body>\n</html>\n";

        // The title is trimmed and escaped. The author meta is removed because the new record has
        // no author. The keywords meta is added before </head> with the head's existing two-space
        // indent.
        var written = DocumentMetadataCodec.Write(
            new DocumentMetadata { Title = " New & <b> ", Keywords = "x, y" }, html, DocumentMetadataFormat.HtmlHead);

        Assert.Equal("<html>\n<head>\n  <title>New &amp; &lt;b&gt;</title>\n  <meta name=\"keywords\" content=\"x, y\">\n</head>\n<body></body>\n</html>\n", written);
        Assert.Equal(new DocumentMetadata { Title = "New & <b>", Keywords = "x, y" }, DocumentMetadataCodec.Read(written, DocumentMetadataFormat.HtmlHead));
        // A title inside an svg in the body is not the document title, so Read finds none. Write
        // adds a head title with a four-space indent, since the empty head has no child indent to
        // copy.
        const string svg = "<head>\n</head>\n<body><svg><title>Chart</title></svg></body>";
        Assert.Equal("", HtmlHeadCodec.Read(svg).Title);
        Assert.Equal("<head>\n    <title>T</title>\n</head>\n<body><svg><title>Chart</title></svg></body>", HtmlHeadCodec.Write(new DocumentMetadata { Title = "T" }, svg));
    }

    [Fact]
    public void HtmlHeadReadTakesAnyQuotingAndTheFirstOfEachName()
    {
        // Tag and attribute names match in any case, and values may be single-quoted,
        // double-quoted or bare. Whitespace around the title is trimmed and entities are decoded.
        // When two author metas exist, the first one wins.
        var metadata = HtmlHeadCodec.Read("<head><title>\n T &amp; U </title><META NAME='Author' CONTENT='Ann'><meta name=date content=2024-05-01><meta name=\"author\" content=\"Bob\"></head>");

        Assert.Equal(("T & U", "Ann", "2024-05-01"), (metadata.Title, metadata.Author, metadata.Date));
    }

    [Fact]
    public void HtmlPropertiesTemplateAddsOnlyMissingElements()
    {
        const string html = "<html>\n<head>\n  <title>T</title>\n  <meta name=\"keywords\" content=\"\">\n</head>\n</html>";

        var insertion = HtmlHeadCodec.PropertiesTemplate(html, "|")!;

        Assert.Equal(html.IndexOf("</head>"), insertion.Offset);
        Assert.Equal(
            $"  <meta name=\"author\" content=\"\">\n  <meta name=\"date\" content=\"{Today}\">\n  <meta name=\"description\" content=\"\">\n  <meta name=\"copyright\" content=\"\">\n",
            insertion.Text);
        var complete = html.Insert(insertion.Offset, insertion.Text);
        // Once every entry exists there is nothing to insert, so the result is null.
        Assert.Null(HtmlHeadCodec.PropertiesTemplate(complete, "|"));
    }

    /// <summary>
    /// The insertion goes just after an existing &lt;head&gt; (offset 12), otherwise a new head
    /// goes just after &lt;html&gt; (6), otherwise before &lt;body&gt; (8, the length of
    /// "&lt;p&gt;x&lt;/p&gt;"), otherwise at the start of the text.
    /// </summary>
    [Theory]
    [InlineData("<html><head><body>", 12, "\n    <title>|</title>")]
    [InlineData("<html><body></body></html>", 6, "\n<head>\n    <title>|</title>\n")]
    [InlineData("<p>x</p><body>", 8, "<head>\n    <title>|</title>\n")]
    [InlineData("plain", 0, "<head>\n    <title>|</title>\n")]
    public void HtmlPropertiesTemplateFindsItsPlace(string html, int offset, string start)
    {
        var insertion = HtmlHeadCodec.PropertiesTemplate(html, "|")!;

        Assert.Equal(offset, insertion.Offset);
        Assert.StartsWith(start, insertion.Text);
    }

    [Fact]
    public void YamlFrontMatterReadsListsAndWritesBackKeepingOtherKeys()
    {
        // Holds a quoted title with a colon, a block list, a flow list with a quoted item
        // containing a comma, a trailing comment, and an unknown key.
        const string markdown = "---\ntitle: \"Hello: world\"\nauthor:\n  - Ann\n  - Bob\nkeywords: [a, 'b, c']\ndate: 2024-05-01 # set\ncustom: keep\n---\n# Body\n";

        var metadata = DocumentMetadataCodec.Read(markdown, DocumentMetadataFormat.YamlFrontMatter);
        // List values are read back joined with ", ". On write a single author becomes a scalar
        // and keywords a flow list. Every known key line is rewritten, so the date line loses its
        // "# set" comment, while "custom: keep" stays in place.
        var written = DocumentMetadataCodec.Write(
            metadata with { Title = "New", Author = "Ann", Keywords = "x,y" }, markdown, DocumentMetadataFormat.YamlFrontMatter);

        Assert.Equal(new DocumentMetadata { Title = "Hello: world", Author = "Ann, Bob", Keywords = "a, b, c", Date = "2024-05-01" }, metadata);
        Assert.Equal("---\ntitle: New\nauthor: Ann\nkeywords: [x, y]\ndate: 2024-05-01\ncustom: keep\n---\n# Body\n", written);
        // A comment after a closing quote is not part of the value.
        Assert.Equal("Hi", YamlFrontMatterCodec.Read("---\ntitle: \"Hi\" # greeting\n---\n").Title);
    }

    [Theory]
    [InlineData("plain words", "title: plain words")]
    [InlineData("yes", "title: \"yes\"")]
    [InlineData("C# 7: \"new\"", "title: \"C# 7: \\\"new\\\"\"")]
    [InlineData("-dash", "title: \"-dash\"")]
    [InlineData(@"C:\path", "title: \"C:\\\\path\"")]
    [InlineData("line one\nline two", "title: \"line one\\nline two\"")]
    public void YamlScalarsAreQuotedOnlyWhenNeededAndReadBack(string title, string line)
    {
        // Quoting cases: plain words stay bare. "yes" is quoted because YAML reads it as a
        // boolean. Text with "#", ":" or quotes, or starting with "-", is quoted. Backslashes,
        // quotes and newlines are escaped. Read undoes each escape.
        var written = YamlFrontMatterCodec.Write(new DocumentMetadata { Title = title }, "");

        Assert.Equal($"---\n{line}\n---\n", written);
        Assert.Equal(title, YamlFrontMatterCodec.Read(written).Title);
    }

    [Fact]
    public void YamlBlockRules()
    {
        // Emptying the last key removes the block and the blank line after it.
        Assert.Equal("Body", YamlFrontMatterCodec.Write(new DocumentMetadata(), "---\ntitle: X\n---\n\nBody"));
        // A fence pair around prose is two rules, not front matter, so a new block goes on top.
        const string rules = "---\n# Heading\n---\n";
        // A closing fence with only prose between it and the opening fence yields no range, so the
        // new block is added above.
        Assert.Null(YamlFrontMatterCodec.FrontMatterRange(rules));
        // The block follows the document's CRLF line endings and is separated from the body by a
        // blank line.
        Assert.Equal("---\r\ntitle: T\r\n---\r\n\r\nx\r\n", YamlFrontMatterCodec.Write(new DocumentMetadata { Title = "T" }, "x\r\n"));
        Assert.Equal("---\ntitle: T\n---\n\n" + rules, YamlFrontMatterCodec.Write(new DocumentMetadata { Title = "T" }, rules));
        // A comment or blank line between a key and its items keeps the items with the key.
        const string spaced = "---\nkeywords:\n  # tags\n\n  - a\n  - b\n---\n";
        Assert.Equal("a, b", YamlFrontMatterCodec.Read(spaced).Keywords);
        // The whole old value, including its comment and blank line, is replaced by the new one.
        Assert.Equal("---\nkeywords: c\n---\n", YamlFrontMatterCodec.Write(new DocumentMetadata { Keywords = "c" }, spaced));
    }

    [Fact]
    public void YamlPropertiesTemplate()
    {
        // With no front matter, a full block goes at offset 0 with the marker as the title,
        // today's date, an empty keywords list and a blank line after it.
        var fresh = YamlFrontMatterCodec.PropertiesTemplate("Body", "|")!;
        Assert.Equal(new DocumentPropertiesInsertion($"---\ntitle: |\nauthor:\ndate: {Today}\ndescription:\nkeywords: []\ncopyright:\n---\n\n", 0), fresh);

        const string existing = "---\nTitle: T\nextra: 1\n---\nBody";
        // Keys match in any case, so "Title" counts as title. The missing lines go just before the
        // closing fence, and the unknown "extra" key is left alone.
        var missing = YamlFrontMatterCodec.PropertiesTemplate(existing, "|")!;
        Assert.Equal(new DocumentPropertiesInsertion($"author:\ndate: {Today}\ndescription:\nkeywords: []\ncopyright:\n", existing.LastIndexOf("---")), missing);
        Assert.Null(YamlFrontMatterCodec.PropertiesTemplate(existing.Insert(missing.Offset, missing.Text), "|"));
    }

    [Fact]
    public void SvgMetadataWritesTitleDescAndDublinCore()
    {
        const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\">\n  <rect/>\n</svg>\n";
        // Title and Description map to the title and desc elements, and Author and Keywords to
        // Dublin Core creator and subject inside metadata.
        var metadata = new DocumentMetadata { Title = "T", Description = "D & E", Author = "Ann", Keywords = "a, b" };

        // The new elements go first inside the root with a child indent. The dc prefix is declared
        // on the metadata element because the root does not declare it.
        var written = DocumentMetadataCodec.Write(metadata, svg, DocumentMetadataFormat.SvgMetadata);

        Assert.Equal(
            "<svg xmlns=\"http://www.w3.org/2000/svg\">\n  <title>T</title>\n  <desc>D &amp; E</desc>\n"
            + "  <metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n    <dc:creator>Ann</dc:creator>\n    <dc:subject>a, b</dc:subject>\n  </metadata>\n"
            + "  <rect/>\n</svg>\n",
            written);
        Assert.Equal(metadata, DocumentMetadataCodec.Read(written, DocumentMetadataFormat.SvgMetadata));
        // Writing a record without description, author and keywords removes those elements, and
        // the result must still parse as XML.
        var cleared = SvgMetadataCodec.Write(new DocumentMetadata { Title = "T" }, written);
        Assert.Equal(new DocumentMetadata { Title = "T" }, SvgMetadataCodec.Read(cleared));
        XDocument.Parse(cleared);
    }

    [Fact]
    public void SvgMetadataReadsNestedDublinCoreAndKeepsItWhenUnchanged()
    {
        const string svg = """
            <svg xmlns="http://www.w3.org/2000/svg" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:cc="http://creativecommons.org/ns#" xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
              <metadata>
                <rdf:RDF><cc:Work>
                  <dc:creator><cc:Agent><dc:title>Jane</dc:title></cc:Agent></dc:creator>
                  <dc:subject><rdf:Bag><rdf:li>x</rdf:li><rdf:li>y</rdf:li></rdf:Bag></dc:subject>
                </cc:Work></rdf:RDF>
              </metadata>
              <g><title>Tooltip</title></g>
            </svg>
            """;

        // Author comes from the title nested in creator's agent, and keywords from the list items
        // joined with ", ". The title inside the g element is not the document title.
        var metadata = SvgMetadataCodec.Read(svg);
        var written = SvgMetadataCodec.Write(metadata with { Copyright = "CC0" }, svg);

        Assert.Equal(new DocumentMetadata { Author = "Jane", Keywords = "x, y" }, metadata);
        Assert.Equal(svg.Replace("  </metadata>", "    <dc:rights>CC0</dc:rights>\n  </metadata>"), written);
        XDocument.Parse(written);
    }

    [Theory]
    [InlineData("<svg>\n  <metadata></metadata>\n</svg>", "<dc:date xmlns:dc=\"http://purl.org/dc/elements/1.1/\">2024-05-01</dc:date></metadata>")]
    [InlineData("<svg/>", "<svg>\n  <metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n    <dc:date>2024-05-01</dc:date>\n  </metadata></svg>")]
    public void SvgMetadataKeepsTheDocumentWellFormed(string svg, string expected)
    {
        var written = SvgMetadataCodec.Write(new DocumentMetadata { Date = "2024-05-01" }, svg);

        Assert.Contains(expected, written);
        XDocument.Parse(written);
    }

    /// <summary>
    /// Without an svg root the text is returned unchanged.
    /// </summary>
    [Fact]
    public void SvgMetadataLeavesTextWithoutARootAlone() =>
        Assert.Equal("<html></html>", SvgMetadataCodec.Write(new DocumentMetadata { Title = "T" }, "<html></html>"));

    [Fact]
    public void MetadataCarriesBetweenHtmlAndMarkdown()
    {
        const string html = "<html><head><title>T</title><meta name=\"author\" content=\"A\"></head><body></body></html>";

        // IntoMarkdown puts front matter and a blank line above the Markdown. HTML with no head
        // metadata leaves the Markdown as it was.
        Assert.Equal("---\ntitle: T\nauthor: A\n---\n\n# Hi\n", MarkupMetadataCarry.IntoMarkdown("# Hi\n", html));
        Assert.Equal("# Hi\n", MarkupMetadataCarry.IntoMarkdown("# Hi\n", "<p>none</p>"));

        // With no front matter, the fallback becomes the title. Trailing blank lines after </html>
        // shrink to one newline. A null fallback leaves the title empty.
        var back = MarkupMetadataCarry.IntoHtml("<html><head></head><body></body></html>\n\n", "# Hi\n", "Fallback");
        Assert.Equal("Fallback", HtmlHeadCodec.Read(back).Title);
        Assert.EndsWith("</html>\n", back);
        Assert.Equal("", HtmlHeadCodec.Read(MarkupMetadataCarry.IntoHtml("<head></head>", "# Hi", null)).Title);
    }

    /// <summary>A classic-xref PDF with a catalog and an empty page tree.</summary>
    private static (byte[] Bytes, int XrefOffset) MinimalPdf()
    {
        // Builds objects 1 and 2, recording each offset before writing it. The xref table has the
        // free entry 0 and one entry per object with a 10-digit offset, and the trailer has /Size
        // 3. The old xref offset is returned so the test can check /Prev.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var body in new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>" })
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{offsets.Count} 0 obj\n{body}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append("xref\n0 3\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return (Encoding.Latin1.GetBytes(pdf.ToString()), xref);
    }

    [Fact]
    public void PdfStampAppendsAnInfoDictionary()
    {
        var (original, xref) = MinimalPdf();
        var path = Path.Combine(Path.GetTempPath(), $"zalnolin-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, original);
        try
        {
            // Stamp appends an incremental update, so the original bytes stay as a prefix. "Café"
            // is written as a UTF-16 hex string with the FEFF mark, and the parentheses in the
            // author are escaped. The empty keyword item is dropped, and the date becomes a D:
            // date with zero time.
            var result = PdfMetadataWriter.Stamp(path, new DocumentMetadata { Title = "Café", Author = "Ann (A)", Keywords = " a, ,b ", Date = "2024-05-01" });

            var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
            Assert.Equal(new PdfMetadataResult(true, null), result);
            Assert.StartsWith(Encoding.Latin1.GetString(original), text);
            // [^1] picks the last startxref, which points to the appended xref section.
            var newXref = int.Parse(Regex.Matches(text, @"startxref\n(\d+)")[^1].Groups[1].Value);
            Assert.StartsWith("xref\n0 1\n0000000000 65535 f \n3 1\n", text[newXref..]);
            // Reads object 3's 10-digit offset from the entry right after the "3 1" subsection
            // header.
            var infoOffset = int.Parse(text.Substring(newXref + "xref\n0 1\n0000000000 65535 f \n3 1\n".Length, 10));
            Assert.StartsWith("3 0 obj\n<< /Title <FEFF00430061006600E9> /Author (Ann \\(A\\)) /Keywords (a, b) /CreationDate (D:20240501000000", text[infoOffset..]);
            // The new trailer grows /Size to 4, adds /Info, and links back to the old table
            // through /Prev.
            Assert.Contains($"<< /Size 4 /Root 1 0 R /Info 3 0 R /Prev {xref} >>", text);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Append returns null with a reason when there is no startxref, the offset lies past the end,
    /// the file uses an xref stream, or the trailer lacks /Size or /Root.
    /// </summary>
    [Theory]
    [InlineData("%PDF-1.4\n", "the PDF has no cross-reference table.")]
    [InlineData("%PDF-1.4\nstartxref\n999\n%%EOF", "the PDF's cross-reference offset is out of range.")]
    [InlineData("%PDF-1.5\n1 0 obj\n<< /Type /XRef >>\nendobj\nstartxref\n9\n%%EOF", "the PDF uses a cross-reference stream.")]
    [InlineData("%PDF-1.4\nxref\n0 1\ntrailer\n<< /Size 1 >>\nstartxref\n9\n%%EOF", "the PDF trailer is missing /Size or /Root.")]
    public void PdfAppendRefusesWhatItCannotExtend(string pdf, string reason)
    {
        Assert.Null(PdfMetadataWriter.Append(Encoding.Latin1.GetBytes(pdf), new DocumentMetadata { Title = "T" }, out var why));
        Assert.Equal(reason, why);
    }

    [Fact]
    public void PdfStampWritesNothingForEmptyMetadataAndReportsIoErrors()
    {
        // A blank title counts as no metadata, so nothing is written and there is no reason, even
        // for a path that does not exist. With a real title the missing file is reported in Reason
        // instead of being thrown.
        Assert.Equal(new PdfMetadataResult(false, null), PdfMetadataWriter.Stamp("/nonexistent/x.pdf", new DocumentMetadata { Title = " " }));
        Assert.NotNull(PdfMetadataWriter.Stamp("/nonexistent/x.pdf", new DocumentMetadata { Title = "T" }).Reason);
    }
}

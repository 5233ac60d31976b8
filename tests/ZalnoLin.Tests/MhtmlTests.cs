/*
 * Tests MHTML import into standalone HTML and the data-URI tokenization that keeps large embedded
 * data out of the editor text. Import turns line endings into CRLF, the MIME line break, before
 * passing the bytes to ImportAsync. Archive builds a two-part multipart/related message: an HTML
 * part at a fixed Content-Location and one base64 resource part whose headers each test supplies.
 */
using System.Text;
using Xunit;
using ZalnoLin.Mhtml;

namespace ZalnoLin.Tests;

public sealed class MhtmlTests
{
    /// <summary>
    /// The same base64 body goes into the archive and into the expected data URIs, so the tests
    /// check it passes through unchanged.
    /// </summary>
    private const string Png = "iVBORw0KGgo=";

    private static Task<MhtmlImportResult> Import(string archive) =>
        MhtmlImporter.ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(archive.ReplaceLineEndings("\r\n"))));

    private static string Archive(string html, string resourceHeaders) => $"""
        MIME-Version: 1.0
        Content-Type: multipart/related; boundary="b"; type="text/html"

        --b
        Content-Type: text/html; charset="utf-8"
        Content-Location: http://example.com/page.html

        {html}
        --b
        {resourceHeaders}
        Content-Transfer-Encoding: base64

        {Png}
        --b--

        """;

    [Fact]
    public async Task ImportInlinesResourcesAndDropsScripts()
    {
        // The script and icon link are removed. The image under images/ is inlined through the
        // page's location, and the bare logo.png in the style url() is inlined too. The page link
        // is kept. missing.png stays as written and is counted as unresolved.
        var result = await Import(Archive(
            "<html><head><link rel=\"icon\" href=\"x.ico\"><script>run()</script></head><body><img src=\"images/logo.png\"><img src='missing.png'><div style=\"background:url(logo.png)\"></div><a href=\"other.html\">x</a></body></html>",
            "Content-Type: image/png\r\nContent-Location: http://example.com/images/logo.png"));

        Assert.Equal(
            $"<html><head></head><body><img src=\"data:image/png;base64,{Png}\"><img src='missing.png'><div style=\"background:url(data:image/png;base64,{Png})\"></div><a href=\"other.html\">x</a></body></html>",
            result.Html.Trim());
        Assert.Equal(1, result.UnresolvedReferenceCount);
        Assert.Equal(["missing.png"], result.UnresolvedReferences);
    }

    [Fact]
    public async Task MsoBlocksGoButNotMsoContentStays()
    {
        // The mso-only block is removed with its content. The block for other clients keeps its
        // paragraph but loses its comment markers.
        var result = await Import(Archive(
            "<!--[if mso]><p>Word</p><![endif]--><!--[if !mso]><!--><p>Web</p><!--<![endif]-->",
            "Content-Type: image/png\r\nContent-ID: <img1@x>"));

        Assert.Equal("<p>Web</p>", result.Html.Trim());
    }

    /// <summary>
    /// Resources are found by Content-ID through a cid: reference, or by Content-Location,
    /// including percent-decoding. An octet-stream part gets its real type sniffed from its bytes.
    /// </summary>
    [Theory]
    [InlineData("Content-Type: image/png\r\nContent-ID: <img1@x>", "cid:img1@x", "image/png")]
    [InlineData("Content-Type: application/octet-stream\r\nContent-Location: pic.bin", "pic.bin", "image/png")]
    [InlineData("Content-Type: image/png\r\nContent-Location: a%20b.png", "a b.png", "image/png")]
    public async Task ResourcesAreFoundByIdLocationAndSniffedType(string headers, string reference, string mimeType)
    {
        var result = await Import(Archive($"<img src=\"{reference}\">", headers));

        Assert.Equal($"<img src=\"data:{mimeType};base64,{Png}\">", result.Html.Trim());
    }

    [Fact]
    public async Task ArchiveWithoutHtmlIsRefused()
    {
        // An archive with no HTML part throws InvalidDataException.
        const string archive = "MIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\nhello\r\n";

        await Assert.ThrowsAsync<InvalidDataException>(() => Import(archive));
    }

    [Fact]
    public async Task LegacyCodePagePartKeepsItsAccentedLetters()
    {
        // The quoted-printable bytes =E9 and =80 are decoded with the part's windows-1252 charset,
        // giving é and €.
        var result = await Import("""
            MIME-Version: 1.0
            Content-Type: multipart/related; boundary="b"; type="text/html"

            --b
            Content-Type: text/html; charset="windows-1252"
            Content-Transfer-Encoding: quoted-printable

            <p>Caf=E9 costs 5 =80</p>
            --b--

            """);

        Assert.Equal("<p>Café costs 5 €</p>", result.Html.Trim());
    }

    [Theory]
    [InlineData(@"C:\saved\page.MHT", true)]
    [InlineData("page.mhtml", true)]
    [InlineData("page.html", false)]
    public void MhtmlFilesAreKnownByExtension(string path, bool isMhtml) =>
        Assert.Equal(isMhtml, MhtmlImporter.IsMhtmlFile(path));

    private const string DataUri = "data:image/png;base64," + Png;

    [Fact]
    public void TokenizeDetokenizeAndPruneRoundTrip()
    {
        // Three data URIs: a PNG in an attribute, the same PNG in a Markdown image, and a GIF
        // inside a single-quoted CSS url.
        var text = $"<img src=\"{DataUri}\"> ![a]({DataUri}) <i style=\"background:url('data:image/gif;base64,R0lG')\">";

        var tokenized = DataUriTokenization.Tokenize(text);
        var again = DataUriTokenization.Tokenize(DataUriTokenization.Detokenize(tokenized.EditorText, tokenized.Sidecar).Text, tokenized.Sidecar);

        // There are three tokens but two sidecar entries, because identical URIs share a key.
        // Tokenizing the restored text with the same sidecar gives identical editor text, so keys
        // are stable.
        Assert.Equal(3, DataUriTokenization.TokenCount(tokenized.EditorText));
        Assert.Equal(2, tokenized.Sidecar.Count);
        Assert.DoesNotContain("base64", tokenized.EditorText);
        Assert.Contains(DataUriTokenization.SentinelPrefix + "image/png:", tokenized.EditorText);
        Assert.Equal(text, DataUriTokenization.Detokenize(tokenized.EditorText, tokenized.Sidecar).Text);
        Assert.Equal(tokenized.EditorText, again.EditorText);

        var firstTokenEnd = tokenized.EditorText.IndexOf("]]") + 2;
        // Prune keeps only sidecar entries still referenced, so cutting after the first token
        // leaves just the PNG.
        var pruned = DataUriTokenization.Prune(tokenized.EditorText[..firstTokenEnd], tokenized.Sidecar);
        Assert.Equal([DataUri], pruned.Values);
    }

    [Fact]
    public void UnknownTokensStayAndAreCounted()
    {
        const string token = "[[brarinix-data-uri:image/png:0123abcd]]";

        // A token whose key is not in the sidecar stays in place and is counted. Tokenize counts
        // it too, unless the sidecar it is given holds that key.
        Assert.Equal(new DataUriDetokenizationResult(token, 1), DataUriTokenization.Detokenize(token, new Dictionary<string, string>()));
        Assert.Equal(1, DataUriTokenization.Tokenize(token).UnresolvedTokenCount);
        Assert.Equal(0, DataUriTokenization.Tokenize(token, new Dictionary<string, string> { ["0123abcd"] = DataUri }).UnresolvedTokenCount);
    }

    [Fact]
    public void LinkingExpandsTokensAndMapsOffsetsBothWays()
    {
        var sidecar = new Dictionary<string, string> { ["0123abcd"] = DataUri };
        const string token = "[[brarinix-data-uri:image/png:0123abcd]]";
        var source = $"<img src=\"{token}\"> after [[brarinix-data-uri:image/png:ffffffff]]";

        // Linking swaps known tokens for asset URLs, leaves unknown ones, and records each swap as
        // a span. The token starts at 10, the length of "<img src=\"".
        var linked = AssetUrlExpansion.Linking(source, sidecar);
        var url = AssetUrlExpansion.AssetUrl("0123abcd");

        Assert.Equal(source.Replace(token, url), linked.Text);
        Assert.Equal(1, linked.UnresolvedTokenCount);
        var span = Assert.Single(linked.Spans);
        Assert.Equal((10, token.Length, 10, url.Length, "image/png"), (span.SourceStart, span.SourceLength, span.RenderStart, span.RenderLength, span.MimeType));
        var after = source.IndexOf(" after");
        Assert.Equal(linked.Text.IndexOf(" after"), linked.ToRender(after));
        Assert.Equal(after, linked.ToSource(linked.Text.IndexOf(" after")));
        // Offset 20 lies inside the token, so both mappings clamp it to the span start 10. Offsets
        // past the span shift by the length difference.
        Assert.Equal(10, linked.ToRender(20));
        Assert.Equal(10, linked.ToSource(20));
        // KeyFor only recovers keys from asset URLs, not from other URLs ending in a key.
        // Embedding swaps in the data URI itself.
        Assert.Equal("0123abcd", AssetUrlExpansion.KeyFor(new Uri(url)));
        Assert.Null(AssetUrlExpansion.KeyFor(new Uri("https://example.com/0123abcd")));
        Assert.Equal(source.Replace(token, DataUri), AssetUrlExpansion.Embedding(source, sidecar).Text);
    }
}

/*
 * Tests the session store that keeps open tabs between runs, the codec that compresses tab text
 * and data-URI sidecars, and small rules for file types and closing tabs. SessionStoreTests points
 * XDG_DATA_HOME and HOME at a temporary folder so the store writes there, and restores both in
 * Dispose. It belongs to the "Environment" collection with parallel runs off because environment
 * variables are shared by the whole process.
 */
using Xunit;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;

namespace ZalnoLin.Tests;

/// <summary>Tests that change environment variables run in this collection, one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

[Collection("Environment")]
public sealed class SessionStoreTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so these hold the values from before the
    /// override. A null value restores the variable as unset.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("zalnolin-session-").FullName;
    private readonly string? savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? savedHome = Environment.GetEnvironmentVariable("HOME");

    public SessionStoreTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("HOME", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedXdg);
        Environment.SetEnvironmentVariable("HOME", savedHome);
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// A tab with text is marked dirty and carries compressed text; a saved file passes null and
    /// has no payload. All other fields are fixed so loaded records can be compared whole.
    /// </summary>
    private static EditorSessionDocument Document(string? filePath, string? text) => new(
        Guid.NewGuid(), filePath, nameof(RenderMode.Markdown), text is not null,
        text is null ? null : EditorSessionCodec.CompressText(text),
        1, 2, 3, 40.5, 0, "json-beautify",
        EditorSessionCodec.CompressDataUriSidecar(new Dictionary<string, string> { ["0123abcd"] = "data:image/png;base64,AA==" }),
        "Untitled 2", DateTimeOffset.UnixEpoch, null, "Notes", PaneVisibility.RenderOnly);

    [Fact]
    public async Task SessionIsSavedLoadedAndCleared()
    {
        var active = Document(null, "# draft é\n");
        // The active id points at the second, unsaved document.
        var snapshot = new EditorSessionSnapshot(1, active.Id, [Document("/tmp/a.md", null), active]);

        Assert.True(await EditorSessionStore.SaveAsync(() => snapshot));
        var loaded = EditorSessionStore.Load()!;

        // The store writes ZalnoLin/session.json under the data folder.
        Assert.True(File.Exists(Path.Combine(folder, "ZalnoLin", "session.json")));
        Assert.Equal((1, active.Id), (loaded.Version, loaded.ActiveDocumentId));
        Assert.Equal(snapshot.Documents, loaded.Documents);
        Assert.Equal("# draft é\n", EditorSessionCodec.DecompressText(loaded.Documents[1].TextPayload!));

        // After Clear nothing loads, and a second Clear on the missing file does not throw.
        EditorSessionStore.Clear();
        Assert.Null(EditorSessionStore.Load());
        EditorSessionStore.Clear();
    }

    [Fact]
    public void SaveReplacesTheEarlierSession()
    {
        Assert.True(EditorSessionStore.Save(new EditorSessionSnapshot(1, null, [Document(null, "one")])));
        // The later save replaces the earlier one rather than adding to it.
        Assert.True(EditorSessionStore.Save(new EditorSessionSnapshot(1, null, [])));

        Assert.Empty(EditorSessionStore.Load()!.Documents);
    }

    /// <summary>
    /// Bad JSON, a JSON null, or a session without documents all load as null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{\"Version\":1}")]
    public void UnreadableSessionLoadsAsNone(string content)
    {
        Directory.CreateDirectory(Path.Combine(folder, "ZalnoLin"));
        File.WriteAllText(Path.Combine(folder, "ZalnoLin", "session.json"), content);

        Assert.Null(EditorSessionStore.Load());
    }

    [Fact]
    public void UnwritableFolderFailsTheSave()
    {
        // A file sits where the store's folder should go, so Save returns false.
        File.WriteAllText(Path.Combine(folder, "ZalnoLin"), "a file where the folder goes");

        Assert.False(EditorSessionStore.Save(new EditorSessionSnapshot(1, null, [])));
    }
}

public sealed class SessionTests
{
    [Fact]
    public void SessionCodecRoundTrips()
    {
        // The 500 repeated lines hold an accented letter, an emoji and CRLF. They compress to
        // under a tenth of their length and come back exactly.
        var text = string.Concat(Enumerable.Repeat("line é 😀\r\n", 500));
        var sidecar = new Dictionary<string, string> { ["0123abcd"] = "data:image/png;base64,AA==", ["ffffffff"] = "data:image/gif;base64,R0lG" };

        var payload = EditorSessionCodec.CompressText(text);

        Assert.True(payload.Length < text.Length / 10);
        Assert.Equal(text, EditorSessionCodec.DecompressText(payload));
        Assert.Equal("", EditorSessionCodec.DecompressText(EditorSessionCodec.CompressText("")));
        Assert.Equal(sidecar, EditorSessionCodec.DecompressDataUriSidecar(EditorSessionCodec.CompressDataUriSidecar(sidecar)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not base64!")]
    [InlineData("//////////8=")]
    public void DamagedPayloadsDecodeToNothing(string? payload)
    {
        Assert.Empty(EditorSessionCodec.DecompressDataUriSidecar(payload));
        if (payload is not null) Assert.Null(EditorSessionCodec.DecompressText(payload));
    }

    /// <summary>
    /// Extensions match in any case, .mhtml opens as HTML, and a name without an extension is plain
    /// text.
    /// </summary>
    [Theory]
    [InlineData("notes.MD", RenderMode.Markdown)]
    [InlineData("page.mhtml", RenderMode.Html)]
    [InlineData("Makefile", RenderMode.Plain)]
    public void ModeFollowsTheExtension(string path, RenderMode mode) =>
        Assert.Equal(mode, FileTypes.ModeFor(path));

    [Theory]
    [InlineData("Letter.DOCX", true)]
    [InlineData("notes.doc", false)]
    public void WordDocumentsAreKnownByExtension(string path, bool isWord) =>
        Assert.Equal(isWord, FileTypes.IsWordDocument(path));

    /// <summary>
    /// Closing the only tab exits if it is an empty untitled tab, and otherwise replaces it with a
    /// blank one. With two tabs it is simply removed.
    /// </summary>
    [Theory]
    [InlineData(1, true, DocumentCloseDisposition.ExitApplication)]
    [InlineData(1, false, DocumentCloseDisposition.ReplaceWithBlank)]
    [InlineData(2, true, DocumentCloseDisposition.Remove)]
    public void ClosingTheSoleBlankTabExits(int count, bool isEmptyUntitled, DocumentCloseDisposition disposition) =>
        Assert.Equal(disposition, DocumentClosePolicy.GetDisposition(count, isEmptyUntitled));
}

/*
 * Manages the window's open tabs: activating a document, opening plain files, MHTML and Word
 * imports, reloading files changed on disk, closing tabs, and saving or restoring the session.
 * Opened text is passed through DataUriTokenization.Tokenize, which yields the editor text plus a
 * sidecar. The result goes to CreateDocument and then to PlaceOpenedDocument, which puts it in
 * `documents` and may call SwitchToDocument. The methods share the fields activeDocument,
 * documents, sessionDirty, sessionClearedByLastClose and isLoadingFile. Setting sessionDirty is
 * how a change asks for a save, and the session timer saves only while it is set.
 */
using System.IO;
using System.Text;
using System.Windows;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;
using ZalnoLin.Mhtml;

namespace ZalnoLin.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes the given tab the editor's active document. If the tab is already active and the
    /// editor already shows its buffer, the method only refreshes when asked. Otherwise it tears
    /// down the outgoing tab's UI state, loads the new buffer with its saved selection and mode,
    /// and restores scrolling later.
    /// </summary>
    private void SwitchToDocument(EditorTabDocument document, bool refresh)
    {
        if (ReferenceEquals(activeDocument, document) && ReferenceEquals(Editor.Document, document.Document))
        {
            if (refresh && IsLoaded)
                _ = RefreshFromEditorAsync();
            return;
        }

        updateTimer.Stop();
        SaveActiveDocumentViewState();
        ResetRenderPaneState();
        ResetOutlineForDocumentSwitch();
        if (FindPanel.Visibility == Visibility.Visible)
            CloseFindPanel();
        GoToLinePanel.Visibility = Visibility.Collapsed;
        isSwitchingDocuments = true;
        isLoadingFile = true;
        // selectorsReady is forced false while the pickers are reassigned and restored in finally,
        // so the previous value returns even if an assignment throws.
        var wasReady = selectorsReady;
        selectorsReady = false;
        try
        {
            activeDocument = document;
            Editor.Document = document.Document;
            var textLength = document.Document.TextLength;
            // Saved offsets may exceed a buffer that changed since they were stored. For example,
            // with a text length of 10, a saved start of 12 and a length of 5, the start becomes
            // 10 and the length is clamped to the range 0..0, giving 0.
            var selectionStart = Math.Clamp(document.SelectionStart, 0, textLength);
            var selectionLength = Math.Clamp(document.SelectionLength, 0, textLength - selectionStart);
            Editor.Select(selectionStart, selectionLength);
            Editor.CaretOffset = Math.Clamp(document.CaretOffset, 0, textLength);
            // An unknown saved mode falls back to the first entry of RenderModes.
            ModePicker.SelectedItem = RenderModes.FirstOrDefault(option => option.Value == document.Mode) ?? RenderModes[0];
            TransformPicker.ItemsSource = null;
            TransformPicker.SelectedItem = null;
            DocumentTabs.SelectedItem = document;
        }
        finally
        {
            selectorsReady = wasReady;
            isLoadingFile = false;
            isSwitchingDocuments = false;
        }
        ApplyPaneVisibility();
        // Scrolling is queued at Loaded priority so it runs after pending layout. It is skipped if
        // another switch has replaced activeDocument before it runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(activeDocument, document))
                return;
            Editor.ScrollToHorizontalOffset(Math.Max(0, document.HorizontalOffset));
            Editor.ScrollToVerticalOffset(Math.Max(0, document.VerticalOffset));
        }, System.Windows.Threading.DispatcherPriority.Loaded);
        UpdateEditorStatus();
        UpdateWindowTitle();
        // A rendered mode is passed only once the tab has RankedTransforms; before that the
        // highlighter gets null.
        ApplyEditorSyntaxHighlighting(
            document,
            document.RankedTransforms is null ? null : document.RenderedMode);
        NoteDocumentActivated(document);
        // Marks the session dirty so the next autosave records the new active tab.
        sessionDirty = true;
        if (refresh && IsLoaded)
            _ = RefreshFromEditorAsync();
        // Disk changes are only checked while the window is loaded and is the active window.
        if (IsLoaded && IsActive)
            _ = CheckActiveDocumentForExternalChangeAsync();
    }
    /// <summary>
    /// Replaces the startup tabs with the saved session, then opens any command-line file. The
    /// method reads documents[0], so it relies on `documents` holding at least one tab.
    /// </summary>
    private async Task RestoreDocumentSessionAsync()
    {
        // A lone tab present at startup is remembered so that a startup file can take its place.
        var initialStarter = documents.Count == 1 ? documents[0] : null;
        var session = EditorSessionStore.Load();
        var restored = new List<EditorTabDocument>();
        if (session is not null)
        {
            foreach (var saved in session.Documents)
            {
                var document = await RestoreDocumentAsync(saved);
                if (document is not null) restored.Add(document);
            }
        }
        // The current tabs are discarded only if at least one saved tab could be restored.
        // Otherwise the existing tabs stay.
        if (restored.Count > 0)
        {
            documents.Clear();
            foreach (var document in restored) documents.Add(document);
        }
        var startupDocument = startupFilePath is null
            ? null : await AddFileDocumentAsync(startupFilePath, select: false, insertFirst: true);
        // The lone starter tab may already have been replaced inside AddFileDocumentAsync when it
        // was an empty untitled tab, which is why Contains is checked before removing it.
        if (startupDocument is not null && initialStarter is not null && documents.Contains(initialStarter))
            documents.Remove(initialStarter);
        // Activation prefers the startup file, then the saved active id, then the first tab, which
        // is also used when that id no longer matches any tab.
        var documentToActivate = startupDocument ?? (session?.ActiveDocumentId is { } activeId
            ? documents.FirstOrDefault(document => document.Id == activeId) ?? documents[0]
            : documents[0]);
        sessionClearedByLastClose = false;
        SwitchToDocument(documentToActivate, false);
        // SwitchToDocument sets sessionDirty, so it is cleared afterwards; a restore is not a
        // change that needs saving.
        sessionDirty = false;
    }

    /// <summary>
    /// Rebuilds one tab from its saved record. Stored text takes precedence over the disk, and the
    /// file is read only when no text payload was saved. Returns null when neither source yields
    /// text.
    /// </summary>
    private async Task<EditorTabDocument?> RestoreDocumentAsync(EditorSessionDocument savedDocument)
    {
        var text = savedDocument.TextPayload is null
            ? null : EditorSessionCodec.DecompressText(savedDocument.TextPayload);
        string? filePath = null;
        if (!string.IsNullOrWhiteSpace(savedDocument.FilePath))
        {
            // If resolving the path or reading the file throws, the path is dropped. A tab with a
            // stored payload is then kept as an untitled tab.
            try
            {
                filePath = Path.GetFullPath(savedDocument.FilePath);
                if (text is null && File.Exists(filePath))
                    text = await File.ReadAllTextAsync(filePath);
            }
            catch
            {
                filePath = null;
            }
        }
        if (text is null) return null;

        var restoredSidecar = EditorSessionCodec.DecompressDataUriSidecar(savedDocument.DataUriSidecarPayload);
        // The restored sidecar is handed back to Tokenize on a pool thread, so that data URI
        // tokens in the saved text can be matched against it.
        var tokenized = await Task.Run(() => DataUriTokenization.Tokenize(text, restoredSidecar));
        text = tokenized.EditorText;
        // Parsing ignores case, and an unrecognised mode becomes Plain.
        var mode = Enum.TryParse<RenderMode>(savedDocument.Mode, true, out var parsedMode)
            ? parsedMode : RenderMode.Plain;
        var document = CreateDocument(
            text,
            filePath,
            mode,
            savedDocument.RequiresSaveAfterRestore,
            savedDocumentId: savedDocument.Id,
            sidecar: tokenized.Sidecar,
            untitledName: savedDocument.UntitledName);
        // Offsets are copied unchecked; SwitchToDocument clamps them when the tab is activated.
        document.SelectionStart = savedDocument.SelectionStart;
        document.SelectionLength = savedDocument.SelectionLength;
        document.CaretOffset = savedDocument.CaretOffset;
        document.VerticalOffset = savedDocument.VerticalOffset;
        document.HorizontalOffset = savedDocument.HorizontalOffset;
        document.SelectedTransformId = savedDocument.SelectedTransformId;
        document.SessionTitle = savedDocument.SessionTitle;
        document.PaneVisibility = PaneVisibilityCycle.Validated(savedDocument.PaneVisibility);
        if (savedDocument.CreatedUtc is { } createdUtc) document.CreatedUtc = createdUtc;
        if (savedDocument.ModifiedUtc is { } modifiedUtc) document.ModifiedUtc = modifiedUtc;
        return document;
    }

    /// <summary>
    /// Reads every tab's state on the calling UI thread and returns a factory that builds the
    /// compressed snapshot later. The active tab's view state is saved first so its caret and
    /// scroll values are current.
    /// </summary>
    private Func<EditorSessionSnapshot> CaptureDocumentSessionFactory()
    {
        SaveActiveDocumentViewState();
        // Text and sidecar are captured only for untitled or dirty tabs. Clean file-backed tabs
        // get null and are read back from disk by RestoreDocumentAsync.
        var captures = documents.Select(document => new SessionDocumentCapture(
            document.Id,
            document.FilePath,
            document.Mode.ToString(),
            document.IsDirty,
            document.FilePath is null || document.IsDirty ? document.Document.CreateSnapshot() : null,
            document.SelectionStart,
            document.SelectionLength,
            document.CaretOffset,
            document.VerticalOffset,
            document.HorizontalOffset,
            document.SelectedTransformId,
            document.FilePath is null || document.IsDirty
                ? DataUriTokenization.Prune(document.Document.Text, document.DataUriSidecar)
                : null,
            document.UntitledName,
            document.SessionTitle,
            document.CreatedUtc,
            document.ModifiedUtc,
            document.PaneVisibility)).ToArray();
        // The active id is read now, so a factory run later on another thread does not read
        // activeDocument.
        var activeDocumentId = activeDocument?.Id;
        // Compression is deferred into the returned factory, so a background save can run it off
        // the UI thread. The leading 1 is the snapshot's version.
        return () => new EditorSessionSnapshot(
            1,
            activeDocumentId,
            captures.Select(capture => new EditorSessionDocument(
                capture.Id,
                capture.FilePath,
                capture.Mode,
                capture.IsDirty,
                capture.TextSnapshot is null ? null
                    : EditorSessionCodec.CompressText(capture.TextSnapshot.Text),
                capture.SelectionStart,
                capture.SelectionLength,
                capture.CaretOffset,
                capture.VerticalOffset,
                capture.HorizontalOffset,
                capture.SelectedTransformId,
                capture.DataUriSidecar is { Count: > 0 }
                    ? EditorSessionCodec.CompressDataUriSidecar(capture.DataUriSidecar) : null,
                capture.UntitledName,
                capture.CreatedUtc,
                capture.ModifiedUtc,
                capture.SessionTitle,
                capture.PaneVisibility)).ToArray());
    }

    /// <summary>
    /// Applies the autosave interval setting. A value of zero or less disables autosave and erases
    /// the stored session. Otherwise the timer restarts with the new interval, so a value of 30
    /// saves at most every 30 seconds.
    /// </summary>
    private void ApplySessionAutosaveInterval()
    {
        sessionTimer.Stop();
        if (sessionAutosaveSeconds <= 0)
        {
            sessionDirty = false;
            EditorSessionStore.Clear();
            return;
        }
        sessionTimer.Interval = TimeSpan.FromSeconds(sessionAutosaveSeconds);
        sessionTimer.Start();
    }

    /// <summary>
    /// Writes the session, or clears it when autosave is off, the last tab was closed, or no tabs
    /// remain.
    /// </summary>
    private void SaveDocumentSession(bool background = false)
    {
        if (sessionAutosaveSeconds <= 0)
        {
            sessionDirty = false;
            EditorSessionStore.Clear();
            return;
        }
        if (sessionClearedByLastClose || documents.Count == 0)
        {
            sessionDirty = false;
            EditorSessionStore.Clear();
            return;
        }
        var captureFactory = CaptureDocumentSessionFactory();
        // The flag is cleared before the write, so an edit made during a background save sets it
        // again; a failed save sets it back so the next tick retries.
        sessionDirty = false;
        if (background)
        {
            // The continuation runs on the captured UI context, so sessionDirty is only written
            // from the UI thread.
            _ = EditorSessionStore.SaveAsync(captureFactory)
                .ContinueWith(
                    task =>
                    {
                        if (!task.Result) sessionDirty = true;
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        // On the synchronous path the factory, including compression, runs on the caller's thread.
        if (!EditorSessionStore.Save(captureFactory()))
            sessionDirty = true;
    }

    /// <summary>
    /// Each tick saves in the background, and only when something is marked dirty.
    /// </summary>
    private void SessionTimer_Tick(object? sender, EventArgs e)
    {
        if (sessionDirty) SaveDocumentSession(background: true);
    }

    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        CommitDocumentCycle();
        await CheckActiveDocumentForExternalChangeAsync();
    }

    /// <summary>
    /// Compares the active file's disk write time with the last time seen. The first observation
    /// only records the time, and any later difference prompts a reload. isCheckingExternalChange
    /// prevents a second prompt while one is already open, because window activation can fire again
    /// while the prompt is shown.
    /// </summary>
    private async Task CheckActiveDocumentForExternalChangeAsync()
    {
        if (isCheckingExternalChange || isLoadingFile || activeDocument is null)
            return;
        var document = activeDocument;
        if (document.FilePath is null || document.DiskWriteTimeUtc() is not { } diskWriteTime)
            return;
        if (document.LastSeenWriteTimeUtc is not { } lastSeenWriteTime)
        {
            document.LastSeenWriteTimeUtc = diskWriteTime;
            return;
        }
        if (diskWriteTime == lastSeenWriteTime)
            return;
        // The new time is recorded before asking, so declining does not prompt again until the
        // file changes once more.
        document.LastSeenWriteTimeUtc = diskWriteTime;

        isCheckingExternalChange = true;
        try
        {
            var fileName = Path.GetFileName(document.FilePath);
            var result = ShowModalMessageBox(
                document.IsDirty
                    ? "The file was modified by another application. Reload it and discard your unsaved changes?"
                    : "The file was modified by another application. Reload it?",
                $"{fileName} changed on disk",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);
            if (result != MessageBoxResult.Yes)
            {
                StatusText.Text = document.IsDirty
                    ? $"Kept your unsaved changes to {fileName}."
                    : $"Ignored the external change to {fileName}.";
                return;
            }
            await ReloadDocumentFromDiskAsync(document);
        }
        finally
        {
            isCheckingExternalChange = false;
        }
    }

    /// <summary>
    /// Replaces a tab's text with the file's current content while keeping its view position. The
    /// text is tokenized afresh without the old sidecar, the undo history is dropped, and the tab
    /// is marked clean. Errors only change the status text.
    /// </summary>
    private async Task ReloadDocumentFromDiskAsync(EditorTabDocument document)
    {
        var path = document.FilePath;
        if (path is null) return;
        var isActive = ReferenceEquals(document, activeDocument);
        // For the active tab, the editor's live view state is copied into the tab before it is
        // read back.
        if (isActive) SaveActiveDocumentViewState();
        var selectionStart = document.SelectionStart;
        var selectionLength = document.SelectionLength;
        var caretOffset = document.CaretOffset;
        var verticalOffset = document.VerticalOffset;
        var horizontalOffset = document.HorizontalOffset;
        try
        {
            var fullText = await File.ReadAllTextAsync(path);
            var tokenized = await Task.Run(() => DataUriTokenization.Tokenize(fullText));
            // isLoadingFile is restored to its prior value rather than to false, because a caller
            // may itself be loading.
            var wasLoading = isLoadingFile;
            isLoadingFile = true;
            try
            {
                document.Document.Text = tokenized.EditorText;
                document.DataUriSidecar = tokenized.Sidecar;
                document.Document.UndoStack.ClearAll();
                document.Document.UndoStack.MarkAsOriginalFile();
                document.IsDirty = false;
                document.NoteDiskState();
                var textLength = document.Document.TextLength;
                // Offsets are clamped to the new length. For example, a caret at 500 in a file
                // that shrank to 300 characters lands at 300.
                document.SelectionStart = Math.Clamp(selectionStart, 0, textLength);
                document.SelectionLength = Math.Clamp(selectionLength, 0,
                    textLength - document.SelectionStart);
                document.CaretOffset = Math.Clamp(caretOffset, 0, textLength);
                document.VerticalOffset = Math.Max(0, verticalOffset);
                document.HorizontalOffset = Math.Max(0, horizontalOffset);
                if (isActive)
                {
                    Editor.Select(document.SelectionStart, document.SelectionLength);
                    Editor.CaretOffset = document.CaretOffset;
                }
            }
            finally
            {
                isLoadingFile = wasLoading;
            }
            if (isActive)
            {
                _ = Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(activeDocument, document))
                        return;
                    Editor.ScrollToHorizontalOffset(document.HorizontalOffset);
                    Editor.ScrollToVerticalOffset(document.VerticalOffset);
                }, System.Windows.Threading.DispatcherPriority.Loaded);
                // Only the active tab is refreshed, with force: true.
                await RefreshFromEditorAsync(force: true);
            }
            sessionDirty = true;
            StatusText.Text = "Reloaded " + Path.GetFileName(path) + " from disk.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not reload " + Path.GetFileName(path) + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Opens a path as a tab. Word packages are checked first, then MHTML, then plain text. Any
    /// exception is reported in the status bar and yields null.
    /// </summary>
    private async Task<EditorTabDocument?> AddFileDocumentAsync(
        string path,
        bool select,
        bool insertFirst = false)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            if (await IsWordDocumentAsync(fullPath))
                return await ImportWordDocumentAsync(fullPath, select, insertFirst);

            var isMhtml = MhtmlImporter.IsMhtmlFile(fullPath);
            // An MHTML file is opened under its suggested HTML path. The duplicate check compares
            // that path, ignoring case, so reopening the same archive switches to the existing
            // HTML tab.
            var documentPath = isMhtml ? MhtmlImporter.SuggestedHtmlPath(fullPath) : fullPath;
            var existing = documents.FirstOrDefault(document =>
                document.FilePath is not null &&
                string.Equals(document.FilePath, documentPath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                if (select) SwitchToDocument(existing, true);
                return existing;
            }

            string fullText;
            var unresolvedReferences = 0;
            string? importWriteError = null;
            RenderMode mode;
            bool isDirty;

            if (isMhtml)
            {
                StatusText.Text = $"Importing {Path.GetFileName(fullPath)}…";
                await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                var imported = await MhtmlImporter.ImportAsync(stream);
                fullText = imported.Html;
                unresolvedReferences = imported.UnresolvedReferenceCount;
                mode = RenderMode.Html;
                // The converted HTML is written beside the archive. If the write fails, the tab
                // stays in memory marked dirty and the error is shown.
                try
                {
                    await WriteTextAtomicallyAsync(documentPath, fullText);
                    isDirty = false;
                }
                catch (Exception ex)
                {
                    isDirty = true;
                    importWriteError = ex.Message;
                }
            }
            else
            {
                fullText = await File.ReadAllTextAsync(fullPath);
                mode = RenderMode.Auto;
                isDirty = false;
            }

            var tokenized = await Task.Run(() => DataUriTokenization.Tokenize(fullText));
            var document = CreateDocument(tokenized.EditorText, documentPath, mode, isDirty,
                sidecar: tokenized.Sidecar);
            document.PaneVisibility = OpenPanesForPath(documentPath);
            document.NoteDiskState();
            PlaceOpenedDocument(document, select, insertFirst);
            if (isMhtml)
            {
                // For example, 3 unresolved references give the suffix "; 3 embedded reference(s)
                // were unresolved".
                var unresolvedSummary = unresolvedReferences == 0
                    ? "" : $"; {unresolvedReferences} embedded reference(s) were unresolved";
                StatusText.Text = importWriteError is null
                    ? $"Imported as {Path.GetFileName(documentPath)}{unresolvedSummary}."
                    : $"Imported in memory but could not write {Path.GetFileName(documentPath)}: {importWriteError}";
            }
            return document;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open file: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Adds a new tab to `documents`. The first empty, clean, untitled tab is replaced in place,
    /// and insertFirst is ignored in that case. Otherwise the new tab goes first or last.
    /// </summary>
    private void PlaceOpenedDocument(EditorTabDocument document, bool select, bool insertFirst)
    {
        var emptyUntitled = documents.FirstOrDefault(candidate =>
            candidate.FilePath is null && !candidate.IsDirty && candidate.Document.TextLength == 0);
        var replacingActive = ReferenceEquals(emptyUntitled, activeDocument);
        if (emptyUntitled is not null)
        {
            var index = documents.IndexOf(emptyUntitled);
            documents.RemoveAt(index);
            documents.Insert(index, document);
        }
        else if (insertFirst)
        {
            documents.Insert(0, document);
        }
        else
        {
            documents.Add(document);
        }
        // When the replaced blank tab was active, the switch happens even if select is false, so
        // the editor stops showing a buffer that is no longer in the list.
        if (select || replacingActive) SwitchToDocument(document, select);
        sessionDirty = true;
    }

    /// <summary>
    /// Accepts Word files by their type check, or sniffs other files. Files that are missing, under
    /// four bytes, or over WordSniffByteLimit are rejected before any read. The whole file is read
    /// only after the four header bytes match.
    /// </summary>
    private static async Task<bool> IsWordDocumentAsync(string fullPath)
    {
        if (FileTypes.IsWordDocument(fullPath))
            return true;
        // Extensionless/foreign names: sniff the OOXML ZIP container signature.
        try
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists || info.Length < 4 || info.Length > WordSniffByteLimit)
                return false;
            var header = new byte[4];
            await using (var stream = new FileStream(
                fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (await stream.ReadAsync(header) != 4) return false;
            }
            if (header[0] != 0x50 || header[1] != 0x4B || header[2] != 0x03 || header[3] != 0x04)
                return false;
            var bytes = await File.ReadAllBytesAsync(fullPath);
            return await Task.Run(() => SwiftEngine.IsWordPackage(bytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SwiftEngineException)
        {
            return false;
        }
    }

    /// <summary>
    /// Asks which form to convert a Word file into, then opens the result as an untitled tab. A
    /// cancelled dialog, or one with no choice, returns null and opens nothing.
    /// </summary>
    private async Task<EditorTabDocument?> ImportWordDocumentAsync(
        string fullPath, bool select, bool insertFirst)
    {
        var fileName = Path.GetFileName(fullPath);
        var dialog = new WordImportDialog(fileName);
        // Before the window is shown, for instance while the session is being restored at startup,
        // the dialog cannot be owned by it and is centred on screen instead.
        if (IsVisible)
            dialog.Owner = this;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (dialog.ShowDialog() != true || dialog.Choice is not { } kind)
            return null;

        StatusText.Text = $"Converting {fileName}…";
        var bytes = await File.ReadAllBytesAsync(fullPath);
        var stem = Path.GetFileNameWithoutExtension(fullPath);
        var text = await Task.Run(() => SwiftEngine.ConvertWord(bytes, kind, stem, fullPath));

        // The name comes from the file stem, so "report.docx" converted to Markdown becomes
        // "report.md".
        var (mode, name) = kind switch
        {
            WordConversionKind.Html => (RenderMode.Html, stem + ".html"),
            WordConversionKind.Markdown => (RenderMode.Markdown, stem + ".md"),
            _ => (RenderMode.Plain, stem + " properties.txt"),
        };
        EditorTabDocument document;
        // Metadata output is opened clean and untokenized. HTML and Markdown output is tokenized
        // and marked dirty because it has no file behind it.
        if (kind == WordConversionKind.Metadata)
        {
            document = CreateDocument(text, null, mode, isDirty: false, untitledName: name);
        }
        else
        {
            var tokenized = await Task.Run(() => DataUriTokenization.Tokenize(text));
            document = CreateDocument(tokenized.EditorText, null, mode, isDirty: true,
                sidecar: tokenized.Sidecar, untitledName: name);
        }
        PlaceOpenedDocument(document, select, insertFirst);
        StatusText.Text = $"Imported {fileName} as {name}.";
        return document;
    }

    // Write to a sibling temp file then atomically replace the destination.
    private static async Task WriteTextAtomicallyAsync(string path, string text)
    {
        // The temp file sits in the destination's own directory so the move stays on one volume.
        // The text is written as UTF-8 without a byte order mark, and the move overwrites an
        // existing file. If any step fails, finally deletes the leftover temp file.
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new IOException("The destination has no parent directory.");
        var temporaryPath = Path.Combine(
            directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, text, new UTF8Encoding(false));
            File.Move(temporaryPath, fullPath, true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Appends an empty untitled tab and activates it. It also clears sessionClearedByLastClose so
    /// that autosave resumes.
    /// </summary>
    private void NewDocument()
    {
        var document = CreateDocument(string.Empty);
        documents.Add(document);
        sessionClearedByLastClose = false;
        sessionDirty = true;
        SwitchToDocument(document, true);
        Editor.Focus();
    }

    /// <summary>
    /// Closes a tab and returns false if the user cancels or the save fails. DocumentClosePolicy
    /// decides whether the app exits, a blank tab replaces this one, or the tab is simply removed.
    /// </summary>
    private async Task<bool> CloseDocumentAsync(EditorTabDocument document)
    {
        // A tab counts as empty only if its sidecar is also empty.
        var isEmptyUntitled = document.FilePath is null && !document.IsDirty
            && document.Document.TextLength == 0 && document.DataUriSidecar.Count == 0;
        var closeDisposition = DocumentClosePolicy.GetDisposition(
            documents.Count,
            isEmptyUntitled);
        if (closeDisposition == DocumentCloseDisposition.ExitApplication)
        {
            // On exit the stored session is erased and marked as cleared, so nothing is saved
            // again before the window closes.
            activeDocument = null;
            sessionClearedByLastClose = true;
            sessionDirty = false;
            EditorSessionStore.Clear();
            allowClose = true;
            Close();
            return true;
        }

        if (document.IsDirty)
        {
            var result = ShowModalMessageBox("Save changes to " + document.Title + " before closing?", "TextuLite",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
            if (result == MessageBoxResult.Cancel) return false;
            if (result == MessageBoxResult.Yes && !await SaveFileAsync(document, false))
                return false;
        }

        // The index is taken before removal so the neighbouring tab can be chosen. For example,
        // closing the active tab at index 2 of 3 leaves 2 tabs, and Math.Min(2, 1) selects index
        // 1.
        var index = documents.IndexOf(document);
        var isActiveDocument = ReferenceEquals(document, activeDocument);
        if (document.FilePath is not null)
            PushRecentlyClosedFile(document.FilePath);
        documents.Remove(document);
        documentMruOrder.Remove(document.Id);
        mruCycle?.Remove(document);

        if (closeDisposition == DocumentCloseDisposition.ReplaceWithBlank)
        {
            var untitled = CreateDocument(string.Empty);
            documents.Add(untitled);
            sessionClearedByLastClose = false;
            sessionDirty = true;
            SwitchToDocument(untitled, true);
            // Both paths save synchronously right away instead of waiting for the timer.
            SaveDocumentSession();
            return true;
        }

        if (isActiveDocument)
        {
            var nextIndex = Math.Min(index, documents.Count - 1);
            SwitchToDocument(documents[nextIndex], true);
        }
        sessionDirty = true;
        SaveDocumentSession();
        return true;
    }

    /// <summary>
    /// Keeps the reopen list newest-first, removes duplicates while ignoring case, and caps it at
    /// 20. A 21st entry triggers RemoveRange(20, 1), which drops the oldest.
    /// </summary>
    private void PushRecentlyClosedFile(string path)
    {
        recentlyClosedFiles.RemoveAll(candidate =>
            string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase));
        recentlyClosedFiles.Insert(0, path);
        if (recentlyClosedFiles.Count > 20)
            recentlyClosedFiles.RemoveRange(20, recentlyClosedFiles.Count - 20);
        ReopenClosedButton.IsEnabled = true;
    }
}

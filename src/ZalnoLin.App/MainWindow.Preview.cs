using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Web.WebView2.Core;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;
using ZalnoLin.Mhtml;

namespace ZalnoLin.App;

/// <summary>The rendered pane: its start, the render of the active document, View, Edit and Tree,
/// the page scripts' messages, editing in the page, find in the page, the readable-strings panel and
/// the path panel.</summary>
public partial class MainWindow
{
    // Typing in the page is caught up with one block render after this pause.
    private static readonly TimeSpan RenderTypingIdleDelay = TimeSpan.FromMilliseconds(400);
    // The stored page HTML is brought back in line with the page this long after a block render.
    private static readonly TimeSpan StoredHtmlResyncDelay = TimeSpan.FromSeconds(2);

    // Raised while the source selection is set from the page, so it is not sent back to the page.
    private bool syncingSelectionFromPage;
    // Each render takes the next number; a render that finds a later one started drops its page.
    private int previewRenderGeneration;
    // The page's matches for the find bar's query, and a guard for setting its list from code.
    private RenderedFindResult renderFindResult = RenderedFindResult.Empty;
    private bool syncingRenderFindList;

    /// <summary>The render pane shows the outline of the headings instead of the page.</summary>
    private bool RenderTreeActive { get; set; }

    /// <summary>Starts the page's browser, its message handler and asset server, then registers the
    /// page scripts for the current modes. Without a browser runtime the pane stays empty.</summary>
    private async Task InitializePreviewAsync()
    {
        // The source caret is mirrored into the page and the outline whatever the browser does.
        Editor.TextArea.SelectionChanged += Editor_SelectionChanged;
        Editor.TextArea.Caret.PositionChanged += Editor_SelectionChanged;
        InitializeAsciiPanel();
        try
        {
            await PreviewWebView.EnsureCoreWebView2Async();
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException)
        {
            StatusText.Text = "The rendered pane is unavailable: " + ex.Message;
            return;
        }

        var core = PreviewWebView.CoreWebView2;
        core.WebMessageReceived += PreviewWebView_WebMessageReceived;
        core.NavigationCompleted += PreviewWebView_NavigationCompleted;
        // Edit mode links images as https://brarinix-asset.local/<key>; they are served from the
        // active document's sidecar.
        core.AddWebResourceRequestedFilter(
            AssetUrlExpansion.AssetUrl("*"), CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += PreviewWebView_WebResourceRequested;
        previewReady = true;
        await RefreshRenderPaneScriptsAsync();
    }

    /// <summary>Runs a script in the page and returns its result as JSON; "null" while there is no
    /// page.</summary>
    private async Task<string> ExecutePreviewScriptAsync(string script)
    {
        if (!previewReady || PreviewWebView.CoreWebView2 is not { } core) return "null";
        try
        {
            return await core.ExecuteScriptAsync(script);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ObjectDisposedException)
        {
            // The browser went away (the window is closing); there is no page to answer.
            return "null";
        }
    }

    private void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        updateTimer.Stop();
        // While the page is being typed into it already shows the text; its own idle timer
        // catches the page up when the typing pauses.
        if (renderTypingRun is not null) return;
        _ = RefreshFromEditorAsync();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => _ = RefreshFromEditorAsync(force: true);

    private RenderTheme SelectedRenderTheme() =>
        ThemePicker.SelectedItem is RenderThemeOption option ? option.Value : RenderTheme.System;

    /// <summary>Renders the active document for its mode and the chosen theme and shows it. Without
    /// force, a text already rendered is not rendered again. The body alone is replaced when the
    /// page's head and scripts stay the same; otherwise the new page is loaded.</summary>
    private async Task RefreshFromEditorAsync(bool force = false)
    {
        updateTimer.Stop();
        if (activeDocument is not { } document) return;
        UpdatePathPanel(document);

        var text = Editor.Document.Text;
        var theme = SelectedRenderTheme();
        RenderMode mode;
        try
        {
            // Auto is settled first, because Markdown renders through the editor renderer.
            mode = ResolveRenderMode(document.Mode, document.FilePath);
            if (mode == RenderMode.Auto) mode = SwiftEngine.DetectRenderMode(text);
        }
        catch (Exception ex) when (IsRenderFailure(ex))
        {
            StatusText.Text = "Could not render: " + ex.Message;
            return;
        }

        // Only Markdown is edited in the page; for any other format the pane shows View.
        RenderPaneEditItem.IsEnabled = mode == RenderMode.Markdown;
        if (renderPaneMode == RenderPaneMode.Edit && mode != RenderMode.Markdown)
        {
            renderPaneMode = RenderPaneMode.View;
            // Its handler finds the pane mode already View, so it changes nothing.
            if (!RenderTreeActive) RenderPaneModePicker.SelectedIndex = 0;
        }

        // Read after the pane mode is settled: Edit links assets, View embeds them.
        var renderSource = mode == RenderMode.Ascii ? text : CurrentExpansion().Expansion.Text;
        var revision = editorTextRevision;
        if (RenderTreeActive && (force || text != renderedPaneSource))
            ApplyOutline(ComputeOutline(text, mode));
        renderedPaneSource = text;
        if (!force && renderSource == lastRequestedRenderSource && mode == lastRequestedRenderMode) return;
        lastRequestedRenderSource = renderSource;
        lastRequestedRenderMode = mode;

        var generation = ++previewRenderGeneration;
        string html;
        RenderMode renderedMode;
        IReadOnlyList<TransformInfo> transforms;
        try
        {
            if (mode == RenderMode.Ascii)
            {
                // The readable strings of a saved file come from its bytes; edited or untitled
                // text is scanned as UTF-8.
                var fromFile = document.FilePath is { } path && File.Exists(path) && !document.IsDirty;
                var bytes = fromFile ? await File.ReadAllBytesAsync(document.FilePath!) : Encoding.UTF8.GetBytes(text);
                var scope = document.Title;
                var options = AsciiOptions();
                var showOffsets = AsciiOffsetsCheck.IsChecked == true;
                html = await Task.Run(() => AsciiPreview.Html(SwiftEngine.ExtractAscii(bytes, options), showOffsets, scope, theme));
                renderedMode = RenderMode.Ascii;
                transforms = Array.Empty<TransformInfo>();
            }
            else
            {
                (html, renderedMode, transforms) = await Task.Run(() =>
                {
                    // Markdown carries source spans, which editing, alignment with the source and
                    // the outline's reveal all read.
                    var rendered = mode == RenderMode.Markdown
                        ? new RenderedDocument(SwiftEngine.RenderMarkdownEditor(renderSource, theme, emitSourceSpans: true), RenderMode.Markdown)
                        : SwiftEngine.RenderDocument(renderSource, mode, theme);
                    return (rendered.Html, rendered.Mode, SwiftEngine.RankedTransforms(text));
                });
            }
        }
        catch (Exception ex) when (IsRenderFailure(ex))
        {
            if (generation == previewRenderGeneration) StatusText.Text = "Could not render: " + ex.Message;
            lastRequestedRenderSource = null;
            return;
        }
        // A later render, or another tab, has taken over.
        if (generation != previewRenderGeneration || !ReferenceEquals(document, activeDocument)) return;

        document.RenderedMode = renderedMode;
        ShowRankedTransforms(document, transforms);
        ApplyEditorSyntaxHighlighting(document, renderedMode);
        AsciiPanel.Visibility = renderedMode == RenderMode.Ascii ? Visibility.Visible : Visibility.Collapsed;
        // Markdown and HTML pages carry source spans and are HTML to the page scripts; every other
        // page is shown as the format it was rendered from.
        activeRenderedMode = renderedMode == RenderMode.Markdown ? RenderMode.Html : renderedMode;

        if (!previewReady || PreviewWebView.CoreWebView2 is not { } core) return;
        var scripts = (selectionScriptId, alignmentScriptId, caretScriptId);
        await RefreshRenderPaneScriptsAsync();
        if (generation != previewRenderGeneration || !ReferenceEquals(document, activeDocument)) return;
        var sameScripts = scripts == (selectionScriptId, alignmentScriptId, caretScriptId);

        var shown = displayedPreviewHtml is null ? null : PreviewHtmlParts.Split(displayedPreviewHtml);
        var next = PreviewHtmlParts.Split(html);
        displayedPreviewHtml = html;
        storedHtmlResyncSource = null;
        if (sameScripts && previewSettled && shown is { } before && next is { } after && before.Shell == after.Shell)
        {
            // Same head and scripts: only the body changes, so the page keeps its scroll position,
            // its scripts and the caret.
            var replaced = await ExecutePreviewScriptAsync(
                "window.brarinixReplaceBody ? window.brarinixReplaceBody(" + JsonSerializer.Serialize(after.Body) + ") : false");
            if (generation != previewRenderGeneration) return;
            if (replaced == "true")
            {
                NoteRenderedDom(renderSource, revision);
                await AfterPreviewShownAsync();
                return;
            }
        }

        previewSettled = false;
        NoteRenderedDom(renderSource, revision);
        try
        {
            core.NavigateToString(html);
        }
        catch (ArgumentException ex)
        {
            // The browser refuses a page above its size limit.
            StatusText.Text = "Could not show the rendered page: " + ex.Message;
        }
    }

    private static bool IsRenderFailure(Exception ex) =>
        ex is SwiftEngineException or InvalidDataException or JsonException or IOException
            or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException
            or InvalidOperationException or ArgumentException;

    /// <summary>Offers the transforms ranked for the text; the list is only rebuilt when it changed,
    /// and the document's chosen transform stays chosen.</summary>
    private void ShowRankedTransforms(EditorTabDocument document, IReadOnlyList<TransformInfo> transforms)
    {
        var previous = document.RankedTransforms;
        document.RankedTransforms = transforms;
        if (TransformPicker.ItemsSource is not null && previous is not null
            && previous.Select(transform => transform.Id).SequenceEqual(transforms.Select(transform => transform.Id)))
            return;
        // Filled with the selectors off, as a tab switch fills them: only a pick the user makes is
        // stored as the document's choice.
        var wasReady = selectorsReady;
        selectorsReady = false;
        try
        {
            TransformPicker.ItemsSource = transforms;
            TransformPicker.SelectedItem = transforms.FirstOrDefault(transform => transform.Id == document.SelectedTransformId)
                ?? transforms.FirstOrDefault();
        }
        finally
        {
            selectorsReady = wasReady;
        }
    }

    private async void PreviewWebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess) return;
        previewSettled = true;
        await AfterPreviewShownAsync();
    }

    /// <summary>After a new page or body: the caret goes back where the source has it while the page
    /// is edited with the keyboard, a heading picked in Tree is opened, otherwise the source
    /// selection is shown, and a live find is applied to the new content.</summary>
    private async Task AfterPreviewShownAsync()
    {
        if (RenderPaneEditingActive && renderPaneHasFocus)
        {
            var caret = renderRestoredCaret ?? EditorOffsetToRenderOffset(Editor.CaretOffset);
            renderRestoredCaret = null;
            await ExecutePreviewScriptAsync(
                "window.brarinixSetPaneFocused && window.brarinixSetPaneFocused(true);"
                + $"window.brarinixPlaceCaretAtSource && window.brarinixPlaceCaretAtSource({caret});");
        }
        else
        {
            renderRestoredCaret = null;
            if (!await RevealPendingOutlineHeadingAsync()) await ApplyEditorSelectionToRenderPaneAsync();
        }
        if (RenderFindBar.Visibility == Visibility.Visible && RenderFindQueryBox.Text.Length > 0)
            await RunRenderFindAsync("refresh");
    }

    /// <summary>Opens the page at the heading last picked in Tree; false when there is none.</summary>
    private async Task<bool> RevealPendingOutlineHeadingAsync()
    {
        if (RenderTreeActive || pendingOutlineReveal is not { } reveal) return false;
        pendingOutlineReveal = null;
        if (reveal.DocumentId != activeDocument?.Id) return false;
        await RevealOutlineHeadingInRenderPaneAsync(reveal);
        return true;
    }

    /// <summary>Serves the images Edit mode links by asset URL from the active document's sidecar.</summary>
    private void PreviewWebView_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (PreviewWebView.CoreWebView2 is not { } core
            || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)
            || AssetUrlExpansion.KeyFor(uri) is not { } key) return;
        var image = activeDocument is { } document && document.DataUriSidecar.TryGetValue(key, out var dataUri)
            ? DataUriImages.FirstImage(dataUri) : null;
        var bytes = image?.DecodedBytes();
        e.Response = image is null || bytes is null
            ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
            : core.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: " + image.MimeType);
    }

    // View, Edit and Tree
    private async void RenderPaneModePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RenderPaneModePicker.SelectedItem is not ComboBoxItem item) return;
        var wasTree = RenderTreeActive;
        RenderTreeActive = item.Content is "Tree";
        var treeVisibility = RenderTreeActive ? Visibility.Visible : Visibility.Collapsed;
        TreeControls.Visibility = treeVisibility;
        OutlinePanel.Visibility = treeVisibility;
        UpdatePreviewWebViewVisibility();
        if (RenderTreeActive)
        {
            // The hidden page cannot hold the keyboard.
            RenderPane_FocusChanged(false);
            if (activeDocument is not null) ApplyOutline(ComputeOutline(Editor.Document.Text, EditorSourceMode()));
            return;
        }

        var mode = ReferenceEquals(item, RenderPaneEditItem) ? RenderPaneMode.Edit : RenderPaneMode.View;
        if (mode != renderPaneMode)
        {
            renderPaneMode = mode;
            RenderPane_FocusChanged(false);
            // The two modes expand assets differently and register different page scripts, so
            // the page is loaded afresh.
            ResetRenderPaneState();
            await RefreshFromEditorAsync(force: true);
        }
        else if (wasTree && !await RevealPendingOutlineHeadingAsync())
        {
            await ApplyEditorSelectionToRenderPaneAsync();
        }
    }

    private void ExpandAllButton_Click(object sender, RoutedEventArgs e) => SetOutlineExpanded(true);

    private void CollapseAllButton_Click(object sender, RoutedEventArgs e) => SetOutlineExpanded(false);

    /// <summary>The outline's collapsed branches and a pending reveal belong to the document being
    /// left; the next render builds the incoming document's outline.</summary>
    private void ResetOutlineForDocumentSwitch()
    {
        collapsedOutlineKeys.Clear();
        pendingOutlineReveal = null;
        outlineNodes = new List<OutlineNode>();
        OutlineTree.ItemsSource = null;
        OutlineCountText.Text = "";
        OutlineEmptyText.Visibility = Visibility.Collapsed;
    }

    // The source selection shown in the page
    private void Editor_SelectionChanged(object? sender, EventArgs e)
    {
        UpdateEditorStatus();
        UpdateOutlineCurrent();
        if (renderPaneHasFocus) externalCaretRenderer?.SetCaret(Editor.CaretOffset);
        // While the page has the keyboard its own caret leads.
        if (syncingSelectionFromPage || renderPaneHasFocus) return;
        _ = ApplyEditorSelectionToRenderPaneAsync();
    }

    /// <summary>Shows the source selection in the page without taking the keyboard: a page with
    /// source spans highlights it and scrolls the caret's block level with the caret in the source;
    /// any other page selects the matching rendered text.</summary>
    private async Task ApplyEditorSelectionToRenderPaneAsync()
    {
        if (!previewReady || PreviewWebView.CoreWebView2 is null || activeDocument is null
            || RenderTreeActive || renderPaneHasFocus) return;
        // A page rendered from other text is brought up to date by the render on its way, which
        // shows the selection when it lands.
        if (!RenderDomMatchesSource()) return;
        var start = Editor.SelectionStart;
        var end = start + Editor.SelectionLength;
        if (RenderPaneAlignmentActive)
        {
            var script = $"window.brarinixHighlightSource && window.brarinixHighlightSource({EditorOffsetToRenderOffset(start)}, {EditorOffsetToRenderOffset(end)});";
            if (SourcePaneGrid.Visibility == Visibility.Visible && CaretViewportY() is { } targetY)
                script += "window.brarinixAlignToSource && window.brarinixAlignToSource({ offset: "
                    + EditorOffsetToRenderOffset(Editor.CaretOffset) + ", targetY: "
                    + targetY.ToString(CultureInfo.InvariantCulture) + " });";
            await ExecutePreviewScriptAsync(script);
        }
        else if (activeRenderedMode != RenderMode.Ascii)
        {
            var mapper = new RenderedSourceMapper(CurrentExpansion().Expansion.Text, activeRenderedMode);
            var renderStart = EditorOffsetToRenderOffset(start);
            var rendered = mapper.RenderedSelection(new SourceTextRange(renderStart, EditorOffsetToRenderOffset(end) - renderStart));
            var request = JsonSerializer.Serialize(new
            {
                text = rendered.Text,
                prefix = rendered.Prefix,
                suffix = rendered.Suffix,
                ratio = rendered.Ratio
            });
            await ExecutePreviewScriptAsync($"window.brarinixApplySourceSelection && window.brarinixApplySourceSelection({request});");
        }
    }

    /// <summary>The caret line's top in the source pane's view, or null before the view has a
    /// layout.</summary>
    private double? CaretViewportY()
    {
        try
        {
            var view = Editor.TextArea.TextView;
            var position = new TextViewPosition(Editor.Document.GetLocation(Editor.CaretOffset));
            return view.GetVisualPosition(position, VisualYPosition.LineTop).Y - view.ScrollOffset.Y;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // The page scripts' messages
    private async void PreviewWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement message;
        try
        {
            using var json = JsonDocument.Parse(e.WebMessageAsJson);
            message = json.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }
        if (message.ValueKind != JsonValueKind.Object) return;

        try
        {
            switch (MessageString(message, "kind"))
            {
                case "renderSelection":
                    ApplyRenderSelection(message);
                    break;
                case "renderCaret":
                    ApplyRenderCaret(message);
                    break;
                case "renderFocus":
                    RenderPane_FocusChanged(MessageFlag(message, "focused"));
                    if (renderPaneHasFocus) externalCaretRenderer?.SetCaret(Editor.CaretOffset);
                    break;
                case "renderEdit":
                    if (RenderPaneEditOf(message) is { } edit) await ApplyRenderPaneEditAsync(edit);
                    break;
                case "renderCommand":
                    await ApplyRenderCommandAsync(MessageString(message, "command"));
                    break;
                case "pasteImage":
                    await InsertImageAsync(new ImagePayload(
                        Convert.FromBase64String(MessageString(message, "base64") ?? ""),
                        MessageString(message, "mime") ?? "",
                        MessageString(message, "fileName") ?? "image"));
                    break;
                case "dropImageUrl":
                    if (MessageString(message, "url") is { Length: > 0 } url) await InsertImageFromAsync(url);
                    break;
            }
        }
        catch (Exception ex) when (ex is SwiftEngineException or FormatException or ArgumentException or InvalidOperationException)
        {
            StatusText.Text = "Could not apply the rendered pane's change: " + ex.Message;
        }
    }

    private static string? MessageString(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    // The page sends -1, or NaN (null in JSON), where it has no number.
    private static int? MessageOffset(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number) && number >= 0 ? number : null;

    private static bool MessageFlag(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>A selection made in a page without source spans: the rendered text is found in the
    /// source and selected there.</summary>
    private void ApplyRenderSelection(JsonElement message)
    {
        if (RenderPaneAlignmentActive || activeRenderedMode == RenderMode.Ascii || activeDocument is null) return;
        var rendered = new RenderedTextSelection(
            MessageString(message, "text") ?? "",
            MessageString(message, "prefix") ?? "",
            MessageString(message, "suffix") ?? "",
            message.TryGetProperty("ratio", out var ratio) && ratio.ValueKind == JsonValueKind.Number ? ratio.GetDouble() : 0);
        var range = new RenderedSourceMapper(CurrentExpansion().Expansion.Text, activeRenderedMode).SourceRange(rendered);
        var start = RenderOffsetToEditorOffset(range.Start);
        SelectSourceFromPage(start, RenderOffsetToEditorOffset(range.Start + range.Length) - start);
    }

    /// <summary>The caret or selection of the edited page, in source offsets.</summary>
    private void ApplyRenderCaret(JsonElement message)
    {
        // Offsets from a page behind the source would land elsewhere; the next render catches up.
        if (!RenderPaneEditingActive || !RenderDomMatchesSource()
            || MessageOffset(message, "location") is not int location) return;
        NoteRenderPaneInteraction();
        var start = RenderOffsetToEditorOffset(location);
        var end = RenderOffsetToEditorOffset(location + (MessageOffset(message, "length") ?? 0));
        SelectSourceFromPage(start, end - start);
        externalCaretRenderer?.SetCaret(start);
    }

    private void SelectSourceFromPage(int start, int length)
    {
        var textLength = Editor.Document.TextLength;
        start = Math.Clamp(start, 0, textLength);
        length = Math.Clamp(length, 0, textLength - start);
        syncingSelectionFromPage = true;
        try
        {
            SelectInEditor(start, length);
        }
        finally
        {
            syncingSelectionFromPage = false;
        }
    }

    /// <summary>Undo, redo, bold and italic act on the document; focusSource hands the keyboard to
    /// the source pane.</summary>
    private async Task ApplyRenderCommandAsync(string? command)
    {
        switch (command)
        {
            case "undo":
                Editor.Undo();
                break;
            case "redo":
                Editor.Redo();
                break;
            case "bold":
                ApplyInlineFormat(true);
                break;
            case "italic":
                ApplyInlineFormat(false);
                break;
            case "focusSource":
                RevealSourcePane();
                Editor.Focus();
                return;
            default:
                return;
        }
        // The page shows the changed document at once, with its caret where the source has it.
        await RerenderAfterPageEditAsync();
    }

    private static RenderPaneEdit? RenderPaneEditOf(JsonElement message)
    {
        RenderEditKind? kind = MessageString(message, "edit") switch
        {
            "insert" => RenderEditKind.Insert,
            "deleteBackward" => RenderEditKind.DeleteBackward,
            "deleteForward" => RenderEditKind.DeleteForward,
            "insertParagraph" => RenderEditKind.InsertParagraph,
            "insertLineBreak" => RenderEditKind.InsertLineBreak,
            "indent" => RenderEditKind.Indent,
            "outdent" => RenderEditKind.Outdent,
            "appendTableRow" => RenderEditKind.AppendTableRow,
            _ => null
        };
        if (kind is null || MessageOffset(message, "blockStart") is not int blockStart) return null;
        return new RenderPaneEdit(
            kind.Value,
            MessageString(message, "text") ?? "",
            MessageOffset(message, "textOffset") ?? 0,
            MessageOffset(message, "endTextOffset") ?? 0,
            blockStart,
            MessageString(message, "tag") ?? "",
            MessageFlag(message, "dirty"),
            MessageOffset(message, "sourceOffset"),
            MessageOffset(message, "prevSourceOffset"),
            MessageFlag(message, "collapsed"),
            MessageOffset(message, "endSourceOffset"),
            MessageFlag(message, "crossBlock"));
    }

    /// <summary>A page offset in the text the page shows, moved past what an open typing run has
    /// changed in the source since: only the run's block has changed, so only offsets after its
    /// start move, by the change in length.</summary>
    private int LivePageOffset(int pageOffset) =>
        renderTypingRun is { } run && loadedPreviewSource is { } shown && pageOffset > run.BlockStart
            ? pageOffset + CurrentExpansion().Expansion.Text.Length - shown.Length
            : pageOffset;

    private static MarkdownInsertionContext InsertionContextOf(string tag) => tag switch
    {
        "td" or "th" => MarkdownInsertionContext.TableCell,
        "pre" or "code" => MarkdownInsertionContext.CodeBlock,
        _ => MarkdownInsertionContext.Prose
    };

    /// <summary>Applies one edit made in the page to the source. A typed or deleted character the
    /// page already shows extends the typing run; every other edit changes blocks, so the page is
    /// rendered again from the source.</summary>
    private async Task ApplyRenderPaneEditAsync(RenderPaneEdit edit)
    {
        if (!RenderPaneEditingActive || activeDocument is null) return;
        NoteRenderPaneInteraction();
        if (edit.Kind == RenderEditKind.AppendTableRow)
        {
            // The message carries the table's start and its length.
            if (edit.SourceOffset is int tableLength) AppendTableRow(LivePageOffset(edit.BlockStart), tableLength);
            await RerenderAfterPageEditAsync();
            return;
        }

        var run = renderTypingRun;
        var continuesRun = run is not null && edit.BlockIsDirty
            && edit.BlockStart == run.BlockStart && edit.TextOffset == run.NextTextOffset;
        // A block typed into has a stale map: only the run knows where its caret is. Indent and
        // outdent work on the list line, which the block's start names.
        int? pageLocation = continuesRun ? run!.SourceLocation
            : edit.Kind is RenderEditKind.Indent or RenderEditKind.Outdent ? LivePageOffset(edit.BlockStart)
            : !edit.BlockIsDirty && edit.SourceOffset is int offset ? LivePageOffset(offset) : null;
        if (pageLocation is not int renderLocation)
        {
            // Nothing says where the page's change belongs, so the page is put back to the source.
            await RerenderAfterPageEditAsync();
            return;
        }

        var source = Editor.Document.Text;
        var location = Math.Clamp(RenderOffsetToEditorOffset(renderLocation), 0, source.Length);
        var end = !edit.Collapsed && edit.EndSourceOffset is int endOffset
            ? Math.Clamp(RenderOffsetToEditorOffset(LivePageOffset(endOffset)), location, source.Length)
            : location;
        // Crossing blocks, or typing into a second block while a run is open, changes more than one
        // block, so no run can describe it.
        var keepsRun = !edit.CrossesBlocks && (run is null || continuesRun);
        var caret = location;
        // Characters the run has typed and not deleted again, which a Backspace in the run may take.
        var typed = 0;
        var lastInserted = 0;

        switch (edit.Kind)
        {
            case RenderEditKind.Insert:
            {
                // Typed text is content: punctuation is escaped so it stays punctuation.
                var escaped = SwiftEngine.EscapeMarkdownContent(edit.Text, InsertionContextOf(edit.Tag),
                    RenderPaneSourceEditing.IsAtLineStart(source, location));
                Editor.Document.Replace(location, end - location, escaped);
                caret = location + escaped.Length;
                typed = escaped.Length;
                lastInserted = escaped.Length;
                // The page lets one typed character into its text and waits for a render of anything
                // longer.
                keepsRun &= edit.Text.Length == 1;
                break;
            }
            case RenderEditKind.DeleteBackward:
            {
                if (end > location)
                {
                    Editor.Document.Remove(location, end - location);
                }
                else if (!continuesRun && edit.TextOffset == 0)
                {
                    // At the start of a block the page joins it to the one before.
                    caret = JoinWithPreviousBlock(source, location);
                    keepsRun = false;
                }
                else
                {
                    // The deleted character is the one before the caret: where the page mapped it,
                    // from its own offset, since syntax may sit between it and the caret.
                    var characterEnd = !continuesRun && edit.PreviousSourceOffset is int previous
                        ? Math.Clamp(RenderOffsetToEditorOffset(LivePageOffset(previous)) + 1, 0, location)
                        : location;
                    // Deleting more than the run has typed would reach into text the page map no
                    // longer describes.
                    if (continuesRun && run!.InsertedCharacters <= 0)
                    {
                        await RerenderAfterPageEditAsync();
                        return;
                    }
                    var extent = continuesRun && run!.LastInsertedLength > 0
                        ? run.LastInsertedLength
                        : RenderPaneSourceEditing.BackspaceExtent(source, characterEnd);
                    extent = Math.Min(extent, characterEnd);
                    Editor.Document.Remove(characterEnd - extent, extent);
                    caret = characterEnd - extent;
                    typed = -extent;
                }
                break;
            }
            case RenderEditKind.DeleteForward:
            {
                if (end > location)
                {
                    Editor.Document.Remove(location, end - location);
                }
                else if (location < source.Length && source[location] is '\n' or '\r')
                {
                    // At the end of a block the page joins the next one to it.
                    var next = location;
                    while (next < source.Length && char.IsWhiteSpace(source[next])) next++;
                    next = Math.Min(source.Length, next + BlockMarkerLength(source, next));
                    Editor.Document.Remove(location, next - location);
                    keepsRun = false;
                }
                else if (location < source.Length)
                {
                    var extent = RenderPaneSourceEditing.CharacterExtent(source, location);
                    extent = Math.Min(extent, source.Length - location);
                    Editor.Document.Remove(location, extent);
                }
                break;
            }
            case RenderEditKind.InsertParagraph:
            case RenderEditKind.InsertLineBreak:
            {
                if (end > location)
                {
                    Editor.Document.Remove(location, end - location);
                    source = Editor.Document.Text;
                }
                var context = InsertionContextOf(edit.Tag);
                if (context == MarkdownInsertionContext.Prose && edit.Kind == RenderEditKind.InsertParagraph)
                {
                    // Return ends an empty item, continues a list, or starts a paragraph.
                    var action = RenderPaneSourceEditing.GetReturnAction(source, location);
                    Editor.Document.Replace(action.Start, action.Length, action.Insertion);
                    caret = action.Start + action.Insertion.Length;
                }
                else
                {
                    // A table cell takes its break as <br>, a code block as a newline, prose as a
                    // hard break.
                    var lineBreak = context == MarkdownInsertionContext.Prose
                        ? RenderPaneSourceEditing.HardLineBreak(source, location)
                        : SwiftEngine.EscapeMarkdownContent("\n", context, false);
                    Editor.Document.Insert(location, lineBreak);
                    caret = location + lineBreak.Length;
                }
                keepsRun = false;
                break;
            }
            case RenderEditKind.Indent:
            case RenderEditKind.Outdent:
            {
                // Depth is the list line's indentation, by the width of its own marker.
                var lineStart = RenderPaneSourceEditing.LineRange(source, location).Start;
                var indentation = RenderPaneSourceEditing.ListItemIndent(source, lineStart + 1) ?? 0;
                // The marker ends at the first space after the indentation.
                var bodyStart = source.IndexOf(' ', lineStart + indentation) + 1;
                var width = RenderPaneSourceEditing.ListMarkerRangeAtBodyStart(source, bodyStart)?.Length ?? 2;
                if (edit.Kind == RenderEditKind.Indent)
                {
                    Editor.Document.Insert(lineStart, new string(' ', width));
                    caret = location + width;
                }
                else
                {
                    var leading = Math.Min(indentation, width);
                    Editor.Document.Remove(lineStart, leading);
                    caret = Math.Max(lineStart, location - leading);
                }
                keepsRun = false;
                break;
            }
        }

        caret = Math.Clamp(caret, 0, Editor.Document.TextLength);
        Editor.Select(caret, 0);
        externalCaretRenderer?.SetCaret(caret);
        if (!keepsRun)
        {
            await RerenderAfterPageEditAsync();
            return;
        }

        // The page already shows this change; the run records where its next keystroke lands.
        var nextTextOffset = edit.Kind switch
        {
            RenderEditKind.Insert => edit.TextOffset + edit.Text.Length,
            RenderEditKind.DeleteBackward when end == location => Math.Max(0, edit.TextOffset - 1),
            _ => edit.TextOffset
        };
        renderTypingRun = new RenderTypingRun(
            edit.BlockStart,
            nextTextOffset,
            EditorOffsetToRenderOffset(caret),
            Math.Max(0, (continuesRun ? run!.InsertedCharacters : 0) + typed),
            lastInserted);
        if (renderTypingIdleTimer is null)
        {
            renderTypingIdleTimer = new DispatcherTimer { Interval = RenderTypingIdleDelay };
            renderTypingIdleTimer.Tick += RenderTypingIdleTimer_Tick;
        }
        renderTypingIdleTimer.Stop();
        renderTypingIdleTimer.Start();
    }

    /// <summary>The length of a block's marker at a line start: list bullet or number, heading hashes
    /// or quote mark with the space after them, and the indentation before them.</summary>
    private static int BlockMarkerLength(string source, int lineStart)
    {
        var index = lineStart;
        while (index < source.Length && source[index] is ' ' or '\t') index++;
        var markerStart = index;
        if (index < source.Length && source[index] is '#')
            while (index < source.Length && source[index] is '#') index++;
        else if (index < source.Length && source[index] is '-' or '*' or '+' or '>')
            index++;
        else
            while (index < source.Length && char.IsAsciiDigit(source[index])) index++;
        if (index > markerStart && index < source.Length && char.IsAsciiDigit(source[index - 1]))
        {
            if (source[index] is not ('.' or ')')) return 0;
            index++;
        }
        if (index == markerStart) return 0;
        if (index < source.Length && source[index] == ' ') index++;
        else if (source[index - 1] != '>') return 0;
        return index - lineStart;
    }

    /// <summary>Joins the block whose text starts at location to the block before it, as Backspace
    /// at a block's start does in the page: its marker and the blank between go. Returns the caret.</summary>
    private int JoinWithPreviousBlock(string source, int location)
    {
        var lineStart = RenderPaneSourceEditing.LineRange(source, location).Start;
        var markerEnd = Math.Min(location, lineStart + BlockMarkerLength(source, lineStart));
        var joinStart = lineStart;
        while (joinStart > 0 && char.IsWhiteSpace(source[joinStart - 1])) joinStart--;
        Editor.Document.Remove(joinStart, markerEnd - joinStart);
        return joinStart;
    }

    /// <summary>Tab in a table's last cell: a row of empty cells, as many as the table's last row
    /// has, goes after the table and the caret into its first cell.</summary>
    private void AppendTableRow(int tableStart, int tableLength)
    {
        var source = Editor.Document.Text;
        var start = Math.Clamp(RenderOffsetToEditorOffset(tableStart), 0, source.Length);
        var tableEnd = Math.Clamp(RenderOffsetToEditorOffset(tableStart + tableLength), start, source.Length);
        var lastLine = RenderPaneSourceEditing.LineRange(source, Math.Max(start, tableEnd - 1));
        var columns = Math.Max(1, RenderPaneSourceEditing.CountTableColumns(
            source.Substring(lastLine.Start, lastLine.Length)));
        var row = "\n|" + string.Concat(Enumerable.Repeat("  |", columns));
        Editor.Document.Insert(tableEnd, row);
        Editor.Select(tableEnd + 3, 0);
    }

    /// <summary>Ends any typing run and renders the page again from the source, with the page's caret
    /// put where the source caret is.</summary>
    private async Task RerenderAfterPageEditAsync()
    {
        renderTypingIdleTimer?.Stop();
        renderTypingRun = null;
        renderRestoredCaret = EditorOffsetToRenderOffset(Editor.CaretOffset);
        await RefreshFromEditorAsync(force: true);
    }

    private async void RenderTypingIdleTimer_Tick(object? sender, EventArgs e)
    {
        renderTypingIdleTimer?.Stop();
        if (renderTypingRun is null) return;
        renderTypingRun = null;
        await CatchUpTypedBlockAsync();
    }

    /// <summary>After a typing pause: the one block typed into is rendered again and replaced in the
    /// page, the blocks after it moved by the change. Where the change is not one block's, the
    /// whole page is rendered.</summary>
    private async Task CatchUpTypedBlockAsync()
    {
        var displayed = loadedPreviewSource;
        var live = CurrentExpansion().Expansion.Text;
        var revision = editorTextRevision;
        if (!RenderPaneEditingActive || displayed is null
            || SelectiveRender.ChangedRange(displayed, live) is not { } change)
        {
            await RerenderAfterPageEditAsync();
            return;
        }

        // The page's own block splitting says which block holds the change: its [start, length],
        // or null where the page found none.
        (int Start, int Extent)? span = await EvaluatePreviewAsync<int[]>(
            $"window.brarinixTopLevelBlockSpan ? window.brarinixTopLevelBlockSpan({change.Start}) : null")
            is [var start, var extent] ? (start, extent) : null;
        // Another keystroke came meanwhile; its own run or render takes over.
        if (revision != editorTextRevision || renderTypingRun is not null) return;
        if (span is null || SelectiveRender.Patch(displayed, live, _ => span) is not { } patch)
        {
            await RerenderAfterPageEditAsync();
            return;
        }

        string html;
        try
        {
            html = SwiftEngine.RenderMarkdownFragment(patch.Chunk, patch.BlockStart);
        }
        catch (SwiftEngineException)
        {
            await RerenderAfterPageEditAsync();
            return;
        }
        // Replacing the block destroys the node holding the caret, so the page puts it back in the
        // same call while it has the keyboard.
        var caret = renderPaneHasFocus ? EditorOffsetToRenderOffset(Editor.CaretOffset).ToString(CultureInfo.InvariantCulture) : "null";
        var replaced = await ExecutePreviewScriptAsync(
            $"window.brarinixReplaceBlock({patch.BlockStart}, {JsonSerializer.Serialize(html)}, {patch.Delta}, {caret})");
        if (replaced != "true")
        {
            await RerenderAfterPageEditAsync();
            return;
        }
        NoteRenderedDom(live, revision);
        lastRequestedRenderSource = live;
        // The stored page HTML now lags the page; it is rendered again once typing has rested.
        storedHtmlResyncSource = live;
        if (storedHtmlResyncTimer is null)
        {
            storedHtmlResyncTimer = new DispatcherTimer { Interval = StoredHtmlResyncDelay };
            storedHtmlResyncTimer.Tick += StoredHtmlResyncTimer_Tick;
        }
        storedHtmlResyncTimer.Stop();
        storedHtmlResyncTimer.Start();
    }

    private async void StoredHtmlResyncTimer_Tick(object? sender, EventArgs e)
    {
        storedHtmlResyncTimer?.Stop();
        var source = storedHtmlResyncSource;
        storedHtmlResyncSource = null;
        // Only while the page still shows that text; a render since has stored its own HTML.
        if (source is null || source != loadedPreviewSource) return;
        var theme = SelectedRenderTheme();
        try
        {
            var html = await Task.Run(() => SwiftEngine.RenderMarkdownEditor(source, theme, emitSourceSpans: true));
            if (source == loadedPreviewSource) displayedPreviewHtml = html;
        }
        catch (SwiftEngineException)
        {
            // Without stored HTML the next render loads the page instead of replacing its body.
            displayedPreviewHtml = null;
        }
    }

    // Find in the page
    /// <summary>Ctrl+F while the page has the keyboard or the source is hidden.</summary>
    private void OpenRenderFindBar()
    {
        RenderFindBar.Visibility = Visibility.Visible;
        if (RenderFindQueryBox.Text.Length > 0) _ = RunRenderFindAsync("top");
        // Deferred so the bar is laid out before it takes the keyboard.
        _ = Dispatcher.BeginInvoke(() =>
        {
            RenderFindQueryBox.Focus();
            RenderFindQueryBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>Marks every match of the query in the page and moves to one: "next", "previous",
    /// "index" (target), "refresh" (same hit after the page changed), or the first in view.</summary>
    private async Task RunRenderFindAsync(string step, int target = 0)
    {
        var query = RenderFindQueryBox.Text;
        var raw = await ExecutePreviewScriptAsync(RenderedFindScripts.Search(query,
            RenderFindCaseCheck.IsChecked == true, RenderFindAccentsCheck.IsChecked == true,
            RenderFindWordsCheck.IsChecked == true, step, target));
        renderFindResult = RenderedFindScripts.ParseResult(raw);
        RenderFindCountText.Text = query.Length == 0 ? ""
            : renderFindResult.Count == 0 ? "No matches"
            : renderFindResult.Index is int index ? $"{index + 1} of {renderFindResult.Count}"
            : $"{renderFindResult.Count} matches";
        if (RenderFindResultsList.Visibility == Visibility.Visible) ShowRenderFindList();
    }

    private void ShowRenderFindList()
    {
        syncingRenderFindList = true;
        try
        {
            if (RenderFindResultsList.ItemsSource is not IEnumerable<RenderedFindSnippet> shown
                || !shown.SequenceEqual(renderFindResult.Snippets))
                RenderFindResultsList.ItemsSource = renderFindResult.Snippets;
            var index = renderFindResult.Index is int current && current < renderFindResult.Snippets.Count ? current : -1;
            RenderFindResultsList.SelectedIndex = index;
            if (index >= 0) RenderFindResultsList.ScrollIntoView(RenderFindResultsList.SelectedItem);
        }
        finally
        {
            syncingRenderFindList = false;
        }
    }

    private void RenderFindQueryBox_TextChanged(object sender, TextChangedEventArgs e) => _ = RunRenderFindAsync("top");

    private void RenderFindQueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter finds the next match and Shift+Enter the previous one; Escape closes the bar.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _ = RunRenderFindAsync((Keyboard.Modifiers & ModifierKeys.Shift) == 0 ? "next" : "previous");
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _ = CloseRenderFindBarAsync();
        }
    }

    private void RenderFindNextButton_Click(object sender, RoutedEventArgs e) => _ = RunRenderFindAsync("next");

    private void RenderFindPreviousButton_Click(object sender, RoutedEventArgs e) => _ = RunRenderFindAsync("previous");

    // Case, Accents and Words change what matches, so the search starts again from the view.
    private void RenderFindOption_Click(object sender, RoutedEventArgs e) => _ = RunRenderFindAsync("top");

    private void RenderFindListToggle_Click(object sender, RoutedEventArgs e)
    {
        RenderFindResultsList.Visibility = RenderFindListToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (RenderFindResultsList.Visibility == Visibility.Visible) ShowRenderFindList();
    }

    private void RenderFindResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingRenderFindList || RenderFindResultsList.SelectedIndex < 0) return;
        _ = RunRenderFindAsync("index", RenderFindResultsList.SelectedIndex);
    }

    private void RenderFindBar_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Leaving the bar, usually for the page: the match at an editing caret is left unmarked
        // only while the page has focus, so the marks are applied again once it has.
        if (e.NewValue is false && RenderFindBar.Visibility == Visibility.Visible && RenderFindQueryBox.Text.Length > 0)
            _ = Dispatcher.BeginInvoke(() => RunRenderFindAsync("refresh"), DispatcherPriority.Background);
    }

    private void RenderFindCloseButton_Click(object sender, RoutedEventArgs e) => _ = CloseRenderFindBarAsync();

    /// <summary>Hides the bar and takes the marks out of the page; the query is kept for the next
    /// Ctrl+F.</summary>
    private async Task CloseRenderFindBarAsync()
    {
        var hadFocus = RenderFindBar.IsKeyboardFocusWithin;
        RenderFindBar.Visibility = Visibility.Collapsed;
        renderFindResult = RenderedFindResult.Empty;
        RenderFindResultsList.ItemsSource = null;
        RenderFindCountText.Text = "";
        if (hadFocus) PreviewWebView.Focus();
        await ExecutePreviewScriptAsync(RenderedFindScripts.Clear);
    }

    // The path panel
    private void UpdatePathPanel(EditorTabDocument document)
    {
        PreviewTitleText.Text = document.Title;
        SelectedPathText.Text = document.FilePath ?? "";
        PathPanel.Visibility = document.FilePath is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CopyPathButton_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectedPathText.Text;
        if (path.Length == 0) return;
        try
        {
            Clipboard.SetText(path);
            StatusText.Text = "Copied " + path;
        }
        catch (ExternalException ex)
        {
            StatusText.Text = "Could not copy the path: " + ex.Message;
        }
    }

    // The readable-strings panel
    /// <summary>Shows the extraction's defaults in the panel.</summary>
    private void InitializeAsciiPanel()
    {
        var defaults = new AsciiExtractOptions();
        AsciiMinLengthBox.Text = defaults.MinLen.ToString(CultureInfo.InvariantCulture);
        AsciiAlphaBox.Text = defaults.AlphaRatio.ToString(CultureInfo.InvariantCulture);
        AsciiUtf8Check.IsChecked = defaults.Utf8;
        AsciiUtf16Check.IsChecked = defaults.Utf16;
    }

    /// <summary>The panel's options; a box that holds no number gives the default.</summary>
    private AsciiExtractOptions AsciiOptions()
    {
        var defaults = new AsciiExtractOptions();
        return new AsciiExtractOptions(
            MinLen: int.TryParse(AsciiMinLengthBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minLen) && minLen > 0
                ? minLen : defaults.MinLen,
            AlphaRatio: int.TryParse(AsciiAlphaBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var alpha)
                ? Math.Clamp(alpha, 0, 100) : defaults.AlphaRatio,
            Utf8: AsciiUtf8Check.IsChecked == true,
            Utf16: AsciiUtf16Check.IsChecked == true,
            Suppress: AsciiSuppressBox.Text,
            Ignore: AsciiIgnoreBox.Text,
            Search: AsciiSearchBox.Text);
    }

    /// <summary>The − and + buttons: the minimum length moves by one, the share of letters by five
    /// percent.</summary>
    private void AsciiStepButton_Click(object sender, RoutedEventArgs e)
    {
        var options = AsciiOptions();
        if (sender == AsciiMinLengthDownButton || sender == AsciiMinLengthUpButton)
        {
            var step = sender == AsciiMinLengthUpButton ? 1 : -1;
            AsciiMinLengthBox.Text = Math.Max(1, options.MinLen + step).ToString(CultureInfo.InvariantCulture);
        }
        else if (sender == AsciiAlphaDownButton || sender == AsciiAlphaUpButton)
        {
            var step = sender == AsciiAlphaUpButton ? 5 : -5;
            AsciiAlphaBox.Text = Math.Clamp(options.AlphaRatio + step, 0, 100).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Any option of the panel: the strings are extracted again after a pause. A number box
    /// left holding no number shows the value in use.</summary>
    private void AsciiOption_Changed(object sender, RoutedEventArgs e)
    {
        if (e.RoutedEvent == LostFocusEvent)
        {
            var options = AsciiOptions();
            if (sender == AsciiMinLengthBox) AsciiMinLengthBox.Text = options.MinLen.ToString(CultureInfo.InvariantCulture);
            else if (sender == AsciiAlphaBox) AsciiAlphaBox.Text = options.AlphaRatio.ToString(CultureInfo.InvariantCulture);
            return;
        }
        if (activeRenderedMode != RenderMode.Ascii) return;
        // The options are not part of the text, so the same text is asked for again.
        lastRequestedRenderSource = null;
        ScheduleUpdate();
    }
}

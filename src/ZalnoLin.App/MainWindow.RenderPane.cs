using ZalnoLin.Interop;

namespace ZalnoLin.App;

public partial class MainWindow
{
    /// <summary>Whether the render pane is ready, shows HTML and is in edit mode.</summary>
    bool RenderPaneEditingActive => previewReady
        && PreviewWebView.CoreWebView2 is not null
        && activeRenderedMode == RenderMode.Html
        && renderPaneMode == RenderPaneMode.Edit;

    /// <summary>Whether the render pane is ready and shows HTML.</summary>
    bool RenderPaneAlignmentActive => previewReady
        && PreviewWebView.CoreWebView2 is not null
        && activeRenderedMode == RenderMode.Html;

    /// <summary>Clears the per-render editing state of the render pane, so the next render starts afresh.
    /// A loaded revision of -1 marks that no render is loaded.</summary>
    void ResetRenderPaneState()
    {
        // Timers stop first, so none fires against state being reset.
        renderTypingIdleTimer?.Stop();
        storedHtmlResyncTimer?.Stop();
        storedHtmlResyncSource = null;
        renderTypingRun = null;
        openFormatRun = null;
        renderRestoredCaret = null;
        renderedPaneSource = null;
        lastRequestedRenderSource = null;
        loadedPreviewSource = null;
        loadedPreviewRevision = -1;
        displayedPreviewHtml = null;
        previewSettled = false;
        // Bumping the revision makes work queued for the old render see a mismatch.
        editorTextRevision++;
    }

    /// <summary>Notes interaction with the render pane.</summary>
    void NoteRenderPaneInteraction()
    {
        // Interaction counts as focus even when the pane has not reported a focus change yet.
        if (!renderPaneHasFocus) RenderPane_FocusChanged(true);
    }

    void RenderPane_FocusChanged(bool focused)
    {
        // Repeated focus reports of the same value send no script.
        if (renderPaneHasFocus == focused) return;
        renderPaneHasFocus = focused;
        externalCaretRenderer?.SetVisible(focused);
        // The caret overlay is toggled for any mode, but the page script only exists for HTML
        // renders.
        if (!RenderPaneAlignmentActive) return;
        const string Preamble =
            "window.brarinixSetPaneFocused && window.brarinixSetPaneFocused(";
        string script = Preamble + (focused ? "true" : "false") + ");";
        // The page caret is only re-ensured once it has been installed.
        if (focused && renderCaretInstalled)
            script += "window.brarinixEnsureCaret && window.brarinixEnsureCaret();";
        _ = ExecutePreviewScriptAsync(script);
    }

    /// <summary>The expansion of HTML-shaped text for the render pane with the active document's asset
    /// sidecar: assets are linked in edit mode and embedded otherwise.</summary>
    ZalnoLin.Mhtml.RenderSourceExpansion RenderExpansionOf(string text)
    {
        var sidecar = activeDocument?.DataUriSidecar;
        // Edit mode links assets while other modes embed them, so the same text measures
        // differently per mode.
        return renderPaneMode == RenderPaneMode.Edit
            ? ZalnoLin.Mhtml.AssetUrlExpansion.Linking(text, sidecar)
            : ZalnoLin.Mhtml.AssetUrlExpansion.Embedding(text, sidecar);
    }

    /// <summary>The expansion's text alone, for callers that only measure the pane's source.</summary>
    string RenderSourceText(string text) => RenderExpansionOf(text).Text;
}

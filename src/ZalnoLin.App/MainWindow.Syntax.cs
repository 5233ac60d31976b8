/*
 * Converts the editor text into a render expansion, reusing it until the text revision or render
 * pane mode changes, and maps offsets between editor and render coordinates through it. It also
 * records the revision the preview DOM was built from so it can be checked for staleness.
 */
namespace ZalnoLin.App
{
    /// <summary>Source-pane document state and render offset mapping for MainWindow.</summary>
    public partial class MainWindow
    {
        private (string Text, ZalnoLin.Mhtml.RenderSourceExpansion Expansion) CurrentExpansion()
        {
            var cached = cachedExpansion;
            // The cache is reused only when the revision and the mode both match; a missing text
            // or expansion forces a rebuild.
            if (cached != null && cachedEditorText != null &&
                cachedExpansionRevision == editorTextRevision && cachedExpansionMode == renderPaneMode)
                return (cachedEditorText, cached);
            // The text is read once so the returned text and expansion come from the same
            // snapshot.
            var text = Editor.Document.Text;
            var expansion = RenderExpansionOf(text);
            cachedEditorText = text;
            cachedExpansion = expansion;
            cachedExpansionRevision = editorTextRevision;
            cachedExpansionMode = renderPaneMode;
            return (text, expansion);
        }

        private int RenderOffsetToEditorOffset(int offset)
        {
            return CurrentExpansion().Expansion.ToSource(offset);
        }

        private int EditorOffsetToRenderOffset(int offset)
        {
            return CurrentExpansion().Expansion.ToRender(offset);
        }

        private string EditorText() => CurrentExpansion().Text;

        private bool RenderDomMatchesSource()
        {
            // Staleness is judged by revision alone; the stored source text is only checked for
            // null.
            return loadedPreviewSource != null && loadedPreviewRevision == editorTextRevision;
        }

        private void NoteRenderedDom(string source, int revision)
        {
            loadedPreviewSource = source;
            loadedPreviewRevision = revision;
        }
    }
}

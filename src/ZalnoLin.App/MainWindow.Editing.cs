using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;
using ZalnoLin.Mhtml;

namespace ZalnoLin.App;

/// <summary>Keyboard commands, dropped files, the source pane's display options, typing, paste and
/// inline formatting.</summary>
public partial class MainWindow
{
    // Zoom is kept between half and three times the base size, so the text can neither vanish nor
    // outgrow the pane.
    private const double MinEditorZoom = 0.5;
    private const double MaxEditorZoom = 3;

    // The window sees every key first (PreviewKeyDown), including the chords the rendered pane
    // passes up as accelerators. Each shortcut of the help text is dispatched here; what is not a
    // shortcut goes on to the focused control.
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held WPF reports the key as Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        e.Handled = HandleShortcut(key, Keyboard.Modifiers);
    }

    private bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        const ModifierKeys Ctrl = ModifierKeys.Control;
        const ModifierKeys CtrlShift = ModifierKeys.Control | ModifierKeys.Shift;
        const ModifierKeys CtrlAlt = ModifierKeys.Control | ModifierKeys.Alt;
        var inEditor = Editor.IsKeyboardFocusWithin;

        switch (modifiers, key)
        {
            // Files and tabs
            case (Ctrl, Key.N): NewDocument(); return true;
            case (Ctrl, Key.O): OpenButton_Click(this, new RoutedEventArgs()); return true;
            case (Ctrl, Key.S): _ = SaveFileAsync(false); return true;
            case (CtrlShift, Key.S): _ = SaveFileAsync(true); return true;
            case (Ctrl, Key.W) or (Ctrl, Key.F4):
                if (activeDocument is not null) _ = CloseDocumentAsync(activeDocument);
                return true;
            case (CtrlShift, Key.T): _ = ReopenLastClosedAsync(); return true;
            case (Ctrl, Key.Tab): SwitchDocument(1); return true;
            case (CtrlShift, Key.Tab): SwitchDocument(-1); return true;

            // Find and edit
            case (Ctrl, Key.F): OpenFindPanel(false); return true;
            case (CtrlShift, Key.F): OpenFindInFiles(); return true;
            case (Ctrl, Key.H): OpenFindPanel(true); return true;
            case (Ctrl, Key.G): MoveToMatch(true); return true;
            case (CtrlShift, Key.G): MoveToMatch(false); return true;
            case (Ctrl, Key.J): OpenGoToPanel(false); return true;
            case (CtrlShift, Key.J): OpenGoToPanel(true); return true;
            case (Ctrl, Key.Enter): ApplyButton_Click(this, new RoutedEventArgs()); return true;
            case (CtrlAlt, Key.I): DocumentPropertiesMenuItem_Click(this, new RoutedEventArgs()); return true;
            case (CtrlShift, Key.I): InsertDocumentPropertiesMenuItem_Click(this, new RoutedEventArgs()); return true;
            // In the source. The rendered page claims Ctrl+B/I and Ctrl+Z/Y itself and sends them
            // back as commands; Ctrl+Z/Y in the source are the editor's own.
            case (Ctrl, Key.B) when inEditor: ApplyInlineFormat(true); return true;
            case (Ctrl, Key.I) when inEditor: ApplyInlineFormat(false); return true;
            case (Ctrl, Key.V) or (ModifierKeys.Shift, Key.Insert) when inEditor: return PasteIntoEditor();
            case (ModifierKeys.None, Key.Back) when inEditor: return DeleteAtomicConstruct(AtomicDirection.Backward);
            case (ModifierKeys.None, Key.Delete) when inEditor: return DeleteAtomicConstruct(AtomicDirection.Forward);
            case (CtrlAlt, Key.Left):
                RevealSourcePane();
                Editor.Focus();
                return true;

            // View
            case (ModifierKeys.None, Key.F5): RefreshButton_Click(this, new RoutedEventArgs()); return true;
            case (CtrlAlt, Key.W): WrapButton_Click(this, new RoutedEventArgs()); return true;
            case (CtrlAlt, Key.L): LineNumbersButton_Click(this, new RoutedEventArgs()); return true;
            case (CtrlAlt, Key.H): CurrentLineButton_Click(this, new RoutedEventArgs()); return true;
            // On many layouts "+" needs Shift, so both are taken.
            case (Ctrl or CtrlShift, Key.OemPlus or Key.Add): AdjustEditorZoom(EditorZoomStep); return true;
            case (Ctrl, Key.OemMinus or Key.Subtract): AdjustEditorZoom(-EditorZoomStep); return true;
            case (Ctrl, Key.D0 or Key.NumPad0): SetEditorZoom(1); return true;
            case (CtrlShift, Key.R): CyclePaneVisibility(); return true;
            case (CtrlShift, Key.D0 or Key.NumPad0): SetPaneVisibility(PaneVisibility.Both); return true;
            case (Ctrl, Key.OemComma): ShowSettings(); return true;
            case (ModifierKeys.None, Key.F1): ShowKeyboardHelp(); return true;
        }
        return false;
    }

    private void Window_KeyUp(object sender, KeyEventArgs e)
    {
        // Releasing Ctrl ends a most-recently-used tab cycle and records where it stopped.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            CommitDocumentCycle();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only files are taken here; other drags (text inside the editor) are left to their target.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;

        EditorTabDocument? opened = null;
        foreach (var path in paths)
        {
            // A raster image goes into the active document; SVG is a document of its own and
            // opens as a tab like every other file.
            var mime = DataUriImages.MimeTypeForExtension(Path.GetExtension(path));
            if (mime.StartsWith("image/", StringComparison.Ordinal) && mime != "image/svg+xml")
            {
                await InsertImageFromAsync(path);
                continue;
            }
            // As with Open, files open without switching to each; a file that fails keeps the last
            // one that opened.
            opened = await AddFileDocumentAsync(path, false) ?? opened;
        }
        if (opened is not null) SwitchToDocument(opened, true);
    }

    private void ModePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SwitchToDocument shows the incoming tab's mode here; that is not a change of mode.
        if (!selectorsReady || isSwitchingDocuments || activeDocument is null
            || ModePicker.SelectedItem is not RenderModeOption option || activeDocument.Mode == option.Value) return;

        activeDocument.Mode = option.Value;
        sessionDirty = true;
        ApplyEditorSyntaxHighlighting(activeDocument, null);
        if (IsLoaded) _ = RefreshFromEditorAsync(force: true);
    }

    private void ThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ThemePicker.SelectedItem is not RenderThemeOption option) return;

        // The settings panel shows the same choice. The flag keeps its handler from writing the
        // value straight back here.
        var saved = syncingSettingsPanel;
        syncingSettingsPanel = true;
        SettingsThemePicker.SelectedItem = option;
        syncingSettingsPanel = saved;
        if (IsLoaded) _ = RefreshFromEditorAsync(force: true);
    }

    private void WrapButton_Click(object sender, RoutedEventArgs e)
    {
        Editor.WordWrap = !Editor.WordWrap;
        UpdateEditorDisplayButtons();
    }

    private void LineNumbersButton_Click(object sender, RoutedEventArgs e)
    {
        Editor.ShowLineNumbers = !Editor.ShowLineNumbers;
        UpdateEditorDisplayButtons();
    }

    private void CurrentLineButton_Click(object sender, RoutedEventArgs e)
    {
        Editor.TextArea.Options.HighlightCurrentLine = !Editor.TextArea.Options.HighlightCurrentLine;
        UpdateEditorDisplayButtons();
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e) => AdjustEditorZoom(-EditorZoomStep);

    private void ZoomResetButton_Click(object sender, RoutedEventArgs e) => SetEditorZoom(1);

    private void ZoomInButton_Click(object sender, RoutedEventArgs e) => AdjustEditorZoom(EditorZoomStep);

    private void AdjustEditorZoom(double delta) => SetEditorZoom(editorZoom + delta);

    private void SetEditorZoom(double zoom)
    {
        // Rounded so repeated steps land on whole percentages (1.1, not 1.0999999999999999).
        editorZoom = Math.Clamp(Math.Round(zoom, 2), MinEditorZoom, MaxEditorZoom);
        // 100% is WPF's own default size for control text.
        Editor.FontSize = SystemFonts.MessageFontSize * editorZoom;
        UpdateEditorDisplayButtons();
    }

    // The source pane's buttons are plain Buttons, so an option that is on shows in bold.
    // The settings panel shows the same options and is kept in step, so it never disagrees while
    // open; setting IsChecked from code raises no Click.
    private void UpdateEditorDisplayButtons()
    {
        WrapButton.FontWeight = Editor.WordWrap ? FontWeights.Bold : FontWeights.Normal;
        LineNumbersButton.FontWeight = Editor.ShowLineNumbers ? FontWeights.Bold : FontWeights.Normal;
        CurrentLineButton.FontWeight = Editor.TextArea.Options.HighlightCurrentLine
            ? FontWeights.Bold : FontWeights.Normal;
        ZoomResetButton.Content = editorZoom.ToString("P0");
        SettingsWrapCheckBox.IsChecked = Editor.WordWrap;
        SettingsLineNumbersCheckBox.IsChecked = Editor.ShowLineNumbers;
        SettingsCurrentLineCheckBox.IsChecked = Editor.TextArea.Options.HighlightCurrentLine;
        SettingsZoomText.Text = editorZoom.ToString("P0");
    }

    // The status shows where the caret is; clicking it asks for a line to go to.
    private void SourceStatusText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenGoToPanel(false);
    }

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        // Every change makes cached expansions and the loaded render stale.
        editorTextRevision++;
        // Swapping or loading a document is not an edit.
        if (isLoadingFile || isSwitchingDocuments || activeDocument is null) return;

        var document = activeDocument;
        // Undoing back to the position SaveFileAsync marked reads as clean again.
        var dirty = !document.Document.UndoStack.IsOriginalFile;
        if (document.IsDirty != dirty)
        {
            document.IsDirty = dirty;
            UpdateWindowTitle();
        }
        document.ModifiedUtc = DateTimeOffset.UtcNow;
        sessionDirty = true;
        UpdateEditorStatus();
        ScheduleUpdate();
    }

    // Typing restarts the wait, so the render follows a pause rather than every keystroke.
    private void ScheduleUpdate()
    {
        updateTimer.Stop();
        updateTimer.Start();
    }

    private void UpdateEditorStatus()
    {
        var location = Editor.Document.GetLocation(Math.Clamp(Editor.CaretOffset, 0, Editor.Document.TextLength));
        var selected = Editor.SelectionLength;
        SourceStatusText.Text = selected > 0
            ? $"Ln {location.Line}, Col {location.Column} ({selected} selected)"
            : $"Ln {location.Line}, Col {location.Column}";
    }

    // Only PHP has a grammar of its own in the source pane; every other mode is shown plain.
    // renderedMode is the mode the engine last rendered, which decides for a document still on Auto.
    private void ApplyEditorSyntaxHighlighting(EditorTabDocument document, RenderMode? renderedMode)
    {
        if (!ReferenceEquals(document, activeDocument)) return;
        var mode = renderedMode ?? ResolveRenderMode(document.Mode, document.FilePath);
        Editor.SyntaxHighlighting = mode == RenderMode.Php ? PHPHighlighting.Definition : null;
    }

    // The mode the source pane is written in: the chosen one, and for a tab still on Auto what its
    // last render found.
    private RenderMode EditorSourceMode()
    {
        if (activeDocument is null) return RenderMode.Plain;
        var mode = ResolveRenderMode(activeDocument.Mode, activeDocument.FilePath);
        return mode == RenderMode.Auto && activeDocument.RankedTransforms is not null
            ? activeDocument.RenderedMode : mode;
    }

    // Bold and italic write Markdown delimiters into the source, from either pane. Other formats
    // have no such delimiters, so nothing changes there.
    private void ApplyInlineFormat(bool bold)
    {
        if (activeDocument is null || EditorSourceMode() != RenderMode.Markdown) return;
        var edit = MarkdownInlineFormatting.Apply(
            bold ? InlineFormat.Bold : InlineFormat.Italic,
            Editor.Document.Text, Editor.SelectionStart, Editor.SelectionLength);
        if (edit.Length > 0 || edit.Replacement.Length > 0)
            Editor.Document.Replace(edit.Start, edit.Length, edit.Replacement);
        Editor.Select(edit.SelectionStart, edit.SelectionLength);
    }

    // An image, inline SVG or a Mermaid or SVG fence is one unit in Markdown and HTML source:
    // Backspace right after one, or Delete right before one, removes all of it. Returns false
    // where there is none, so the key does its usual work.
    private bool DeleteAtomicConstruct(AtomicDirection direction)
    {
        if (Editor.SelectionLength > 0 || EditorSourceMode() is not (RenderMode.Markdown or RenderMode.Html))
            return false;
        var span = AtomicSourceConstruct.SpanAdjacentTo(Editor.CaretOffset, Editor.Document.Text, direction);
        if (span is not { } found) return false;
        Editor.Document.Replace(found.Start, found.Length, "");
        Editor.CaretOffset = found.Start;
        return true;
    }

    // Paste in the source pane. Returns false to let the editor paste the clipboard's text itself.
    private bool PasteIntoEditor()
    {
        if (activeDocument is not { } document) return false;
        try
        {
            var data = Clipboard.GetDataObject();
            if (data is null) return false;
            var text = data.GetData(DataFormats.UnicodeText) as string ?? "";

            // An empty untitled plain tab takes the format of what is pasted into it. An untitled
            // tab still on Auto has no format of its own yet, so it counts as plain.
            var currentMode = document.Mode == RenderMode.Auto ? RenderMode.Plain : document.Mode;
            if (PasteModeDetector.ModeToAdopt(
                    Editor.Document.Text, document.FilePath, document.IsDirty, currentMode, text) is { } adopted)
            {
                ModePicker.SelectedItem = RenderModes.FirstOrDefault(option => option.Value == adopted);
                return false;
            }

            var rich = RichClipboardContent.Read(data);
            var mode = EditorSourceMode();
            if (rich is null) return false;
            // HTML and Markdown take formatted text as their source; an image alone would be lost
            // as plain text, so it goes in as markup.
            if (mode is RenderMode.Html or RenderMode.Markdown)
            {
                if (!rich.ImageOnly) return false;
                InsertRichContent(rich, mode);
                return true;
            }
            // Formats other than plain text are code: their clipboard formatting is only colouring.
            if (mode is not (RenderMode.Plain or RenderMode.Auto)) return false;

            var dialog = new RichPasteDialog(rich.ImageOnly) { Owner = this };
            dialog.ShowDialog();
            switch (dialog.Choice)
            {
                case RichPasteChoice.Abort:
                    return true;
                case RichPasteChoice.PlainText:
                    var start = Editor.SelectionStart;
                    Editor.Document.Replace(start, Editor.SelectionLength, rich.PlainText);
                    Editor.Select(start + rich.PlainText.Length, 0);
                    return true;
            }

            // The existing text is converted to the chosen format, keeping the selection, and the
            // pasted content then replaces that selection.
            var target = dialog.Choice == RichPasteChoice.Html ? RenderMode.Html : RenderMode.Markdown;
            ConvertPlainDocument(document, target);
            InsertRichContent(rich, target);
            return true;
        }
        catch (Exception ex) when (ex is SwiftEngineException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            StatusText.Text = $"Could not paste: {ex.Message}";
            return true;
        }
    }

    /// <summary>Turns the plain document into HTML or Markdown through the engine, keeping its text
    /// and selection, and shows the converted document's render.</summary>
    private void ConvertPlainDocument(EditorTabDocument document, RenderMode target)
    {
        var prepared = SwiftEngine.PrepareRichPaste(
            Editor.Document.Text, Editor.SelectionStart, Editor.SelectionLength, target);
        Editor.Document.Text = prepared.Text;
        Editor.Select(prepared.SelectionStart, prepared.SelectionLength);
        ModePicker.SelectedItem = RenderModes.FirstOrDefault(option => option.Value == target);
        // The converted document opens with its render in view.
        if (document.PaneVisibility == PaneVisibility.SourceOnly) SetPaneVisibility(PaneVisibility.Both);
    }

    // Replaces the selection with the clipboard's formatted content written in HTML or Markdown.
    private void InsertRichContent(RichClipboardContent rich, RenderMode mode)
    {
        if (activeDocument is not { } document) return;
        var markup = mode == RenderMode.Html
            ? rich.Html
            : SwiftEngine.ConvertMarkup(rich.Html, MarkupConversion.HtmlToMarkdown);
        ReplaceSelectionWithMarkup(document, markup);
    }

    // Replaces the selection with markup, the caret after it. Embedded images become tokens in the
    // document's sidecar, as they do when a file opens.
    private void ReplaceSelectionWithMarkup(EditorTabDocument document, string markup)
    {
        var tokenized = DataUriTokenization.Tokenize(markup, document.DataUriSidecar);
        document.DataUriSidecar = tokenized.Sidecar;
        var start = Editor.SelectionStart;
        Editor.Document.Replace(start, Editor.SelectionLength, tokenized.EditorText);
        Editor.Select(start + tokenized.EditorText.Length, 0);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;
using ZalnoLin.Mhtml;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using IOPath = System.IO.Path;

namespace ZalnoLin.App;

public partial class MainWindow : Window
{
    private async Task ReopenLastClosedAsync()
    {
        // Entries whose files no longer exist are dropped one by one until a file opens or the
        // list is empty, so a deleted file never blocks reopening older ones.
        while (recentlyClosedFiles.Count > 0)
        {
            var path = recentlyClosedFiles[0];
            recentlyClosedFiles.RemoveAt(0);
            if (!File.Exists(path)) continue;
            // The newest entry sits at index 0.
            await AddFileDocumentAsync(path, true, false);
            break;
        }
        // Runs even when nothing was reopened, so the button turns off once the list is used up.
        ReopenClosedButton.IsEnabled = recentlyClosedFiles.Count > 0;
    }

    private void NoteDocumentActivated(EditorTabDocument document)
    {
        if (isCyclingDocuments) return;
        // Remove first so the document is not listed twice.
        documentMruOrder.Remove(document.Id);
        documentMruOrder.Insert(0, document.Id);
    }

    private void SwitchDocument(int direction)
    {
        // Switching needs an active document and at least one other to move to.
        if (documents.Count < 2 || activeDocument == null) return;

        if (tabNavigationOrder == TabNavigationOrder.MostRecentlyUsed)
        {
            SwitchDocumentByRecency(direction);
            return;
        }

        // Tab-strip order wraps around, so stepping past either end lands on the
        // other.
        var currentIndex = documents.IndexOf(activeDocument);
        // Adding Count before the modulo keeps the result non-negative when stepping back from the
        // first tab: with 4 tabs, (0 - 1 + 4) % 4 = 3.
        var nextIndex = (currentIndex + direction + documents.Count) % documents.Count;
        SwitchToDocument(documents[nextIndex], true);
    }

    private void SwitchDocumentByRecency(int direction)
    {
        // A null mruCycle means no chord is in progress; the snapshot is taken only on the first
        // step and kept until CommitDocumentCycle clears it.
        if (mruCycle == null)
        {
            // Snapshot the order as it stood when the chord began, and select from
            // the snapshot, so the selection does not chase a list that changes
            // under it while the chord is held.
            var ordered = MostRecentlyUsedDocuments();
            // With fewer than two documents there is nothing to cycle to, so no cycle is started
            // and mruCycle stays null.
            if (ordered.Count < 2) return;
            mruCycle = ordered;
            mruCycleIndex = 0;
        }

        // Steps from the snapshot taken when the chord began, wrapping at either end. Index 0 is
        // the document that was active then, so a first forward step lands on the previous
        // document; with 3 documents, stepping back from 0 gives (0 - 1 + 3) % 3 = 2, the oldest.
        mruCycleIndex = (mruCycleIndex + direction + mruCycle.Count) % mruCycle.Count;
        var target = mruCycle[mruCycleIndex];
        // The flag keeps NoteDocumentActivated from reordering the MRU list on every step; the
        // destination is promoted once, in CommitDocumentCycle.
        isCyclingDocuments = true;
        try { SwitchToDocument(target, true); }
        finally { isCyclingDocuments = false; }
    }

    private List<EditorTabDocument> MostRecentlyUsedDocuments()
    {
        var ordered = new List<EditorTabDocument>();
        // Ids whose documents are no longer open are skipped, so closed tabs never appear in the
        // result.
        foreach (var id in documentMruOrder)
        {
            var document = documents.FirstOrDefault(candidate => candidate.Id == id);
            if (document != null) ordered.Add(document);
        }
        // Documents that have never been activated this session close the list.
        ordered.AddRange(documents.Where(document => !ordered.Contains(document)));
        return ordered;
    }

    /// <summary>
    /// Ends an MRU chord. Tab-strip selection and a change of tab order also end it, so a stale
    /// snapshot is never reused.
    /// </summary>
    private void CommitDocumentCycle()
    {
        if (mruCycle == null) return;

        mruCycle = null;
        mruCycleIndex = 0;
        // Promote the destination so the next straight switch lands one step on
        // rather than back where the chord began.
        if (activeDocument != null) NoteDocumentActivated(activeDocument);
    }

    private void ShowKeyboardHelp()
    {
        if (SettingsPanel.Visibility == Visibility.Visible) CloseSettings();

        HelpText.Text = $"""
Files and tabs
  Ctrl+N                 New document
  Ctrl+O                 Open file(s)
  Ctrl+S                 Save
  Ctrl+Shift+S           Save As
  Ctrl+W / Ctrl+F4       Close document (sole blank exits)
  Ctrl+Shift+T           Reopen closed file
  Ctrl+Tab               Next tab
  Ctrl+Shift+Tab         Previous tab
                         Settings → Window chooses tab-strip order
                         or most-recently-used; in MRU order, hold
                         Ctrl to keep stepping further back

Find and edit
  Ctrl+F                 Find — in the source, or in the rendered
                         page when it has the keyboard or the
                         source is hidden (count, Case, Accents,
                         Words, and a List of every match)
  Ctrl+Shift+F           Find in Files: every open tab, or the
                         files in a folder (subfolders, file-type
                         and exclude filters)
  Ctrl+H                 Replace
  Ctrl+G                 Next match
  Ctrl+Shift+G           Previous match
  Ctrl+J                 Go to line
  Ctrl+Shift+J           Go to zero-based source offset (decimal or 0x hex)
  Ctrl+Enter             Apply transform

Document properties
  Ctrl+Alt+I             Edit title, author, description, keywords,
                         date and copyright
  Ctrl+Shift+I           Insert the properties block
  Render Export          Pageless PDF… writes them into the PDF too

  Stored where the format keeps them: YAML front matter for
  Markdown and Mermaid, <head> elements for HTML, <title>/<desc>
  and Dublin Core for SVG. Other formats have nowhere to put
  them, so the commands are hidden there.

Rendered pane (Markdown)
  View / Edit            Above the pane. View keeps the real image
                         data, so images can be copied and dragged.
                         Edit lets you type straight into the
                         rendered text
  Tree                   Markdown and HTML: the headings, indented
                         by level. Click one to put the source
                         caret there; View or Edit then opens the
                         page at that heading
  Click                  Puts the caret there; the source pane
                         shows where you are in orange
  Ctrl+B / Ctrl+I        Bold, italic — in either pane
  Ctrl+Z / Ctrl+Y        Undo and redo the DOCUMENT, not the page
  Enter                  New paragraph, or the next bullet
  Shift+Enter            Hard line break
  Tab / Shift+Tab        Next or previous table cell; at the last
                         cell, a new row. In a list, change depth
  Ctrl+Alt+Left          Back to the source pane

  The source pane is the document. Everything typed here is
  applied there, so undo, find and saving behave exactly as they
  do when you type in the source — and punctuation stays
  punctuation: typing * gives a literal asterisk, and formatting
  comes from the commands above

Mermaid SVG
  Render Export          Open an unsaved <basename>.svg document
  Editor context menu    Replace an exact, valid Mermaid selection
                         in-place with its rendered SVG
                         (hidden for invalid or partial blocks)

Reload and autosave
  On focus                TextuLite compares the active document
                          against the file on disk when the window
                          regains focus or you switch tabs, and
                          offers to reload it — putting the caret,
                          selection, and scroll position back
  Settings → Window       Session autosave period, or off; off also
                          discards the stored session

Editor context menu
  Copy Special            HTML Only (OneNote-compatible) or HTML
                          and Plain Text; the choice is remembered.
                          Copies the selection, or the whole
                          document when nothing is selected
  Import Image as Data URI…
                          Reads an image file and writes it into
                          the document as Base64, in the syntax the
                          current format uses. Importing over a
                          selected image tag swaps only its source
  Export Selected Data URI Image…
                          Writes the image in the selection back
                          out as a file
                          (both are HTML, Markdown, Mermaid only)

HTML and Markdown conversion
  Editor context menu    Convert HTML to Markdown (HTML mode) and
  or Render Export       Convert Markdown to HTML (Markdown mode)
                         open the result as an unsaved tab; the
                         source stays open and unchanged
  Properties             Title, author, date, description, keywords
                         and copyright move between <head> metadata
                         and YAML front matter

View
  F5                     Refresh render
  Ctrl+Alt+W             Toggle wrapping
  Ctrl+Alt+L             Toggle line numbers
  Ctrl+Alt+H             Toggle current line
  Ctrl++ / Ctrl+-        Zoom
  Ctrl+0                 Reset zoom
  Ctrl+Shift+R           Cycle panes: both → render only (Raw
                         hidden) → source only (Render hidden)
  Ctrl+Shift+0           Show both panes
                         Also the Panes picker beside the tabs;
                         Settings → Panes sets what each file type
                         opens with

  Ctrl+,                 Open settings
  F1                     Show this help

TextuLite {VersionSummary}
""";
        HelpPanel.Visibility = Visibility.Visible;
        // The preview visibility is recomputed whenever an overlay panel opens or closes.
        UpdatePreviewWebViewVisibility();
        HelpCloseButton.Focus();
    }

    private void CloseKeyboardHelp()
    {
        HelpPanel.Visibility = Visibility.Collapsed;
        UpdatePreviewWebViewVisibility();
        Editor.Focus();
    }

    private void ShowSettings()
    {
        // Help and settings are never open together; opening either one closes the other.
        if (HelpPanel.Visibility == Visibility.Visible) CloseKeyboardHelp();

        // While the flag is set, the change handlers ignore the selections made here, so filling
        // the panel does not apply settings or overwrite them.
        syncingSettingsPanel = true;
        SettingsThemePicker.SelectedItem = ThemePicker.SelectedItem;
        SettingsWrapCheckBox.IsChecked = Editor.WordWrap;
        SettingsLineNumbersCheckBox.IsChecked = Editor.ShowLineNumbers;
        SettingsCurrentLineCheckBox.IsChecked = Editor.TextArea.Options.HighlightCurrentLine;
        SettingsZoomText.Text = $"{editorZoom:P0}";
        SettingsTabOrderPicker.SelectedItem = TabNavigationOrders.First(option => option.Value == tabNavigationOrder);
        // A stored period that matches no option shows the third option instead.
        SettingsSessionAutosavePicker.SelectedItem = SessionAutosaveOptions
            .FirstOrDefault(option => option.Seconds == sessionAutosaveSeconds)
            ?? SessionAutosaveOptions[2];
        SyncOpenPanesPickers();
        syncingSettingsPanel = false;

        SettingsPanel.Visibility = Visibility.Visible;
        UpdatePreviewWebViewVisibility();
        SettingsCloseButton.Focus();
    }

    private void CloseSettings()
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        UpdatePreviewWebViewVisibility();
        // Close is the commit point: the controls apply as they change, and
        // the settings are written once here.
        SaveWindowSettings();
        Editor.Focus();
    }

    private MessageBoxResult ShowModalMessageBox(
        string text, string caption,
        MessageBoxButton button, MessageBoxImage icon,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dialog = new ConfirmDialog(text, caption, button, defaultResult) { Owner = this };
        dialog.ShowDialog();
        return dialog.Result;
    }

    private void NewTabButton_Click(object sender, RoutedEventArgs e)
    {
        NewDocument();
    }

    private async void ReopenClosedButton_Click(object sender, RoutedEventArgs e)
    {
        await ReopenLastClosedAsync();
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        ShowKeyboardHelp();
    }

    private void HelpCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseKeyboardHelp();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSettings();
    }

    private void SettingsCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseSettings();
    }

    private void SettingsThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSettingsPanel) return;
        if (SettingsThemePicker.SelectedItem is RenderThemeOption option) ThemePicker.SelectedItem = option;
    }

    private ComboBox[] OpenPanesPickers => new[]
    {
        SettingsMarkdownPanesPicker,
        SettingsHtmlPanesPicker,
        SettingsSvgPanesPicker,
        SettingsMermaidPanesPicker
    };

    private void SyncOpenPanesPickers()
    {
        // The previous flag value is restored rather than cleared, because ShowSettings calls this
        // while its own sync is still in progress.
        var wasSyncing = syncingSettingsPanel;
        syncingSettingsPanel = true;
        SettingsMarkdownPanesPicker.SelectedItem = PaneOption(markdownOpenPanes);
        SettingsHtmlPanesPicker.SelectedItem = PaneOption(htmlOpenPanes);
        SettingsSvgPanesPicker.SelectedItem = PaneOption(svgOpenPanes);
        SettingsMermaidPanesPicker.SelectedItem = PaneOption(mermaidOpenPanes);
        syncingSettingsPanel = wasSyncing;
    }

    private void SettingsOpenPanesPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSettingsPanel
            || sender is not ComboBox picker
            || picker.SelectedItem is not PaneVisibilityOption option) return;

        if (picker == SettingsMarkdownPanesPicker) markdownOpenPanes = option.Value;
        else if (picker == SettingsHtmlPanesPicker) htmlOpenPanes = option.Value;
        else if (picker == SettingsSvgPanesPicker) svgOpenPanes = option.Value;
        else if (picker == SettingsMermaidPanesPicker) mermaidOpenPanes = option.Value;
    }

    /// <summary>
    /// Falls back to the first option, so a stored value with no matching option still shows
    /// something in the picker.
    /// </summary>
    private static PaneVisibilityOption PaneOption(PaneVisibility visibility) =>
        PaneVisibilityOptions.FirstOrDefault(option => option.Value == visibility)
        ?? PaneVisibilityOptions[0];

    /// <summary>
    /// Only Markdown, HTML, SVG and Mermaid have a per-type setting; every other file type opens
    /// with both panes.
    /// </summary>
    private PaneVisibility OpenPanesForPath(string path) => ResolveRenderMode(RenderMode.Raw, path) switch
    {
        RenderMode.Markdown => markdownOpenPanes,
        RenderMode.Html => htmlOpenPanes,
        RenderMode.Svg => svgOpenPanes,
        RenderMode.Mermaid => mermaidOpenPanes,
        _ => PaneVisibility.Both
    };

    private void PanesPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingPanesPicker) return;
        if (PanesPicker.SelectedItem is PaneVisibilityOption option) SetPaneVisibility(option.Value);
    }

    private void CyclePaneVisibility()
    {
        if (activeDocument != null) SetPaneVisibility(PaneVisibilityCycle.Next(activeDocument.PaneVisibility));
    }

    private void SetPaneVisibility(PaneVisibility visibility)
    {
        // Returns early when the value is unchanged, so selecting the current option neither marks
        // the session dirty nor moves focus.
        if (activeDocument == null || activeDocument.PaneVisibility == visibility) return;

        activeDocument.PaneVisibility = visibility;
        ApplyPaneVisibility();
        sessionDirty = true;
        StatusText.Text = "Panes: " + PaneOption(visibility).SettingsLabel + ".";
        // Focus follows the only pane left visible; in the rendered pane it goes to the outline
        // tree when the tree view is active.
        if (visibility == PaneVisibility.RenderOnly)
        {
            if (RenderTreeActive) OutlineTree.Focus();
            else PreviewWebView.Focus();
        }
        else if (visibility == PaneVisibility.SourceOnly)
        {
            Editor.Focus();
        }
    }

    private void ApplyPaneVisibility()
    {
        // With no active document the window falls back to showing both panes.
        var visibility = activeDocument?.PaneVisibility ?? PaneVisibility.Both;
        // Remember the split while both panes still show, so it comes back with them.
        if (SourcePaneGrid.Visibility == Visibility.Visible
            && RenderPaneGrid.Visibility == Visibility.Visible
            && visibility != PaneVisibility.Both
            && EditorColumn.ActualWidth > 0)
        {
            // The saved width never drops below PaneMinWidth, so restoring both panes always
            // leaves the source pane usable.
            editorPaneWidth = Math.Max(PaneMinWidth, EditorColumn.ActualWidth);
        }

        var showSource = visibility != PaneVisibility.RenderOnly;
        var showRender = visibility != PaneVisibility.SourceOnly;
        SourcePaneGrid.Visibility = showSource ? Visibility.Visible : Visibility.Collapsed;
        RenderPaneGrid.Visibility = showRender ? Visibility.Visible : Visibility.Collapsed;
        PaneSplitter.Visibility = showSource && showRender ? Visibility.Visible : Visibility.Collapsed;
        SplitterColumn.Width = new GridLength(showSource && showRender ? 6 : 0);
        EditorColumn.MinWidth = showSource ? PaneMinWidth : 0;
        PreviewColumn.MinWidth = showRender ? PaneMinWidth : 0;
        // With both panes showing, the source column gets the saved fixed width and the render
        // column takes the rest; with the source alone it fills the window by star sizing.
        EditorColumn.Width = !showSource
            ? new GridLength(0)
            : showRender ? new GridLength(editorPaneWidth) : new GridLength(1, GridUnitType.Star);
        PreviewColumn.Width = showRender ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // Hiding the rendered pane calls its focus handler with false, so it is treated as having
        // lost focus even though no focus event may fire.
        if (!showRender) RenderPane_FocusChanged(false);

        // The flag stops the picker's SelectionChanged from feeding the value straight back into
        // SetPaneVisibility.
        syncingPanesPicker = true;
        PanesPicker.SelectedItem = PaneOption(visibility);
        syncingPanesPicker = false;
    }

    private void RevealSourcePane()
    {
        if (activeDocument?.PaneVisibility == PaneVisibility.RenderOnly) SetPaneVisibility(PaneVisibility.Both);
    }

    /// <summary>
    /// Returns the saved width whenever the split is not live, so callers get a usable width even
    /// while a single pane is shown.
    /// </summary>
    private double CurrentEditorPaneWidth()
    {
        if (SourcePaneGrid.Visibility != Visibility.Visible
            || RenderPaneGrid.Visibility != Visibility.Visible
            || !(EditorColumn.ActualWidth > 0)) return editorPaneWidth;
        return Math.Max(PaneMinWidth, EditorColumn.ActualWidth);
    }

    private void SettingsTabOrderPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSettingsPanel || SettingsTabOrderPicker.SelectedItem is not TabNavigationOrderOption option) return;
        tabNavigationOrder = option.Value;
        // Changing the order ends any chord in progress, so an old snapshot is not reused under
        // the new order.
        CommitDocumentCycle();
    }

    private void SettingsSessionAutosavePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSettingsPanel || SettingsSessionAutosavePicker.SelectedItem is not SessionAutosaveOption option) return;
        sessionAutosaveSeconds = option.Seconds;
        ApplySessionAutosaveInterval();
        StatusText.Text = sessionAutosaveSeconds > 0
            ? "Session autosave: " + option.Label.ToLowerInvariant() + "."
            : "Session autosave off; the stored session was discarded.";
    }

    private void SettingsEditorOption_Click(object sender, RoutedEventArgs e)
    {
        if (syncingSettingsPanel) return;
        Editor.WordWrap = SettingsWrapCheckBox.IsChecked == true;
        Editor.ShowLineNumbers = SettingsLineNumbersCheckBox.IsChecked == true;
        Editor.TextArea.Options.HighlightCurrentLine = SettingsCurrentLineCheckBox.IsChecked == true;
        UpdateEditorDisplayButtons();
    }

    private void SettingsZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        AdjustEditorZoom(-0.1);
    }

    private void SettingsZoomResetButton_Click(object sender, RoutedEventArgs e)
    {
        SetEditorZoom(1.0);
    }

    private void SettingsZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        AdjustEditorZoom(EditorZoomStep);
    }

    private async void CloseTabButton_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click on the close button does not also select the tab it sits on.
        e.Handled = true;
        if (sender is Button { Tag: EditorTabDocument document }) await CloseDocumentAsync(document);
    }

    private void DocumentTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by the code's own switching are ignored; a user click ends any
        // MRU chord before switching.
        if (isSwitchingDocuments || DocumentTabs.SelectedItem is not EditorTabDocument document) return;
        CommitDocumentCycle();
        SwitchToDocument(document, true);
    }

    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open in TextuLite",
            CheckFileExists = true,
            Multiselect = true,
            Filter = "Supported text|*.json;*.jsonc;*.xml;*.md;*.markdown;*.mmd;*.mermaid;*.svg;*.html;*.htm;*.mht;*.mhtml;*.php;*.php3;*.php4;*.php5;*.php7;*.php8;*.phtml;*.phps;*.eml;*.yaml;*.yml;*.txt;*.docx;*.docm;*.dotx;*.dotm|PHP|*.php;*.php3;*.php4;*.php5;*.php7;*.php8;*.phtml;*.phps|MHTML archives|*.mht;*.mhtml|Email messages|*.eml|YAML|*.yaml;*.yml|Word documents|*.docx;*.docm;*.dotx;*.dotm|All files|*.*"
        };
        // The dialog starts in the current file's folder when there is one.
        if (currentFilePath != null) dialog.InitialDirectory = IOPath.GetDirectoryName(currentFilePath);
        if (dialog.ShowDialog(this) != true) return;
        EditorTabDocument? selected = null;
        foreach (var path in dialog.FileNames)
        {
            var document = await AddFileDocumentAsync(path, false, false);
            // A file that fails to open returns null and keeps the last successful one selected,
            // so the final switch goes to the last file that opened.
            selected = document ?? selected;
        }
        if (selected != null) SwitchToDocument(selected, true);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveFileAsync(saveAs: false);
    }

    private Task<bool> SaveFileAsync(bool saveAs)
    {
        return activeDocument == null ? Task.FromResult(false) : SaveFileAsync(activeDocument, saveAs);
    }

    private async Task<bool> SaveFileAsync(EditorTabDocument document, bool saveAs, bool updateSession = true)
    {
        // Save As always asks for a path; a plain save asks only when the document has never had a
        // file.
        var targetPath = saveAs ? null : document.FilePath;
        if (targetPath == null)
        {
            var extension = document.FilePath != null
                ? IOPath.GetExtension(document.FilePath)
                : SuggestedExtension(document.Mode);
            var dialog = new SaveFileDialog
            {
                Title = "Save from TextuLite",
                AddExtension = true,
                FileName = document.FilePath == null ? document.UntitledName ?? "Untitled" : IOPath.GetFileName(document.FilePath),
                DefaultExt = extension,
                Filter = string.Join("|",
                    SaveFilters.Select(filter => $"{filter.Label}|{filter.Pattern}")),
                FilterIndex = SaveFilterIndex(extension)
            };
            if (dialog.ShowDialog(this) != true) return false;
            targetPath = dialog.FileName;
        }

        try
        {
            var result = document.DetokenizedText();
            // The save is refused while any image token cannot be turned back into its data, so
            // the file never holds a placeholder in place of an image.
            if (result.UnresolvedTokenCount > 0)
            {
                StatusText.Text = $"Could not save: {result.UnresolvedTokenCount} embedded image token(s) are unresolved.";
                return false;
            }
            // The text is written before any document state changes, so a failed write leaves the
            // document still marked dirty and still pointing at its old path.
            await WriteTextAtomicallyAsync(targetPath, result.Text);
            document.FilePath = IOPath.GetFullPath(targetPath);
            // Only the tokens still in the text survive the save, so attachments are
            // pruned to what was actually written rather than freed the moment an image is deleted.
            document.DataUriSidecar = DataUriTokenization.Prune(document.Document.Text, document.DataUriSidecar);
            // Marking the undo stack lets undo and redo tell whether the text has returned to its
            // saved state.
            document.Document.UndoStack.MarkAsOriginalFile();
            document.IsDirty = false;
            document.NoteDiskState();
            sessionDirty = true;
            if (document == activeDocument) UpdateWindowTitle();
            StatusText.Text = "Saved " + IOPath.GetFileName(document.FilePath);
            if (document == activeDocument && document.Mode == RenderMode.Raw) ScheduleUpdate();
            // Callers that save several documents can pass false and write the session once at the
            // end.
            if (updateSession) SaveDocumentSession(announceProblems: false);
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save file: " + ex.Message;
            return false;
        }
    }

    private void UpdateWindowTitle()
    {
        var title = activeDocument?.Title ?? "No Document";
        Title = $"TextuLite for Windows — {title}{(isDirty ? " *" : "")}";
    }

    private static RenderMode ResolveRenderMode(RenderMode selectedMode, string? filePath)
    {
        // Only Raw is resolved from the file extension; an explicitly chosen mode, or a document
        // with no path, is returned unchanged.
        if (selectedMode != RenderMode.Raw || filePath == null) return selectedMode;
        return FileTypes.ModeFor(filePath);
    }

    private static string SuggestedExtension(RenderMode mode) => mode switch
    {
        RenderMode.Json => ".json",
        RenderMode.Xml => ".xml",
        RenderMode.Yaml => ".yaml",
        RenderMode.Markdown => ".md",
        RenderMode.Mermaid => ".mmd",
        RenderMode.Svg => ".svg",
        RenderMode.Html => ".html",
        RenderMode.Email => ".eml",
        RenderMode.Php => ".php",
        _ => ".txt"
    };

    /// <summary>
    /// FilterIndex is one-based. An unknown extension selects the last filter; for example ".MD"
    /// becomes "*.md" and matches a filter whose pattern list includes it.
    /// </summary>
    private static int SaveFilterIndex(string extension)
    {
        var pattern = "*" + extension.ToLowerInvariant();
        var index = Array.FindIndex(SaveFilters, filter =>
            filter.Pattern.Split(';').Contains(pattern));
        // Adding 1 converts the zero-based array index into the dialog's one-based FilterIndex.
        return (index < 0 ? SaveFilters.Length - 1 : index) + 1;
    }

    private static string ApplicationVersion
    {
        get
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var information = assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Anything after '+' in the informational version is dropped, so "1.2.3+abc" shows as
            // "1.2.3".
            if (!string.IsNullOrWhiteSpace(information)) return information.Split('+')[0];
            // Without an informational version the assembly version is cut to three parts, and
            // "Unknown" is used when neither exists.
            return assembly?.GetName().Version?.ToString(3) ?? "Unknown";
        }
    }
}

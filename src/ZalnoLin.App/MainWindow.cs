/*
 * Runs the window's tab and file commands: reopening closed files, moving between documents along
 * the tab strip or by recency, showing the help and settings overlays, choosing which panes each
 * document shows, and opening and saving files. The members share the documents list,
 * activeDocument, the recency list documentMruOrder, and an in-progress walk held in mruCycle and
 * mruCycleIndex. Several flags (syncingSettingsPanel, syncingPanesPicker, isCyclingDocuments,
 * isSwitchingDocuments) are raised while code itself sets controls or switches tabs, so the
 * matching handlers return early instead of writing back or reordering. Saving asks for a path
 * only when needed, writes the detokenized text, then updates the document's dirty, undo and disk
 * state and the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenderMode = ZalnoLin.Interop.RenderMode;

namespace ZalnoLin.App;

public partial class MainWindow
{
    /// <summary>
    /// Index 0 of recentlyClosedFiles is treated as the most recently closed file. Entries are
    /// popped until one still exists on disk, which is opened before the loop stops. Missing files
    /// are dropped for good. For example, with [a (deleted), b, c], a is discarded, b is opened and
    /// c stays for the next press.
    /// </summary>
    private async Task ReopenLastClosedAsync()
    {
        while (recentlyClosedFiles.Count > 0)
        {
            var path = recentlyClosedFiles[0];
            recentlyClosedFiles.RemoveAt(0);
            if (File.Exists(path))
            {
                await AddFileDocumentAsync(path, true, false);
                break;
            }
        }

        // This is re-evaluated even when nothing opened, so a list emptied of stale paths disables
        // the button.
        ReopenClosedButton.IsEnabled = recentlyClosedFiles.Count > 0;
    }

    // Most recently used order. Ctrl+Tab rotates through it instead of along
    // the tab strip: two files reduces cycling to a toggle, which is what a
    // programmer flipping between a source file and its output expects. A
    // document is promoted only when activated, never merely selected in
    // passing, so cycling does not reorder the list it is walking.
    private void NoteDocumentActivated(EditorTabDocument document)
    {
        // isCyclingDocuments is set by SwitchDocumentByRecency around its switch, so activations
        // during a recency walk are ignored here and recorded once by CommitDocumentCycle.
        if (isCyclingDocuments) return;
        // Removing before inserting keeps each Id in the list at most once; an Id seen for the
        // first time is simply inserted at the front.
        documentMruOrder.Remove(document.Id);
        documentMruOrder.Insert(0, document.Id);
    }

    /// <summary>
    /// Does nothing with fewer than two documents or no active one. Otherwise it dispatches on the
    /// chosen navigation order.
    /// </summary>
    private void SwitchDocument(int direction)
    {
        if (documents.Count < 2 || activeDocument is null) return;

        if (tabNavigationOrder == TabNavigationOrder.MostRecentlyUsed)
        {
            SwitchDocumentByRecency(direction);
            return;
        }

        var index = documents.IndexOf(activeDocument);
        // Adding Count before the modulo keeps the result non-negative when stepping backwards.
        // For example, index 0 with 3 tabs and direction -1 gives (0 - 1 + 3) % 3 = 2, the last
        // tab. Going forward from the last tab wraps to 0.
        var nextIndex = (index + direction + documents.Count) % documents.Count;
        SwitchToDocument(documents[nextIndex], true);
    }

    // Each keypress steps one document deeper into recency. Holding Ctrl keeps
    // the remaining presses stepping, so Ctrl+Tab, Ctrl+Tab, Ctrl+Tab retraces
    // the path rather than flip-flopping between two documents. The sequence is
    // snapshotted on first use because switching documents promotes them, which
    // would otherwise rewrite the order being walked. Goes through
    // SwitchToDocument directly: the promotion waits for CommitDocumentCycle,
    // when Ctrl is released.
    private void SwitchDocumentByRecency(int direction)
    {
        // The snapshot is taken only on the first press. Later presses reuse it until
        // CommitDocumentCycle clears mruCycle. Index 0 is the head of the recency order, normally
        // the document already active.
        if (mruCycle is null)
        {
            var order = MostRecentlyUsedDocuments();
            // With fewer than two documents, no walk starts and mruCycle stays null, so the next
            // press tries again.
            if (order.Count < 2) return;

            mruCycle = order;
            mruCycleIndex = 0;
        }

        // Example: a snapshot [A, B, C] moves to B on the first forward press, then to C, then
        // wraps to A. A backward first press computes (0 - 1 + 3) % 3 = 2 and lands on C.
        mruCycleIndex = (mruCycleIndex + direction + mruCycle.Count) % mruCycle.Count;
        var document = mruCycle[mruCycleIndex];

        // The finally block clears the flag even if the switch throws. Otherwise every later
        // activation would be ignored.
        isCyclingDocuments = true;
        try
        {
            SwitchToDocument(document, true);
        }
        finally
        {
            isCyclingDocuments = false;
        }
    }

    /// <summary>
    /// Maps the stored Ids back to open documents. Ids whose document is no longer in documents
    /// find no match and are skipped here, though they remain in documentMruOrder.
    /// </summary>
    private List<EditorTabDocument> MostRecentlyUsedDocuments()
    {
        var ordered = new List<EditorTabDocument>();

        foreach (var id in documentMruOrder)
        {
            var match = documents.FirstOrDefault(candidate => candidate.Id == id);
            if (match is not null) ordered.Add(match);
        }

        // Opened and then shown without the selection ever moving to them, and
        // restored sessions: they have never been an activation, so count as
        // the least recent until they are.
        ordered.AddRange(documents.Where(document => !ordered.Contains(document)));

        return ordered;
    }

    /// <summary>
    /// Returns at once when no walk is in progress, so tab clicks and setting changes can call it
    /// without checking first.
    /// </summary>
    private void CommitDocumentCycle()
    {
        if (mruCycle is null) return;

        // The walk is cleared before the activation is recorded. The next Ctrl+Tab then snapshots
        // the updated order. Example: with recency [A, B, C], stepping to C and releasing gives
        // [C, A, B], and B keeps its place even though it was passed through.
        mruCycle = null;
        mruCycleIndex = 0;

        // The selection already moved while cycling, but NoteDocumentActivated
        // ignored those switches. Apply them now, as one change, so the order
        // afterwards is the path taken rather than every document touched
        // along it. Recency places the current document first.
        if (activeDocument is not null)
            NoteDocumentActivated(activeDocument);
    }

    /// <summary>
    /// Only one overlay is open at a time: this closes settings first, and ShowSettings closes
    /// help.
    /// </summary>
    private void ShowKeyboardHelp()
    {
        if (SettingsPanel.Visibility == Visibility.Visible) CloseSettings();

        // A raw string literal, so its lines keep their spacing relative to the closing quotes.
        // VersionSummary is appended after a space, on the same line as the final name.
        HelpText.Text = """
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

            TextuLite
            """ + " " + VersionSummary;
        // The preview's visibility is recomputed after every overlay change, here and in each of
        // the other show and close methods.
        HelpPanel.Visibility = Visibility.Visible;
        UpdatePreviewWebViewVisibility();
        // The close button receives focus so the keyboard is inside the overlay that just opened.
        HelpCloseButton.Focus();
    }

    private void CloseKeyboardHelp()
    {
        // Focus goes back to the source editor, even if the rendered pane had it before help
        // opened.
        HelpPanel.Visibility = Visibility.Collapsed;
        UpdatePreviewWebViewVisibility();
        Editor.Focus();
    }

    private void ShowSettings()
    {
        if (HelpPanel.Visibility == Visibility.Visible) CloseKeyboardHelp();
        // While this flag is up, the settings handlers return early. Copying the live state into
        // the controls therefore does not write it back or set status messages.
        syncingSettingsPanel = true;
        SettingsThemePicker.SelectedItem = ThemePicker.SelectedItem;
        SettingsWrapCheckBox.IsChecked = Editor.WordWrap;
        SettingsLineNumbersCheckBox.IsChecked = Editor.ShowLineNumbers;
        SettingsCurrentLineCheckBox.IsChecked = Editor.TextArea.Options.HighlightCurrentLine;
        SettingsZoomText.Text = editorZoom.ToString("P0");
        // First requires every TabNavigationOrder value to have a matching option in
        // TabNavigationOrders.
        SettingsTabOrderPicker.SelectedItem = TabNavigationOrders.First(
            option => option.Value == tabNavigationOrder);
        // A stored period that matches no option shows the third option instead.
        SettingsSessionAutosavePicker.SelectedItem = SessionAutosaveOptions
            .FirstOrDefault(option => option.Seconds == sessionAutosaveSeconds)
            ?? SessionAutosaveOptions[2];
        // SyncOpenPanesPickers restores the flag to the value it found, so the flag stays raised
        // until the next line clears it.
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
        // Settings are written when the panel closes, so changes made while it is open persist
        // only from here; closing help saves nothing.
        SaveWindowSettings();
        Editor.Focus();
    }

    // MessageBox's modal loop does not disable the WebView2.  A click in the
    // preview pane can therefore create another dialog before the first closes.
    // Use a WPF dialog owned by the window instead; WPF's dialog mode disables
    // every other window.
    private MessageBoxResult ShowModalMessageBox(
        string text, string caption, MessageBoxButton button, MessageBoxImage icon,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // The caller's icon is not handed to the dialog. The text, caption, buttons and default
        // result are.
        var dialog = new ConfirmDialog(text, caption, button, defaultResult)
        {
            Owner = this
        };
        dialog.ShowDialog();
        return dialog.Result;
    }

    private void NewTabButton_Click(object sender, RoutedEventArgs e) => NewDocument();

    private async void ReopenClosedButton_Click(object sender, RoutedEventArgs e)
    {
        await ReopenLastClosedAsync();
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e) => ShowKeyboardHelp();

    private void HelpCloseButton_Click(object sender, RoutedEventArgs e) => CloseKeyboardHelp();

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => ShowSettings();

    private void SettingsCloseButton_Click(object sender, RoutedEventArgs e) => CloseSettings();

    /// <summary>
    /// Forwards the choice to the toolbar's ThemePicker, so both pickers show the same theme. It is
    /// ignored while the panel is being filled.
    /// </summary>
    private void SettingsThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!syncingSettingsPanel && SettingsThemePicker.SelectedItem is RenderThemeOption option)
            ThemePicker.SelectedItem = option;
    }

    /// <summary>
    /// Builds a new array on each read.
    /// </summary>
    private ComboBox[] OpenPanesPickers => new[]
    {
        SettingsMarkdownPanesPicker, SettingsHtmlPanesPicker,
        SettingsSvgPanesPicker, SettingsMermaidPanesPicker
    };

    private void SyncOpenPanesPickers()
    {
        // The flag is saved and restored rather than cleared, so this works both on its own and
        // nested inside ShowSettings, which is still syncing.
        var saved = syncingSettingsPanel;
        syncingSettingsPanel = true;
        SettingsMarkdownPanesPicker.SelectedItem = PaneOption(markdownOpenPanes);
        SettingsHtmlPanesPicker.SelectedItem = PaneOption(htmlOpenPanes);
        SettingsSvgPanesPicker.SelectedItem = PaneOption(svgOpenPanes);
        SettingsMermaidPanesPicker.SelectedItem = PaneOption(mermaidOpenPanes);
        syncingSettingsPanel = saved;
    }

    // The startup split, per type family. Applies from the next document
    // opened or reopened — not to tabs already open — because it is a
    // default for what TextuLite opens with, not a view the person chose.
    private void SettingsOpenPanesPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // One handler serves all four pickers; the sender decides which family's default changes.
        if (syncingSettingsPanel
            || sender is not ComboBox combo
            || combo.SelectedItem is not PaneVisibilityOption option) return;

        // Only the stored default changes here; open tabs keep their current arrangement.
        if (combo == SettingsMarkdownPanesPicker) markdownOpenPanes = option.Value;
        else if (combo == SettingsHtmlPanesPicker) htmlOpenPanes = option.Value;
        else if (combo == SettingsSvgPanesPicker) svgOpenPanes = option.Value;
        else if (combo == SettingsMermaidPanesPicker) mermaidOpenPanes = option.Value;
    }

    /// <summary>
    /// Falls back to the first option when no option carries the given value.
    /// </summary>
    private static PaneVisibilityOption PaneOption(
        ZalnoLin.EditorCore.PaneVisibility visibility)
        => PaneVisibilityOptions.FirstOrDefault(option => option.Value == visibility)
           ?? PaneVisibilityOptions[0];

    // Which startup split applies to a file, by the type it opens as. Needs
    // no document: open paths and the untitled template both come through
    // here.
    private ZalnoLin.EditorCore.PaneVisibility OpenPanesForPath(string? path) =>
        ResolveRenderMode(RenderMode.Auto, path) switch
        {
            RenderMode.Markdown => markdownOpenPanes,
            RenderMode.Html => htmlOpenPanes,
            RenderMode.Svg => svgOpenPanes,
            RenderMode.Mermaid => mermaidOpenPanes,
            _ => ZalnoLin.EditorCore.PaneVisibility.Both
        };

    // Flip while syncing the tab's toolbar so its SelectionChanged does not
    // write the chosen arrangement back onto the active tab.
    private void PanesPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingPanesPicker) return;
        if (PanesPicker.SelectedItem is PaneVisibilityOption option)
            SetPaneVisibility(option.Value);
    }

    // Steps through the same three arrangements as Ctrl+Shift+R.
    private void CyclePaneVisibility()
    {
        // Does nothing without an active document. The next arrangement comes from
        // PaneVisibilityCycle.
        if (activeDocument is not null)
            SetPaneVisibility(
                ZalnoLin.EditorCore.PaneVisibilityCycle.Next(activeDocument.PaneVisibility));
    }

    private void SetPaneVisibility(ZalnoLin.EditorCore.PaneVisibility visibility)
    {
        // Choosing the arrangement already shown returns early, so no status message is set and
        // the session is not marked changed.
        if (activeDocument is null || activeDocument.PaneVisibility == visibility) return;

        activeDocument.PaneVisibility = visibility;
        ApplyPaneVisibility();
        // The arrangement belongs to the document, so the session is marked for the next save.
        sessionDirty = true;
        StatusText.Text = $"Panes: {PaneOption(visibility).SettingsLabel}.";

        // Put the keyboard in the pane that is still shown.
        if (visibility == ZalnoLin.EditorCore.PaneVisibility.RenderOnly)
        {
            // In render-only view, the keyboard goes to the outline tree when that is the active
            // rendered view, otherwise to the preview.
            if (RenderTreeActive) OutlineTree.Focus();
            else PreviewWebView.Focus();
        }
        else if (visibility == ZalnoLin.EditorCore.PaneVisibility.SourceOnly)
        {
            Editor.Focus();
        }
    }

    // Collapsing a Star column to zero width keeps its old proportion, so
    // switching back to the split must begin from the width actually chosen.
    private void ApplyPaneVisibility()
    {
        // With no active document, both panes are laid out.
        var visibility = activeDocument?.PaneVisibility
            ?? ZalnoLin.EditorCore.PaneVisibility.Both;
        var both = visibility == ZalnoLin.EditorCore.PaneVisibility.Both;
        var sourceShown = visibility != ZalnoLin.EditorCore.PaneVisibility.RenderOnly;
        var renderShown = visibility != ZalnoLin.EditorCore.PaneVisibility.SourceOnly;

        // Ask first, while the column still reports a real width: once it is
        // collapsed the desired pixel count is no longer recoverable, and
        // reopening at half the window would be the only available answer.
        if (SourcePaneGrid.Visibility == Visibility.Visible
            && RenderPaneGrid.Visibility == Visibility.Visible
            && visibility != ZalnoLin.EditorCore.PaneVisibility.Both
            && EditorColumn.ActualWidth > 0d)
            editorPaneWidth = Math.Max(PaneMinWidth, EditorColumn.ActualWidth);

        // The resulting columns are as follows. For Both, the editor gets editorPaneWidth pixels,
        // the preview takes the rest and the splitter takes 6. For SourceOnly, the editor fills
        // the row and the preview is 0. For RenderOnly, the editor is 0 and the preview fills the
        // row. MinWidth drops to 0 on hidden columns so they can actually reach zero.
        SourcePaneGrid.Visibility = sourceShown ? Visibility.Visible : Visibility.Collapsed;
        RenderPaneGrid.Visibility = renderShown ? Visibility.Visible : Visibility.Collapsed;
        PaneSplitter.Visibility = both ? Visibility.Visible : Visibility.Collapsed;
        SplitterColumn.Width = new GridLength(both ? 6 : 0);
        EditorColumn.MinWidth = sourceShown ? PaneMinWidth : 0;
        PreviewColumn.MinWidth = renderShown ? PaneMinWidth : 0;
        EditorColumn.Width = !sourceShown ? new GridLength(0)
            : renderShown ? new GridLength(editorPaneWidth)
            : new GridLength(1, GridUnitType.Star);
        PreviewColumn.Width = renderShown ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

        // Focus cannot remain on a control that is being hidden.
        if (!renderShown) RenderPane_FocusChanged(false);

        // Raised so the picker update below does not call SetPaneVisibility a second time.
        syncingPanesPicker = true;
        PanesPicker.SelectedItem = PaneOption(visibility);
        syncingPanesPicker = false;
    }

    // Brings the source editor back when only the rendered pane is shown.
    private void RevealSourcePane()
    {
        // Only render-only view changes, and it goes back to both panes. Source-only view and both
        // panes are left as they are.
        if (activeDocument is { PaneVisibility: ZalnoLin.EditorCore.PaneVisibility.RenderOnly })
            SetPaneVisibility(ZalnoLin.EditorCore.PaneVisibility.Both);
    }

    /// <summary>
    /// Returns the live editor width, clamped to PaneMinWidth, while both panes show and the column
    /// has been laid out. Otherwise it returns the width remembered by ApplyPaneVisibility.
    /// </summary>
    private double CurrentEditorPaneWidth()
    {
        return SourcePaneGrid.Visibility == Visibility.Visible
               && RenderPaneGrid.Visibility == Visibility.Visible
               && EditorColumn.ActualWidth > 0
            ? Math.Max(PaneMinWidth, EditorColumn.ActualWidth)
            : editorPaneWidth;
    }

    private void SettingsTabOrderPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSettingsPanel || SettingsTabOrderPicker.SelectedItem is not TabNavigationOrderOption option) return;

        // Ends any cycle in progress; the new order applies from the next one.
        tabNavigationOrder = option.Value;
        // Committing here promotes whatever document the walk stopped on, before the new order
        // takes effect.
        CommitDocumentCycle();
    }

    private void SettingsSessionAutosavePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSettingsPanel || SettingsSessionAutosavePicker.SelectedItem is not SessionAutosaveOption option) return;

        // 0 seconds means autosave is off. The status text reports which case applied.
        sessionAutosaveSeconds = option.Seconds;
        ApplySessionAutosaveInterval();
        StatusText.Text = sessionAutosaveSeconds > 0
            ? $"Session autosave: {option.Label.ToLowerInvariant()}."
            : "Session autosave off; the stored session was discarded.";
    }

    /// <summary>
    /// Every checkbox is read on any click, so one handler serves all three. IsChecked == true
    /// treats an unset state as off.
    /// </summary>
    private void SettingsEditorOption_Click(object sender, RoutedEventArgs e)
    {
        if (syncingSettingsPanel) return;

        Editor.WordWrap = SettingsWrapCheckBox.IsChecked == true;
        Editor.ShowLineNumbers = SettingsLineNumbersCheckBox.IsChecked == true;
        Editor.TextArea.Options.HighlightCurrentLine = SettingsCurrentLineCheckBox.IsChecked == true;
        UpdateEditorDisplayButtons();
    }

    private void SettingsZoomOutButton_Click(object sender, RoutedEventArgs e) => AdjustEditorZoom(-EditorZoomStep);

    /// <summary>
    /// Reset sets the zoom to 1, which is 100%. The other two buttons step by EditorZoomStep in
    /// either direction.
    /// </summary>
    private void SettingsZoomResetButton_Click(object sender, RoutedEventArgs e) => SetEditorZoom(1);

    private void SettingsZoomInButton_Click(object sender, RoutedEventArgs e) => AdjustEditorZoom(EditorZoomStep);

    private async void CloseTabButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // prevent tab selection
        // The close button carries its document in Tag; a button without one closes nothing.
        if (sender is Button button && button.Tag is EditorTabDocument doc) await CloseDocumentAsync(doc);
    }

    private void DocumentTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // isSwitchingDocuments is checked so that selection changes made by the switching code
        // itself do not re-enter SwitchToDocument. A user's tab click ends any recency walk first,
        // so it counts as an ordinary activation.
        if (!isSwitchingDocuments && DocumentTabs.SelectedItem is EditorTabDocument doc)
        {
            CommitDocumentCycle();
            SwitchToDocument(doc, true);
        }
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
        // The dialog starts in the folder of the file currently shown, if there is one.
        if (currentFilePath is not null) dialog.InitialDirectory = Path.GetDirectoryName(currentFilePath);
        if (dialog.ShowDialog(this) != true) return;

        EditorTabDocument? selected = null;
        // Files are added one by one without switching. selected ends up as the last file that
        // actually opened, so a null result keeps the previous one. For example, picking a, b and
        // c where c fails shows b. Only that document is switched to at the end.
        foreach (var path in dialog.FileNames)
        {
            var document = await AddFileDocumentAsync(path, false, false);
            selected = document ?? selected;
        }
        if (selected is not null) SwitchToDocument(selected, true);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveFileAsync(false);
    }

    private Task<bool> SaveFileAsync(bool saveAs)
    {
        // Without an active document, it reports false and shows no dialog.
        return activeDocument is null ? Task.FromResult(false) : SaveFileAsync(activeDocument, saveAs);
    }

    private async Task<bool> SaveFileAsync(EditorTabDocument document, bool saveAs, bool updateSession = true)
    {
        // A path is asked for when Save As is chosen or the document has never been saved.
        var targetPath = saveAs ? null : document.FilePath;
        if (targetPath is null)
        {
            // An untitled document suggests the extension for its mode. A saved one keeps its own
            // extension, so Save As starts from the same type.
            var suggestedExtension = document.FilePath is null
                ? SuggestedExtension(document.Mode) : Path.GetExtension(document.FilePath);
            var dialog = new SaveFileDialog
            {
                Title = "Save from TextuLite",
                AddExtension = true,
                FileName = document.FilePath is null
                    ? document.UntitledName ?? "Untitled" : Path.GetFileName(document.FilePath),
                DefaultExt = suggestedExtension,
                Filter = string.Join("|", SaveFilters.Select(filter => $"{filter.Label}|{filter.Pattern}")),
                FilterIndex = SaveFilterIndex(suggestedExtension)
            };
            // Cancelling returns false with nothing written and the document unchanged.
            if (dialog.ShowDialog(this) != true) return false;
            targetPath = dialog.FileName;
        }

        try
        {
            var detokenized = document.DetokenizedText();
            // Embedded image tokens are expanded back into their data before writing. If any
            // cannot be resolved, nothing is written and the document keeps its dirty state.
            if (detokenized.UnresolvedTokenCount > 0)
            {
                StatusText.Text = $"Could not save: {detokenized.UnresolvedTokenCount} embedded image token(s) are unresolved.";
                return false;
            }

            await WriteTextAtomicallyAsync(targetPath, detokenized.Text);
            // The path is updated only after the write succeeds, so a failed Save As leaves the
            // old path in place.
            document.FilePath = Path.GetFullPath(targetPath);
            // Sidecar entries no longer referenced by the editor text are dropped now that the
            // file is written.
            document.DataUriSidecar = ZalnoLin.Mhtml.DataUriTokenization.Prune(
                document.Document.Text, document.DataUriSidecar);
            // Marks the current undo position as the saved state, then clears the dirty flag to
            // match.
            document.Document.UndoStack.MarkAsOriginalFile();
            document.IsDirty = false;
            // Record the file as just written, so a later focus check does
            // not offer to reload content this window wrote itself.
            document.NoteDiskState();
            sessionDirty = true;
            if (document == activeDocument)
            {
                UpdateWindowTitle();
                UpdatePathPanel(document);
            }
            StatusText.Text = $"Saved {Path.GetFileName(document.FilePath)}";
            // A document in Auto mode is re-rendered because a new extension can change the mode
            // it resolves to.
            if (document == activeDocument && document.Mode == RenderMode.Auto) ScheduleUpdate();

            // With updateSession false, the session is not written here, though sessionDirty is
            // still set above.
            if (updateSession) SaveDocumentSession(false);
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not save file: {ex.Message}";
            return false;
        }
    }

    private void UpdateWindowTitle()
    {
        var title = activeDocument?.Title ?? "No Document";
        // The marker comes from the window-level isDirty field, not from the document's own flag.
        Title = $"TextuLite for Windows — {title}{(isDirty ? " *" : "")}";
    }

    private static RenderMode ResolveRenderMode(RenderMode selectedMode, string? filePath)
    {
        // Explicit modes, and Auto without a path, pass through unchanged; only Auto with a path
        // asks FileTypes.
        return selectedMode == RenderMode.Auto && filePath is not null ? ZalnoLin.EditorCore.FileTypes.ModeFor(filePath) : selectedMode;
    }

    /// <summary>
    /// Any mode not listed, including Auto, suggests ".txt".
    /// </summary>
    private static string SuggestedExtension(RenderMode mode) => mode switch
    {
        RenderMode.Json => ".json",
        RenderMode.Xml => ".xml",
        RenderMode.Yaml => ".yaml",
        RenderMode.Markdown => ".md",
        RenderMode.Mermaid => ".mmd",
        RenderMode.Svg => ".svg",
        RenderMode.Html => ".html",
        RenderMode.Eml => ".eml",
        RenderMode.Php => ".php",
        _ => ".txt"
    };

    // Pre-selects the dialog entry matching the path's own extension so
    // the panel's type and any browsing filter agree; `.html` alone would
    // relabel a `.htm` document.
    private static int SaveFilterIndex(string extension)
    {
        // Example: ".HTM" becomes "*.htm" and matches the filter whose semicolon-separated
        // patterns contain it. An extension that matches no pattern selects the last filter.
        var wanted = "*" + extension.ToLowerInvariant();
        var index = Array.FindIndex(SaveFilters, filter =>
            filter.Pattern.Split(';').Contains(wanted));
        // One is added because the dialog's FilterIndex counts from 1, so the first filter is
        // index 1.
        return (index < 0 ? SaveFilters.Length - 1 : index) + 1;
    }

    private static string ApplicationVersion
    {
        get
        {
            // Prefers the informational version with any build metadata after '+' removed, so
            // "1.2.3+abc" gives "1.2.3". Otherwise it uses the assembly version to three parts, or
            // "Unknown" when neither is available.
            var assembly = Assembly.GetEntryAssembly();
            var information = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(information)) return information.Split('+')[0];
            return assembly?.GetName().Version?.ToString(3) ?? "Unknown";
        }
    }
}

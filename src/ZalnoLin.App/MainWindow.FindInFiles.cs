/*
 * Runs the Find in Files panel: it restores the saved scope settings, shows and hides the panel,
 * and mirrors the search fields into the controls and back. StartFindInFilesSearch snapshots the
 * options and open-tab texts on the UI thread, then hands them to FindInFilesEngine.Run on a
 * worker thread. Each progress report is marshalled back through the dispatcher into
 * ApplyFindInFilesProgress, which appends file nodes and replaces the counters. A generation
 * counter, bumped on every start and cancel, lets late reports from an abandoned run be dropped.
 * Choosing a hit opens its tab or file and selects the match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ZalnoLin.EditorCore;

namespace ZalnoLin.App;

/// <summary>Find in Files: reading its settings, the panel itself, and running a search off the UI
/// thread and folding its results in as they arrive.</summary>
public partial class MainWindow
{
    /// <summary>Restores the search folder and filters from the saved settings.</summary>
    void LoadFindInFilesSettings(AppSettings settings)
    {
        // The folder may come back null; OpenFindInFiles then defaults it to the open file's
        // folder.
        findInFilesFolder = settings.FindInFilesFolder;
        findInFilesFilters = new FindInFilesFilters
        {
            Recursive = settings.FindInFilesRecursive,
            IncludeHidden = settings.FindInFilesIncludeHidden,
            TypeFilter = settings.FindInFilesTypeFilter,
            TypePatterns = settings.FindInFilesTypePatterns,
            ExcludePatterns = settings.FindInFilesExcludePatterns
        };
    }

    /// <summary>Shows the panel, pre-filling the search term from the selection (single-line only — a
    /// multi-line or absent selection keeps whatever is already in the box) and defaulting the folder to
    /// the open file's folder while none is chosen.</summary>
    void OpenFindInFiles()
    {
        RevealSourcePane();
        if (FindPanel.Visibility == Visibility.Visible) CloseFindPanel();
        GoToLinePanel.Visibility = Visibility.Collapsed;
        // ItemsSource is bound once to the node collection, which later searches clear and refill,
        // so the tree follows without rebinding.
        if (!findInFilesResultsBound)
        {
            FindInFilesResults.ItemsSource = findInFilesNodes;
            findInFilesResultsBound = true;
        }

        // When there is no usable selection, an empty box borrows the in-file find query; a box
        // that already has text keeps it.
        if (Editor.SelectionLength > 0 && !Editor.SelectedText.Contains('\n'))
            FindInFilesQueryBox.Text = Editor.SelectedText;
        else if (FindInFilesQueryBox.Text.Length == 0 && FindQueryTextBox.Text.Length > 0)
            FindInFilesQueryBox.Text = FindQueryTextBox.Text;

        // The default is taken only while no folder is set, so later opens keep the chosen folder
        // even when another file is active.
        if (findInFilesFolder is null && currentFilePath is not null)
            findInFilesFolder = Path.GetDirectoryName(currentFilePath);

        SyncFindInFilesControls();
        FindInFilesPanel.Visibility = Visibility.Visible;
        // Focus and select-all are deferred to Input priority because the box has only just been
        // made visible, and a collapsed element cannot take focus.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            FindInFilesQueryBox.Focus();
            FindInFilesQueryBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Hides the panel, keeping the query, scope, options and results so reopening restores them.
    /// Focus returns to the editor only when the panel itself had it.</summary>
    void CloseFindInFiles()
    {
        if (FindInFilesPanel.Visibility != Visibility.Visible) return;
        // Focus is read before collapsing, since hiding the panel moves focus out and
        // IsKeyboardFocusWithin would no longer tell whether it was there.
        var hadFocus = FindInFilesPanel.IsKeyboardFocusWithin;
        FindInFilesPanel.Visibility = Visibility.Collapsed;
        if (hadFocus) Editor.Focus();
    }

    /// <summary>
    /// Pushes the fields into the controls; ReadFindInFilesFilters is the reverse for the filter
    /// settings.
    /// </summary>
    void SyncFindInFilesControls()
    {
        FindInFilesTabsRadio.IsChecked = findInFilesScope == FindInFilesScope.OpenTabs;
        FindInFilesFolderRadio.IsChecked = findInFilesScope == FindInFilesScope.Folder;
        FindInFilesFolderControls.Visibility = findInFilesScope == FindInFilesScope.Folder
            ? Visibility.Visible : Visibility.Collapsed;
        FindInFilesFolderText.Text = findInFilesFolder ?? "No folder chosen";
        FindInFilesFolderText.ToolTip = findInFilesFolder;
        FindInFilesRecursiveCheck.IsChecked = findInFilesFilters.Recursive;
        FindInFilesHiddenCheck.IsChecked = findInFilesFilters.IncludeHidden;
        // The cast round-trips only while the enum's numeric values equal the picker indices that
        // ReadFindInFilesFilters maps back (1 AllFiles, 2 Patterns, anything else SupportedText).
        FindInFilesTypePicker.SelectedIndex = (int)findInFilesFilters.TypeFilter;
        FindInFilesTypesBox.Text = findInFilesFilters.TypePatterns;
        FindInFilesTypesBox.Visibility = findInFilesFilters.TypeFilter == FindInFilesTypeFilter.Patterns
            ? Visibility.Visible : Visibility.Collapsed;
        FindInFilesExcludeBox.Text = findInFilesFilters.ExcludePatterns;
        // The accents option is disabled while regex is on, the same rule
        // FindInFilesRegexCheck_Click applies on each click.
        FindInFilesAccentsCheck.IsEnabled = FindInFilesRegexCheck.IsChecked != true;
        UpdateFindInFilesStatus();
    }

    void ReadFindInFilesFilters()
    {
        // The with-expression copies the record, so members not listed keep their values; a picker
        // index of -1 or 0 falls to SupportedText.
        findInFilesFilters = findInFilesFilters with
        {
            Recursive = FindInFilesRecursiveCheck.IsChecked == true,
            IncludeHidden = FindInFilesHiddenCheck.IsChecked == true,
            TypeFilter = FindInFilesTypePicker.SelectedIndex switch
            {
                1 => FindInFilesTypeFilter.AllFiles,
                2 => FindInFilesTypeFilter.Patterns,
                _ => FindInFilesTypeFilter.SupportedText,
            },
            TypePatterns = FindInFilesTypesBox.Text,
            ExcludePatterns = FindInFilesExcludeBox.Text
        };
    }

    void StartFindInFilesSearch()
    {
        var query = FindInFilesQueryBox.Text;
        // An empty query returns before cancelling, so a running search and the current results
        // are left as they are.
        if (query.Length == 0) return;
        // The previous run is cancelled and its generation retired before the counters and nodes
        // are reset for this one.
        CancelFindInFilesSearch();
        ReadFindInFilesFilters();
        findInFilesNodes.Clear();
        findInFilesSearched = findInFilesToSearch = findInFilesTotalHits = 0;
        findInFilesTruncated = false;
        findInFilesError = null;
        findInFilesHasSearched = true;

        var options = new TextSearchOptions(
            query,
            FindInFilesRegexCheck.IsChecked == true,
            FindInFilesCaseCheck.IsChecked == true,
            FindInFilesWordsCheck.IsChecked == true,
            FindInFilesAccentsCheck.IsChecked == true);
        try
        {
            // The matcher is built only to surface a bad pattern here; its result is discarded,
            // and any ArgumentException is reported as an invalid regular expression.
            FindInFilesEngine.Matcher(options);
        }
        catch (ArgumentException)
        {
            findInFilesError = "Invalid regular expression.";
            UpdateFindInFilesStatus();
            return;
        }

        // Open-tab texts are captured now on the UI thread, so the worker never reads live editor
        // documents; an unsaved tab gets an empty folder string.
        IReadOnlyList<FindInFilesDocument> open = findInFilesScope == FindInFilesScope.OpenTabs
            ? documents.Select(document => new FindInFilesDocument(
                document.Id, document.Title, document.FilePath is null ? "" : Path.GetDirectoryName(document.FilePath) ?? "", document.Document.Text)).ToList()
            : Array.Empty<FindInFilesDocument>();
        if (findInFilesScope == FindInFilesScope.Folder)
        {
            // This returns after the nodes were cleared and findInFilesHasSearched set, so the
            // status line shows only the error.
            if (findInFilesFolder is null || !Directory.Exists(findInFilesFolder))
            {
                findInFilesError = "Choose a folder to search.";
                UpdateFindInFilesStatus();
                return;
            }
            // Settings are saved only for folder searches, after the folder has been checked to
            // exist.
            SaveWindowSettings();
        }

        var request = new FindInFilesRequest(options, findInFilesScope, findInFilesFilters, findInFilesFolder, open);
        // The token source is also held in a local, so the worker keeps its own token even after
        // the field is cleared or replaced.
        var cancellation = new CancellationTokenSource();
        findInFilesCancellation = cancellation;
        // Example: run 5 is running and the user starts again; the cancel makes the counter 6 and
        // this line makes it 7, so run 5's reports compare 5 with 7 and are ignored.
        var generation = ++findInFilesGeneration;
        findInFilesSearching = true;
        UpdateFindInFilesStatus();
        _ = Task.Run(() =>
        {
            try
            {
                // Reports are posted with BeginInvoke, so the node collection and counters are
                // touched only on the UI thread.
                FindInFilesEngine.Run(request, progress => Dispatcher.BeginInvoke(() => ApplyFindInFilesProgress(generation, progress)), cancellation.Token);
            }
            catch (Exception error)
            {
                _ = Dispatcher.BeginInvoke(() =>
                {
                    // A run that was cancelled before it threw has a stale generation, so its
                    // failure is not shown.
                    if (generation != findInFilesGeneration) return;
                    findInFilesSearching = false;
                    findInFilesError = "Search failed: " + error.Message;
                    UpdateFindInFilesStatus();
                });
            }
        });
    }

    void ApplyFindInFilesProgress(int generation, FindInFilesProgress progress)
    {
        if (generation != findInFilesGeneration) return;
        // Each report's results are appended, while its counts replace the earlier ones rather
        // than adding to them.
        foreach (var file in progress.Results) findInFilesNodes.Add(new FindInFilesFileNode(file));
        findInFilesSearched = progress.FilesSearched;
        findInFilesToSearch = progress.FilesToSearch;
        findInFilesTotalHits = progress.TotalHits;
        findInFilesTruncated = progress.Truncated;
        // Only a finished report ends the searching state and drops the token source; until then
        // the button reads Stop.
        if (progress.Finished)
        {
            findInFilesSearching = false;
            findInFilesCancellation = null;
        }
        UpdateFindInFilesStatus();
    }

    void CancelFindInFilesSearch()
    {
        findInFilesCancellation?.Cancel();
        findInFilesCancellation = null;
        findInFilesGeneration++;   // this run's results stop applying even if its worker had almost finished
        // The status is refreshed only when a search was running; otherwise the text already
        // matches.
        if (findInFilesSearching)
        {
            findInFilesSearching = false;
            UpdateFindInFilesStatus();
        }
    }

    void UpdateFindInFilesStatus()
    {
        FindInFilesSearchButton.Content = findInFilesSearching ? "Stop" : "Search";
        FindInFilesCollapseButton.Visibility = findInFilesNodes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The label uses the same test as FindInFilesCollapseButton_Click: any expanded node means
        // the next click collapses all.
        FindInFilesCollapseButton.Content = findInFilesNodes.Any(node => node.IsExpanded)
            ? "Collapse All" : "Expand All";
        // The resource reference keeps the normal colour following the theme brush; an error sets
        // a fixed brush in its place.
        if (findInFilesError is null) FindInFilesStatusText.SetResourceReference(TextBlock.ForegroundProperty, "AppForegroundBrush");
        else FindInFilesStatusText.Foreground = Brushes.IndianRed;
        FindInFilesStatusText.Text = FindInFilesStatusLine();
    }

    string FindInFilesStatusLine()
    {
        // Precedence: an error wins, then the hints shown before any search has run, then the
        // counts.
        if (findInFilesError is not null) return findInFilesError;
        if (!findInFilesHasSearched) return FindInFilesQueryBox.Text.Length == 0 ? "Enter a search term." : "Press Enter to search.";
        var tabs = findInFilesScope == FindInFilesScope.OpenTabs;
        var files = findInFilesNodes.Count;
        var matches = findInFilesTotalHits == 1 ? "match" : "matches";
        var unit = tabs ? "tabs" : "files";
        var found = tabs ? (files == 1 ? "tab" : "tabs") : (files == 1 ? "file" : "files");
        // Example: 3 hits in one file with 40 of 120 files done gives "3 matches in 1 file ·
        // searching 40 of 120 files…", and once finished "3 matches in 1 file · 120 files
        // searched".
        var text = $"{findInFilesTotalHits} {matches} in {files} {found}";
        text += findInFilesSearching ? $" · searching {findInFilesSearched} of {findInFilesToSearch} {unit}…"
            : $" · {findInFilesSearched} {unit} searched";
        if (findInFilesTruncated) text += " · stopped at 20000 matches";
        return text;
    }

    void FindInFilesSearchButton_Click(object sender, RoutedEventArgs e)
    {
        // One button serves both actions, its label set by UpdateFindInFilesStatus from the same
        // flag.
        if (findInFilesSearching) CancelFindInFilesSearch();
        else StartFindInFilesSearch();
    }

    void FindInFilesQueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter key goes no further once the search starts.
        e.Handled = true;
        StartFindInFilesSearch();
    }

    void FindInFilesCloseButton_Click(object sender, RoutedEventArgs e) => CloseFindInFiles();

    void FindInFilesRegexCheck_Click(object sender, RoutedEventArgs e)
        => FindInFilesAccentsCheck.IsEnabled = FindInFilesRegexCheck.IsChecked != true;

    void FindInFilesScope_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events raised before the window has loaded are ignored, so the scope field keeps
        // the value that SyncFindInFilesControls will show.
        if (!IsLoaded) return;
        // Changing scope neither saves settings nor restarts a search; it takes effect on the next
        // search.
        findInFilesScope = FindInFilesFolderRadio.IsChecked == true ? FindInFilesScope.Folder : FindInFilesScope.OpenTabs;
        FindInFilesFolderControls.Visibility = findInFilesScope == FindInFilesScope.Folder
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void FindInFilesTypePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Index 2 is Patterns in ReadFindInFilesFilters, the only type filter using patterns.
        FindInFilesTypesBox.Visibility = FindInFilesTypePicker.SelectedIndex == 2
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void FindInFilesChooseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Search Folder" };
        // The last folder is offered as the starting point only while it still exists.
        if (findInFilesFolder is not null && Directory.Exists(findInFilesFolder))
            dialog.InitialDirectory = findInFilesFolder;
        if (dialog.ShowDialog(this) != true) return;
        findInFilesFolder = dialog.FolderName;
        FindInFilesFolderText.Text = findInFilesFolder;
        FindInFilesFolderText.ToolTip = findInFilesFolder;
        // The filter fields are refreshed from the controls before the settings are saved.
        ReadFindInFilesFilters();
        SaveWindowSettings();
    }

    void FindInFilesCollapseButton_Click(object sender, RoutedEventArgs e)
    {
        // Expands all when every file is collapsed, otherwise collapses all.
        var expand = !findInFilesNodes.Any(node => node.IsExpanded);
        foreach (var node in findInFilesNodes) node.IsExpanded = expand;
        UpdateFindInFilesStatus();
    }

    void FindInFilesResults_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // A click on an expander only toggles it, and only hit nodes open; clicks on file nodes do
        // nothing here.
        if (FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(source) is not null) return;
        if (FindAncestor<TreeViewItem>(source)?.DataContext is FindInFilesHitNode node) _ = OpenFindInFilesHitAsync(node);
    }

    void FindInFilesResults_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter on a file node is left unhandled, so the tree's own key handling still applies.
        if (FindInFilesResults.SelectedItem is not FindInFilesHitNode node) return;
        e.Handled = true;
        _ = OpenFindInFilesHitAsync(node);
    }

    async Task OpenFindInFilesHitAsync(FindInFilesHitNode node)
    {
        var file = node.File.Result;
        var hit = node.Hit;
        EditorTabDocument? document;
        // Hits from an open-tab search carry a document id; folder hits carry a file path instead.
        if (file.DocumentId is { } id)
        {
            document = documents.FirstOrDefault(candidate => candidate.Id == id);
            if (document is null)
            {   // Closed or discarded since the search.
                StatusText.Text = "That tab has been closed.";
                return;
            }
            SwitchToDocument(document, refresh: true);
        }
        else
        {
            if (file.FilePath is not { } path) return;
            if (!File.Exists(path))
            {   // Deleted or renamed since the search.
                StatusText.Text = "File not found: " + path;
                return;
            }
            document = await AddFileDocumentAsync(path, select: true);
            if (document is null) return;   // The open was cancelled.
        }
        RevealSourcePane();
        // Let the source pane lay out before selecting in it.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        if (!ReferenceEquals(activeDocument, document)) return;   // Another tab was activated meanwhile.

        // The hit's line, column and length are turned into an offset in the text as it is now,
        // which may have been edited since the search.
        var (start, length) = FindInFilesEngine.RangeInText(Editor.Document.Text, hit.Line, hit.Column, hit.Length);
        Editor.Select(start, length);
        // Scrolls to the line holding the start of the match, so the selection is in view before
        // the editor takes focus.
        Editor.ScrollToLine(Editor.Document.GetLineByOffset(start).LineNumber);
        Editor.Focus();
    }
}

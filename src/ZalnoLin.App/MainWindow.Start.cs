using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ZalnoLin.App.Services;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;
using ZalnoLin.Mhtml;

namespace ZalnoLin.App;

/// <summary>The window's state, its option lists, and what runs at start and at exit.</summary>
public partial class MainWindow
{
    private sealed partial record PaneVisibilityOption(PaneVisibility Value, string Label, string SettingsLabel)
    {
        public override string ToString() => Label;
    }

    private sealed record RenderModeOption(RenderMode Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record RenderThemeOption(RenderTheme Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record TabNavigationOrderOption(TabNavigationOrder Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record SessionAutosaveOption(int Seconds, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>Neither pane is narrowed below this many pixels while both are shown.</summary>
    private const double PaneMinWidth = 200;

    /// <summary>One zoom step of the editor font, as a fraction of its normal size.</summary>
    private const double EditorZoomStep = 0.1;

    /// <summary>Files larger than this are not read whole to test for a Word package.</summary>
    private const long WordSniffByteLimit = 256L * 1024 * 1024;

    /// <summary>[0], both panes, is the fallback for a value with no option.</summary>
    private static readonly PaneVisibilityOption[] PaneVisibilityOptions =
    [
        new(PaneVisibility.Both, "Both", "Both panes"),
        new(PaneVisibility.RenderOnly, "Render", "Render only"),
        new(PaneVisibility.SourceOnly, "Source", "Source only"),
    ];

    /// <summary>[0], Auto, is the fallback for a mode with no option.</summary>
    private static readonly RenderModeOption[] RenderModes =
    [
        new(RenderMode.Auto, "Auto"),
        new(RenderMode.Plain, "Plain text"),
        new(RenderMode.Markdown, "Markdown"),
        new(RenderMode.Mermaid, "Mermaid"),
        new(RenderMode.Html, "HTML"),
        new(RenderMode.Svg, "SVG"),
        new(RenderMode.Json, "JSON"),
        new(RenderMode.Xml, "XML"),
        new(RenderMode.Yaml, "YAML"),
        new(RenderMode.Php, "PHP"),
        new(RenderMode.Eml, "Email"),
        new(RenderMode.Ascii, "Readable strings"),
    ];

    /// <summary>ThemePicker and SettingsThemePicker share these instances.</summary>
    private static readonly RenderThemeOption[] RenderThemes =
    [
        new(RenderTheme.System, "System theme"),
        new(RenderTheme.Light, "Light"),
        new(RenderTheme.Dark, "Dark"),
    ];

    /// <summary>One entry for every TabNavigationOrder value.</summary>
    private static readonly TabNavigationOrderOption[] TabNavigationOrders =
    [
        new(TabNavigationOrder.LeftToRight, "Tab-strip order"),
        new(TabNavigationOrder.MostRecentlyUsed, "Most recently used"),
    ];

    /// <summary>Zero seconds is off; [2] is the fallback for a period with no option.</summary>
    private static readonly SessionAutosaveOption[] SessionAutosaveOptions =
    [
        new(0, "Off"),
        new(10, "Every 10 seconds"),
        new(30, "Every 30 seconds"),
        new(60, "Every minute"),
        new(300, "Every 5 minutes"),
    ];

    /// <summary>Save dialog filters; patterns are separated by ';', and the last entry takes any
    /// extension no other lists.</summary>
    private static readonly (string Label, string Pattern)[] SaveFilters =
    [
        ("Text", "*.txt"),
        ("Markdown", "*.md;*.markdown"),
        ("Mermaid", "*.mmd;*.mermaid"),
        ("HTML", "*.html;*.htm"),
        ("SVG", "*.svg"),
        ("JSON", "*.json;*.jsonc"),
        ("XML", "*.xml"),
        ("YAML", "*.yaml;*.yml"),
        ("PHP", "*.php;*.php3;*.php4;*.php5;*.php7;*.php8;*.phtml;*.phps"),
        ("Email messages", "*.eml"),
        ("All files", "*.*"),
    ];

    // Documents and tabs
    private readonly ObservableCollection<EditorTabDocument> documents = new();
    private EditorTabDocument? activeDocument;
    private readonly List<Guid> documentMruOrder = new();
    private List<EditorTabDocument>? mruCycle;
    private int mruCycleIndex;
    private bool isCyclingDocuments;
    private bool isSwitchingDocuments;
    private bool isLoadingFile;
    private bool selectorsReady;
    private bool isCheckingExternalChange;
    private readonly List<string> recentlyClosedFiles = new();
    private TabNavigationOrder tabNavigationOrder;
    private readonly string? startupFilePath;

    private string? currentFilePath => activeDocument?.FilePath;
    private bool isDirty => activeDocument?.IsDirty == true;

    // Settings
    private readonly AppSettings settings;
    private bool syncingSettingsPanel;
    private bool syncingPanesPicker;
    private double editorZoom = 1;
    private int sessionAutosaveSeconds;
    private PaneVisibility markdownOpenPanes;
    private PaneVisibility htmlOpenPanes;
    private PaneVisibility svgOpenPanes;
    private PaneVisibility mermaidOpenPanes;
    private double editorPaneWidth = PaneMinWidth;
    private bool copySpecialMultiVariant;

    // Session and closing
    private bool sessionDirty;
    private bool sessionClearedByLastClose;
    private bool allowClose;
    private readonly DispatcherTimer updateTimer;
    private readonly DispatcherTimer sessionTimer;

    // Render pane
    private DispatcherTimer? renderTypingIdleTimer;
    private DispatcherTimer? storedHtmlResyncTimer;
    private RenderMode activeRenderedMode;
    private bool previewReady;
    private bool renderCaretInstalled;
    private bool renderPaneHasFocus;
    private bool previewSettled;
    private string? selectionScriptId;
    private string? alignmentScriptId;
    private string? caretScriptId;
    private RenderPaneMode renderPaneMode;
    private ExternalCaretRenderer? externalCaretRenderer;
    private string? storedHtmlResyncSource;
    private string? renderedPaneSource;
    private string? lastRequestedRenderSource;
    private RenderMode? lastRequestedRenderMode;
    private string? loadedPreviewSource;
    private string? displayedPreviewHtml;
    private RenderTypingRun? renderTypingRun;
    private RenderTypingRun? openFormatRun;
    private int? renderRestoredCaret;
    private int loadedPreviewRevision = -1;
    private int editorTextRevision;
    private string? cachedEditorText;
    private RenderSourceExpansion? cachedExpansion;
    private int cachedExpansionRevision;
    private RenderPaneMode cachedExpansionMode;

    // Outline
    private List<OutlineNode> outlineNodes = new();
    private readonly HashSet<string> collapsedOutlineKeys = new(StringComparer.Ordinal);
    private PendingOutlineReveal? pendingOutlineReveal;

    // Find in files
    private string? findInFilesFolder;
    private FindInFilesFilters findInFilesFilters = new();
    private FindInFilesScope findInFilesScope;
    private bool findInFilesResultsBound;
    private bool findInFilesTruncated;
    private bool findInFilesHasSearched;
    private bool findInFilesSearching;
    private readonly ObservableCollection<FindInFilesFileNode> findInFilesNodes = new();
    private int findInFilesSearched;
    private int findInFilesToSearch;
    private int findInFilesTotalHits;
    private int findInFilesGeneration;
    private string? findInFilesError;
    private CancellationTokenSource? findInFilesCancellation;

    /// <summary>The engine's ABI, or why it could not be asked.</summary>
    private static string EngineVersion
    {
        get
        {
            try
            {
                return $"engine ABI {SwiftEngine.AbiVersion}";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                           or BadImageFormatException or InvalidOperationException)
            {
                return "engine unavailable: " + ex.Message;
            }
        }
    }

    /// <summary>The application version and the engine's, as the help and settings show them.</summary>
    private static string VersionSummary => $"{ApplicationVersion} ({EngineVersion})";

    /// <param name="startupFilePath">The file named on the command line, opened first.</param>
    public MainWindow(string? startupFilePath = null)
    {
        this.startupFilePath = startupFilePath;

        // The timers exist before any handler that starts them can run.
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        updateTimer.Tick += UpdateTimer_Tick;
        sessionTimer = new DispatcherTimer();
        sessionTimer.Tick += SessionTimer_Tick;

        InitializeLayout();
        WireLayoutEvents();

        ModePicker.ItemsSource = RenderModes;
        ThemePicker.ItemsSource = RenderThemes;
        SettingsThemePicker.ItemsSource = RenderThemes;
        PanesPicker.ItemsSource = PaneVisibilityOptions;
        foreach (var picker in OpenPanesPickers) picker.ItemsSource = PaneVisibilityOptions;
        SettingsTabOrderPicker.ItemsSource = TabNavigationOrders;
        SettingsSessionAutosavePicker.ItemsSource = SessionAutosaveOptions;
        DocumentTabs.ItemsSource = documents;

        settings = AppSettingsStore.Load();
        ThemePicker.SelectedItem = RenderThemes.FirstOrDefault(option => option.Value == settings.Theme)
            ?? RenderThemes[0];
        Editor.WordWrap = settings.WordWrap;
        Editor.ShowLineNumbers = settings.ShowLineNumbers;
        Editor.TextArea.Options.HighlightCurrentLine = settings.HighlightCurrentLine;
        // Also brings the display buttons in line with the options above.
        SetEditorZoom(settings.EditorZoom);
        tabNavigationOrder = settings.TabNavigationOrder;
        sessionAutosaveSeconds = settings.SessionAutosaveSeconds;
        markdownOpenPanes = PaneVisibilityCycle.Validated(settings.MarkdownOpenPanes);
        htmlOpenPanes = PaneVisibilityCycle.Validated(settings.HtmlOpenPanes);
        svgOpenPanes = PaneVisibilityCycle.Validated(settings.SvgOpenPanes);
        mermaidOpenPanes = PaneVisibilityCycle.Validated(settings.MermaidOpenPanes);
        editorPaneWidth = Math.Max(PaneMinWidth, settings.EditorPaneWidth);
        copySpecialMultiVariant = settings.CopySpecialMultiVariant;
        LoadFindInFilesSettings(settings);
        ApplySessionAutosaveInterval();

        // The starter tab; the session restore on Loaded replaces it when it restores any tab or
        // opens the startup file.
        var starter = CreateDocument(string.Empty);
        documents.Add(starter);
        SwitchToDocument(starter, false);
        selectorsReady = true;

        // Draws the rendered pane's caret position in the source.
        externalCaretRenderer = new ExternalCaretRenderer(Editor.TextArea.TextView);
        Editor.TextArea.TextView.BackgroundRenderers.Add(externalCaretRenderer);

        Activated += MainWindow_Activated;
        Closing += MainWindow_Closing;
        Loaded += MainWindow_Loaded;

        AboutVersionText.Text = "ZalnoLin " + ApplicationVersion;
        AboutEngineVersionText.Text = "Engine: " + EngineVersion;
        EngineVersionText.Text = EngineVersion;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializePreviewAsync();
        await RestoreDocumentSessionAsync();
        // The restore switches tabs without rendering, so the shown tab renders here.
        await RefreshFromEditorAsync(force: true);
        Editor.Focus();
    }

    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (!allowClose)
        {
            // Asking may need a save dialog, so this close is cancelled and repeated once the
            // unsaved tabs are settled.
            e.Cancel = true;
            if (!await ConfirmCloseAsync()) return;
            allowClose = true;
            // Close cannot be called while the window is already closing.
            _ = Dispatcher.BeginInvoke(Close);
            return;
        }

        updateTimer.Stop();
        sessionTimer.Stop();
        SaveWindowSettings();
        // With the last tab closed the stored session is cleared instead.
        SaveDocumentSession(false);
    }

    /// <summary>Asks about each unsaved tab; false when one was cancelled or failed to save. With
    /// session autosave on, the session keeps unsaved tabs and brings them back, so nothing is
    /// asked.</summary>
    private async Task<bool> ConfirmCloseAsync()
    {
        if (sessionAutosaveSeconds > 0) return true;
        foreach (var document in documents.Where(candidate => candidate.IsDirty).ToList())
        {
            SwitchToDocument(document, false);
            var result = ShowModalMessageBox("Save changes to " + document.Title + " before closing?", "ZalnoLin",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
            if (result == MessageBoxResult.Cancel) return false;
            if (result == MessageBoxResult.Yes && !await SaveFileAsync(document, false, updateSession: false))
                return false;
        }
        return true;
    }

    private EditorTabDocument CreateDocument(
        string text,
        string? filePath = null,
        RenderMode mode = RenderMode.Auto,
        bool isDirty = false,
        Guid? savedDocumentId = null,
        IReadOnlyDictionary<string, string>? sidecar = null,
        string? untitledName = null)
    {
        var textDocument = new TextDocument { Text = text };
        // The text it starts with is not an edit to undo. A clean tab's start is its saved state.
        textDocument.UndoStack.ClearAll();
        if (!isDirty) textDocument.UndoStack.MarkAsOriginalFile();
        return new EditorTabDocument(
            savedDocumentId ?? Guid.NewGuid(),
            textDocument,
            filePath,
            mode,
            untitledName,
            sidecar ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            IsDirty = isDirty
        };
    }

    /// <summary>Copies the editor's caret, selection and scroll position into the active tab.</summary>
    private void SaveActiveDocumentViewState()
    {
        if (activeDocument is null || !ReferenceEquals(Editor.Document, activeDocument.Document)) return;
        activeDocument.SelectionStart = Editor.SelectionStart;
        activeDocument.SelectionLength = Editor.SelectionLength;
        activeDocument.CaretOffset = Editor.CaretOffset;
        activeDocument.VerticalOffset = Editor.VerticalOffset;
        activeDocument.HorizontalOffset = Editor.HorizontalOffset;
    }

    /// <summary>Writes the window settings: written when the settings panel closes, when the Find in
    /// Files folder or filters are used, and on exit.</summary>
    private void SaveWindowSettings()
    {
        if (ThemePicker.SelectedItem is RenderThemeOption theme) settings.Theme = theme.Value;
        settings.WordWrap = Editor.WordWrap;
        settings.ShowLineNumbers = Editor.ShowLineNumbers;
        settings.HighlightCurrentLine = Editor.TextArea.Options.HighlightCurrentLine;
        settings.EditorZoom = editorZoom;
        settings.TabNavigationOrder = tabNavigationOrder;
        settings.SessionAutosaveSeconds = sessionAutosaveSeconds;
        settings.MarkdownOpenPanes = markdownOpenPanes;
        settings.HtmlOpenPanes = htmlOpenPanes;
        settings.SvgOpenPanes = svgOpenPanes;
        settings.MermaidOpenPanes = mermaidOpenPanes;
        settings.EditorPaneWidth = CurrentEditorPaneWidth();
        settings.CopySpecialMultiVariant = copySpecialMultiVariant;
        settings.FindInFilesFolder = findInFilesFolder;
        settings.FindInFilesRecursive = findInFilesFilters.Recursive;
        settings.FindInFilesIncludeHidden = findInFilesFilters.IncludeHidden;
        settings.FindInFilesTypeFilter = findInFilesFilters.TypeFilter;
        settings.FindInFilesTypePatterns = findInFilesFilters.TypePatterns;
        settings.FindInFilesExcludePatterns = findInFilesFilters.ExcludePatterns;
        if (!AppSettingsStore.Save(settings))
            StatusText.Text = "Could not save the settings to " + AppSettingsStore.FilePath + ".";
    }

    /// <summary>The page is drawn in its own window above WPF's, so it is hidden while the help or
    /// settings overlay shows, and while the outline tree takes its place.</summary>
    private void UpdatePreviewWebViewVisibility()
    {
        var covered = HelpPanel.Visibility == Visibility.Visible
            || SettingsPanel.Visibility == Visibility.Visible
            || RenderTreeActive;
        PreviewWebView.Visibility = covered ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The nearest element of type T at or above start in the visual tree, or null.</summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject? current = start;
        while (current is not null and not T)
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        return current as T;
    }
}

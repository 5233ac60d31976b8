using ZalnoLin.EditorCore;
using ZalnoLin.Interop;

namespace ZalnoLin.App;

/// <summary>
/// The window settings kept between runs: what the settings panel sets, the pane split, the Copy
/// Special choice and the Find in Files folder and filters. Loaded and saved by AppSettingsStore.
/// </summary>
internal sealed class AppSettings
{
    public RenderTheme Theme { get; set; } = RenderTheme.System;
    public bool WordWrap { get; set; } = true;
    public bool ShowLineNumbers { get; set; } = true;
    public bool HighlightCurrentLine { get; set; } = true;
    public double EditorZoom { get; set; } = 1;
    public TabNavigationOrder TabNavigationOrder { get; set; } = TabNavigationOrder.LeftToRight;
    public int SessionAutosaveSeconds { get; set; } = 30;
    public PaneVisibility MarkdownOpenPanes { get; set; } = PaneVisibility.Both;
    public PaneVisibility HtmlOpenPanes { get; set; } = PaneVisibility.Both;
    public PaneVisibility SvgOpenPanes { get; set; } = PaneVisibility.Both;
    public PaneVisibility MermaidOpenPanes { get; set; } = PaneVisibility.Both;
    public double EditorPaneWidth { get; set; } = 560;
    public bool CopySpecialMultiVariant { get; set; }

    public string? FindInFilesFolder { get; set; }
    public bool FindInFilesRecursive { get; set; } = true;
    public bool FindInFilesIncludeHidden { get; set; }
    public FindInFilesTypeFilter FindInFilesTypeFilter { get; set; } = FindInFilesTypeFilter.SupportedText;
    public string FindInFilesTypePatterns { get; set; } = "";
    public string FindInFilesExcludePatterns { get; set; } = "";
}

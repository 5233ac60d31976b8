/*
 * Builds the whole window in code. InitializeLayout sets the size and the implicit control styles,
 * then fills a DockPanel with the toolbar and tab strip at the top and the status bar at the
 * bottom, and a one-cell Grid in the remaining space that holds the side-by-side panes under the
 * help and settings overlays. Each Build method gives existing control fields their text,
 * tooltips, widths and starting visibility, then returns the element its caller places; the find,
 * go-to, Find in Files, path, render-find and ASCII bars, the outline and both overlays all start
 * collapsed. Item templates are built with FrameworkElementFactory and bind by property path to
 * tab documents, outline nodes, file and hit nodes and find snippets. Small static helpers keep
 * each step short: most return the element they were given or a new panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalnoLin.App;

/// <summary>
/// Places the controls that MainWindow.Controls.cs creates: toolbar, tab strip, the source and render panes
/// side by side, the help and settings overlays and the status bar, with the item templates of the
/// tab strip, the outline, the Find in Files tree and the rendered page's match list.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Child order matters. A DockPanel docks its children in the order they are added, and by
    /// default its last child fills what is left. The toolbar therefore sits above the tab strip,
    /// and the content grid must be added after the three docked bars.
    /// </summary>
    private void InitializeLayout()
    {
        Width = 1280;
        Height = 800;
        AllowDrop = true;
        // Stored under a string key, so styles or templates in this window can look the brush up
        // by name instead of each one naming the system brush.
        Resources["AppForegroundBrush"] = SystemColors.WindowTextBrush;
        // A style keyed by a type applies to every element of exactly that type in this window
        // that has no explicit Style. A Button style does not reach ToggleButton, CheckBox or
        // RadioButton, so each of those gets its own entry.
        Resources[typeof(Button)] = Spaced(typeof(Button), new Thickness(2), new Thickness(6, 1, 6, 1));
        Resources[typeof(ToggleButton)] = Spaced(typeof(ToggleButton), new Thickness(2), new Thickness(6, 1, 6, 1));
        // Null padding adds no Padding setter, so combo boxes and text boxes keep their template's
        // padding and only gain the margin and vertical centering.
        Resources[typeof(ComboBox)] = Spaced(typeof(ComboBox), new Thickness(2), null);
        Resources[typeof(TextBox)] = Spaced(typeof(TextBox), new Thickness(2), null);
        Resources[typeof(CheckBox)] = Spaced(typeof(CheckBox), new Thickness(4, 2, 4, 2), null);
        Resources[typeof(RadioButton)] = Spaced(typeof(RadioButton), new Thickness(4, 2, 4, 2), null);

        var root = new DockPanel();
        root.Children.Add(Docked(BuildToolbar(), Dock.Top));
        root.Children.Add(Docked(BuildTabStrip(), Dock.Top));
        root.Children.Add(Docked(BuildStatusBar(), Dock.Bottom));

        // Every child of this grid shares its single cell. Help and settings lie over the panes,
        // and Overlay also raises their Z index so they draw on top.
        var content = new Grid();
        content.Children.Add(BuildPanes());
        content.Children.Add(BuildHelpPanel());
        content.Children.Add(BuildSettingsPanel());
        root.Children.Add(content);
        Content = root;
    }

    private UIElement BuildToolbar()
    {
        Text(OpenButton, "Open", "Open file(s) (Ctrl+O)");
        Text(SaveButton, "Save", "Save (Ctrl+S); Save As is Ctrl+Shift+S");
        ModePicker.MinWidth = 110;
        ModePicker.ToolTip = "How the document renders; Auto goes by the file type";
        TransformPicker.MinWidth = 160;
        TransformPicker.ToolTip = "Transforms that fit the text, best first";
        // Items are TransformInfo objects, so the picker shows their DisplayName property instead
        // of each object's ToString result.
        TransformPicker.DisplayMemberPath = nameof(ZalnoLin.Interop.TransformInfo.DisplayName);
        Text(ApplyButton, "Apply", "Apply transform (Ctrl+Enter)");
        Text(RefreshButton, "Refresh", "Refresh render (F5)");
        Text(SnippetsButton, "Snippets", "Insert a snippet for this format");
        ThemePicker.MinWidth = 110;
        ThemePicker.ToolTip = "Render theme";
        Text(HelpButton, "Help", "Show the keyboard help (F1)");
        Text(SettingsButton, "Settings", "Open settings (Ctrl+,)");

        var bar = Row(OpenButton, SaveButton, Caption("Mode"), ModePicker, Caption("Transform"),
            TransformPicker, ApplyButton, RefreshButton, SnippetsButton, Caption("Theme"), ThemePicker);
        var right = Row(HelpButton, SettingsButton);
        // The right-hand group is docked first so it keeps its width at the right edge; the main
        // row is the last child and gets the remaining width.
        return new DockPanel { Margin = new Thickness(2), Children = { Docked(right, Dock.Right), bar } };
    }

    private UIElement BuildTabStrip()
    {
        Text(NewTabButton, "+", "New document (Ctrl+N)");
        Text(ReopenClosedButton, "Reopen", "Reopen closed file (Ctrl+Shift+T)");
        // Starts disabled; nothing in this layout enables it.
        ReopenClosedButton.IsEnabled = false;
        PanesPicker.MinWidth = 80;
        PanesPicker.ToolTip = "Panes: both, render only or source only (Ctrl+Shift+R cycles)";

        // A horizontal StackPanel lays the tabs out in one row. With vertical scrolling disabled
        // and horizontal scrolling on Auto, the strip stays one row high and scrolls sideways once
        // the tabs no longer fit.
        DocumentTabs.ItemsPanel = new ItemsPanelTemplate(Factory<StackPanel>(
            (StackPanel.OrientationProperty, Orientation.Horizontal)));
        ScrollViewer.SetHorizontalScrollBarVisibility(DocumentTabs, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(DocumentTabs, ScrollBarVisibility.Disabled);
        DocumentTabs.BorderThickness = new Thickness(0);

        // Title, a dot while unsaved, and the close button whose Tag is the tab's document.
        var item = Factory<StackPanel>((StackPanel.OrientationProperty, Orientation.Horizontal));
        var title = Factory<TextBlock>((FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(EditorTabDocument.Title)));
        var dirty = Factory<TextBlock>((TextBlock.TextProperty, " •"),
            (FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so the dot
        // takes no room while the document is saved.
        dirty.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(EditorTabDocument.IsDirty))
        {
            Converter = new BooleanToVisibilityConverter()
        });
        var close = Factory<Button>((ContentControl.ContentProperty, "×"),
            (FrameworkElement.ToolTipProperty, "Close document (Ctrl+W)"),
            (FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0)),
            (Control.PaddingProperty, new Thickness(4, 0, 4, 0)));
        // A Binding with no path binds to the DataContext itself, which is the EditorTabDocument
        // this generated item shows. The Click handler can then find the document from the button
        // that raised the event.
        close.SetBinding(FrameworkElement.TagProperty, new Binding());
        // Handlers added on the factory are attached to every button the template creates, one for
        // each tab.
        close.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(CloseTabButton_Click));
        item.AppendChild(title);
        item.AppendChild(dirty);
        item.AppendChild(close);
        // Assigned straight to ItemTemplate, so this template is used for every item in
        // DocumentTabs and needs no lookup by data type.
        DocumentTabs.ItemTemplate = new DataTemplate(typeof(EditorTabDocument)) { VisualTree = item };

        var left = Row(NewTabButton, ReopenClosedButton);
        var right = Row(Caption("Panes"), PanesPicker);
        // Left group, then right group, then the tab list last, so the tabs fill the space between
        // the two button groups.
        return new DockPanel
        {
            Margin = new Thickness(2, 0, 2, 2),
            Children = { Docked(left, Dock.Left), Docked(right, Dock.Right), DocumentTabs }
        };
    }

    /// <summary>
    /// The two star columns split whatever width is left after the fixed 6-pixel splitter column
    /// equally, 1:1. For example, a 1006-pixel-wide grid gives each pane 500 pixels.
    /// </summary>
    private UIElement BuildPanes()
    {
        EditorColumn.Width = new GridLength(1, GridUnitType.Star);
        SplitterColumn.Width = new GridLength(6);
        PreviewColumn.Width = new GridLength(1, GridUnitType.Star);
        PaneSplitter.Width = 6;
        PaneSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        // PreviousAndNext makes a drag resize column 0 and column 2, the splitter's neighbours.
        // The splitter column keeps its fixed width.
        PaneSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        PaneSplitter.ResizeDirection = GridResizeDirection.Columns;

        // The column definitions are added in this order, so indexes 0, 1 and 2 match the
        // Grid.SetColumn calls below.
        var panes = new Grid { ColumnDefinitions = { EditorColumn, SplitterColumn, PreviewColumn } };
        // Both pane grids are filled here before they are added to the panes grid.
        BuildSourcePane();
        BuildRenderPane();
        Grid.SetColumn(SourcePaneGrid, 0);
        Grid.SetColumn(PaneSplitter, 1);
        Grid.SetColumn(RenderPaneGrid, 2);
        panes.Children.Add(SourcePaneGrid);
        panes.Children.Add(PaneSplitter);
        panes.Children.Add(RenderPaneGrid);
        return panes;
    }

    /// <summary>
    /// The source pane has four Auto rows for its bars and a star row for the editor. A collapsed
    /// bar measures to zero height, so the editor takes all the space the visible bars leave.
    /// </summary>
    private void BuildSourcePane()
    {
        Text(WrapButton, "Wrap", "Toggle wrapping (Ctrl+Alt+W)");
        Text(LineNumbersButton, "Line numbers", "Toggle line numbers (Ctrl+Alt+L)");
        Text(CurrentLineButton, "Current line", "Toggle current line (Ctrl+Alt+H)");
        Text(ZoomOutButton, "−", "Zoom out (Ctrl+-)");
        Text(ZoomResetButton, "100%", "Reset zoom (Ctrl+0)");
        Text(ZoomInButton, "+", "Zoom in (Ctrl++)");
        SourceStatusText.VerticalAlignment = VerticalAlignment.Center;
        SourceStatusText.Margin = new Thickness(6, 0, 6, 0);
        SourceStatusText.Cursor = System.Windows.Input.Cursors.Hand;
        SourceStatusText.ToolTip = "Click to go to a line (Ctrl+J)";
        // The empty FrameworkElement is the last child, so it is the one that fills the middle.
        // This keeps SourceStatusText docked against the right edge instead of stretching over the
        // gap.
        var display = new DockPanel
        {
            Children =
            {
                Docked(Row(WrapButton, LineNumbersButton, CurrentLineButton, ZoomOutButton, ZoomResetButton, ZoomInButton), Dock.Left),
                Docked(SourceStatusText, Dock.Right),
                new FrameworkElement()
            }
        };

        Editor.FontFamily = new FontFamily("Consolas");
        CopySpecialHtmlOnlyMenuItem.Header = "HTML Only (OneNote-compatible)";
        CopySpecialMultiVariantMenuItem.Header = "HTML and Plain Text";
        InsertImageMenuItem.Header = "Insert Image…";
        ImportImageDataUriMenuItem.Header = "Import Image as Data URI…";
        ExportImageDataUriMenuItem.Header = "Export Selected Data URI Image…";
        MenuText(GoToLineMenuItem, "Go to Line…", "Ctrl+J");
        MenuText(GoToOffsetMenuItem, "Go to Offset…", "Ctrl+Shift+J");
        EditorConvertHtmlToMarkdownMenuItem.Header = "Convert HTML to Markdown";
        EditorConvertMarkdownToHtmlMenuItem.Header = "Convert Markdown to HTML";
        ConvertMermaidSelectionMenuItem.Header = "Replace Mermaid Selection with SVG";
        MenuText(DocumentPropertiesMenuItem, "Document Properties…", "Ctrl+Alt+I");
        MenuText(InsertDocumentPropertiesMenuItem, "Insert Properties Block", "Ctrl+Shift+I");
        // Items appear in this order. The named separator fields sit in the menu like any other
        // item, next to the group each one heads; the separator before Go to Line is created
        // inline.
        Editor.ContextMenu = new ContextMenu
        {
            Items =
            {
                new MenuItem { Header = "Copy Special", Items = { CopySpecialHtmlOnlyMenuItem, CopySpecialMultiVariantMenuItem } },
                DataUriImageSeparator, InsertImageMenuItem, ImportImageDataUriMenuItem, ExportImageDataUriMenuItem,
                new Separator(), GoToLineMenuItem, GoToOffsetMenuItem,
                ConvertMarkupSeparator, EditorConvertHtmlToMarkdownMenuItem, EditorConvertMarkdownToHtmlMenuItem,
                MermaidSelectionSeparator, ConvertMermaidSelectionMenuItem,
                DocumentPropertiesSeparator, DocumentPropertiesMenuItem, InsertDocumentPropertiesMenuItem
            }
        };

        // Rows 0 to 4 hold, in order, the display bar, the find bar, the go-to bar, the Find in
        // Files panel and the editor. AddAt below uses the same indexes.
        SourcePaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SourcePaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SourcePaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SourcePaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SourcePaneGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        AddAt(SourcePaneGrid, display, 0);
        AddAt(SourcePaneGrid, BuildFindPanel(), 1);
        AddAt(SourcePaneGrid, BuildGoToLinePanel(), 2);
        AddAt(SourcePaneGrid, BuildFindInFilesPanel(), 3);
        AddAt(SourcePaneGrid, Editor, 4);
    }

    /// <summary>
    /// Lays out three stacked rows: the query with its options and the close button docked right,
    /// the replace row, and the results list.
    /// </summary>
    private UIElement BuildFindPanel()
    {
        FindQueryTextBox.MinWidth = 200;
        FindQueryTextBox.ToolTip = "Find (Enter: next match)";
        ReplaceTextBox.MinWidth = 200;
        ReplaceTextBox.ToolTip = "Replace with";
        Text(RegexCheckBox, "Regex", "Regular expression");
        Text(MatchCaseCheckBox, "Case", "Match case");
        Text(MatchAccentsCheckBox, "Accents", "Match accents");
        Text(WholeWordCheckBox, "Words", "Whole words");
        Text(PreviousMatchButton, "Previous", "Previous match (Ctrl+Shift+G)");
        Text(NextMatchButton, "Next", "Next match (Ctrl+G)");
        Text(ReplaceMatchButton, "Replace", "Replace this match");
        Text(ReplaceAllButton, "Replace All", "Replace every match");
        Text(CloseFindButton, "×", "Close (Esc)");
        FindStatusText.VerticalAlignment = VerticalAlignment.Center;
        FindStatusText.Margin = new Thickness(6, 0, 6, 0);
        // Capping the height at 160 keeps a long result list from pushing the editor down when the
        // bar is open.
        FindResultsList.MaxHeight = 160;

        FindPanel.Visibility = Visibility.Collapsed;
        FindPanel.Child = Stack(
            new DockPanel
            {
                Children =
                {
                    Docked(CloseFindButton, Dock.Right),
                    Row(FindQueryTextBox, PreviousMatchButton, NextMatchButton, RegexCheckBox, MatchCaseCheckBox,
                        MatchAccentsCheckBox, WholeWordCheckBox, FindStatusText)
                }
            },
            Row(ReplaceTextBox, ReplaceMatchButton, ReplaceAllButton),
            FindResultsList);
        // Framed styles FindPanel itself and returns it, so the grid holds that Border. Collapsing
        // FindPanel also hides its bottom rule.
        return Framed(FindPanel);
    }

    private UIElement BuildGoToLinePanel()
    {
        // Only the default prompt text is set here; the field keeps whatever text it is given
        // later.
        GoToPromptText.Text = "Go to line:";
        GoToPromptText.VerticalAlignment = VerticalAlignment.Center;
        GoToLineTextBox.MinWidth = 120;
        Text(GoToLineButton, "Go", "Go (Enter)");
        Text(CloseGoToLineButton, "×", "Close (Esc)");
        GoToLinePanel.Visibility = Visibility.Collapsed;
        GoToLinePanel.Child = new DockPanel
        {
            Children = { Docked(CloseGoToLineButton, Dock.Right), Row(GoToPromptText, GoToLineTextBox, GoToLineButton) }
        };
        return Framed(GoToLinePanel);
    }

    /// <summary>
    /// Lays out three rows and a results tree: the query with match options, the scope choice with
    /// the folder options, and the collapse button with the status line.
    /// </summary>
    private UIElement BuildFindInFilesPanel()
    {
        FindInFilesQueryBox.MinWidth = 240;
        FindInFilesQueryBox.ToolTip = "Find in Files (Enter: search)";
        Text(FindInFilesSearchButton, "Search", "Search, or stop a running search");
        Text(FindInFilesCloseButton, "×", "Close");
        Text(FindInFilesRegexCheck, "Regex", "Regular expression");
        Text(FindInFilesCaseCheck, "Case", "Match case");
        Text(FindInFilesAccentsCheck, "Accents", "Match accents");
        Text(FindInFilesWordsCheck, "Words", "Whole words");
        Text(FindInFilesTabsRadio, "Open tabs", "Search every open tab");
        Text(FindInFilesFolderRadio, "Folder", "Search the files in a folder");
        // The open-tabs scope starts checked, which matches the folder controls below starting
        // collapsed.
        FindInFilesTabsRadio.IsChecked = true;
        Text(FindInFilesChooseFolderButton, "Choose…", "Choose the folder to search");
        FindInFilesFolderText.VerticalAlignment = VerticalAlignment.Center;
        FindInFilesFolderText.MaxWidth = 260;
        FindInFilesFolderText.TextTrimming = TextTrimming.CharacterEllipsis;
        Text(FindInFilesRecursiveCheck, "Subfolders", "Search subfolders too");
        Text(FindInFilesHiddenCheck, "Hidden", "Include hidden files and folders");
        // Items in the order of FindInFilesTypeFilter: SupportedText, AllFiles, Patterns.
        FindInFilesTypePicker.Items.Add("Supported text");
        FindInFilesTypePicker.Items.Add("All files");
        FindInFilesTypePicker.Items.Add("Patterns");
        // Index 0 is the first entry, "Supported text". The patterns box, which only fits the
        // third entry, therefore starts collapsed.
        FindInFilesTypePicker.SelectedIndex = 0;
        FindInFilesTypesBox.MinWidth = 120;
        FindInFilesTypesBox.ToolTip = "File patterns, e.g. *.md;*.txt";
        FindInFilesTypesBox.Visibility = Visibility.Collapsed;
        FindInFilesExcludeBox.MinWidth = 120;
        FindInFilesExcludeBox.ToolTip = "Exclude patterns, e.g. bin;obj;*.min.js";
        FindInFilesFolderControls.Orientation = Orientation.Horizontal;
        FindInFilesFolderControls.Visibility = Visibility.Collapsed;
        // The Exclude caption is created inline, so only the controls held in fields can be
        // reached after layout.
        foreach (var element in new UIElement[]
                 {
                     FindInFilesChooseFolderButton, FindInFilesFolderText, FindInFilesRecursiveCheck,
                     FindInFilesHiddenCheck, FindInFilesTypePicker, FindInFilesTypesBox, Caption("Exclude"),
                     FindInFilesExcludeBox
                 })
            FindInFilesFolderControls.Children.Add(element);
        Text(FindInFilesCollapseButton, "Collapse All", "Collapse or expand every file");
        FindInFilesCollapseButton.Visibility = Visibility.Collapsed;
        FindInFilesStatusText.VerticalAlignment = VerticalAlignment.Center;
        FindInFilesStatusText.Margin = new Thickness(6, 0, 6, 0);

        // Files show their title and folder, their hits the line and the match in context.
        var fileRow = Factory<StackPanel>((StackPanel.OrientationProperty, Orientation.Horizontal));
        // These paths are plain strings with a dot, such as Result.Title, unlike the nameof paths
        // elsewhere in this file. Renaming those properties breaks the binding without a compile
        // error.
        fileRow.AppendChild(Bound("Result.Title", FontWeights.SemiBold, null));
        fileRow.AppendChild(Bound("Result.Detail", FontWeights.Normal, Brushes.Gray, new Thickness(8, 0, 0, 0)));
        var hitRow = Factory<StackPanel>((StackPanel.OrientationProperty, Orientation.Horizontal));
        hitRow.AppendChild(Bound("Hit.Line", FontWeights.Normal, Brushes.Gray, new Thickness(0, 0, 8, 0)));
        hitRow.AppendChild(Bound("Hit.Before", FontWeights.Normal, null));
        hitRow.AppendChild(Bound("Hit.MatchText", FontWeights.Bold, null));
        hitRow.AppendChild(Bound("Hit.After", FontWeights.Normal, null));
        // The two-way binding keeps TreeViewItem.IsExpanded and the file node's IsExpanded in
        // step: expanding or collapsing a file in the tree writes to the node, and a change to the
        // node that raises a change notification expands or collapses its row.
        var fileContainer = new Style(typeof(TreeViewItem));
        fileContainer.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty,
            new Binding(nameof(FindInFilesFileNode.IsExpanded)) { Mode = BindingMode.TwoWay }));
        FindInFilesResults.ItemContainerStyle = fileContainer;
        // Each file node shows fileRow and takes its child items from its Hits collection, and
        // each hit item is drawn with hitRow.
        FindInFilesResults.ItemTemplate = new HierarchicalDataTemplate(typeof(FindInFilesFileNode))
        {
            ItemsSource = new Binding(nameof(FindInFilesFileNode.Hits)),
            VisualTree = fileRow,
            // Hit items get a plain container, not the file items' IsExpanded binding.
            ItemContainerStyle = new Style(typeof(TreeViewItem)),
            ItemTemplate = new DataTemplate(typeof(FindInFilesHitNode)) { VisualTree = hitRow }
        };
        // Capped at 280 so a large result set scrolls inside the panel instead of taking over the
        // source pane.
        FindInFilesResults.MaxHeight = 280;

        FindInFilesPanel.Visibility = Visibility.Collapsed;
        FindInFilesPanel.Child = Stack(
            new DockPanel
            {
                Children =
                {
                    Docked(FindInFilesCloseButton, Dock.Right),
                    Row(FindInFilesQueryBox, FindInFilesSearchButton, FindInFilesRegexCheck, FindInFilesCaseCheck,
                        FindInFilesAccentsCheck, FindInFilesWordsCheck)
                }
            },
            Row(FindInFilesTabsRadio, FindInFilesFolderRadio, FindInFilesFolderControls),
            Row(FindInFilesCollapseButton, FindInFilesStatusText),
            FindInFilesResults);
        return Framed(FindInFilesPanel);
    }

    /// <summary>
    /// The mode picker holds View, Edit and Tree in that order. Only the Edit item is kept in a
    /// field; the other two are created inline. The picker starts on View.
    /// </summary>
    private void BuildRenderPane()
    {
        RenderPaneModePicker.Items.Add(new ComboBoxItem { Content = "View", ToolTip = "The page, with the real image data" });
        RenderPaneEditItem.Content = "Edit";
        RenderPaneEditItem.ToolTip = "Type straight into the rendered text (Markdown)";
        RenderPaneModePicker.Items.Add(RenderPaneEditItem);
        RenderPaneModePicker.Items.Add(new ComboBoxItem { Content = "Tree", ToolTip = "The headings, indented by level (Markdown and HTML)" });
        RenderPaneModePicker.SelectedIndex = 0;
        Text(ExpandAllButton, "Expand All", "Expand every heading");
        Text(CollapseAllButton, "Collapse All", "Collapse every heading");
        TreeControls.Orientation = Orientation.Horizontal;
        // Starts collapsed, like the outline panel below, because the picker opens on View.
        TreeControls.Visibility = Visibility.Collapsed;
        TreeControls.Children.Add(ExpandAllButton);
        TreeControls.Children.Add(CollapseAllButton);
        Text(RenderActionsButton, "Render Export ▾", "Export, convert and print the rendered document");
        ExportRenderedHtmlMenuItem.Header = "Export HTML…";
        ExportRenderedPdfMenuItem.Header = "Export PDF…";
        ExportPagelessPdfMenuItem.Header = "Pageless PDF…";
        ExportMermaidSvgMenuItem.Header = "Mermaid SVG";
        ConvertHtmlToMarkdownMenuItem.Header = "Convert HTML to Markdown";
        ConvertMarkdownToHtmlMenuItem.Header = "Convert Markdown to HTML";
        PrintRenderedMenuItem.Header = "Print…";
        // PlacementTarget and Placement Bottom open the menu just under the button. Because it is
        // the button's ContextMenu, a right-click on the button opens it as well.
        RenderActionsButton.ContextMenu = new ContextMenu
        {
            PlacementTarget = RenderActionsButton,
            Placement = PlacementMode.Bottom,
            Items =
            {
                ExportRenderedHtmlMenuItem, ExportRenderedPdfMenuItem, ExportPagelessPdfMenuItem, ExportMermaidSvgMenuItem,
                PrintRenderedMenuItem, new Separator(), ConvertHtmlToMarkdownMenuItem, ConvertMarkdownToHtmlMenuItem
            }
        };
        PreviewTitleText.VerticalAlignment = VerticalAlignment.Center;
        PreviewTitleText.Margin = new Thickness(6, 0, 6, 0);
        PreviewTitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The mode group is docked left and the actions button right; the title is the last child,
        // so it fills the middle and trims with an ellipsis when space runs short.
        var header = new DockPanel
        {
            Children =
            {
                Docked(Row(RenderPaneModePicker, TreeControls), Dock.Left),
                Docked(RenderActionsButton, Dock.Right),
                PreviewTitleText
            }
        };

        Text(CopyPathButton, "Copy", "Copy the path");
        // A read-only TextBox lets the user select and copy part of the path without being able to
        // edit it.
        SelectedPathText.IsReadOnly = true;
        PathPanel.Visibility = Visibility.Collapsed;
        PathPanel.Child = new DockPanel { Children = { Docked(CopyPathButton, Dock.Right), SelectedPathText } };

        // Rows 0 to 4 hold, in order, the header, the path bar, the find bar, the ASCII options
        // and the page. As in the source pane, collapsed bars take no height.
        RenderPaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RenderPaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RenderPaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RenderPaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RenderPaneGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        AddAt(RenderPaneGrid, header, 0);
        AddAt(RenderPaneGrid, Framed(PathPanel), 1);
        AddAt(RenderPaneGrid, BuildRenderFindBar(), 2);
        AddAt(RenderPaneGrid, BuildAsciiPanel(), 3);

        OutlineCountText.Margin = new Thickness(4, 2, 4, 2);
        OutlineEmptyText.Margin = new Thickness(4, 2, 4, 2);
        OutlineEmptyText.Visibility = Visibility.Collapsed;
        var heading = Factory<TextBlock>();
        heading.SetBinding(TextBlock.TextProperty, new Binding(nameof(OutlineNode.Title)));
        // Each outline node shows its Title and takes its child items from its Children
        // collection, so the tree nests as deep as the nodes do.
        OutlineTree.ItemTemplate = new HierarchicalDataTemplate(typeof(OutlineNode))
        {
            ItemsSource = new Binding(nameof(OutlineNode.Children)),
            VisualTree = heading
        };
        // Both two-way bindings let the tree and the OutlineNode objects drive each other's
        // expansion and selection.
        var container = new Style(typeof(TreeViewItem));
        container.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty,
            new Binding(nameof(OutlineNode.IsExpanded)) { Mode = BindingMode.TwoWay }));
        container.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty,
            new Binding(nameof(OutlineNode.IsSelected)) { Mode = BindingMode.TwoWay }));
        // TreeViewItem.Selected bubbles, so selecting a nested heading also raises this handler on
        // each ancestor item's container unless an earlier call marks the event handled.
        container.Setters.Add(new EventSetter(TreeViewItem.SelectedEvent, new RoutedEventHandler(OutlineTreeItem_Selected)));
        OutlineTree.ItemContainerStyle = container;
        OutlinePanel.Visibility = Visibility.Collapsed;
        // Count and empty notice stack at the top and the tree, added last, fills the rest.
        OutlinePanel.Children.Add(Docked(OutlineCountText, Dock.Top));
        OutlinePanel.Children.Add(Docked(OutlineEmptyText, Dock.Top));
        OutlinePanel.Children.Add(OutlineTree);

        // The outline takes the page's place in Tree view.
        var page = new Grid { Children = { PreviewWebView, OutlinePanel } };
        AddAt(RenderPaneGrid, page, 4);
    }

    /// <summary>
    /// Lays out the query row with the close button docked right, and under it the match list,
    /// which starts collapsed. Its items use the shared snippet template.
    /// </summary>
    private UIElement BuildRenderFindBar()
    {
        RenderFindQueryBox.MinWidth = 180;
        RenderFindQueryBox.ToolTip = "Find in the rendered page (Enter: next, Shift+Enter: previous)";
        Text(RenderFindPreviousButton, "Previous", "Previous match");
        Text(RenderFindNextButton, "Next", "Next match");
        RenderFindCountText.VerticalAlignment = VerticalAlignment.Center;
        RenderFindCountText.Margin = new Thickness(6, 0, 6, 0);
        Text(RenderFindCaseCheck, "Case", "Match case");
        Text(RenderFindAccentsCheck, "Accents", "Match accents");
        Text(RenderFindWordsCheck, "Words", "Whole words");
        Text(RenderFindListToggle, "List", "List every match");
        Text(RenderFindCloseButton, "×", "Close (Esc)");
        RenderFindResultsList.MaxHeight = 180;
        RenderFindResultsList.Visibility = Visibility.Collapsed;
        RenderFindResultsList.ItemTemplate = SnippetTemplate();
        RenderFindBar.Visibility = Visibility.Collapsed;
        RenderFindBar.Child = Stack(
            new DockPanel
            {
                Children =
                {
                    Docked(RenderFindCloseButton, Dock.Right),
                    Row(RenderFindQueryBox, RenderFindPreviousButton, RenderFindNextButton, RenderFindCountText,
                        RenderFindCaseCheck, RenderFindAccentsCheck, RenderFindWordsCheck, RenderFindListToggle)
                }
            },
            RenderFindResultsList);
        return Framed(RenderFindBar);
    }

    /// <summary>
    /// A WrapPanel moves the options onto more lines when the pane is too narrow for one row. The
    /// two number boxes keep a fixed width of 40.
    /// </summary>
    private UIElement BuildAsciiPanel()
    {
        Text(AsciiMinLengthDownButton, "−", "Shorter minimum length");
        Text(AsciiMinLengthUpButton, "+", "Longer minimum length");
        Text(AsciiAlphaDownButton, "−", "Lower share of letters");
        Text(AsciiAlphaUpButton, "+", "Higher share of letters");
        AsciiMinLengthBox.Width = 40;
        AsciiAlphaBox.Width = 40;
        Text(AsciiUtf8Check, "UTF-8", "Find UTF-8 strings");
        Text(AsciiUtf16Check, "UTF-16", "Find UTF-16 strings");
        Text(AsciiOffsetsCheck, "Offsets", "Show each string's offset");
        AsciiIgnoreBox.MinWidth = 80;
        AsciiIgnoreBox.ToolTip = "Characters to ignore";
        AsciiSuppressBox.MinWidth = 80;
        AsciiSuppressBox.ToolTip = "Strings to leave out";
        AsciiSearchBox.MinWidth = 100;
        AsciiSearchBox.ToolTip = "Show only strings containing this";
        var options = new WrapPanel();
        foreach (var element in new UIElement[]
                 {
                     Caption("Min length"), AsciiMinLengthDownButton, AsciiMinLengthBox, AsciiMinLengthUpButton,
                     Caption("Letters %"), AsciiAlphaDownButton, AsciiAlphaBox, AsciiAlphaUpButton,
                     AsciiUtf8Check, AsciiUtf16Check, AsciiOffsetsCheck,
                     Caption("Ignore"), AsciiIgnoreBox, Caption("Suppress"), AsciiSuppressBox,
                     Caption("Search"), AsciiSearchBox
                 })
            options.Children.Add(element);
        AsciiPanel.Visibility = Visibility.Collapsed;
        AsciiPanel.Child = options;
        return Framed(AsciiPanel);
    }

    private UIElement BuildHelpPanel()
    {
        Text(HelpCloseButton, "Close", "Close help");
        // Consolas is monospaced, so text laid out in columns lines up.
        HelpText.FontFamily = new FontFamily("Consolas");
        HelpText.Margin = new Thickness(4);
        HelpPanel.Visibility = Visibility.Collapsed;
        HelpPanel.Child = new DockPanel
        {
            Children =
            {
                Docked(new DockPanel { Children = { Docked(HelpCloseButton, Dock.Right), Caption("Keyboard help") } }, Dock.Top),
                new ScrollViewer { Content = HelpText, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto }
            }
        };
        return Overlay(HelpPanel);
    }

    private UIElement BuildSettingsPanel()
    {
        Text(SettingsCloseButton, "Close", "Close settings; they are saved as they close");
        Text(SettingsWrapCheckBox, "Wrap lines", null);
        Text(SettingsLineNumbersCheckBox, "Line numbers", null);
        Text(SettingsCurrentLineCheckBox, "Highlight the current line", null);
        Text(SettingsZoomOutButton, "−", "Zoom out");
        Text(SettingsZoomInButton, "+", "Zoom in");
        Text(SettingsZoomResetButton, "Reset", "Reset zoom");
        SettingsZoomText.VerticalAlignment = VerticalAlignment.Center;
        SettingsZoomText.MinWidth = 40;
        SettingsZoomText.TextAlignment = TextAlignment.Center;
        // Each picker in OpenPanesPickers shows the SettingsLabel of its PaneVisibilityOption
        // items.
        foreach (var picker in OpenPanesPickers)
        {
            picker.MinWidth = 140;
            picker.DisplayMemberPath = nameof(PaneVisibilityOption.SettingsLabel);
        }
        SettingsThemePicker.MinWidth = 140;
        SettingsTabOrderPicker.MinWidth = 180;
        SettingsSessionAutosavePicker.MinWidth = 180;

        // Settings are stacked vertically under headings in display order, and the version texts
        // come last.
        var body = Stack(
            Heading("Appearance"),
            Row(Caption("Render theme"), SettingsThemePicker),
            Heading("Editor"),
            SettingsWrapCheckBox, SettingsLineNumbersCheckBox, SettingsCurrentLineCheckBox,
            Row(Caption("Zoom"), SettingsZoomOutButton, SettingsZoomText, SettingsZoomInButton, SettingsZoomResetButton),
            Heading("Panes (what each file type opens with)"),
            Row(Caption("Markdown"), SettingsMarkdownPanesPicker, Caption("HTML"), SettingsHtmlPanesPicker),
            Row(Caption("SVG"), SettingsSvgPanesPicker, Caption("Mermaid"), SettingsMermaidPanesPicker),
            Heading("Window"),
            Row(Caption("Ctrl+Tab order"), SettingsTabOrderPicker),
            Row(Caption("Session autosave"), SettingsSessionAutosavePicker),
            Heading("About"),
            AboutVersionText, AboutEngineVersionText);
        SettingsPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Child = new DockPanel
        {
            Children =
            {
                Docked(new DockPanel { Children = { Docked(SettingsCloseButton, Dock.Right), Caption("Settings") } }, Dock.Top),
                new ScrollViewer { Content = body }
            }
        };
        return Overlay(SettingsPanel);
    }

    private UIElement BuildStatusBar()
    {
        StatusText.Margin = new Thickness(6, 2, 6, 2);
        StatusText.TextTrimming = TextTrimming.CharacterEllipsis;
        EngineVersionText.Margin = new Thickness(6, 2, 6, 2);
        EngineVersionText.Foreground = Brushes.Gray;
        // The engine version is docked right and the status text fills the rest, trimming with an
        // ellipsis.
        return new DockPanel { Children = { Docked(EngineVersionText, Dock.Right), StatusText } };
    }

    /// <summary>A match in context: the text before, the match in bold, the text after.</summary>
    private static DataTemplate SnippetTemplate()
    {
        // Each call builds a new template. It has no DataType, so its nameof paths resolve against
        // whatever item it shows, here RenderedFindSnippet.
        var row = Factory<StackPanel>((StackPanel.OrientationProperty, Orientation.Horizontal));
        row.AppendChild(Bound(nameof(RenderedFindSnippet.Before), FontWeights.Normal, null));
        row.AppendChild(Bound(nameof(RenderedFindSnippet.Match), FontWeights.Bold, null));
        row.AppendChild(Bound(nameof(RenderedFindSnippet.After), FontWeights.Normal, null));
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// Builds a TextBlock factory bound to the path, with the given weight and margin. The margin
    /// defaults to zero thickness. Foreground is set only when one is passed; otherwise it is
    /// inherited. Every call site in this file passes a font weight.
    /// </summary>
    private static FrameworkElementFactory Bound(string path, FontWeight weight, Brush? foreground, Thickness margin = default)
    {
        var text = Factory<TextBlock>((TextBlock.FontWeightProperty, weight), (FrameworkElement.MarginProperty, margin));
        if (foreground is not null) text.SetValue(TextBlock.ForegroundProperty, foreground);
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// Makes a factory for type T and sets each property and value pair on it. Values are stored as
    /// given, not converted, so each must already have the property's type. A factory is sealed
    /// once its template is used, so every SetValue, SetBinding and AppendChild call must come
    /// before that.
    /// </summary>
    private static FrameworkElementFactory Factory<T>(params (DependencyProperty Property, object Value)[] values)
    {
        var factory = new FrameworkElementFactory(typeof(T));
        foreach (var (property, value) in values) factory.SetValue(property, value);
        return factory;
    }

    /// <summary>
    /// Every styled control is centered vertically in its row and gets the margin. Padding is only
    /// set when a value is given, and null leaves the template's padding.
    /// </summary>
    private static Style Spaced(Type type, Thickness margin, Thickness? padding)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, margin));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        if (padding is { } value) style.Setters.Add(new Setter(Control.PaddingProperty, value));
        return style;
    }

    /// <summary>
    /// Buttons, toggle buttons, check boxes and radio buttons are all ContentControls, so this one
    /// helper labels them all. A null tooltip leaves any tooltip already set unchanged.
    /// </summary>
    private static void Text(ContentControl control, string content, string? toolTip)
    {
        control.Content = content;
        if (toolTip is not null) control.ToolTip = toolTip;
    }

    /// <summary>
    /// InputGestureText only shows the shortcut beside the header; it does not bind the key.
    /// </summary>
    private static void MenuText(MenuItem item, string header, string gesture)
    {
        item.Header = header;
        item.InputGestureText = gesture;
    }

    /// <summary>
    /// The 6-pixel left margin separates the caption from the control before it in a row.
    /// </summary>
    private static TextBlock Caption(string text) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };

    /// <summary>
    /// The 10-pixel top margin sets each settings group apart from the one above.
    /// </summary>
    private static TextBlock Heading(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) };

    /// <summary>
    /// An element can have only one parent, so adding a control that is already placed somewhere
    /// throws. Each control field can appear in exactly one row or stack.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Same as Row but stacked vertically, the StackPanel default.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Sets the attached Dock value and returns the same element, so it can be used inline in
    /// collection initializers. The value only matters when the parent is a DockPanel.
    /// </summary>
    private static UIElement Docked(UIElement element, Dock dock)
    {
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static void AddAt(Grid grid, UIElement element, int row)
    {
        // Grid clamps a row index beyond its RowDefinitions to the last row. Rows must be defined
        // first, or elements would pile into the last one.
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    /// <summary>A bar inside a pane: a thin rule below it.</summary>
    private static Border Framed(Border border)
    {
        // A 1-pixel bottom border draws the rule. The border is changed in place and returned, so
        // callers place this same instance.
        border.BorderBrush = SystemColors.ActiveBorderBrush;
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.Padding = new Thickness(2);
        return border;
    }

    /// <summary>Help and settings cover the panes, in the same place.</summary>
    private static Border Overlay(Border border)
    {
        // The opaque window background hides the panes beneath, while the 24-pixel margin leaves a
        // strip of them visible around the edges. Z index 1 draws over the panes, which stay at 0.
        // Help and settings share that index, so settings, added later, draws on top if both are
        // visible.
        border.Background = SystemColors.WindowBrush;
        border.BorderBrush = SystemColors.ActiveBorderBrush;
        border.BorderThickness = new Thickness(1);
        border.Padding = new Thickness(12);
        border.Margin = new Thickness(24);
        Panel.SetZIndex(border, 1);
        return border;
    }
}

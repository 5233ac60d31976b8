/*
 * Declares every control of the main window as an internal field built by its own initializer, and
 * connects their events to the window's handler methods in WireLayoutEvents. C# runs instance
 * field initializers before any constructor body, so each control object exists and no field is
 * null by the time constructor code runs. WireLayoutEvents only attaches handlers; it does not
 * create, place or configure controls. Several controls share one handler, so such a handler gets
 * the raising control as its sender and must tell the sources apart from it. Handlers are attached
 * with +=, so a second call to WireLayoutEvents attaches each of them again and every event then
 * runs its handler twice.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AvalonEditor = ICSharpCode.AvalonEdit;

namespace ZalnoLin.App
{
    public partial class MainWindow : System.Windows.Window
    {
        // Toolbar
        internal Button OpenButton = new Button();
        internal Button SaveButton = new Button();
        /// <summary>
        /// ModePicker, TransformPicker and ThemePicker are ComboBoxes, so their handlers run on
        /// SelectionChanged. WPF raises that event when code sets SelectedItem or SelectedIndex as
        /// well as when the user picks an entry.
        /// </summary>
        internal ComboBox ModePicker = new ComboBox();
        internal ComboBox TransformPicker = new ComboBox();
        internal Button ApplyButton = new Button();
        internal Button RefreshButton = new Button();
        internal Button SnippetsButton = new Button();
        internal ComboBox ThemePicker = new ComboBox();
        internal Button HelpButton = new Button();
        internal Button SettingsButton = new Button();

        // Tabs
        internal Button NewTabButton = new Button();
        internal Button ReopenClosedButton = new Button();
        internal ComboBox PanesPicker = new ComboBox();
        /// <summary>
        /// DocumentTabs is a ListBox, so switching tabs is a selection change. A Selector also
        /// raises SelectionChanged when its selected item is removed from Items, so closing the
        /// current tab reaches DocumentTabs_SelectionChanged too.
        /// </summary>
        internal ListBox DocumentTabs = new ListBox();

        // Pane columns
        internal ColumnDefinition EditorColumn = new ColumnDefinition();
        /// <summary>
        /// These column definitions are fields, so code can read or set each column's Width
        /// directly without searching the grid's ColumnDefinitions.
        /// </summary>
        internal ColumnDefinition SplitterColumn = new ColumnDefinition();
        internal ColumnDefinition PreviewColumn = new ColumnDefinition();

        // Source pane
        internal Grid SourcePaneGrid = new Grid();
        internal Button WrapButton = new Button();
        internal Button LineNumbersButton = new Button();
        internal Button CurrentLineButton = new Button();
        internal Button ZoomOutButton = new Button();
        internal Button ZoomResetButton = new Button();
        internal Button ZoomInButton = new Button();
        internal TextBlock SourceStatusText = new TextBlock();
        /// <summary>
        /// AvalonEditor is a namespace alias for ICSharpCode.AvalonEdit. Editor's TextChanged is
        /// AvalonEdit's own event, raised whenever the document text changes, including edits made
        /// from code.
        /// </summary>
        internal AvalonEditor.TextEditor Editor = new AvalonEditor.TextEditor();

        // Editor context menu
        internal MenuItem CopySpecialHtmlOnlyMenuItem = new MenuItem();
        internal MenuItem CopySpecialMultiVariantMenuItem = new MenuItem();
        /// <summary>
        /// The separators are kept as fields next to the items they divide, so each can be shown or
        /// hidden along with its group. None of them is connected to an event.
        /// </summary>
        internal Separator DataUriImageSeparator = new Separator();
        internal MenuItem InsertImageMenuItem = new MenuItem();
        internal MenuItem ImportImageDataUriMenuItem = new MenuItem();
        internal MenuItem ExportImageDataUriMenuItem = new MenuItem();
        internal MenuItem GoToLineMenuItem = new MenuItem();
        internal MenuItem GoToOffsetMenuItem = new MenuItem();
        internal Separator ConvertMarkupSeparator = new Separator();
        internal MenuItem EditorConvertHtmlToMarkdownMenuItem = new MenuItem();
        internal MenuItem EditorConvertMarkdownToHtmlMenuItem = new MenuItem();
        internal Separator MermaidSelectionSeparator = new Separator();
        internal MenuItem ConvertMermaidSelectionMenuItem = new MenuItem();
        internal Separator DocumentPropertiesSeparator = new Separator();
        internal MenuItem DocumentPropertiesMenuItem = new MenuItem();
        internal MenuItem InsertDocumentPropertiesMenuItem = new MenuItem();

        // Find panel
        internal Border FindPanel = new Border();
        internal Button CloseFindButton = new Button();
        internal TextBox FindQueryTextBox = new TextBox();
        internal TextBox ReplaceTextBox = new TextBox();
        internal TextBlock FindStatusText = new TextBlock();
        internal CheckBox RegexCheckBox = new CheckBox();
        internal CheckBox MatchCaseCheckBox = new CheckBox();
        internal CheckBox MatchAccentsCheckBox = new CheckBox();
        internal CheckBox WholeWordCheckBox = new CheckBox();
        internal Button PreviousMatchButton = new Button();
        internal Button NextMatchButton = new Button();
        internal Button ReplaceMatchButton = new Button();
        internal Button ReplaceAllButton = new Button();
        internal ListBox FindResultsList = new ListBox();

        // Find in files panel
        internal Border FindInFilesPanel = new Border();
        internal Button FindInFilesCloseButton = new Button();
        internal Button FindInFilesSearchButton = new Button();
        internal TextBox FindInFilesQueryBox = new TextBox();
        internal CheckBox FindInFilesRegexCheck = new CheckBox();
        internal CheckBox FindInFilesCaseCheck = new CheckBox();
        internal CheckBox FindInFilesAccentsCheck = new CheckBox();
        internal CheckBox FindInFilesWordsCheck = new CheckBox();
        /// <summary>
        /// The two scope radio buttons form one choice. Only the button that becomes checked raises
        /// Checked, so each scope switch produces one call to the shared scope handler.
        /// </summary>
        internal RadioButton FindInFilesTabsRadio = new RadioButton();
        internal RadioButton FindInFilesFolderRadio = new RadioButton();
        internal StackPanel FindInFilesFolderControls = new StackPanel();
        internal Button FindInFilesChooseFolderButton = new Button();
        internal TextBlock FindInFilesFolderText = new TextBlock();
        internal CheckBox FindInFilesRecursiveCheck = new CheckBox();
        internal CheckBox FindInFilesHiddenCheck = new CheckBox();
        internal ComboBox FindInFilesTypePicker = new ComboBox();
        internal TextBox FindInFilesTypesBox = new TextBox();
        internal TextBox FindInFilesExcludeBox = new TextBox();
        internal Button FindInFilesCollapseButton = new Button();
        internal TextBlock FindInFilesStatusText = new TextBlock();
        internal TreeView FindInFilesResults = new TreeView();

        // Go to line panel
        internal Border GoToLinePanel = new Border();
        internal TextBlock GoToPromptText = new TextBlock();
        internal TextBox GoToLineTextBox = new TextBox();
        internal Button GoToLineButton = new Button();
        internal Button CloseGoToLineButton = new Button();

        /// <summary>
        /// PaneSplitter has no event subscribed here. When a GridSplitter is dragged, WPF changes
        /// the neighbouring column widths itself.
        /// </summary>
        internal GridSplitter PaneSplitter = new GridSplitter();

        // Render pane
        internal Grid RenderPaneGrid = new Grid();
        internal ComboBox RenderPaneModePicker = new ComboBox();
        /// <summary>
        /// RenderPaneEditItem is held as its own field, unlike the picker's other entries, so code
        /// can reach that one entry without scanning the picker's Items.
        /// </summary>
        internal ComboBoxItem RenderPaneEditItem = new ComboBoxItem();
        internal StackPanel TreeControls = new StackPanel();
        internal Button ExpandAllButton = new Button();
        internal Button CollapseAllButton = new Button();
        internal Button RenderActionsButton = new Button();
        internal MenuItem ExportRenderedHtmlMenuItem = new MenuItem();
        internal MenuItem ExportRenderedPdfMenuItem = new MenuItem();
        internal MenuItem ExportPagelessPdfMenuItem = new MenuItem();
        internal MenuItem ExportMermaidSvgMenuItem = new MenuItem();
        internal MenuItem ConvertHtmlToMarkdownMenuItem = new MenuItem();
        internal MenuItem ConvertMarkdownToHtmlMenuItem = new MenuItem();
        internal MenuItem PrintRenderedMenuItem = new MenuItem();
        internal TextBlock PreviewTitleText = new TextBlock();
        internal Border PathPanel = new Border();
        internal Button CopyPathButton = new Button();
        internal TextBox SelectedPathText = new TextBox();

        // Readable strings panel
        internal Border AsciiPanel = new Border();
        internal Button AsciiMinLengthDownButton = new Button();
        internal TextBox AsciiMinLengthBox = new TextBox();
        internal Button AsciiMinLengthUpButton = new Button();
        internal Button AsciiAlphaDownButton = new Button();
        internal TextBox AsciiAlphaBox = new TextBox();
        internal Button AsciiAlphaUpButton = new Button();
        internal CheckBox AsciiUtf8Check = new CheckBox();
        internal CheckBox AsciiUtf16Check = new CheckBox();
        internal CheckBox AsciiOffsetsCheck = new CheckBox();
        internal TextBox AsciiIgnoreBox = new TextBox();
        internal TextBox AsciiSuppressBox = new TextBox();
        internal TextBox AsciiSearchBox = new TextBox();

        // Render find bar
        internal Border RenderFindBar = new Border();
        internal Button RenderFindCloseButton = new Button();
        /// <summary>
        /// RenderFindListToggle is a ToggleButton. WPF flips IsChecked before raising Click, so
        /// RenderFindListToggle_Click already sees the new state.
        /// </summary>
        internal ToggleButton RenderFindListToggle = new ToggleButton();
        internal CheckBox RenderFindWordsCheck = new CheckBox();
        internal CheckBox RenderFindAccentsCheck = new CheckBox();
        internal CheckBox RenderFindCaseCheck = new CheckBox();
        internal Button RenderFindNextButton = new Button();
        internal Button RenderFindPreviousButton = new Button();
        internal TextBlock RenderFindCountText = new TextBlock();
        internal TextBox RenderFindQueryBox = new TextBox();
        internal ListBox RenderFindResultsList = new ListBox();

        /// <summary>
        /// Constructing a WebView2 does not start the browser engine. Its CoreWebView2 stays null
        /// until EnsureCoreWebView2Async completes or Source is set, so code must not touch
        /// CoreWebView2 before then.
        /// </summary>
        internal WebView2 PreviewWebView = new WebView2();

        // Outline
        internal DockPanel OutlinePanel = new DockPanel();
        internal TextBlock OutlineCountText = new TextBlock();
        internal TextBlock OutlineEmptyText = new TextBlock();
        /// <summary>
        /// OutlineTree gets both keyboard and mouse-up handlers in WireLayoutEvents, so an outline
        /// entry can be acted on from either input.
        /// </summary>
        internal TreeView OutlineTree = new TreeView();

        // Settings panel
        internal Border SettingsPanel = new Border();
        internal Button SettingsCloseButton = new Button();
        internal ComboBox SettingsThemePicker = new ComboBox();
        internal CheckBox SettingsWrapCheckBox = new CheckBox();
        internal CheckBox SettingsLineNumbersCheckBox = new CheckBox();
        internal CheckBox SettingsCurrentLineCheckBox = new CheckBox();
        internal Button SettingsZoomOutButton = new Button();
        internal TextBlock SettingsZoomText = new TextBlock();
        internal Button SettingsZoomInButton = new Button();
        internal Button SettingsZoomResetButton = new Button();
        internal ComboBox SettingsMarkdownPanesPicker = new ComboBox();
        internal ComboBox SettingsHtmlPanesPicker = new ComboBox();
        internal ComboBox SettingsSvgPanesPicker = new ComboBox();
        internal ComboBox SettingsMermaidPanesPicker = new ComboBox();
        internal ComboBox SettingsTabOrderPicker = new ComboBox();
        internal ComboBox SettingsSessionAutosavePicker = new ComboBox();
        /// <summary>
        /// The version texts and other display-only TextBlocks have no events here; code changes
        /// them only by setting Text.
        /// </summary>
        internal TextBlock AboutVersionText = new TextBlock();
        internal TextBlock AboutEngineVersionText = new TextBlock();

        // Help panel
        internal Border HelpPanel = new Border();
        internal Button HelpCloseButton = new Button();
        internal TextBlock HelpText = new TextBlock();

        // Status bar
        internal TextBlock StatusText = new TextBlock();
        internal TextBlock EngineVersionText = new TextBlock();

        /// <summary>
        /// Subscribes the window's handlers to the controls declared above. Each += adds one
        /// subscription, so this method must run exactly once per window.
        /// </summary>
        private void WireLayoutEvents()
        {
            // WPF raises DragOver and Drop only on elements whose AllowDrop is true. When it is,
            // these handlers receive drags and drops anywhere over the window that no child
            // control has handled.
            DragOver += Window_DragOver;
            Drop += Window_Drop;
            // The Preview key events tunnel from the window down to the focused element, so the
            // window's handlers see each key before Editor or a TextBox does. Setting e.Handled
            // there keeps the key from reaching that control.
            PreviewKeyDown += Window_KeyDown;
            PreviewKeyUp += Window_KeyUp;

            OpenButton.Click += OpenButton_Click;
            SaveButton.Click += SaveButton_Click;
            // These SelectionChanged handlers also run when code changes a picker's selection, for
            // example while filling or restoring it.
            ModePicker.SelectionChanged += ModePicker_SelectionChanged;
            TransformPicker.SelectionChanged += TransformPicker_SelectionChanged;
            ApplyButton.Click += ApplyButton_Click;
            RefreshButton.Click += RefreshButton_Click;
            SnippetsButton.Click += SnippetsButton_Click;
            ThemePicker.SelectionChanged += ThemePicker_SelectionChanged;
            HelpButton.Click += HelpButton_Click;
            SettingsButton.Click += SettingsButton_Click;

            NewTabButton.Click += NewTabButton_Click;
            ReopenClosedButton.Click += ReopenClosedButton_Click;
            PanesPicker.SelectionChanged += PanesPicker_SelectionChanged;
            DocumentTabs.SelectionChanged += DocumentTabs_SelectionChanged;

            WrapButton.Click += WrapButton_Click;
            LineNumbersButton.Click += LineNumbersButton_Click;
            CurrentLineButton.Click += CurrentLineButton_Click;
            ZoomOutButton.Click += ZoomOutButton_Click;
            ZoomResetButton.Click += ZoomResetButton_Click;
            ZoomInButton.Click += ZoomInButton_Click;
            // TextBlock has no Click event, so the status text reacts to the raw left mouse press
            // instead.
            SourceStatusText.MouseLeftButtonDown += SourceStatusText_MouseLeftButtonDown;
            // ContextMenuOpening is raised before the editor's menu appears, so the handler can
            // adjust its items first. Setting e.Handled in it stops the menu from opening.
            Editor.ContextMenuOpening += Editor_ContextMenuOpening;
            Editor.TextChanged += Editor_TextChanged;

            CopySpecialHtmlOnlyMenuItem.Click += CopySpecialHtmlOnlyMenuItem_Click;
            CopySpecialMultiVariantMenuItem.Click += CopySpecialMultiVariantMenuItem_Click;
            InsertImageMenuItem.Click += InsertImageMenuItem_Click;
            ImportImageDataUriMenuItem.Click += ImportImageDataUriMenuItem_Click;
            ExportImageDataUriMenuItem.Click += ExportImageDataUriMenuItem_Click;
            GoToLineMenuItem.Click += GoToLineMenuItem_Click;
            GoToOffsetMenuItem.Click += GoToOffsetMenuItem_Click;
            // The editor menu's two convert items share their handlers with the render pane's
            // ConvertHtmlToMarkdownMenuItem and ConvertMarkdownToHtmlMenuItem. Either menu
            // therefore reaches the same two methods.
            EditorConvertHtmlToMarkdownMenuItem.Click += ConvertHtmlToMarkdownMenuItem_Click;
            EditorConvertMarkdownToHtmlMenuItem.Click += ConvertMarkdownToHtmlMenuItem_Click;
            ConvertMermaidSelectionMenuItem.Click += ConvertMermaidSelectionMenuItem_Click;
            DocumentPropertiesMenuItem.Click += DocumentPropertiesMenuItem_Click;
            InsertDocumentPropertiesMenuItem.Click += InsertDocumentPropertiesMenuItem_Click;

            CloseFindButton.Click += CloseFindButton_Click;
            FindQueryTextBox.KeyDown += FindQueryTextBox_KeyDown;
            // TextBox.TextChanged fires on every keystroke and also when code assigns Text. Typing
            // "abc" calls FindQueryTextBox_TextChanged three times.
            FindQueryTextBox.TextChanged += FindQueryTextBox_TextChanged;
            // The four find options share FindOption_Click. They use Click rather than Checked,
            // and Click is raised by user or automation clicks but not when code sets IsChecked.
            // Restoring the option states from code therefore does not call the handler.
            RegexCheckBox.Click += FindOption_Click;
            MatchCaseCheckBox.Click += FindOption_Click;
            MatchAccentsCheckBox.Click += FindOption_Click;
            WholeWordCheckBox.Click += FindOption_Click;
            PreviousMatchButton.Click += PreviousMatchButton_Click;
            NextMatchButton.Click += NextMatchButton_Click;
            ReplaceMatchButton.Click += ReplaceMatchButton_Click;
            ReplaceAllButton.Click += ReplaceAllButton_Click;
            FindResultsList.SelectionChanged += FindResultsList_SelectionChanged;

            FindInFilesCloseButton.Click += FindInFilesCloseButton_Click;
            FindInFilesSearchButton.Click += FindInFilesSearchButton_Click;
            FindInFilesQueryBox.KeyDown += FindInFilesQueryBox_KeyDown;
            // Of the find-in-files option boxes, only the regex box gets a handler here; the case,
            // accents and words boxes raise nothing to this class.
            FindInFilesRegexCheck.Click += FindInFilesRegexCheck_Click;
            FindInFilesTabsRadio.Checked += FindInFilesScope_Checked;
            FindInFilesFolderRadio.Checked += FindInFilesScope_Checked;
            FindInFilesChooseFolderButton.Click += FindInFilesChooseFolderButton_Click;
            FindInFilesTypePicker.SelectionChanged += FindInFilesTypePicker_SelectionChanged;
            FindInFilesCollapseButton.Click += FindInFilesCollapseButton_Click;
            FindInFilesResults.KeyDown += FindInFilesResults_KeyDown;
            // This handler uses the tunnelling mouse-up, so it runs before the tree items process
            // the event. Unlike a selection change, mouse-up also fires when the clicked item is
            // already selected.
            FindInFilesResults.PreviewMouseLeftButtonUp += FindInFilesResults_PreviewMouseLeftButtonUp;

            GoToLineTextBox.KeyDown += GoToLineTextBox_KeyDown;
            GoToLineButton.Click += GoToLineButton_Click;
            CloseGoToLineButton.Click += CloseGoToLineButton_Click;

            RenderPaneModePicker.SelectionChanged += RenderPaneModePicker_SelectionChanged;
            ExpandAllButton.Click += ExpandAllButton_Click;
            CollapseAllButton.Click += CollapseAllButton_Click;
            RenderActionsButton.Click += RenderActionsButton_Click;
            // RenderActionsButton has two handlers. Click fires on a left click, while
            // ContextMenuOpening fires only when its context menu is requested by a right click or
            // the menu key.
            RenderActionsButton.ContextMenuOpening += RenderActionsButton_ContextMenuOpening;
            ExportRenderedHtmlMenuItem.Click += ExportRenderedHtmlMenuItem_Click;
            ExportRenderedPdfMenuItem.Click += ExportRenderedPdfMenuItem_Click;
            ExportPagelessPdfMenuItem.Click += ExportPagelessPdfMenuItem_Click;
            ExportMermaidSvgMenuItem.Click += ExportMermaidSvgMenuItem_Click;
            ConvertHtmlToMarkdownMenuItem.Click += ConvertHtmlToMarkdownMenuItem_Click;
            ConvertMarkdownToHtmlMenuItem.Click += ConvertMarkdownToHtmlMenuItem_Click;
            PrintRenderedMenuItem.Click += PrintRenderedMenuItem_Click;
            CopyPathButton.Click += CopyPathButton_Click;

            // All four step buttons share AsciiStepButton_Click, so the handler relies on sender
            // to know which box to change and in which direction.
            AsciiMinLengthDownButton.Click += AsciiStepButton_Click;
            // Each number box runs AsciiOption_Changed on every text change and again when it
            // loses focus, even if the text did not change. Typing "12" and then pressing Tab
            // calls the handler three times.
            AsciiMinLengthBox.LostFocus += AsciiOption_Changed;
            AsciiMinLengthBox.TextChanged += AsciiOption_Changed;
            AsciiMinLengthUpButton.Click += AsciiStepButton_Click;
            AsciiAlphaDownButton.Click += AsciiStepButton_Click;
            AsciiAlphaBox.LostFocus += AsciiOption_Changed;
            AsciiAlphaBox.TextChanged += AsciiOption_Changed;
            AsciiAlphaUpButton.Click += AsciiStepButton_Click;
            // Checked and Unchecked, unlike Click, also fire when code sets IsChecked. Setting
            // these boxes from code therefore runs AsciiOption_Changed, once per change of state.
            AsciiUtf8Check.Checked += AsciiOption_Changed;
            AsciiUtf8Check.Unchecked += AsciiOption_Changed;
            AsciiUtf16Check.Checked += AsciiOption_Changed;
            AsciiUtf16Check.Unchecked += AsciiOption_Changed;
            AsciiOffsetsCheck.Checked += AsciiOption_Changed;
            AsciiOffsetsCheck.Unchecked += AsciiOption_Changed;
            AsciiIgnoreBox.TextChanged += AsciiOption_Changed;
            AsciiSuppressBox.TextChanged += AsciiOption_Changed;
            AsciiSearchBox.TextChanged += AsciiOption_Changed;

            // IsKeyboardFocusWithinChanged fires only when focus enters the find bar from outside
            // or leaves it entirely. It does not fire when focus moves between controls inside the
            // bar.
            RenderFindBar.IsKeyboardFocusWithinChanged += RenderFindBar_IsKeyboardFocusWithinChanged;
            RenderFindCloseButton.Click += RenderFindCloseButton_Click;
            RenderFindListToggle.Click += RenderFindListToggle_Click;
            RenderFindWordsCheck.Click += RenderFindOption_Click;
            RenderFindAccentsCheck.Click += RenderFindOption_Click;
            RenderFindCaseCheck.Click += RenderFindOption_Click;
            RenderFindNextButton.Click += RenderFindNextButton_Click;
            RenderFindPreviousButton.Click += RenderFindPreviousButton_Click;
            // This box uses PreviewKeyDown, which reaches the handler before the TextBox processes
            // the key. Bubbling KeyDown, as used on FindQueryTextBox, arrives afterwards and skips
            // keys the TextBox has already marked handled.
            RenderFindQueryBox.PreviewKeyDown += RenderFindQueryBox_PreviewKeyDown;
            RenderFindQueryBox.TextChanged += RenderFindQueryBox_TextChanged;
            RenderFindResultsList.SelectionChanged += RenderFindResultsList_SelectionChanged;

            OutlineTree.KeyDown += OutlineTree_KeyDown;
            OutlineTree.PreviewMouseLeftButtonUp += OutlineTree_PreviewMouseLeftButtonUp;

            SettingsCloseButton.Click += SettingsCloseButton_Click;
            SettingsThemePicker.SelectionChanged += SettingsThemePicker_SelectionChanged;
            // The three editor option boxes share SettingsEditorOption_Click, which tells them
            // apart through sender. Being Click-based, it does not run when code syncs their
            // IsChecked.
            SettingsWrapCheckBox.Click += SettingsEditorOption_Click;
            SettingsLineNumbersCheckBox.Click += SettingsEditorOption_Click;
            SettingsCurrentLineCheckBox.Click += SettingsEditorOption_Click;
            SettingsZoomOutButton.Click += SettingsZoomOutButton_Click;
            SettingsZoomInButton.Click += SettingsZoomInButton_Click;
            SettingsZoomResetButton.Click += SettingsZoomResetButton_Click;
            // The four per-file-type pane pickers share one handler, which relies on sender to
            // know which file type's setting changed.
            SettingsMarkdownPanesPicker.SelectionChanged += SettingsOpenPanesPicker_SelectionChanged;
            SettingsHtmlPanesPicker.SelectionChanged += SettingsOpenPanesPicker_SelectionChanged;
            SettingsSvgPanesPicker.SelectionChanged += SettingsOpenPanesPicker_SelectionChanged;
            SettingsMermaidPanesPicker.SelectionChanged += SettingsOpenPanesPicker_SelectionChanged;
            SettingsTabOrderPicker.SelectionChanged += SettingsTabOrderPicker_SelectionChanged;
            SettingsSessionAutosavePicker.SelectionChanged += SettingsSessionAutosavePicker_SelectionChanged;

            // HelpCloseButton is the only Help panel control with a handler. HelpText is
            // display-only.
            HelpCloseButton.Click += HelpCloseButton_Click;
        }
    }
}

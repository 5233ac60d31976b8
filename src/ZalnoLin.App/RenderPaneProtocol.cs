namespace ZalnoLin.App;

/// <summary>
/// One edit made in the rendered pane.
/// </summary>
internal sealed record RenderPaneEdit(
    RenderEditKind Kind,
    string Text,
    int TextOffset,
    int EndTextOffset,
    int BlockStart,
    string Tag,
    bool BlockIsDirty,
    int? SourceOffset,
    int? PreviousSourceOffset,
    bool Collapsed,
    int? EndSourceOffset,
    bool CrossesBlocks);

/// <summary>
/// Metadata for contiguous keystrokes inserted into one block.
/// </summary>
internal sealed record RenderTypingRun(
    int BlockStart,
    int NextTextOffset,
    int SourceLocation,
    int InsertedCharacters,
    int LastInsertedLength);

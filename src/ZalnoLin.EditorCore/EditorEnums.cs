/*
 * Declares plain enumerations with no explicit values, so members number from zero and each type's
 * first member is its default value.
 */
namespace ZalnoLin.EditorCore;

public enum AtomicDirection
{
    Backward,
    Forward,
}

public enum DocumentCloseDisposition
{
    Remove,
    ReplaceWithBlank,
    ExitApplication,
}

public enum DocumentMetadataFormat
{
    YamlFrontMatter,
    HtmlHead,
    SvgMetadata,
}

public enum FindInFilesScope
{
    OpenTabs,
    Folder,
}

public enum FindInFilesTypeFilter
{
    SupportedText,
    AllFiles,
    Patterns,
}

public enum InlineFormat
{
    Bold,
    Italic,
}

public enum PaneVisibility
{
    Both,
    RenderOnly,
    SourceOnly,
}

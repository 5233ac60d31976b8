/*
 * Declares the two render pane modes, View and Edit, and the nine kinds of render edit.
 */
#nullable enable


namespace ZalnoLin.App
{
    internal enum RenderPaneMode
    {
        View,
        Edit
    }

    internal enum RenderEditKind
    {
        Insert,
        DeleteBackward,
        DeleteForward,
        InsertParagraph,
        InsertLineBreak,
        Indent,
        Outdent,
        AppendTableRow,
        FocusSource
    }
}

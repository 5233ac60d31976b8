/*
 * Lists the four rich paste choices, one of which is Abort.
 */
#nullable enable

namespace ZalnoLin.App
{
    internal enum RichPasteChoice
    {
        Html,
        Markdown,
        PlainText,
        Abort
    }
}

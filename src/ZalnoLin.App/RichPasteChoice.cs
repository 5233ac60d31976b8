#nullable enable

using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using AvalonAppCommands = ICSharpCode.AvalonEdit.AvalonEditCommands;

namespace ZalnoLin.App
{
    /// <summary>
    /// Html is the zero value, so default(RichPasteChoice) means Html rather than Abort.
    /// </summary>
    internal enum RichPasteChoice
    {
        Html,
        Markdown,
        PlainText,
        Abort
    }
}

using System.Text;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Pure conversions between line-ending conventions, with the inspector they share
/// semantics with.
/// </summary>
public static class LineEndings
{
    /// <summary>Normalises every CRLF and standalone CR to a single LF.</summary>
    public static string ToLF(string text)
    {
        // Text with no CR is returned unchanged without allocating.
        if (text.IndexOf('\r') < 0) return text;
        var builder = new StringBuilder(text.Length);
        for (int index = 0; index < text.Length; index++)
        {
            char current = text[index];
            if (current != '\r') { builder.Append(current); continue; }
            builder.Append('\n');
            // A CRLF pair becomes one LF; a lone CR also becomes LF.
            if (index + 1 < text.Length && text[index + 1] == '\n') index++; // swallow the pair
        }
        return builder.ToString();
    }

    /// <summary>
    /// Normalises to LF first, then expands to CRLF. Already-CRLF input therefore round-trips
    /// to itself instead of doubling every break.
    /// </summary>
    public static string ToCrlf(string text)
    {
        string lf = ToLF(text);
        var builder = new StringBuilder(lf.Length);
        foreach (char current in lf)
        {
            // Safe only because ToLF removed every CR first; otherwise existing CRLF would become
            // CRCRLF.
            if (current == '\n') builder.Append('\r');
            builder.Append(current);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Whether the document contains any carriage return.
    /// </summary>
    public static bool ContainsCarriageReturn(string text) => text.IndexOf('\r') >= 0;
}

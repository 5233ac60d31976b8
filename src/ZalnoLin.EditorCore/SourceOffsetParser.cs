/*
 * Parses a trimmed, unsigned decimal or 0x-prefixed hex offset, returning null for blank,
 * malformed, overflowing or negative input.
 */
using System.Globalization;

namespace ZalnoLin.EditorCore;

public static class SourceOffsetParser
{
    public static int? Parse(string? input)
    {
        string s = input?.Trim() ?? "";
        if (s.Length == 0)
            return null;
        var style = NumberStyles.None;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            s = s[2..];
            if (s.Length == 0)
                return null;
            style = NumberStyles.AllowHexSpecifier;
        }
        // Hex "FFFFFFFF" parses to -1, which v >= 0 rejects.
        return int.TryParse(s, style, CultureInfo.InvariantCulture, out int v) && v >= 0 ? v : null;
    }
}

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// The Windows clipboard's "HTML Format" envelope: a UTF-8 header ending in byte offsets,
/// followed by a snippet wrapped in body-level fragment comments.
/// </summary>
public static class HtmlClipboardFormat
{
    const string StartFragmentMarker = "<!--StartFragment-->";
    const string EndFragmentMarker = "<!--EndFragment-->";

    /// <summary>
    /// Strips the envelope and returns the fragment: from the fragment comments, else the
    /// header offsets, else the body element, else the payload from its first tag onward.
    /// </summary>
    public static string Extract(string payload)
    {
        int start = payload.IndexOf(StartFragmentMarker, StringComparison.OrdinalIgnoreCase);
        int end = payload.IndexOf(EndFragmentMarker, StringComparison.OrdinalIgnoreCase);
        // The end marker must follow the start marker's end, so a stray or reversed pair falls
        // through to the header offsets.
        if (start >= 0 && end >= start + StartFragmentMarker.Length)
            return payload[(start + StartFragmentMarker.Length)..end];

        // Offsets count UTF-8 bytes while the .NET string counts UTF-16 units, hence the byte
        // round trip.
        var startMatch = Regex.Match(payload, "(?m)^StartFragment:\\s*(\\d+)");
        var endMatch = Regex.Match(payload, "(?m)^EndFragment:\\s*(\\d+)");
        // Header offsets index this byte array, so slicing must happen in bytes, not chars.
        var bytes = Encoding.UTF8.GetBytes(payload);
        // Missing header lines give empty groups, which fail TryParse and fall through.
        if (int.TryParse(startMatch.Groups[1].Value, out int fragmentStart)
            && int.TryParse(endMatch.Groups[1].Value, out int fragmentEnd)
            && fragmentStart >= 0 && fragmentEnd >= fragmentStart && fragmentEnd <= bytes.Length)
            return Encoding.UTF8.GetString(bytes, fragmentStart, fragmentEnd - fragmentStart);

        var body = Regex.Match(payload, @"<body\b[^>]*>([\s\S]*?)</body>", RegexOptions.IgnoreCase);
        if (body.Success) return body.Groups[1].Value;
        int tag = payload.IndexOf('<');
        return tag < 0 ? payload : payload[tag..];
    }

    /// <summary>
    /// Wraps an HTML snippet for SetData.
    /// </summary>
    public static string Wrap(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        var document =
            $"<html><body>{StartFragmentMarker}{html}{EndFragmentMarker}</body></html>";
        // Zero-padded placeholders have the same width as the final D10 values, so the header's
        // byte count is known before the offsets are.
        string zeroed = string.Format(CultureInfo.InvariantCulture,
            "Version:0.9\r\nStartHTML:{0}\r\nEndHTML:{1}\r\nStartFragment:{2}\r\nEndFragment:{3}\r\n",
            "0000000000", "0000000000", "0000000000", "0000000000");
        int headerBytes = Encoding.UTF8.GetByteCount(zeroed);
        int startHtml = headerBytes;
        int endHtml = headerBytes + Encoding.UTF8.GetByteCount(document);
        // The fragment starts right after the StartFragment comment, so the markers stay outside
        // the fragment.
        int startFragment = headerBytes + Encoding.UTF8.GetByteCount("<html><body>")
            + Encoding.UTF8.GetByteCount(StartFragmentMarker);
        // Counted in UTF-8 bytes; an html of "é" adds 2, not 1.
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(html);

        return string.Format(CultureInfo.InvariantCulture,
            "Version:0.9\r\nStartHTML:{0}\r\nEndHTML:{1}\r\nStartFragment:{2}\r\nEndFragment:{3}\r\n",
            startHtml.ToString("D10", CultureInfo.InvariantCulture),
            endHtml.ToString("D10", CultureInfo.InvariantCulture),
            startFragment.ToString("D10", CultureInfo.InvariantCulture),
            endFragment.ToString("D10", CultureInfo.InvariantCulture)) + document;
    }
}

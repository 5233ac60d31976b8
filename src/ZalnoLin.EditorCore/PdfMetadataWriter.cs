using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Adds Document Information to an exported PDF, in place, as an appended
/// incremental update.
///
/// Nothing before the original end of the file is moved, so every absolute
/// offset already in the file stays valid.
///
/// Only classic cross-reference PDFs are supported. A file using cross-reference
/// streams is left untouched and reported as such rather than risking a damaged
/// document.
/// </summary>
public static class PdfMetadataWriter
{
    /// <summary>Written as /Creator into every stamped document.</summary>
    private const string CreatorName = "Brarinix";

    /// <summary>
    /// The file is rewritten only when Append succeeds. Empty metadata gives Written false with a
    /// null Reason. Read and write errors become Reason instead of propagating.
    /// </summary>
    public static PdfMetadataResult Stamp(string path, DocumentMetadata metadata)
    {
        var normalized = metadata.Normalized();
        if (normalized.IsEmpty)
            return new PdfMetadataResult(Written: false, Reason: null);

        byte[] original;
        try
        {
            original = File.ReadAllBytes(path);
        }
        catch (Exception error)
        {
            return new PdfMetadataResult(Written: false, Reason: error.Message);
        }

        var stamped = Append(original, normalized, out var reason);
        if (stamped is null)
            return new PdfMetadataResult(Written: false, Reason: reason);

        try
        {
            File.WriteAllBytes(path, stamped);
        }
        catch (Exception error)
        {
            return new PdfMetadataResult(Written: false, Reason: error.Message);
        }
        return new PdfMetadataResult(Written: true, Reason: null);
    }

    /// <summary>Pure core: returns the bytes with an incremental update appended, or
    /// null with <paramref name="reason"/> set when the input cannot be extended safely.</summary>
    public static byte[]? Append(byte[] original, DocumentMetadata metadata, out string? reason)
    {
        reason = null;
        var latin1 = Encoding.Latin1;
        // Latin-1 maps each byte to exactly one char, so string indices equal byte offsets, which
        // every xref offset below relies on.
        var text = latin1.GetString(original);

        // EOF is found by searching backwards so that a "startxref" mentioned in the
        // body of some stream cannot be mistaken for the one that matters.
        var startXref = text.LastIndexOf("startxref", StringComparison.Ordinal);
        if (startXref < 0)
        {
            reason = "the PDF has no cross-reference table.";
            return null;
        }

        var startXrefMatch = Regex.Match(text[startXref..], @"startxref\s+(\d+)");
        if (!startXrefMatch.Success)
        {
            reason = "the PDF's cross-reference offset could not be read.";
            return null;
        }
        var xrefOffset = int.Parse(startXrefMatch.Groups[1].Value, CultureInfo.InvariantCulture);
        if (xrefOffset <= 0 || xrefOffset >= text.Length)
        {
            reason = "the PDF's cross-reference offset is out of range.";
            return null;
        }

        // Cross-reference streams start with an indirect object (`12 0 obj`) rather
        // than with the keyword `xref`. Detect that before looking for a trailer.
        var xrefTable = text[xrefOffset..].TrimStart();
        if (!xrefTable.StartsWith("xref", StringComparison.Ordinal))
        {
            reason = "the PDF uses a cross-reference stream.";
            return null;
        }

        // Searching from the xref offset finds the trailer of the newest section. The /Size, /Root
        // and /ID searches below take their first match from there to the end of the file.
        var trailer = text.IndexOf("trailer", xrefOffset, StringComparison.Ordinal);
        if (trailer < 0)
        {
            reason = "the PDF has no trailer dictionary.";
            return null;
        }

        var trailerText = text[trailer..];
        var sizeMatch = Regex.Match(trailerText, @"/Size\s+(\d+)");
        var rootMatch = Regex.Match(trailerText, @"/Root\s+(\d+)\s+(\d+)\s+R");
        if (!sizeMatch.Success || !rootMatch.Success)
        {
            reason = "the PDF trailer is missing /Size or /Root.";
            return null;
        }

        var size = int.Parse(sizeMatch.Groups[1].Value, CultureInfo.InvariantCulture);
        var root = $"{rootMatch.Groups[1].Value} {rootMatch.Groups[2].Value} R";

        // The original /ID, when present, is carried over into the new trailer.
        var documentId = Regex.Match(trailerText, @"/ID\s*\[\s*<[^\]]*\]", RegexOptions.Singleline);
        var idEntry = documentId.Success ? " " + documentId.Value : string.Empty;

        // The old /Size is the first unused object number. For /Size 12 the Info dictionary
        // becomes object 12 and the new trailer says /Size 13.
        var infoNumber = size;
        var appended = new StringBuilder();

        // The incremental update must begin on a line of its own, so a newline is added
        // when the file does not already end with one.
        if (original.Length is > 0 && original[^1] is not ((byte)'\n' or (byte)'\r'))
            appended.Append('\n');
        // The prelude is 0 or 1 byte. Counting it makes the xref row point exactly at "N 0 obj".
        var prelude = latin1.GetByteCount(appended.ToString());
        var infoOffset = original.Length + prelude;

        appended.Append(infoNumber).Append(" 0 obj\n");
        appended.Append(InfoDictionary(metadata)).Append('\n');
        appended.Append("endobj\n");

        // This is the byte offset of the "xref" keyword about to be appended, which startxref must
        // name.
        var xrefOffsetAfter = original.Length + latin1.GetByteCount(appended.ToString());
        appended.Append("xref\n");
        appended.Append("0 1\n");
        appended.Append("0000000000 65535 f \n");
        appended.Append(infoNumber).Append(" 1\n");
        appended.Append(XrefEntry(infoOffset));
        appended.Append("trailer\n");
        // /Prev chains to the original table, so readers still find every object that was not
        // re-listed.
        appended.Append("<< /Size ").Append(infoNumber + 1).Append(" /Root ").Append(root)
                .Append(" /Info ").Append(infoNumber).Append(" 0 R").Append(idEntry)
                .Append(" /Prev ").Append(xrefOffset).Append(" >>\n");
        appended.Append("startxref\n").Append(xrefOffsetAfter).Append('\n');
        appended.Append("%%EOF\n");

        var addition = latin1.GetBytes(appended.ToString());
        var output = new byte[original.Length + addition.Length];
        Buffer.BlockCopy(original, 0, output, 0, original.Length);
        Buffer.BlockCopy(addition, 0, output, original.Length, addition.Length);
        return output;
    }

    /// <summary>One classic XRef row: 10-digit offset, 5-digit generation, `n` (in-use),
    /// then a two-byte EOL. The spec wants exactly 20 bytes per entry.</summary>
    private static string XrefEntry(int offset)
        => offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n";

    private static string InfoDictionary(DocumentMetadata metadata)
    {
        var entries = new StringBuilder("<<");

        void Add(string key, string value)
        {
            // Empty values are omitted. Keywords drop out when the list is empty, because joining
            // nothing yields "".
            if (value.Length == 0) return;
            entries.Append(" /").Append(key).Append(' ').Append(PdfString(value));
        }

        Add("Title", metadata.Title);
        Add("Author", metadata.Author);
        Add("Subject", metadata.Description);
        Add("Keywords", string.Join(", ", metadata.KeywordList));

        if (metadata.ParsedDate is { } created)
            entries.Append(" /CreationDate ").Append(PdfString(PdfDate(created)));

        entries.Append(" /Creator ").Append(PdfString(CreatorName));
        entries.Append(" >>");
        return entries.ToString();
    }

    /// <summary>PDF date form: D:YYYYMMDDHHmmSS followed by an optional offset from UTC.</summary>
    private static string PdfDate(DateTime value)
    {
        // The offset is taken for the date's own moment, so daylight saving is applied per date.
        // An offset of -5:30 is written as -05'30'.
        var offset = TimeZoneInfo.Local.GetUtcOffset(value);
        var sign = offset < TimeSpan.Zero ? '-' : '+';
        var magnitude = offset.Duration();
        return string.Format(CultureInfo.InvariantCulture, "D:{0:yyyyMMddHHmmss}{1}{2:00}'{3:00}'",
            value, sign, magnitude.Hours, magnitude.Minutes);
    }

    /// <summary>PDF string literal: printable ASCII is written as a literal string.
    /// Anything else becomes UTF-16 BE hex with a byte order mark.</summary>
    private static string PdfString(string value)
    {
        // Only characters 0x20 to 0x7E stay literal, so a title containing "é" goes to hex.
        if (value.All(character => character is >= ' ' and <= '~'))
        {
            // Escaping order matters: backslashes first, or the ones introduced for
            // parentheses would themselves be doubled.
            var escaped = value.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)");
            return "(" + escaped + ")";
        }
        var hex = new StringBuilder("<FEFF");
        // Each UTF-16 code unit becomes two bytes, or four hex digits; "é" is written as 00E9
        // after the FEFF mark.
        foreach (var unit in Encoding.BigEndianUnicode.GetBytes(value))
            hex.Append(unit.ToString("X2", CultureInfo.InvariantCulture));
        hex.Append('>');
        return hex.ToString();
    }
}

using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Packs a tab's text and its data-URI sidecar into the session file: UTF-8, Brotli-compressed,
/// then Base64.
/// </summary>
public static class EditorSessionCodec
{
    public static string CompressText(string text)
    {
        using var output = new MemoryStream();
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest))
            brotli.Write(Encoding.UTF8.GetBytes(text));
        return Convert.ToBase64String(output.ToArray());
    }

    /// <returns>The text, or null when the payload is not one CompressText made.</returns>
    public static string? DecompressText(string payload)
    {
        try
        {
            using var brotli = new BrotliStream(new MemoryStream(Convert.FromBase64String(payload)), CompressionMode.Decompress);
            using var reader = new StreamReader(brotli, new UTF8Encoding(false, true));
            return reader.ReadToEnd();
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or DecoderFallbackException)
        {
            return null;
        }
    }

    public static string CompressDataUriSidecar(IReadOnlyDictionary<string, string> sidecar) =>
        CompressText(JsonSerializer.Serialize(sidecar));

    /// <returns>The key-to-data-URI map; empty for a null or unreadable payload.</returns>
    public static IReadOnlyDictionary<string, string> DecompressDataUriSidecar(string? payload)
    {
        var json = payload is null ? null : DecompressText(payload);
        if (json is null) return new Dictionary<string, string>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }
}

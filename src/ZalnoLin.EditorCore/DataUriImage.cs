namespace ZalnoLin.EditorCore;

/// <summary>A <c>data:</c> URI split into its two parts.</summary>
/// <param name="MimeType">The <c>image/…</c> part.</param>
/// <param name="Base64">The base64 payload, exactly as it appeared.</param>
public sealed record DataUriImage(string MimeType, string Base64)
{
    /// <summary>
    /// A file extension for the saved image, without the dot -- the MIME
    /// subtype, with an <c>+xml</c> suffix stripped from
    /// <c>image/svg+xml</c> and <c>jpeg</c> shortened to <c>jpg</c>.
    /// </summary>
    public string FileExtension => MimeType.ToLowerInvariant() switch
    {
        "image/jpeg" or "image/jpg" => "jpg",
        "image/png" => "png",
        "image/gif" => "gif",
        "image/svg+xml" => "svg",
        "image/webp" => "webp",
        "image/bmp" => "bmp",
        "image/tiff" => "tif",
        "image/x-icon" or "image/vnd.microsoft.icon" => "ico",
        "image/heic" => "heic",
        "image/avif" => "avif",
        _ => MimeType.Split('/').LastOrDefault()?.Split('+').FirstOrDefault() is { Length: > 0 } sub
            ? sub
            : "img",
    };

    /// <summary>
    /// The payload's raw bytes, with whitespace (which base64 may carry)
    /// stripped first; <c>null</c> when the payload is not valid base64.
    /// </summary>
    public byte[]? DecodedBytes()
    {
        // Only FormatException becomes null; other exceptions propagate.
        try
        {
            // FirstImage's capture may include CR and LF, so all whitespace is stripped before
            // decoding.
            return Convert.FromBase64String(System.Text.RegularExpressions.Regex.Replace(Base64, @"\s+", ""));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

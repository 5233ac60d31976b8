/*
 * Wraps a native text engine reached through NativeMethods. Each public method encodes its strings
 * as UTF-8 or serializes an options record to camel-case JSON, then calls one native entry point.
 * It passes the returned handle to ReadNativeResult, which reads the status, length and bytes and
 * then frees the handle. The result text is either returned as is or deserialized
 * case-insensitively into records. Most methods first read AbiVersion, which queries the native
 * ABI once and throws when it is below RequiredAbiVersion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ZalnoLin.Interop;

public static class SwiftEngine
{
    /// <summary>
    /// Lazy runs the native query only on first access and reuses that value afterwards, so a
    /// too-old engine makes every later AbiVersion read throw again.
    /// </summary>
    private static readonly Lazy<uint> AbiVersionValue = new(NativeMethods.AbiVersion);
    /// <summary>
    /// Case-insensitive matching lets the native JSON keys bind to the PascalCase record properties
    /// whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Used for the outgoing Word options, so WordConvertOptions is sent as fallbackTitle and
    /// filePath.
    /// </summary>
    private static readonly JsonSerializerOptions WordOptionsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Used for the outgoing options when ExtractAscii serializes AsciiExtractOptions.
    /// </summary>
    private static readonly JsonSerializerOptions AsciiOptionsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public const uint RequiredAbiVersion = 12;

    public static uint AbiVersion
    {
        get
        {
            // For example, an engine reporting 11 throws here, while 12 or 13 passes.
            var version = AbiVersionValue.Value;
            if (version < RequiredAbiVersion) throw new InvalidOperationException(
                $"The Swift engine uses ABI {version}; TextuLite requires ABI {RequiredAbiVersion} or newer.");
            return version;
        }
    }

    /// <summary>
    /// Sends the transform id and the input as separate UTF-8 buffers with their byte lengths, with
    /// no ABI check first.
    /// </summary>
    public static string ApplyTransform(string transformId, string input)
    {
        ArgumentNullException.ThrowIfNull(transformId);
        ArgumentNullException.ThrowIfNull(input);
        var transformBytes = Encoding.UTF8.GetBytes(transformId);
        // Lengths are byte counts, not character counts: "é" is one char but two UTF-8 bytes.
        var inputBytes = Encoding.UTF8.GetBytes(input);
        return ReadResult(NativeMethods.Transform(
            transformBytes,
            transformBytes.Length,
            inputBytes,
            inputBytes.Length));
    }

    public static IReadOnlyList<TransformInfo> RankedTransforms(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var json = ReadResult(NativeMethods.RankedTransforms(
            inputBytes,
            inputBytes.Length));
        // A JSON null literal deserializes to null, which is turned into an exception instead of
        // being returned.
        return JsonSerializer.Deserialize<List<TransformInfo>>(json, JsonOptions)
            ?? throw new InvalidDataException("The Swift engine returned a null transform list.");
    }

    public static IReadOnlyList<AsciiString> ExtractAscii(
        byte[] input, AsciiExtractOptions options)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(options);
        // Discarded read that forces the ABI check before any native call.
        _ = AbiVersion;
        var optionsBytes = JsonSerializer.SerializeToUtf8Bytes(options, AsciiOptionsJson);
        var json = ReadResult(NativeMethods.ExtractAscii(
            input,
            input.Length,
            optionsBytes,
            optionsBytes.Length));
        return JsonSerializer.Deserialize<List<AsciiString>>(json, JsonOptions)
            ?? throw new InvalidDataException("The Swift engine returned a null string list.");
    }

    public static bool IsWordPackage(byte[] input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // An empty array returns false without touching the native library or the ABI check.
        if (input.Length == 0) return false;
        _ = AbiVersion;
        // Only a native return of exactly 1 counts as true, and any other value gives false.
        return NativeMethods.IsWordPackage(input, input.Length) == 1;
    }

    public static string ConvertWord(
        byte[] input, WordConversionKind kind, string fallbackTitle, string filePath)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(fallbackTitle);
        _ = AbiVersion;
        // filePath is not null-checked, so a null path is sent in the JSON.
        var optionsBytes = JsonSerializer.SerializeToUtf8Bytes(
            new WordConvertOptions(fallbackTitle, filePath), WordOptionsJson);
        return ReadResult(NativeMethods.WordConvert(
            input, input.Length, (int)kind, optionsBytes, optionsBytes.Length));
    }

    public static SvgTransformOutcome ApplySvgTransform(
        string input, string transform, int selectionStart, int selectionLength)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(transform);
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var transformBytes = Encoding.UTF8.GetBytes(transform);
        var json = ReadResult(NativeMethods.SvgTransform(
            inputBytes, inputBytes.Length, transformBytes, transformBytes.Length,
            selectionStart, selectionLength));
        return JsonSerializer.Deserialize<SvgTransformOutcome>(json, JsonOptions)
            ?? throw new InvalidDataException("The Swift engine returned a null SVG transform result.");
    }

    public static IReadOnlyList<OutlineHeading> DocumentOutline(string input, RenderMode mode)
    {
        ArgumentNullException.ThrowIfNull(input);
        _ = AbiVersion;
        // The native flag is 1 for Markdown and 0 for HTML, not the RenderMode values 2 and 4. Any
        // other mode is rejected before the input is encoded.
        var requested = mode switch
        {
            RenderMode.Markdown => 1,
            RenderMode.Html => 0,
            _ => throw new ArgumentException("An outline needs HTML or Markdown.", nameof(mode)),
        };
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var json = ReadResult(NativeMethods.DocumentOutline(inputBytes, inputBytes.Length, requested));
        return JsonSerializer.Deserialize<List<OutlineHeading>>(json, JsonOptions)
            ?? throw new InvalidDataException("The Swift engine returned a null outline.");
    }

    /// <summary>
    /// Uses automatic mode detection and the system theme, and keeps only the HTML.
    /// </summary>
    public static string Render(string input) =>
        RenderDocument(input, RenderMode.Auto, RenderTheme.System).Html;

    public static RenderMode DetectRenderMode(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var raw = NativeMethods.DetectMode(inputBytes, inputBytes.Length);
        // For example, a raw value of 100 is accepted as Ascii, while 50 is rejected because no
        // member has it.
        if (!Enum.IsDefined(typeof(RenderMode), raw))
            throw new InvalidDataException($"The Swift engine returned an invalid detected mode: {raw}.");
        return (RenderMode)raw;
    }

    public static string Render(string input, RenderMode mode, RenderTheme theme) =>
        RenderDocument(input, mode, theme).Html;

    public static RenderedDocument RenderDocument(string input, RenderMode mode, RenderTheme theme)
    {
        ArgumentNullException.ThrowIfNull(input);
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        // includeRenderMode makes ReadNativeResult read the mode the engine chose before the
        // handle is freed.
        var native = ReadNativeResult(NativeMethods.RenderWithOptions(
            inputBytes,
            inputBytes.Length,
            mode,
            theme), includeRenderMode: true);
        if (!Enum.IsDefined(typeof(RenderMode), native.RenderMode))
            throw new InvalidDataException(
                $"The Swift engine returned an invalid render mode: {native.RenderMode}.");
        return new RenderedDocument(native.Text, (RenderMode)native.RenderMode);
    }

    public static string RenderMarkdownEditor(
        string input, RenderTheme theme, bool emitSourceSpans)
    {
        ArgumentNullException.ThrowIfNull(input);
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        return ReadResult(NativeMethods.RenderMarkdownEditor(
            inputBytes, inputBytes.Length, theme, emitSourceSpans ? 1 : 0));
    }

    public static string RenderMarkdownFragment(string input, int sourceOffset)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Negative offsets are rejected here. An upper bound against the input is not checked.
        ArgumentOutOfRangeException.ThrowIfNegative(sourceOffset);
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        return ReadResult(NativeMethods.RenderMarkdownFragment(
            inputBytes, inputBytes.Length, sourceOffset));
    }

    public static string EscapeMarkdownContent(
        string input, MarkdownInsertionContext context, bool atLineStart)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Empty input is returned unchanged, with no ABI check or native call.
        if (input.Length == 0) return input;
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        return ReadResult(NativeMethods.EscapeMarkdownContent(
            inputBytes, inputBytes.Length, context, atLineStart ? 1 : 0));
    }

    public static string ConvertMarkup(string input, MarkupConversion conversion)
    {
        ArgumentNullException.ThrowIfNull(input);
        _ = AbiVersion;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        return ReadResult(NativeMethods.ConvertMarkup(
            inputBytes, inputBytes.Length, conversion));
    }

    public static RichPasteDocument PrepareRichPaste(
        string input, int selectionStart, int selectionLength, RenderMode mode)
    {
        _ = AbiVersion;
        // Uses the same 1 for Markdown and 0 for HTML mapping as DocumentOutline. The ABI check
        // runs before this mode check.
        var requested = mode switch
        {
            RenderMode.Markdown => 1,
            RenderMode.Html => 0,
            _ => throw new ArgumentException("Rich paste requires HTML or Markdown.", nameof(mode)),
        };
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var json = ReadResult(NativeMethods.PrepareRichPaste(
            inputBytes,
            inputBytes.Length,
            selectionStart,
            selectionLength,
            requested));
        return JsonSerializer.Deserialize<RichPasteDocument>(json, JsonOptions)
            ?? throw new InvalidOperationException("The engine returned no rich-paste document.");
    }

    /// <summary>
    /// Shortcut for calls whose result has no render mode.
    /// </summary>
    private static string ReadResult(nint result) =>
        ReadNativeResult(result, includeRenderMode: false).Text;

    /// <summary>
    /// Turns a native result handle into managed text. It reads status, optional render mode and
    /// length, copies the bytes into a managed array, and frees the handle in every case once it is
    /// non-null.
    /// </summary>
    private static NativeResult ReadNativeResult(nint result, bool includeRenderMode)
    {
        // Checked before the try, so ResultFree is never called on a zero handle.
        if (result == IntPtr.Zero)
            throw new InvalidOperationException("The Swift engine returned a null result handle.");

        try
        {
            var status = NativeMethods.ResultStatus(result);
            // When not requested, the mode is reported as -1 and the native getter is not called.
            var renderModeRaw = includeRenderMode ? NativeMethods.ResultRenderMode(result) : -1;
            var length = NativeMethods.ResultLength(result);
            // The length must fit a managed byte array. For example, -1 or 3000000000 is rejected
            // before allocation.
            if (length is < 0 or > int.MaxValue)
                throw new InvalidDataException($"The Swift engine returned an invalid result length: {length}.");

            var byteCount = checked((int)length);
            var utf8 = new byte[byteCount];
            // A zero length skips the buffer fetch, and the text becomes an empty string.
            if (byteCount > 0)
            {
                var buffer = NativeMethods.ResultBytes(result);
                if (buffer == IntPtr.Zero)
                    throw new InvalidDataException("The Swift engine returned a null result buffer.");
                Marshal.Copy(buffer, utf8, 0, byteCount);
            }

            // Decoding happens before the status check, because a failing call also carries its
            // message in the result text.
            var text = Encoding.UTF8.GetString(utf8);
            // Any non-zero status throws, using the decoded text as the exception message.
            if (status != 0) throw new SwiftEngineException(status, text);
            return new NativeResult(text, renderModeRaw);
        }
        finally
        {
            // The bytes are already copied into a managed array, so nothing refers to native
            // memory after this free.
            NativeMethods.ResultFree(result);
        }
    }

    /// <summary>
    /// RenderMode stays a raw int here so callers can check it against the enum before casting.
    /// </summary>
    private readonly record struct NativeResult(string Text, int RenderMode);
    /// <summary>
    /// Deserialized from the engine's rich-paste JSON: the prepared text and a selection expressed
    /// as start and length.
    /// </summary>
    public sealed record RichPasteDocument(
        string Text,
        int SelectionStart,
        int SelectionLength);

    /// <summary>
    /// Serialized with WordOptionsJson as the options payload for WordConvert.
    /// </summary>
    private sealed record WordConvertOptions(string FallbackTitle, string FilePath);
}

/// <summary>
/// One entry of the list returned by RankedTransforms. Id is the value ApplyTransform expects.
/// </summary>
public sealed record TransformInfo(string Id, string DisplayName);

public sealed class SwiftEngineException : Exception
{
    /// <summary>
    /// Status keeps the non-zero native code, and the message is the engine's own result text.
    /// </summary>
    public SwiftEngineException(int status, string message) : base(message) => Status = status;

    public int Status { get; }
}

/// <summary>
/// Values must match the integers the engine returns, because DetectRenderMode and RenderDocument
/// cast raw ints into this enum after an IsDefined check. Ascii sits apart at 100.
/// </summary>
public enum RenderMode
{
    Auto = 0,
    Plain = 1,
    Markdown = 2,
    Mermaid = 3,
    Html = 4,
    Svg = 5,
    Json = 6,
    Xml = 7,
    Php = 8,
    Eml = 9,
    Yaml = 10,
    Ascii = 100,
}

/// <summary>
/// Passed to the native render calls as the enum itself.
/// </summary>
public enum RenderTheme
{
    System = 0,
    Light = 1,
    Dark = 2,
}

public enum WordConversionKind
{
    Html = 0,
    Markdown = 1,
    Metadata = 2,
}

/// <summary>
/// Tells EscapeMarkdownContent where the text will be inserted. It is passed to the engine as the
/// enum.
/// </summary>
public enum MarkdownInsertionContext
{
    Prose = 0,
    TableCell = 1,
    CodeBlock = 2,
}

/// <summary>
/// Selects the direction of ConvertMarkup.
/// </summary>
public enum MarkupConversion
{
    HtmlToMarkdown = 0,
    MarkdownToHtml = 1,
}

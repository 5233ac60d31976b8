/*
 * Declares C-calling-convention entry points of a native engine library and controls where that
 * library is loaded from. The static constructor registers a resolver for this assembly, so the
 * first call into any entry point triggers a lookup that can load the library from a path named by
 * an environment variable, or else fall back to the runtime's default search. Inputs cross as byte
 * arrays with explicit lengths. Most engine calls return an opaque result pointer, which the
 * result_* accessors read for status, render mode, length and bytes, and which result_free takes
 * back.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalnoLin.Interop;

internal static class NativeMethods
{
    internal const string LibraryName = "ZalnoLinEngine";

    /// <summary>
    /// Runs once, before any member here is first used, so the resolver is in place before any
    /// entry point is bound. The runtime allows only one resolver per assembly, so a second
    /// registration for this assembly elsewhere would throw.
    /// </summary>
    static NativeMethods()
    {
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, ResolveLibrary);
    }

    /// <summary>
    /// The runtime calls this for each library load request from this assembly; returning
    /// IntPtr.Zero hands the request back to default probing.
    /// </summary>
    private static IntPtr ResolveLibrary(
        string libraryName,
        System.Reflection.Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Names are compared ordinally and case-sensitively; any other library is left to the
        // default search.
        if (!string.Equals(libraryName, LibraryName, StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        // An unset or blank variable, or a path with no file behind it, falls back to default
        // probing rather than failing.
        var overridePath = Environment.GetEnvironmentVariable("BRARINIX_ENGINE_LIBRARY");
        if (string.IsNullOrWhiteSpace(overridePath) || !System.IO.File.Exists(overridePath))
        {
            return IntPtr.Zero;
        }

        // Only DllNotFoundException is turned into a fallback here.
        try
        {
            return NativeLibrary.Load(overridePath);
        }
        catch (DllNotFoundException)
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Returns a plain unsigned number directly, not a result pointer.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_abi_version", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint AbiVersion();

    /// <summary>
    /// Each byte array is passed as a pointer to its first element alongside a pointer-sized
    /// length, so the native side gets raw bytes with no terminator added.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_transform", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr Transform(
        byte[] transformIdBytes,
        nint transformIdLength,
        byte[] inputBytes,
        nint inputLength);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_ranked_transforms", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RankedTransforms(
        byte[] inputBytes,
        nint inputLength);

    /// <summary>
    /// Answers with an int directly, so no result pointer is involved.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_detect_mode", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DetectMode(
        byte[] inputBytes,
        nint inputLength);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_render", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr Render(
        byte[] inputBytes,
        nint inputLength);

    /// <summary>
    /// The enum arguments cross as their underlying integer values, so their numbering must match
    /// what the native side expects.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_render_with_options", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RenderWithOptions(
        byte[] inputBytes,
        nint inputLength,
        RenderMode renderMode,
        RenderTheme previewTheme);

    /// <summary>
    /// emitSourceSpans crosses as a 32-bit int, not a bool.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_render_markdown_editor", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RenderMarkdownEditor(
        byte[] inputBytes,
        nint inputLength,
        RenderTheme previewTheme,
        int emitSourceSpans);

    /// <summary>
    /// sourceOffset is pointer-sized, like the lengths.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_render_markdown_fragment", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr RenderMarkdownFragment(
        byte[] inputBytes,
        nint inputLength,
        nint sourceOffset);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_escape_markdown_content", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr EscapeMarkdownContent(
        byte[] inputBytes,
        nint inputLength,
        MarkdownInsertionContext insertionContext,
        int atLineStart);

    /// <summary>
    /// Selection start and length are pointer-sized; format goes as a bare int.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_prepare_rich_paste", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr PrepareRichPaste(
        byte[] inputBytes,
        nint inputLength,
        nint selectionStart,
        nint selectionLength,
        int format);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_convert_markup", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ConvertMarkup(
        byte[] inputBytes,
        nint inputLength,
        MarkupConversion conversion);

    /// <summary>
    /// Takes two separate byte buffers, each with its own length, plus a selection range.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_svg_transform", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr SvgTransform(
        byte[] inputBytes,
        nint inputLength,
        byte[] transformBytes,
        nint transformLength,
        nint selectionStart,
        nint selectionLength);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_is_word_package", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int IsWordPackage(
        byte[] inputBytes,
        nint inputLength);

    /// <summary>
    /// Options travel as a second byte buffer with its own length, as in ExtractAscii below.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_word_convert", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr WordConvert(
        byte[] inputBytes,
        nint inputLength,
        int kind,
        byte[] optionsJsonBytes,
        nint optionsJsonLength);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_extract_ascii", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ExtractAscii(
        byte[] inputBytes,
        nint inputLength,
        byte[] optionsJsonBytes,
        nint optionsJsonLength);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_document_outline", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr DocumentOutline(
        byte[] inputBytes,
        nint inputLength,
        int format);

    /// <summary>
    /// Each accessor takes a pointer returned by one of the calls above; the length comes back
    /// pointer-sized.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_result_status", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ResultStatus(IntPtr result);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_result_render_mode", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ResultRenderMode(IntPtr result);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_result_length", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ResultLength(IntPtr result);

    [DllImport(LibraryName, EntryPoint = "brarinix_engine_result_bytes", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr ResultBytes(IntPtr result);

    /// <summary>
    /// Once a result pointer has been passed here, it should not be given to the accessors above
    /// again.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "brarinix_engine_result_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ResultFree(IntPtr result);
}

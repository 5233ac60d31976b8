/*
 * Immutable records holding string-extraction settings and each extracted string with its offset
 * and UTF-16 flag.
 */
namespace ZalnoLin.Interop;

public sealed record AsciiExtractOptions(
    int MinLen = 6,
    int AlphaRatio = 80,
    bool Utf8 = true,
    bool Utf16 = false,
    string Suppress = "",
    string Ignore = "",
    string Search = "");

public sealed record AsciiString(
    int Offset,
    string Text,
    bool Utf16);

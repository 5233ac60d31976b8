/*
 * A value-type range made of a start and a length; equality compares both fields.
 */
namespace ZalnoLin.Interop;

public readonly record struct SourceTextRange(int Start, int Length);

/*
 * Carries an SVG transform's result: applied flag, text, selection and message.
 */
namespace ZalnoLin.Interop;

public sealed record SvgTransformOutcome(
    bool Applied,
    string Text,
    int SelectionStart,
    int SelectionLength,
    string Message);

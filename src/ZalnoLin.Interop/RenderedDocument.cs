/*
 * Pairs HTML text with the render mode it goes with.
 */
namespace ZalnoLin.Interop;

public sealed record RenderedDocument(string Html, RenderMode Mode);

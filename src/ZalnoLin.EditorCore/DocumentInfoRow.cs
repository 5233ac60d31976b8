namespace ZalnoLin.EditorCore;

/// <summary>
/// One labelled line of a document info report.
/// </summary>
/// <param name="Label">The line's label.</param>
/// <param name="Value">The line's value.</param>
public readonly record struct DocumentInfoRow(string Label, string Value);

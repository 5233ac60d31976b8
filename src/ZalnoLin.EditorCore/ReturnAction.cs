namespace ZalnoLin.EditorCore;

/// <summary>What the Enter key should do at a given caret position.</summary>
/// <param name="Start">Where the replaced range begins.</param>
/// <param name="Length">How much text to replace; zero means a pure insertion.</param>
/// <param name="Insertion">The replacement text, beginning with the new line.</param>
public readonly record struct ReturnAction(int Start, int Length, string Insertion)
{
    /// <summary>
    /// Shorthand for a replacement of length zero at the caret, so no existing text is removed.
    /// </summary>
    public static ReturnAction Insert(int at, string text) => new(at, 0, text);

    public static ReturnAction Replace(int start, int length, string text)
        => new(start, length, text);
}

namespace ZalnoLin.EditorCore;

/// <summary>The properties template text to insert, and the offset it goes in at.</summary>
public sealed record DocumentPropertiesInsertion(string Text, int Offset);

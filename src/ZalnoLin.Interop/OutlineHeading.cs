/*
 * A heading record; IsTitle holds only when Kind is exactly the lowercase string "title".
 */
namespace ZalnoLin.Interop;

public sealed record OutlineHeading(
    string Kind,
    int Level,
    string Title,
    int Location,
    int Length,
    int? HeadingOrdinal)
{
    public bool IsTitle => Kind == "title";
}

using System.Globalization;

namespace ZalnoLin.EditorCore;

/// <summary>
/// The six document properties edited by Properties. A field the document doesn't hold is "".
/// </summary>
public sealed record DocumentMetadata
{
    public string Title { get; init; } = "";

    public string Author { get; init; } = "";

    public string Description { get; init; } = "";

    public string Keywords { get; init; } = "";

    public string Date { get; init; } = "";

    public string Copyright { get; init; } = "";

    /// <summary>Today's local date as yyyy-MM-dd, the form templates write.</summary>
    public static string TodayIso() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>True when every field is blank.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Title) && string.IsNullOrWhiteSpace(Author)
        && string.IsNullOrWhiteSpace(Description) && string.IsNullOrWhiteSpace(Keywords)
        && string.IsNullOrWhiteSpace(Date) && string.IsNullOrWhiteSpace(Copyright);

    /// <summary>Every field trimmed, and a null field turned into "".</summary>
    public DocumentMetadata Normalized() => new()
    {
        Title = (Title ?? "").Trim(),
        Author = (Author ?? "").Trim(),
        Description = (Description ?? "").Trim(),
        Keywords = (Keywords ?? "").Trim(),
        Date = (Date ?? "").Trim(),
        Copyright = (Copyright ?? "").Trim(),
    };

    /// <summary>Keywords split on commas, each trimmed, empty items dropped.</summary>
    public IReadOnlyList<string> KeywordList => SplitList(Keywords);

    /// <summary>Authors split on commas, each trimmed, empty items dropped.</summary>
    public IReadOnlyList<string> AuthorList => SplitList(Author);

    /// <summary>Date read in any invariant form, yyyy-MM-dd among them; null when blank or unreadable.</summary>
    public DateTime? ParsedDate =>
        DateTime.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    private static IReadOnlyList<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}

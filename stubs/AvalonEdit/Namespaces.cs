// Part of a small stand-in for the AvalonEdit editor control, which NuGet here does not serve.
// It holds only what ZalnoLin.App calls. This file: the namespaces the app imports but takes no
// type from; a namespace with no type in it cannot be imported.

namespace ICSharpCode.AvalonEdit.Search
{
    /// <summary>Marks the search namespace; the app imports it by alias and uses nothing in it.</summary>
    internal static class SearchNamespace
    {
    }
}

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>Marks the folding namespace; the app imports it and uses nothing in it.</summary>
    internal static class FoldingNamespace
    {
    }
}

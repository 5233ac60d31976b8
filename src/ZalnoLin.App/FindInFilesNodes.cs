using System.ComponentModel;
using ZalnoLin.EditorCore;

namespace ZalnoLin.App;

/// <summary>A searched file in the Find in Files tree, its hits as children.</summary>
public sealed class FindInFilesFileNode : INotifyPropertyChanged
{
    private bool isExpanded = true;

    public FindInFilesFileNode(FindInFilesFileResult result)
    {
        Result = result;
        Hits = result.Hits.Select(hit => new FindInFilesHitNode(this, hit)).ToList();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public FindInFilesFileResult Result { get; }

    public IReadOnlyList<FindInFilesHitNode> Hits { get; }

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (isExpanded == value) return;
            isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }
}

/// <summary>One hit of a file in the Find in Files tree.</summary>
public sealed class FindInFilesHitNode(FindInFilesFileNode file, FindInFilesHit hit)
{
    public FindInFilesFileNode File { get; } = file;

    public FindInFilesHit Hit { get; } = hit;
}

namespace ZalnoLin.EditorCore;

/// <summary>The pure visibility state machine behind the window's View ▸ Cycle Panes.</summary>
public static class PaneVisibilityCycle
{
    /// <summary>
    /// The cycle runs Both, RenderOnly, SourceOnly, then Both again. Any other value also goes to
    /// Both.
    /// </summary>
    public static PaneVisibility Next(this PaneVisibility visibility)
        => visibility switch
        {
            PaneVisibility.Both => PaneVisibility.RenderOnly,
            PaneVisibility.RenderOnly => PaneVisibility.SourceOnly,
            _ => PaneVisibility.Both,
        };

    /// <summary>
    /// Any value outside the enum's defined members becomes Both.
    /// </summary>
    public static PaneVisibility Validated(this PaneVisibility visibility)
        => Enum.IsDefined(visibility) ? visibility : PaneVisibility.Both;
}

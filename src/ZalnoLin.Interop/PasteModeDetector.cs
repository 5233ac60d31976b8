namespace ZalnoLin.Interop;

public static class PasteModeDetector
{
    /// <returns><see cref="RenderMode"/> when we should switch to it; otherwise <c>null</c>.</returns>
    public static RenderMode? ModeToAdopt(
        string currentText,
        string? filePath,
        bool isDirty,
        RenderMode currentMode,
        string pastedText)
    {
        // Null arguments throw even when a guard below would have returned null.
        ArgumentNullException.ThrowIfNull(currentText);
        ArgumentNullException.ThrowIfNull(pastedText);

        // Only a fresh untitled empty document still in Plain adopts a mode. If text was typed
        // and deleted, isDirty keeps it, so the mode stays unchanged.
        if (currentText.Length != 0 || filePath is not null || isDirty ||
            currentMode != RenderMode.Plain || pastedText.Length == 0)
        {
            return null;
        }

        var mode = SwiftEngine.DetectRenderMode(pastedText);
        // Plain results mean there is nothing to switch to.
        return mode is RenderMode.Plain
            ? null
            : mode;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalnoLin.Interop;

namespace ZalnoLin.App;

public partial class MainWindow : Window
{
    /// <summary>Builds the outline of a source text. A source the parser rejects yields an empty outline and
    /// the error message rather than an exception.</summary>
    static OutlineResult ComputeOutline(string text, RenderMode mode)
    {
        // Any parser failure is caught here, so the outline pane shows the message instead of the
        // window faulting.
        try
        {
            return new OutlineResult(SwiftEngine.DocumentOutline(text, mode), null);
        }
        catch (Exception error)
        {
            return new OutlineResult(Array.Empty<OutlineHeading>(), error.Message);
        }
    }

    /// <summary>Presents the outline of the source pane's text, replacing the tree only where the headings
    /// changed, or refreshing just the positions in place when the heading structure matches.</summary>
    void ApplyOutline(OutlineResult result)
    {
        var headings = result.Headings;
        // Reuse needs the same count and every node matching its heading in order; then only
        // positions change, and the tree keeps its containers, expansion and selection. An empty
        // outline always rebuilds, so the empty text and count are refreshed.
        if (headings.Count == outlineNodes.Count && headings.Count > 0
            && headings.Select((heading, index) => (heading, index)).All(pair => outlineNodes[pair.index].Matches(pair.heading)))
        {
            for (var index = 0; index < headings.Count; index++)
                outlineNodes[index].Update(headings[index]);
            UpdateOutlineCurrent();
            return;
        }

        var nodes = new List<OutlineNode>(headings.Count);
        var roots = new List<OutlineNode>();
        // Keys are per document, not per parent: two "2|Intro" headings anywhere get ordinals 0
        // and 1, giving "2|Intro#0" and "2|Intro#1".
        var siblingIndex = new Dictionary<string, int>(StringComparer.Ordinal); // level|title -> seen count
        var ancestors = new Stack<OutlineNode>();
        foreach (var heading in headings)
        {
            // The title identifies the branch independently of where it moves; the per-title counter
            // separates two siblings that share one, so collapsing one leaves the other open.
            var sibling = $"{heading.Level}|{heading.Title}";
            // A missing key leaves ordinal at 0, so the first occurrence gets #0.
            siblingIndex.TryGetValue(sibling, out var ordinal);
            siblingIndex[sibling] = ordinal + 1;
            var key = $"{sibling}#{ordinal}";

            while (ancestors.Count > 0 && ancestors.Peek().Level >= heading.Level) ancestors.Pop();
            var parent = ancestors.Count > 0 ? ancestors.Peek() : null;
            // Collapse state survives rebuilds because it is looked up by key, not by node
            // instance.
            var node = new OutlineNode(heading, key, parent, !collapsedOutlineKeys.Contains(key), OutlineNodeExpansionChanged);
            if (parent is null) roots.Add(node); else parent.Children.Add(node);
            ancestors.Push(node);
            nodes.Add(node);
        }

        outlineNodes = nodes;
        OutlineTree.ItemsSource = roots;
        // The count is left blank on error, since an empty list then says nothing about the
        // document.
        OutlineCountText.Text = result.Error is not null ? "" : nodes.Count == 1 ? "1 heading" : $"{nodes.Count} headings";
        OutlineEmptyText.Text = result.Error is not null
            ? "The outline is unavailable: " + result.Error
            : "No headings.";
        // Only shown when there are no nodes, which an error always gives.
        OutlineEmptyText.Visibility = nodes.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateOutlineCurrent();
    }

    void OutlineNodeExpansionChanged(OutlineNode node, bool expanded)
    {
        // Only collapsed keys are stored, so a heading never seen before starts expanded.
        if (expanded) collapsedOutlineKeys.Remove(node.Key);
        else collapsedOutlineKeys.Add(node.Key);
    }

    /// <summary>Marks the heading the caret currently sits under, or the outermost collapsed branch that
    /// hides it.</summary>
    void UpdateOutlineCurrent()
    {
        // Nothing to mark while the render tree is inactive or the outline is empty.
        if (!RenderTreeActive || outlineNodes.Count == 0) return;
        var caret = Editor.CaretOffset;
        OutlineNode? current = null;
        foreach (var node in outlineNodes) // document order, so the last heading before the caret wins
        {
            // Locations rise with document order, so the first heading past the caret ends the
            // scan.
            if (node.Location > caret) break;
            current = node;
        }
        // Where the heading sits inside a collapsed branch, the marker goes to the outermost such branch.
        var marked = current;
        // Walking up to the root without stopping leaves the outermost collapsed ancestor as the
        // mark.
        for (var ancestor = current?.Parent; ancestor is not null; ancestor = ancestor.Parent)
            if (!ancestor.IsExpanded) marked = ancestor;
        // Every other selection is cleared first, so at most one node is selected after this.
        foreach (var node in outlineNodes)
            if (!ReferenceEquals(node, marked) && node.IsSelected) node.IsSelected = false;
        if (marked is not null) marked.IsSelected = true;
    }

    void OutlineTreeItem_Selected(object sender, RoutedEventArgs e)
    {
        // Only the item that raised the event is scrolled into view, not its ancestors that also
        // see the routed event.
        if (e.OriginalSource is TreeViewItem item) item.BringIntoView(); // keyboard navigation
    }

    /// <summary>Navigates on a click of a heading; a click on the expander only toggles it.</summary>
    void OutlineTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Anything inside a ToggleButton is the expander, and its click must not also navigate.
        if (e.OriginalSource is not DependencyObject source || FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(source) is not null) return;
        if (FindAncestor<TreeViewItem>(source)?.DataContext is OutlineNode node) SelectOutlineHeading(node, focusSource: true);
    }

    void OutlineTree_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || OutlineTree.SelectedItem is not OutlineNode node) return;
        e.Handled = true;
        SelectOutlineHeading(node, focusSource: false);
    }

    /// <summary>Places the caret at the heading and puts it in view, then reveals that spot in the render
    /// view. The reveal is remembered as the pending one.</summary>
    void SelectOutlineHeading(OutlineNode node, bool focusSource)
    {
        var document = activeDocument;
        if (document is null) return;
        // The outline may lag the editor text, so the location is clamped into the current
        // document.
        var offset = Math.Clamp(node.Location, 0, Editor.Document.TextLength);
        var reveal = new PendingOutlineReveal(document.Id, offset);
        // A later selection replaces this one, and the deferred reveal compares against the stored
        // value.
        pendingOutlineReveal = reveal;

        // The caret is set after the empty selection, so it lands exactly at the heading.
        Editor.Select(offset, 0);
        Editor.CaretOffset = offset;
        Editor.ScrollToLine(Editor.Document.GetLineByOffset(offset).LineNumber);
        // Focus the source pane only where it is showing.
        if (focusSource && SourcePaneGrid.Visibility == Visibility.Visible) Editor.Focus();

        // After the layout pass, so the source view has fixed its scroll before the render is asked to match it.
        _ = Dispatcher.BeginInvoke(() => RevealOutlineHeadingInRenderPaneAsync(reveal), System.Windows.Threading.DispatcherPriority.Background);
    }

    async Task RevealOutlineHeadingInRenderPaneAsync(PendingOutlineReveal reveal)
    {
        // Skipped if the tab changed before this deferred call ran or the preview is not ready
        // yet.
        if (activeDocument?.Id != reveal.DocumentId || !previewReady) return;

        if (activeRenderedMode == RenderMode.Html)
        {
            // With the source pane showing and the render pane unfocused, mirror the editor's selection instead.
            if (SourcePaneGrid.Visibility == Visibility.Visible && !renderPaneHasFocus)
            {
                await ApplyEditorSelectionToRenderPaneAsync();
                return;
            }
            // Editor and render offsets differ, so the caret is converted before it is sent to the
            // page.
            var renderCaret = EditorOffsetToRenderOffset(reveal.Location);
            await ExecutePreviewScriptAsync(RenderedFindScripts.RevealSourceOffset(renderCaret));
        }
    }

    /// <summary>Expands or collapses every branch that has children.</summary>
    void SetOutlineExpanded(bool expanded)
    {
        foreach (var node in outlineNodes)
            if (node.Children.Count > 0) node.IsExpanded = expanded;
        // Collapsing may hide the current heading, so the marker moves to the branch that now
        // hides it.
        UpdateOutlineCurrent();
    }
}

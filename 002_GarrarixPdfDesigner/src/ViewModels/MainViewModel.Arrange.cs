using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The whole workspace. It owns the loaded template, the source <see cref="TemplateEditor"/>,
/// the preview pipeline and the last rendered document. Tool panels (outline, properties,
/// find) are added to this view model as they appear: they share the editor and the document.
/// <see cref="Garrarix.Pdf.Designer.ViewModels.MainViewModel.Canvas"/> holds the preview chain:
/// rendering with a debounce, selection by click, and the element highlight that follows
/// the element selection.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The boxes on one page that a moving selection can line up with: the siblings of
    /// the moving elements and every placed element, leaving out the moving elements, their
    /// ancestors and descendants, and anything hidden.</summary>
    public IReadOnlyList<PageBox> NeighbourBoxes(IReadOnlyList<SourcePosition> moving, int pageNumber)
    {
        ArgumentNullException.ThrowIfNull(moving);
        // Taking a local copy keeps one map for the whole search. Before the first render there is
        // no map, so there are no neighbours.
        var map = sourceMap;
        if (map is null)
        {
            return [];
        }

        // Positions without an outline node are dropped here, so they add no siblings and exclude
        // nothing.
        var nodes = moving.Select(p => OutlineNode.Find(Outline, p)).OfType<OutlineNode>().ToList();
        var ancestors = new HashSet<OutlineNode>(nodes.SelectMany(Ancestry));
        var candidates = new List<OutlineNode>();
        foreach (var node in nodes)
        {
            if (node.Parent is { } parent)
            {
                candidates.AddRange(parent.Children);
            }
        }

        var stack = new Stack<OutlineNode>(Outline);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current.Name == "place")
            {
                candidates.Add(current);
            }

            foreach (var child in current.Children)
            {
                stack.Push(child);
            }
        }

        var boxes = new List<PageBox>();
        // Distinct is needed because one node can be added several times: once as a sibling of
        // each moving node under the same parent, and again as a place.
        foreach (var candidate in candidates.Distinct())
        {
            // This leaves out ancestors of moving nodes, any node with a moving node above it, and
            // hidden nodes. Otherwise a selection would snap to its own container or its own
            // contents.
            if (!ancestors.Contains(candidate) && !Ancestry(candidate).Any(nodes.Contains) && !candidate.IsHidden)
            {
                // One element may map to several boxes, for instance across pages. Only those on
                // the requested page count.
                boxes.AddRange(map.Locate(candidate.Position).Where(box => box.PageNumber == pageNumber));
            }
        }

        return boxes;
    }

    /// <summary>Aligns every movable place of a multi-selection on one edge or center-line. A
    /// selection of one aligns the element with the live page instead, so the same command
    /// serves both, and the keyboard shortcuts.</summary>
    [RelayCommand(CanExecute = nameof(CanAlign))]
    private Task AlignSelectionAsync(AlignEdge edge)
    {
        var movable = MovableSelection(out var left);
        if (movable.Count == 0)
        {
            StatusText = "Cannot align: Select placed content (<place>) whose x and y are lengths, and that is not locked.";
            return Task.CompletedTask;
        }

        // One element: the page's content area, which is what the center lines of the page mean.
        double leftEdge, top, right, bottom;
        if (movable.Count == 1)
        {
            var box = movable[0].Box;
            // If the page has no rendered scene, the command ends without a status message.
            var scene = Canvas.Pages.FirstOrDefault(page => page.Scene.Number == box.PageNumber)?.Scene;
            if (scene is null)
            {
                return Task.CompletedTask;
            }

            var content = scene.ContentArea;
            if (content is { } area)
            {
                leftEdge = area.X;
                top = area.Y;
                right = area.X + area.Width;
                bottom = area.Y + area.Height;
            }
            else
            { // A page without a content area: the page itself.
                leftEdge = 0;
                top = 0;
                right = scene.Width;
                bottom = scene.Height;
            }
        }
        else
        { // Several: the box around all of them.
            leftEdge = movable.Min(item => item.Box.X);
            top = movable.Min(item => item.Box.Y);
            right = movable.Max(item => item.Box.X + item.Box.Width);
            bottom = movable.Max(item => item.Box.Y + item.Box.Height);
        }

        // Each edge moves only its own axis. Left gives leftEdge - X, Right gives right - X - Width,
        // and CenterX gives the midpoint less half the width. For example, an area from 50 to 550
        // and a box at 100 with width 80 give CenterX a dx of 300 - 100 - 40 = 160.
        var moves = movable.Select(item => (Position: item.Position, dx: (edge is AlignEdge.Left or AlignEdge.Right
                ? (edge is AlignEdge.Right ? right : leftEdge) - item.Box.X
                    - (edge is AlignEdge.Right ? item.Box.Width : 0)
                : edge is AlignEdge.Center ? (leftEdge + right) / 2 - item.Box.X - item.Box.Width / 2 : 0),
            dy: (edge is AlignEdge.Top or AlignEdge.Bottom
                ? (edge is AlignEdge.Bottom ? bottom : top) - item.Box.Y
                    - (edge is AlignEdge.Bottom ? item.Box.Height : 0)
                : edge is AlignEdge.Middle ? (top + bottom) / 2 - item.Box.Y - item.Box.Height / 2 : 0))).ToList();

        var label = "Align " + AlignName(edge);
        // The note lists selected elements that were left out as not movable.
        return WithNoteAsync(MovePlacesAsync(label, moves, "The selection is aligned already."),
            LeftOutNote(left));
    }

    /// <summary>Spaces the movable places evenly along one axis, in their own order along it. The
    /// two extremes stay; only x or y changes.</summary>
    [RelayCommand(CanExecute = nameof(CanDistribute))]
    private Task DistributeSelectionAsync(bool vertical)
    {
        var movable = MovableSelection(out var left);
        // With two elements both are extremes and stay put, so three is the least that can change
        // anything.
        if (movable.Count < 3)
        {
            StatusText = "Cannot distribute: select three or more placed elements that move.";
            return Task.CompletedTask;
        }

        // The secondary key breaks ties between equal starts, so the order, and with it the
        // result, does not depend on the selection order.
        var ordered = movable
            .OrderBy(item => vertical ? item.Box.Y : item.Box.X)
            .ThenBy(item => vertical ? item.Box.X : item.Box.Y)
            .ToList();
        double Start(PageBox box) => vertical ? box.Y : box.X;
        double Size(PageBox box) => vertical ? box.Height : box.Width;

        var from = Start(ordered[0].Box);
        // The gap is the span from the first start to the furthest end, less the summed sizes,
        // shared among Count - 1 gaps. With boxes at x 0 (width 10), 30 (width 10) and 100 (width
        // 20): (120 - 0 - 40) / 2 = 40, so they land at 0, 50 and 100. When the sizes add up to
        // more than the span, the gap goes negative and the boxes overlap evenly.
        var gap = (ordered.Max(item => Start(item.Box) + Size(item.Box)) - from - ordered.Sum(item => Size(item.Box))) / (ordered.Count - 1);
        var at = from;
        var moves = new List<(SourcePosition Position, double dx, double dy)>();
        foreach (var item in ordered)
        {
            var delta = at - Start(item.Box);
            moves.Add(vertical ? (item.Position, 0, delta) : (item.Position, delta, 0));
            at += Size(item.Box) + gap;
        }

        return WithNoteAsync(MovePlacesAsync(vertical ? "Distribute down" : "Distribute across",
            moves, "The selection is spaced evenly already."), LeftOutNote(left));
    }

    /// <summary>Nudges the movable selected placed elements by whole points.
    /// Holding an arrow down is one undoable change.</summary>
    public Task NudgeSelectionAsync(double dx, double dy)
    {
        var movable = MovableSelection();
        // With nothing movable selected, a zone placement gets the nudge first. The status message
        // appears only if that also declines.
        if (movable.Count == 0 && TryNudgeZonePlaced(dx, dy, out var zoned))
        {
            return zoned;
        }

        if (movable.Count == 0)
        { // Text and locked things stay put.
            StatusText = "Cannot nudge: Select placed content (<place>) whose x and y are lengths, and that is not locked.";
            return Task.CompletedTask;
        }

        var changes = PlaceChanges(movable.Select(item => (item.Position, dx, dy)).ToList());
        if (changes.Count == 0 || editor is null)
        {
            return Task.CompletedTask;
        }

        // An unbroken run of presses is one undo step, however many were made.
        return EditAsync(() =>
        {
            // The editor is read again here because it may have changed by the time the edit runs.
            var t = editor;
            if (t is null)
            {
                return null;
            }

            var now = Environment.TickCount64;
            // A press joins the previous one only while the source is the one the last nudge left
            // behind, so any other edit in between breaks the run. The press must also come within
            // NudgeMergeWindow of the last one.
            var merge = lastNudgeSource is not null && t.Source == lastNudgeSource
                && now - lastNudgeTicks <= (long)NudgeMergeWindow.TotalMilliseconds;
            var result = t.SetAttributesOf(NudgeLabel, changes);
            if (result is not null)
            { // The next press may join only while nothing else has been edited since.
                if (merge)
                {
                    t.MergeLastEdits(NudgeLabel);
                }

                // This is recorded only when the edit produced a result, so a press that changed
                // nothing neither starts a run nor extends one.
                lastNudgeSource = t.Source;
                lastNudgeTicks = now;
            }

            return result;
        });
    }

    /// <summary>Applies one move to a group: one rendering and, on success, one undo step for all.</summary>
    public Task MovePlacesAsync(string label, IReadOnlyList<(SourcePosition Position, double dx, double dy)> moves)
    {
        return MovePlacesAsync(label, moves, (string?)null);
    }

    /// <summary>Lock: an element with the locked mark cannot be dragged, nudged or aligned.
    /// Its own mark: a stray hide never needlessly freezes it.</summary>
    [RelayCommand(CanExecute = nameof(CanLockSelection))]
    private void ToggleLockSelection()
    {
        ToggleMark(LockedTag, IsSelectionLocked, "Locked", "Unlocked");
    }

    /// <summary>Hide: without deleting it, the preview renders the template without the element,
    /// so the page really is re-laid out.</summary>
    [RelayCommand(CanExecute = nameof(CanLockSelection))]
    private void ToggleHideSelection()
    {
        ToggleMark(HiddenTag, IsSelectionHidden, "Hid", "Showed");
    }

    /// <summary>Clears every lock. Hidden elements keep their mark.</summary>
    [RelayCommand(CanExecute = nameof(HasLockedElements))]
    private void UnlockAll()
    {
        ClearMark(LockedTag, "Unlocked every element.");
    }

    /// <summary>Shows every hidden element again.</summary>
    [RelayCommand(CanExecute = nameof(HasHiddenElements))]
    private void ShowAllHidden()
    {
        ClearMark(HiddenTag, "Every element shows again.");
    }

    /// <summary>The source for the preview: the editor source without hidden elements; the template as it stands when nothing is hidden.</summary>
    private byte[] PreviewSource(TemplateDocument template)
    {
        var t = editor;
        // With no editor, or nothing hidden, the template's own source is rendered unchanged.
        return t is null || t.Tagged(HiddenTag) is not { Count : > 0 } hidden
            ? template.Source
            : t.SourceWithout(hidden);
    }

    private bool CanAlign(AlignEdge edge) => CanAlignSelection;

    private bool CanDistribute(bool vertical) => CanDistributeSelection;

    /// <summary>Flips one mark (locked or hidden) on every selected element.</summary>
    private void ToggleMark(string tag, bool isOn, string onVerb, string offVerb)
    {
        if (editor is null)
        {
            return;
        }

        // Every selected element inside another element may take a mark. The marks live on the
        // source positions, so undo puts them back too.
        var marked = editor.Tagged(tag).ToList();
        // Only elements whose parent is an AxtElement take a mark; the rest of the selection is
        // skipped.
        var positions = SelectedPositions.Where(p => editor.ElementAt(p)?.Parent is AxtElement).ToList();
        if (positions.Count == 0)
        {
            return;
        }

        // The snapshot is taken before SetTagged, so the Undo offered below restores the set as it
        // was before this toggle.
        var before = editor.SnapshotTagged(tag);
        // When the selection already carries the mark, it is removed from all selected positions.
        // Otherwise only the missing positions are added, so no position appears twice.
        if (isOn)
        {
            marked.RemoveAll(positions.Contains);
        }
        else
        {
            marked.AddRange(positions.Where(t => !marked.Contains(t)));
        }

        editor.SetTagged(tag, marked);
        RefreshMarks();
        ShowSelectionHighlights(false);
        var what = positions.Count == 1 && SelectedOutlineNode is { } node ? "<" + node.Name + ">" : positions.Count.ToString(CultureInfo.InvariantCulture) + " elements";
        // isOn describes the state before the toggle, so it picks the opposite verb.
        StatusText = (isOn ? offVerb : onVerb) + " " + what
            + (tag == HiddenTag && !isOn ? ". The PDF still has it; show it again in the context menu." : ".");
        OfferUndoMarks(before, (isOn ? offVerb : onVerb) + " " + what + ".");
        // Only hidden marks change what the preview renders. Locks need just the outline refresh.
        if (tag == HiddenTag)
        {
            LastEdit = RenderAfterMarksAsync();
        }
    }

    /// <summary>Removes one mark from all items, with its own undo step.</summary>
    private void ClearMark(string tag, string status)
    {
        if (editor is null)
        {
            return;
        }

        var before = editor.SnapshotTagged(tag);
        editor.SetTagged(tag, []);
        RefreshMarks();
        ShowSelectionHighlights(false);
        StatusText = status;
        OfferUndoMarks(before, status);
        if (tag == HiddenTag)
        {
            LastEdit = RenderAfterMarksAsync();
        }
    }

    private void OfferUndoMarks(TagSnapshot before, string text)
    {
        Notify(ToastKind.Info, text, "Undo", new RelayCommand(() => UndoMarks(before)));
    }

    /// <summary>Restores the marks captured before the mark operation.</summary>
    internal void UndoMarks(TagSnapshot before)
    {
        // RestoreTagged fails once the template no longer matches the snapshot. In that case the
        // marks are left as they are.
        if (editor is null || !editor.RestoreTagged(before))
        {
            StatusText = "Cannot undo that: the template changed since. Use Unlock all or Show all hidden.";
            return;
        }

        RefreshMarks();
        ShowSelectionHighlights(false);
        StatusText = before.Tag == HiddenTag ? "Undid the hide or show." : "Undid the lock or unlock.";
        if (before.Tag == HiddenTag)
        {
            LastEdit = RenderAfterMarksAsync();
        }
    }

    /// <summary>Renders again after the hidden marks changed and adds the render's note to the status.</summary>
    private async Task RenderAfterMarksAsync()
    {
        var before = StatusText;
        var note = await RenderAsync(CancellationToken.None, true).ConfigureAwait(true);
        // An empty note, or one starting with a comma, keeps the earlier status as it was.
        // Otherwise the note replaces the final period, as in "Hid <place>" + note.
        StatusText = note.Length == 0 || note.StartsWith(',') ? before : before.TrimEnd('.') + note;
    }

    /// <summary>Shows the lock and hide flags of the outline.</summary>
    private void RefreshMarks()
    {
        // Without an editor both sets are empty, so every outline flag is cleared.
        var locked = editor?.Tagged(LockedTag) ?? [];
        var hidden = editor?.Tagged(HiddenTag) ?? [];
        var stack = new Stack<OutlineNode>(Outline);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            node.IsLocked = locked.Contains(node.Position);
            node.IsHidden = hidden.Contains(node.Position);
            foreach (var child in node.Children)
            {
                stack.Push(child);
            }
        }

        OnPropertyChanged(nameof(HasLockedElements));
        OnPropertyChanged(nameof(HasHiddenElements));
        OnPropertyChanged(nameof(IsSelectionLocked));
        OnPropertyChanged(nameof(IsSelectionHidden));
        UnlockAllCommand.NotifyCanExecuteChanged();
        ShowAllHiddenCommand.NotifyCanExecuteChanged();
        // Locks change which elements can move, so the arrange commands must re-evaluate.
        NotifyArrangeCommands();
    }

    /// <summary>Publishes the selection to the editor's selection mark and shows every selected item.</summary>
    private void OnSelectionSetChanged(bool scroll)
    {
        editor?.SetTagged(SelectionTag, SelectedPositions);
        ShowSelectionHighlights(scroll);
        OnPropertyChanged(nameof(SelectionCount));
        OnPropertyChanged(nameof(HasMultipleSelection));
        OnPropertyChanged(nameof(SelectedPositions));
        OnPropertyChanged(nameof(IsSelectionLocked));
        OnPropertyChanged(nameof(IsSelectionHidden));
        UpdateProperties(SelectedOutlineNode);
        NotifyTableState();
        SelectionSetChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyArrangeCommands()
    {
        AlignSelectionCommand.NotifyCanExecuteChanged();
        DistributeSelectionCommand.NotifyCanExecuteChanged();
        ToggleLockSelectionCommand.NotifyCanExecuteChanged();
        ToggleHideSelectionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanAlignSelection));
        OnPropertyChanged(nameof(CanDistributeSelection));
        OnPropertyChanged(nameof(CanLockSelection));
        NotifyPositionCommands();
    }

    private List<(SourcePosition Position, PageBox Box)> MovableSelection()
        => MovableSelection(out _);

    /// <summary>Highlights every box a selected element maps.</summary>
    private void ShowSelectionHighlights(bool scroll)
    {
        var node = SelectedOutlineNode;
        if (node is null)
        {
            Canvas.ShowHighlights([], false, 0);
            Canvas.ShowTableAddButtons(null);
            Placement.Show(null);
            RefreshParagraph();
            return;
        }

        var all = new List<PageBox>(sourceMap?.Locate(node.Position) ?? []);
        foreach (var other in otherSelected)
        {
            all.AddRange(sourceMap?.Locate(other) ?? []);
        }

        // Resize handles appear only for a single selection that is not locked.
        var handles = otherSelected.Count == 0 && !IsLocked(node.Position)
            ? ResizeHandles(node.Position)
            : 0;
        Canvas.ShowHighlights(all, scroll, handles);
        // Table add buttons only for a single selection.
        Canvas.ShowTableAddButtons(otherSelected.Count == 0 ? TableAddButtonCell(node.Position) : null);
        RefreshParagraph();
        RefreshColumns();
        RefreshPlacement();
    }
}

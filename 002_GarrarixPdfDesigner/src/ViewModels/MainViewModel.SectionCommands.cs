namespace Garrarix.Pdf.Designer.ViewModels;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The section name shown under a master page listed more than once.</summary>
    public string SameAsText(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (editor is null) return string.Empty;
        int index = IndexOf(section);
        // Positions that IndexOf cannot find (-1) are dropped. Example: when sections 2 and 5
        // (indices 1 and 4) share a master page, section 5 shows "Same as section 2" and section 2
        // shows nothing.
        var earlier = editor.SectionsSharingMaster(section)
            .Select(IndexOf)
            .Where(i => i >= 0 && i < index)
            .ToList();
        return earlier.Count == 0
            ? string.Empty
            : "Same as section " + (earlier.Min() + 1).ToString(CultureInfo.InvariantCulture);
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task AddSectionAfterAsync()
    {
        return AddSectionAsync(CurrentSection, before: false);
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task AddSectionBeforeAsync()
    {
        return AddSectionAsync(CurrentSection, before: true);
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task AddSectionAtEndAsync()
    {
        // With no sections the anchor is null, and AddSectionAsync adds nothing.
        return AddSectionAsync(sections.Count > 0 ? sections[sections.Count - 1] : null, before: false);
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task DuplicateSectionAsync()
    {
        if (editor is null || CurrentSection is not { } section) return Task.CompletedTask;
        return EditAsync(() => editor.DuplicateSection(section));
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task DeleteSectionAsync()
    {
        if (editor is null || CurrentSection is not { } section) return Task.CompletedTask;
        return EditAsync(() => editor.DeleteSection(section));
    }

    [RelayCommand(CanExecute = nameof(CanJoinSection))]
    private Task JoinSectionAsync()
    {
        if (editor is null || CurrentSection is not { } section) return Task.CompletedTask;
        return EditAsync(() => editor.JoinWithPreviousSection(section));
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task MoveSectionEarlierAsync()
    {
        return MoveSectionStepAsync(earlier: true);
    }

    [RelayCommand(CanExecute = nameof(CanChangePages))]
    private Task MoveSectionLaterAsync()
    {
        return MoveSectionStepAsync(earlier: false);
    }

    [RelayCommand(CanExecute = nameof(CanOwnSectionMaster))]
    private async Task OwnSectionMasterAsync()
    {
        if (editor is null || CurrentSection is not { Master: { } name } section) return;
        await EditAsync(() => editor.DuplicateMaster(name, section)).ConfigureAwait(true);
        // The promotion looks for the copy the first edit made, so it runs only after that edit is
        // awaited. Its result is handed to EditAsync as a second edit.
        EditResult? promoted = editor.PromoteConnectedCopyToMaster(section);
        if (promoted is not null)
        {
            await EditAsync(() => promoted).ConfigureAwait(true);
        }
    }

    /// <summary>Gives the section of one visible page its own master page. The page
    /// becomes the current page first, so the section command works on it.</summary>
    [RelayCommand]
    private Task OwnMasterOfPageAsync(int page)
    {
        if (ItemOf(page) is { } item)
        {
            // A page with no item leaves the current page as it is, so the command then acts on
            // the current section.
            CurrentPageItem = item;
        }
        return OwnSectionMasterAsync();
    }

    /// <summary>Removes the header or footer block the current page's master page declares.
    /// Every section that shares the master page loses it as well.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task RemovePageMasterAreaAsync(string? parameter)
    {
        if (editor is null) return;
        // Any parameter other than "footer", null included, removes the header.
        MasterArea area = parameter == "footer" ? MasterArea.Footer : MasterArea.Header;
        PageSection? section = CurrentSection;
        // A fixed page without a master stops here. A flowing section whose Master is null still
        // goes on to the editor.
        if (section is { IsFixedPage: true, Master: null })
        {
            StatusText = "This page has no master page, so it has no header or footer to remove.";
            return;
        }
        string? name = section?.Master;
        IReadOnlyList<PageSection> shared = section is null
            ? Array.Empty<PageSection>() as IReadOnlyList<PageSection> ?? Array.Empty<PageSection>()
            : editor.SectionsSharingMaster(section);
        EditResult? removed = null;
        await EditAsync(() =>
        {
            removed = editor.RemoveMasterArea(name, area);
            return removed;
        }).ConfigureAwait(true);
        string which = area == MasterArea.Header ? "header" : "footer";
        // removed is assigned inside the edit lambda and stays null when nothing was removed.
        if (removed is null)
        {
            StatusText = "The master page of this page has no " + which + ".";
        }
        else if (shared.Count > 0)
        {
            // The region shows up empty in every section the master page is shared
            // with. One undo step restores it everywhere, so the toast says why.
            Notify(
                ToastKind.Info,
                "The " + which + " is gone from every section with this master page. Undo (Ctrl+Z) brings it back.",
                "Undo", UndoCommand);
        }
    }

    /// <summary>Tells what a master page edit will change beyond its page: a master page
    /// shared by several sections. Silent when fewer than two sections use it.</summary>
    private void WarnSharedMaster(MasterItem master)
    {
        if (editor?.ElementAt(master.Info.Position) is not { } element)
        {
            return;
        }
        // Page numbers here are 1-based section positions. A fixed page counts only when it names
        // a master page, while a flowing section is checked even when its Master is null.
        var sharing = sections
            .Select((s, i) => new { Section = s, Page = i + 1 })
            .Where(p => (!p.Section.IsFixedPage || p.Section.Master is not null)
                        && ReferenceEquals(editor.MasterNamed(p.Section.Master), element))
            .Select(p => p.Page)
            .ToList();
        if (sharing.Count < 2)
        {
            return;
        }
        // Example: pages 1, 3 and 4 read "1, 3 and 4", and two pages read "1 and 3".
        string list = string.Join(", ", sharing.Take(sharing.Count - 1).Select(n => n.ToString(CultureInfo.InvariantCulture)))
            + " and " + sharing[sharing.Count - 1].ToString(CultureInfo.InvariantCulture);
        string message = "Sections " + list + " share this master page. A change to its header or footer shows in all of them.";
        // Owning a copy is offered only when the current section is one of them.
        if (CurrentSection is { } current
            && sharing.Contains(IndexOf(current) + 1))
        {
            Notify(ToastKind.Info, message, "Own header and footer", OwnSectionMasterCommand);
        }
        else
        {
            Notify(ToastKind.Info, message);
        }
    }

    private async Task AddSectionAsync(PageSection? section, bool before)
    {
        if (editor is null || section is null) return;
        EditResult? added = null;
        await EditAsync(() =>
        {
            added = editor.AddSection(section, before);
            return added;
        }).ConfigureAwait(true);
        await GoToAddedAsync(added, "Added a section on page {0}. Type to write in it.").ConfigureAwait(true);
    }

    /// <summary>Shows the section an edit added and starts writing in its selected
    /// text element.</summary>
    private Task GoToAddedAsync(EditResult? added, string status)
    {
        // Only an added text element is shown and written in. Any other result leaves the view and
        // the status unchanged.
        if (added?.Selection is { } position
            && editor?.ElementAt(position) is { LocalName: "text" })
        {
            if (FirstPageOf(position) is int page)
            {
                // A current preview tells the first page that actually shows the element.
                if (sourceMap is { } map && sourceMapIsCurrent)
                {
                    // A stale map is ignored and the page from FirstPageOf stays.
                    var boxes = map.Locate(position);
                    if (boxes is not null && boxes.Count > 0)
                    {
                        page = boxes.Min(b => b.PageNumber);
                    }
                }
                CurrentPageItem = ItemOf(page);
                Canvas.GoToPage(page);
                StatusText = string.Format(CultureInfo.InvariantCulture, status, page);
            }
            // Writing starts even when no page is found for the position.
            BeginWriting(position, typeName: false, 0, 0);
        }
        return Task.CompletedTask;
    }

    private Task MoveSectionStepAsync(bool earlier)
    {
        if (editor is null || CurrentSection is not { } section) return Task.CompletedTask;
        var unit = editor.SectionsOfUnit(section).ToList();
        int at = unit.IndexOf(section);
        int other = earlier ? at - 1 : at + 1;
        // Fixed pages never move. Neither does a section missing from its own flow list, where at
        // is -1.
        if (section.IsFixedPage || at < 0 || other < 0 || other >= unit.Count)
        {
            StatusText = earlier
                ? "The section is the first section of its flow already."
                : "The section is the last section of its flow already.";
            return Task.CompletedTask;
        }
        // Moving earlier places the section before its predecessor, and moving later places it
        // after its successor. Example: in the flow A, B, C, moving B earlier gives target A with
        // after false, so B lands before A.
        return FollowSectionMoveAsync(MoveSectionEdit(section, unit[other], after: !earlier));
    }

    /// <summary>The edit that reorders one section. Tells the author when the move
    /// changes what the first page shows.</summary>
    private Func<EditResult?> MoveSectionEdit(PageSection section, PageSection target, bool after)
    {
        return () =>
        {
            // The edit runs later inside EditAsync, so the editor is checked again there.
            if (editor is null)
            {
                return null;
            }
            // The first-page check runs before the move, against the order that still holds. Asked
            // afterwards, it would see the new order.
            bool firstPageChanges = editor.MoveChangesFirstPage(section, target, after);
            EditResult? edit = editor.MoveSection(section, target, after);
            if (edit is not null && firstPageChanges)
            {
                Notify(ToastKind.Info,
                    "The first page now shows the first-page header, footer and layers of another section.",
                    "Undo", UndoCommand);
            }
            return edit;
        };
    }

    /// <summary>Re-evaluates every section command.</summary>
    private void NotifySectionCommands()
    {
        AddSectionAfterCommand.NotifyCanExecuteChanged();
        AddSectionBeforeCommand.NotifyCanExecuteChanged();
        AddSectionAtEndCommand.NotifyCanExecuteChanged();
        DuplicateSectionCommand.NotifyCanExecuteChanged();
        DeleteSectionCommand.NotifyCanExecuteChanged();
        JoinSectionCommand.NotifyCanExecuteChanged();
        MoveSectionEarlierCommand.NotifyCanExecuteChanged();
        MoveSectionLaterCommand.NotifyCanExecuteChanged();
        OwnSectionMasterCommand.NotifyCanExecuteChanged();
        RemovePageMasterAreaCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanJoinSection));
        OnPropertyChanged(nameof(CanOwnSectionMaster));
    }

    /// <summary>Raised when the set of selected elements changes, so the canvas can draw
    /// every selected element and not only the one the outline highlights.</summary>
    public event EventHandler? SelectionSetChanged;

    /// <summary>The elements that are selected: the one the outline highlights first,
    /// then the ones added with control-click or a rubber band.</summary>
    public IReadOnlyList<SourcePosition> SelectedPositions
    {
        get
        {
            // Without a primary the selection is empty, even when otherSelected still holds
            // positions.
            var selected = SelectedOutlineNode;
            return selected is null
                ? Array.Empty<SourcePosition>()
                : new[] { selected.Position }.Concat(otherSelected).ToArray();
        }
    }

    /// <summary>How many elements are selected.</summary>
    public int SelectionCount => SelectedOutlineNode is null ? 0 : 1 + otherSelected.Count;

    public bool HasMultipleSelection => SelectionCount > 1;

    /// <summary>Whether anything in the template is, or sits inside, a locked element.</summary>
    public bool HasLockedElements => editor?.Tagged(LockedTag).Count > 0;

    /// <summary>Whether anything in the template is, or sits inside, a hidden element.</summary>
    public bool HasHiddenElements => editor?.Tagged(HiddenTag).Count > 0;

    /// <summary>Whether the selection holds anything that can move.</summary>
    public bool CanAlignSelection => MovableSelection().Count > 0;

    /// <summary>Whether the selection holds enough to spread. Fewer than three items have
    /// no middle to spread and no outer items that stay put.</summary>
    public bool CanDistributeSelection => MovableSelection().Count >= 3;

    /// <summary>Whether the selection holds an element that can be locked: one that sits
    /// inside another element rather than being a root element.</summary>
    public bool CanLockSelection =>
        editor is not null && SelectedPositions.Any(p =>
        {
            AxtElement? element = editor.ElementAt(p);
            // A root element, whose parent is not an AxtElement, cannot be locked.
            return element is not null && element.Parent is AxtElement;
        });

    /// <summary>Whether the selected element is locked or sits inside a locked one.</summary>
    public bool IsSelectionLocked => SelectedOutlineNode is { IsLocked: true };

    /// <summary>Whether the selected element is, or sits inside, a hidden one.</summary>
    public bool IsSelectionHidden => SelectedOutlineNode is { IsHidden: true };

    /// <summary>Adds the element at a position to the selection, or takes it away when it
    /// is already there.</summary>
    public void ToggleSelection(SourcePosition position)
    {
        var node = OutlineNode.Find(Outline, position);
        if (node is null)
        {
            return;
        }
        var positions = SelectedPositions.ToList();
        // Removing the primary makes the next selected element the new primary. Removing the only
        // element leaves the selection empty.
        if (!positions.Remove(position))
        {
            positions.Add(position);
        }
        SelectElements(positions);
        node.ExpandParents();
    }

    /// <summary>Makes these elements the selection: the first is selected and opened
    /// in the outline, the rest are marked as well.</summary>
    public void SelectElements(IReadOnlyList<SourcePosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        // Duplicates and positions with no outline node are dropped. The first remaining one
        // becomes the primary.
        var nodes = positions.Distinct()
            .Select(p => OutlineNode.Find(Outline, p))
            .OfType<OutlineNode>()
            .ToList();
        SelectNodes(nodes, nodes.Count > 0 ? nodes[0] : null);
    }

    /// <summary>Makes exactly these nodes the selection: the primary is selected and
    /// opened in the outline, the rest are marked as well.</summary>
    public void SelectNodes(IReadOnlyList<OutlineNode> nodes, OutlineNode? primary)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        // Selection requests that arrive while the outline is rebuilt are dropped, not queued.
        if (rebuildingOutline)
        {
            return;
        }
        // A primary that is not among the nodes falls back to the first node, or to null when
        // there are none.
        primary = primary is not null && nodes.Contains(primary)
            ? primary
            : nodes.Count > 0 ? nodes[0] : null;
        var others = nodes.Where(n => n != primary).Select(n => n.Position).Distinct().ToList();
        // Order counts here. The same positions in another order count as a change and are applied
        // again.
        if (primary == SelectedOutlineNode && others.SequenceEqual(otherSelected))
        {
            return;
        }
        foreach (var node in nodes)
        {
            node.ExpandParents();
        }
        // otherSelected is filled before the primary changes, so whatever runs on that change
        // already sees the new set.
        otherSelected.Clear();
        otherSelected.AddRange(others);
        // Both flags stay set only while the primary is assigned, so the change handlers behind
        // SelectedOutlineNode can tell a set-wide selection from a plain outline click. The
        // finally block clears them even when a handler throws.
        keepOtherSelection = true;
        selectingFromCanvas = true;
        try
        {
            // Assigning an unchanged primary raises no change, so the set change is announced
            // directly, without the property notifications.
            if (primary == SelectedOutlineNode)
            {
                OnSelectionSetChanged(scroll: false);
            }
            else
            {
                SelectedOutlineNode = primary;
            }
        }
        finally
        {
            keepOtherSelection = false;
            selectingFromCanvas = false;
        }
    }

    /// <summary>Toggles the selectable element under a point into or out of the
    /// selection.</summary>
    public void ToggleSelectionAt(int pageNumber, double x, double y)
    {
        if (SelectableAt(pageNumber, x, y) is { } position)
        {
            ToggleSelection(position);
        }
    }

    /// <summary>The elements whose boxes lie completely inside an area of a page, the
    /// frame a rubber band selects with. A locked or hidden element is left out with
    /// its content. When an element's boxes are not completely inside, its children
    /// are looked at instead. Parents come before their children, so the first
    /// element of a resulting selection is outermost.</summary>
    public IReadOnlyList<SourcePosition> ElementsInArea(int pageNumber, PageBox area)
    {
        var found = new List<SourcePosition>();
        var map = sourceMap;
        // A zero or negative width or height selects nothing.
        if (map is null || area.Width <= 0 || area.Height <= 0)
        {
            return found;
        }
        var stack = new Stack<OutlineNode>(
            Outline.SelectMany(r => r.Children).SelectMany(c => c.Children).Reverse());
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // Skipping here drops the whole subtree, so the content of a locked or hidden element
            // is never selected.
            if (IsLockedOrHidden(node))
            {
                continue;
            }
            var placed = map.Locate(node.Position).Where(b => b.PageNumber == pageNumber).ToList();
            // An element with no box on this page does not match, so its children are searched
            // instead. Edges count as inside: a box at X 10 with width 100 fits an area at X 10
            // with width 100, since 110 is not more than 110.
            if (placed.Count > 0
                && placed.All(b => b.X >= area.X && b.Y >= area.Y
                    && b.X + b.Width <= area.X + area.Width
                    && b.Y + b.Height <= area.Y + area.Height))
            {
                // A match takes its whole subtree, so no descendant of a selected element is added
                // as well.
                found.Add(node.Position);
                continue;
            }
            // Children are pushed last to first so that the first child is popped first.
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                stack.Push(node.Children[i]);
            }
        }
        return found;
    }

    /// <summary>Selects every element the area contains, in the outline and on the page.
    /// What was selected before is given up: the band takes over.</summary>
    public void SelectInArea(PageBox area)
    {
        var found = ElementsInArea(area.PageNumber, area);
        SelectElements(found);
        StatusText = found.Count switch
        {
            0 => "No element lies wholly inside the frame.",
            1 => "Selected 1 element.",
            _ => "Selected " + found.Count.ToString(CultureInfo.InvariantCulture)
                 + " elements. Align them in the context menu or with Alt+A, Alt+H and the other Alt keys.",
        };
    }

    /// <summary>Tells why arranging the selection did nothing.</summary>
    public void ReportCannotArrange(bool distribute)
    {
        StatusText = distribute
            ? "Cannot distribute: select three or more placed elements that move."
            : "Cannot align: Select placed content (<place>) whose x and y are lengths, and that is not locked.";
    }

    public void ReportCannotZoomToSelection()
    {
        StatusText = "Cannot zoom to the selection: select an element on the page first.";
    }

    /// <summary>The area an element's first placed piece on a page fills, or null when the
    /// element has no placed area on that page.</summary>
    public PageBox? BoxOn(SourcePosition position, int pageNumber)
    {
        var map = sourceMap;
        if (map is null)
        {
            return null;
        }
        return map.Locate(position)
            .Where(b => b.PageNumber == pageNumber)
            .Select(b => (PageBox?)b)
            .FirstOrDefault();
    }

    /// <summary>Whether the element is locked, on its own or because an element above it is.</summary>
    public bool IsLocked(SourcePosition position)
    {
        var node = OutlineNode.Find(Outline, position);
        // A position with no outline node counts as unlocked.
        return node is not null && Ancestry(node).Any(n => n.IsLocked);
    }

    /// <summary>The position of the element under a point on a page, or of the text block
    /// around it. Locked and hidden elements are skipped, as are elements that cannot be
    /// selected in the current master mode.</summary>
    public SourcePosition? SelectableAt(int pageNumber, double x, double y)
    {
        SourcePosition? position = sourceMap?.HitTest(pageNumber, x, y);
        if (position is not { } found)
        {
            return null;
        }
        var node = OutlineNode.Find(Outline, found);
        if (node is null)
        {
            return null;
        }
        // A hit inside a text block selects the block. When that block is locked, hidden or not
        // selectable in this master mode, the result is null and no other element is tried.
        node = TextBlockAround(node) ?? node;
        return !IsLockedOrHidden(node) && SelectableInMasterMode(node.Position)
            ? node.Position
            : null;
    }
}

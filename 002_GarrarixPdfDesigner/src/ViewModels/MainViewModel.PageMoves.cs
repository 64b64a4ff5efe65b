using System.Buffers;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Draws every page with the areas of the master being edited,
    /// so the regions stay in view while the rest of the page is open for editing.
    /// </summary>
    private void RefreshMasterOverlays()
    {
        if (EditingMaster is not { } m || editor?.MasterNamed(m.Name) is not { } master)
        {
            Canvas.ShowMasterOverlays(null);
            return;
        }

        // Source positions are gathered once here. The lambda below runs for every drawn page and
        // reuses them.
        var inside = master.Descendants()
            .Select(TemplateEditor.PositionOf)
            .ToList();
        var headers = AreaContent(master, "header");
        var footers = AreaContent(master, "footer");
        var label = $"Master page {m.DisplayName}";
        Canvas.ShowMasterOverlays(scene =>
        {
            var section = ItemOf(scene.Number)?.Section;
            // && binds tighter than ||. Pages that belong to no known section, fixed pages with no
            // master, and pages under a different master all get an inactive overlay.
            if (section is null || section.IsFixedPage && section.Master is null || editor.MasterNamed(section.Master!) != master)
            {
                var why = section is null ? "another master"
                    : (!section.IsFixedPage || section.Master is not null) ? $"the master {section.Master ?? "Default"}"
                    : "no master";
                return new MasterOverlay(false, [], $"This page uses {why}");
            }

            var content = new List<PageBox>();
            double? headerBottom = null, footerTop = null;
            // sourceMap is read into a local once, so one page's boxes all come from the same map.
            var map = sourceMap;
            if (map is not null && sourceMapIsCurrent)
            {
                foreach (var position in inside)
                    content.AddRange(map.Locate(position).Where(b => b.PageNumber == scene.Number));
                // Boxes with no height are dropped so that they cannot set an edge. The header's
                // bottom is its lowest box edge, and the footer's top is its highest box top.
                var header = headers.SelectMany(map.Locate).Where(b => b.PageNumber == scene.Number && b.Height > 0).ToList();
                var footer = footers.SelectMany(map.Locate).Where(b => b.PageNumber == scene.Number && b.Height > 0).ToList();
                headerBottom = header.Count > 0 ? header.Max(b => b.Y + b.Height) : null;
                footerTop = footer.Count > 0 ? footer.Min(b => b.Y) : null;
            }
            return new MasterOverlay(true, content, label)
            {
                HeaderBottom = headerBottom, FooterTop = footerTop,
                SameAs = section is null ? string.Empty : SameAsText(section),
                OwnMaster = OwnMasterOfPageCommand
            };
        });

        List<SourcePosition> AreaContent(AxtElement master, string area) => master.Elements()
            .Where(e => e.LocalName == area).SelectMany(e => e.Descendants()).Select(TemplateEditor.PositionOf).ToList();
    }

    /// <summary>Fills the inspector's fields from the picked master in the template text.</summary>
    private void LoadSelectedMaster()
    {
        // loadingMaster stays true while the fields are filled, and the finally block clears it
        // even if a read throws.
        loadingMaster = true;
        try
        {
            var element = SelectedMaster is { } m ? editor?.ElementAt(m.Info.Position) : null;
            MasterNameText = SelectedMaster?.Name ?? string.Empty;
            MasterSizeText = element?.GetAttribute("size") ?? string.Empty;
            MasterMarginText = element?.GetAttribute("margin") ?? string.Empty;
            MasterDifferentFirstPage = SelectedMaster is { } mm && editor?.HasDifferentFirstPage(mm.Name) == true;
            MasterDifferentOddEven = SelectedMaster is { } mo && editor?.HasDifferentOddEven(mo.Name) == true;
        }
        finally { loadingMaster = false; }
        // Raised once after all the fields are set.
        OnPropertyChanged(nameof(MasterUsesText));
    }

    /// <summary>
    /// Reads "header" or "header:all", naming the area and which pages it applies to.
    /// </summary>
    private static bool TryParseArea(string? parameter, out MasterArea area, out MasterPages pages)
    {
        area = MasterArea.Header;
        pages = MasterPages.All;
        // When false is returned, area and pages still hold Header and All.
        if (string.IsNullOrWhiteSpace(parameter)) return false;
        var parts = parameter.Split(':');
        // Parts after the second are ignored, and case does not matter. Without a ":pages" part,
        // the pages stay All.
        return Enum.TryParse(parts[0], true, out area) && (parts.Length < 2 || Enum.TryParse(parts[1], true, out pages));
    }

    private static string? NameOrNull(string? name) => string.IsNullOrWhiteSpace(name) ? null : name;

    /// <summary>
    /// The index of the section a page of the strip belongs to.
    /// </summary>
    public static int SectionIndexOf(PageStripItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // SectionNumber starts at 1, and the index starts at 0.
        return item.SectionNumber - 1;
    }

    // ---------------------------------------------------------------------
    // Moving pages and flows by dragging. Work out what moving would mean
    // before anything is moved, ask the editor for the result, and decide
    // from reading that: a drop is allowed when the template still draws.
    // ---------------------------------------------------------------------

    /// <summary>
    /// The place a page is put by dropping it on one of the pages already there: ahead of that
    /// page (<paramref name="after"/> false) or after it. After the last page of a flow the page
    /// goes at the end of that flow.
    /// </summary>
    public PageDropTarget PageTargetAt(PageStripItem over, bool after)
    {
        ArgumentNullException.ThrowIfNull(over);
        var section = SectionIndexOf(over);
        if (!after) return new PageDropTarget(section, over.Number);
        var next = ItemOf(over.Number + 1);
        // After the last page of a flow, the target becomes the end of the flow instead of the
        // first page of the next flow.
        return next is not null && SectionIndexOf(next) == section
            ? new PageDropTarget(section, next.Number)
            : new PageDropTarget(section, null);
    }

    /// <summary>The page the drop would cross, going up, as a place; null on the first page.</summary>
    public PageDropTarget? PageUpTarget(PageStripItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Page numbers start at 1 and PageItems at 0, so Number - 2 is the page above.
        var index = item.Number - 2;
        // A page that starts nothing of its own continues the one before it, so the drop is made
        // on the run's first page instead: they are one piece of text, and a page put between
        // them would carry the other page's blocks along.
        while (index > 0 && RunsOn(PageItems[index])) index--;
        return index < 0 ? null : new PageDropTarget(SectionIndexOf(PageItems[index]), PageItems[index].Number);
    }

    /// <summary>
    /// The place past the page below, going down, so the drag down works the same way the one up
    /// does; null on the last page.
    /// </summary>
    public PageDropTarget? PageDownTarget(PageStripItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Number is the index of the page below. Pages that have no blocks and only run on are
        // skipped, so the drop passes the whole run.
        var index = item.Number;
        while (index < PageItems.Count && !Movable(PageItems[index]) && RunsOn(PageItems[index])) index++;
        if (index >= PageItems.Count) return null;
        var section = SectionIndexOf(PageItems[index]);
        // The drop goes ahead of the next page of the flow that starts something of its own,
        // or at the end of the flow when there is none.
        for (var i = index + 1; i < PageItems.Count && SectionIndexOf(PageItems[i]) == section; i++)
            if (Movable(PageItems[i]) && !RunsOn(PageItems[i])) return new PageDropTarget(section, PageItems[i].Number);
        return new PageDropTarget(section, null);
    }

    public bool CanDropPage(PageStripItem item, PageDropTarget target)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(target);
        return CheckPageMove(item, target).Plan is not null;
    }

    /// <summary>
    /// Says why a dragged page cannot be put where it is dropped, for the status bar while the
    /// pointer hovers over it, so the reason is there before it is let go rather than only after
    /// a refused drop. Null when the drop would be accepted.
    /// </summary>
    public string? PageDropRefusal(PageStripItem item, PageDropTarget target)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(target);
        return CheckPageMove(item, target).Why;
    }

    /// <summary>The reason a dragged flow is refused where it is, for the status bar; null when
    /// the move would be made. The move is planned by <see cref="PlanSectionMove"/> and the
    /// refusal is only read here.</summary>
    public string? SectionDropRefusal(int from, int before)
    {
        PlanSectionMove(from, before, out var why);
        return why;
    }

    public async Task MovePageToAsync(PageStripItem item, PageDropTarget target)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(target);
        var check = CheckPageMove(item, target);
        if (check.Plan is null)
        {
            StatusText = check.Why ?? "The page stays where it is.";
            return;
        }
        await FollowSectionMoveAsync(check.Plan.Edit);
    }

    /// <summary>
    /// True when a dragged flow can be put where it is dropped: the return of <see cref="PlanSectionMove"/>. The
    /// overlay uses it while the pointer moves, so a wrong position is not highlighted.
    /// </summary>
    public bool CanMoveSectionTo(int from, int before)
    {
        // Only the yes or no answer is used here, so the reason is discarded.
        string _;
        return PlanSectionMove(from, before, out _) is not null;
    }

    /// <summary>
    /// Puts a flow where it is dropped, or says in the status bar why it stays where it is.
    /// </summary>
    public async Task MoveSectionToAsync(int from, int before)
    {
        var move = PlanSectionMove(from, before, out var why);
        if (move is null)
        {
            StatusText = why ?? "The section stays where it is.";
            return;
        }

        await FollowSectionMoveAsync(move);
    }

    /// <summary>
    /// Carries out a move and keeps the preview's zoom.
    /// </summary>
    private async Task FollowSectionMoveAsync(Func<EditResult> move)
    {
        // The view state is read before the edit, because applying the edit can reset it.
        var wasDocument = Canvas.IsDocument;
        var fitWidth = Canvas.FitWidth;
        var zoom = Canvas.Zoom;
        await EditAsync(move);
        // When the whole document was shown, it is drawn again from the edited text.
        if (wasDocument) await RenderAsync(CancellationToken.None);
        Canvas.FitWidth = fitWidth;
        Canvas.Zoom = zoom;
    }

    public void ShowPageDragHint(string text) => StatusText = text;

    /// <summary>
    /// Adds a page to the flow of the given page, making that page the current one first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task AddPageToSectionOfAsync(PageStripItem? item)
    {
        if (item is not null) CurrentPageItem = item;
        await AddPageAtAsync(false);
    }

    private void ForgetPageBlocks()
    {
        pageBlocks.Clear();
        triedDrops.Clear();
    }

    private bool Movable(PageStripItem item)
    {
        // A page of its own always moves as a whole. A page of running text moves only when it has
        // blocks of its own.
        if (item.Section.IsFixedPage) return true;
        var blocks = PageBlocksOf(item);
        return blocks is not null && blocks.HasBlocks;
    }

    /// <summary>True when the page only continues what the page before it began.</summary>
    private bool RunsOn(PageStripItem item) => !item.Section.IsFixedPage && PageBlocksOf(item) is { RunOn: true };

    /// <summary>
    /// The blocks of a page of running text, read from where the renderer put them; null for a
    /// page of its own or while the drawn pages are not current.
    /// </summary>
    private PageBlocks? PageBlocksOf(PageStripItem item)
    {
        if (editor is null || item.Section.IsFixedPage || sourceMap is not { } map || !sourceMapIsCurrent)
            return null;
        if (!pageBlocks.TryGetValue(item.Section.Unit, out var pages))
            pageBlocks[item.Section.Unit] = pages = FindPageBlocks(item.Section.Unit, map);
        // The list covers every drawn page, so it is indexed by page number. A page past its end
        // has no blocks.
        return item.Number - 1 < pages.Count ? pages[item.Number - 1] : null;
    }

    /// <summary>
    /// Finds which probed blocks of the unit fall on each page, and which pages only run on from
    /// the page before.
    /// </summary>
    private List<PageBlocks> FindPageBlocks(SourcePosition unit, IPreviewSourceMap map)
    {
        // Block probes are read once per unit and cached in pageBlocks until ForgetPageBlocks
        // runs. Each probe's index is its block number, so the numbers below rank blocks in text
        // order.
        var probes = editor!.UnitBlockProbes(unit, 60);
        var pageCount = Canvas.Pages.Count;
        // Pages are numbered from 1, so the array has one extra slot and slot 0 stays empty. Boxes
        // outside 1..pageCount are dropped.
        var seen = new SortedSet<int>[pageCount + 1];
        for (var i = 0; i <= pageCount; i++) seen[i] = [];
        for (var probe = 0; probe < probes.Count; probe++)
            foreach (var position in probes[probe])
                foreach (var box in map.Locate(position))
                    if (box.PageNumber is >= 1 && box.PageNumber <= pageCount)
                        seen[box.PageNumber].Add(probe);
        // A block can be reported on two pages, and a page's range is its lowest and highest
        // block: so the ranges are cut so that no block is on two of them, and a page whose
        // lowest block was already claimed is one that runs on from the page before.
        var claimed = new HashSet<int>();
        var lastOfEarlier = -1;
        var pages = new List<PageBlocks>(pageCount);
        for (var page = 1; page <= pageCount; page++)
        {
            var first = -1;
            var last = -1;
            var preceding = lastOfEarlier;
            // A page runs on when its lowest block was already claimed by an earlier page.
            // Example: page 1 sees blocks {0,1,2} and page 2 sees {2,3,4}. Page 2 runs on, keeps
            // blocks 3 to 4, and gets Before 2.
            var runsOn = seen[page].Count > 0 && claimed.Contains(seen[page].Min);
            foreach (var probe in seen[page])
            {
                // lastOfEarlier counts every block seen, claimed or not, so Before is the highest
                // block on any earlier page.
                lastOfEarlier = Math.Max(lastOfEarlier, probe);
                if (!claimed.Add(probe)) continue;
                first = first < 0 ? probe : Math.Min(first, probe);
                last = Math.Max(last, probe);
            }
            // First and Last stay -1 when every block on the page was claimed earlier, which makes
            // a page with no blocks of its own.
            pages.Add(new PageBlocks(first, last) { RunOn = runsOn, Before = preceding });
        }
        var onwards = int.MaxValue;
        // The backward pass sets After to the lowest First on any later page, or int.MaxValue when
        // none follows. In the example, page 1 gets After 3.
        for (var page = pages.Count - 1; page >= 0; page--)
        {
            pages[page] = pages[page] with { After = onwards };
            if (pages[page].First >= 0) onwards = Math.Min(onwards, pages[page].First);
        }
        return pages;
    }

    /// <summary>The strip's pages of one flow, in their order.</summary>
    private List<PageStripItem> PagesOfSection(int section) => PageItems.Where(p => SectionIndexOf(p) == section).ToList();

    /// <summary>True when the flow is the last one before a new unit, or the last of the document.</summary>
    private bool LastOfUnit(int section) => section + 1 >= sections.Count || sections[section + 1].Unit != sections[section].Unit;

    /// <summary>True when the page is a whole unit on its own: a page of its own, or the only page
    /// of a unit that has a single flow.</summary>
    private bool IsWholeUnit(PageStripItem item) =>
        item.Section.IsFixedPage
        || editor is not null
           && editor.SectionsOfUnit(item.Section).Count == 1
           && PageItems.Count(p => p.Section.Unit == item.Section.Unit) == 1;

    /// <summary>
    /// Where in the template text a page dropped on the target goes: the unit and the offset in
    /// it. Null when the place cannot take a page, such as a page that only runs on.
    /// </summary>
    private (SourcePosition Unit, int At)? SpotOf(PageDropTarget target)
    {
        if (editor is null || target.Section < 0 || target.Section >= sections.Count) return null;
        var section = sections[target.Section];
        if (editor.SectionSpan(section) is not { } span) return null;
        // With no page given, the page goes to the end of the flow's text. On the flow's first
        // page it goes to the start of the flow.
        if (target.BeforePage is not int before) return (section.Unit, span.Item2);

        var pages = PagesOfSection(target.Section);
        var index = pages.FindIndex(p => p.Number == before);
        if (index < 0) return null;
        if (index == 0) return (section.Unit, span.Item1);

        var blocks = PageBlocksOf(pages[index]);
        // A page that only runs on shares text with the page before it, so it has no offset of its
        // own to insert at.
        if (blocks is null || blocks.RunOn || editor.PageRange(section.Unit, blocks) is not { } range) return null;
        return (section.Unit, range.Item1);
    }

    /// <summary>
    /// The edge of a unit the target stands for: ahead of it when dropped on the first page of a
    /// flow that does not break, after it when dropped at the end of its last flow. Null elsewhere.
    /// </summary>
    private (SourcePosition Unit, bool After)? BoundaryOf(PageDropTarget target)
    {
        if (target.Section < 0 || target.Section >= sections.Count) return null;
        var section = sections[target.Section];
        var pages = PagesOfSection(target.Section);
        // A drop counts as ahead of the unit only on the first page of a flow that has no break.
        // It counts as after the unit only at the end of the unit's last flow.
        if (target.BeforePage is int before && section.Break is null && pages.Count > 0 && pages[0].Number == before)
            return (section.Unit, false);
        if (target.BeforePage is not null || !LastOfUnit(target.Section)) return null;
        return (section.Unit, true);
    }

    /// <summary>True when putting the unit ahead of or after the target unit changes their order.</summary>
    private bool UnitMoveChanges(SourcePosition unit, SourcePosition target, bool after)
    {
        var units = sections.Select(s => s.Unit).Distinct().ToList();
        var from = units.IndexOf(unit);
        var to = units.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return false;
        // slot is the index the unit would be inserted at. Slots from and from + 1 leave it where
        // it is. Example: with units [A,B,C], A ahead of B gives slot 1 = from + 1, so nothing
        // changes. A after B gives slot 2, so the order changes.
        var slot = after ? to + 1 : to;
        return slot != from && slot != from + 1;
    }

    /// <summary>Plans a page move once per page and target until the pages change.</summary>
    private PageMoveCheck CheckPageMove(PageStripItem item, PageDropTarget target)
    {
        // Hover calls this for every pointer move, so each page number and target pair is planned
        // only once. ForgetPageBlocks clears these results together with the blocks they were
        // planned from.
        var key = (item.Number, target);
        if (!triedDrops.TryGetValue(key, out var check))
            triedDrops[key] = check = new PageMoveCheck(PlanPageMove(item, target, out var why), why);
        return check;
    }

    /// <summary>
    /// Works out how a page would be moved to the target, trying it in the editor first. Null when
    /// it cannot go there; <paramref name="why"/> then says why, when there is a reason to tell.
    /// </summary>
    private PageMovePlan? PlanPageMove(PageStripItem item, PageDropTarget target, out string? why)
    {
        why = null;
        var ed = editor;
        if (ed is null || !CanEdit || target.Section < 0 || target.Section >= sections.Count) return null;
        var section = item.Section;

        // A page that is a whole unit moves the unit itself when it is dropped at a unit's edge.
        if (IsWholeUnit(item) && BoundaryOf(target) is { } boundary)
        {
            var (to, after) = boundary;
            // A move that leaves the order unchanged is refused without a reason. The caller then
            // falls back to "The page stays where it is."
            if (!UnitMoveChanges(section.Unit, to, after)) return null;
            return new PageMovePlan(() => ed.MoveUnit(section.Unit, to, after), () => false, false);
        }

        if (section.IsFixedPage)
        {
            why = "A page of its own cannot go into running text. Drop it before or after the flow.";
            return null;
        }

        var blocks = PageBlocksOf(item);
        if (blocks is null)
        {
            why = sourceMapIsCurrent ? "This page cannot move." : "The pages are not drawn yet. Try again in a moment.";
            return null;
        }
        if (!blocks.HasBlocks)
        {
            why = blocks.RunOn ? "This page only continues the page before it. Move that page instead." : "This page is empty, so there is nothing to move.";
            return null;
        }

        // Dropped on a page of its own, the page goes to the start of the flow after it or the
        // end of the flow before it.
        var place = target;
        if (sections[target.Section].IsFixedPage)
        {
            var next = target.Section + 1;
            var previous = target.Section - 1;
            // A drop after a page of its own goes to the start of the next flow, but only when
            // that flow does not break. A drop before such a page goes to the end of the previous
            // flow, but only when that flow ends its unit.
            if (target.BeforePage is null && next < sections.Count && !sections[next].IsFixedPage && sections[next].Break is null)
                place = new PageDropTarget(next, PagesOfSection(next).FirstOrDefault()?.Number);
            else if (target.BeforePage is not null && previous >= 0 && !sections[previous].IsFixedPage && LastOfUnit(previous))
                place = new PageDropTarget(previous, null);
            else
            {
                why = "A page of running text goes into running text only. Drop it on a page of a flow.";
                return null;
            }
        }

        if (SpotOf(place) is not { } spot)
        {
            why = "A block runs on to that page from the page before, so the page cannot go there. Drop it before or after that block.";
            return null;
        }

        var (unit, at) = spot;
        var trial = ed.TryMovePage(section.Unit, blocks, unit, at);
        // A refused trial also gives no reason to show.
        if (trial is null) return null;
        return new PageMovePlan(
            () => ed.MovePage(section.Unit, blocks, unit, at),
            () => ed.PageMoveTakesLoop(section.Unit, blocks),
            trial.ChangesFirstPage);
    }
}

using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor {
    /// <summary>
    /// A unit node's children in document order ("block indexes") – the
    /// area under a mouse point is addressed as a path of these.
    /// </summary>
    public IReadOnlyList<SourcePosition> UnitChildren(SourcePosition unit) {
        AxtElement? element = ElementAt(unit);
        if (element is null || !IsUnit(element)) return [];
        List<SourcePosition> children = [];

        children.AddRange(element.Elements().Select(PositionOf));
        return [.. children];
    }

    /// <summary>
    /// Each of a unit's children with its descendants in document order
    /// (the child first), capped at <paramref name="max"/> positions per
    /// child: the scan costs per request, not at load.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<SourcePosition>> UnitBlockProbes(
        SourcePosition unit, int max = 60) {
        AxtElement? element = ElementAt(unit);
        if (element is null || !IsUnit(element)) return [];
        List<IReadOnlyList<SourcePosition>> results = [];
        results.AddRange(element.Elements().Select(child =>
            (IReadOnlyList<SourcePosition>)new List<SourcePosition>(child.Descendants()
                .Prepend(child).Take(max).Select(PositionOf))));
        return [.. results];
    }

    /// <summary>
    /// Which elements of a flow unit a page section covers, as its span's
    /// start and end; null for a fixed page.
    /// </summary>
    public (int First, int Last)? SectionSpan(PageSection section) {
        ArgumentNullException.ThrowIfNull(section);
        if (section.IsFixedPage || ElementAt(section.Unit) is not { } flow) return null;
        List<AxtElement> blocks = [.. flow.Elements()];
        List<FlowSection> sections = FlowSections(flow);
        // A section without a break looks for index -1, which is the BreakIndex FlowSections gives
        // the flow's first section.
        int index = section.Break is { } at ? blocks.FindIndex(c => PositionOf(c) == at) : -1;
        FlowSection? span = sections.FirstOrDefault(s => s.BreakIndex == index);
        return span is null ? null : (span.Start, span.End);
    }

    /// <summary>
    /// The elements a page block prints in a flow unit, as the first and
    /// last index; null when the unit is no flow or the block's extent
    /// cannot be pinned in it.
    /// </summary>
    public (int First, int Last)? PageRange(SourcePosition unit, PageBlocks page) {
        AxtElement? flow = ElementAt(unit);
        return flow is null || !IsFlowUnit(flow)
            ? null : PageRange(flow.Elements().ToList(), page);
    }

    /// <summary>Whether <see cref="MovePage"/> would succeed.</summary>
    public bool CanMovePage(SourcePosition unit, PageBlocks page, SourcePosition targetUnit, int at) =>
        TryMovePage(unit, page, targetUnit, at) is not null;

    /// <summary>
    /// The one move both the guard (can I do this now?) and the drop (do
    /// it) must agree about, tried once on a copy of the source. Null when
    /// the move is impossible.
    /// </summary>
    public PageMoveTrial? TryMovePage(SourcePosition unit, PageBlocks page, SourcePosition targetUnit, int at) {
        AxtElement? before = FirstPageMaster();
        // The trial runs on a separate editor over the same source, so this document stays
        // unchanged.
        TemplateEditor probe = new(source);
        if (probe.MovePage(unit, page, targetUnit, at) is null) return null;
        AxtElement? after = probe.FirstPageMaster();
        string beforeText = before is null ? string.Empty : MasterText(before);
        string afterText = after is null ? string.Empty : MasterText(after);
        // The first page counts as changed only when its master's text differs and one of the two
        // masters has first-page content.
        return new(beforeText != afterText &&
            (HasFirstPageContent(before) || HasFirstPageContent(after)));
    }

    /// <summary>
    /// Moves a page's blocks to another place in the same or another flow
    /// unit, before the block at index <paramref name="at"/>. A page's
    /// element range arrives from the model's numbering
    /// (<see cref="PageRange(SourcePosition, PageBlocks)"/>).
    /// </summary>
    public EditResult? MovePage(SourcePosition unit, PageBlocks page, SourcePosition targetUnit, int at) {
        AxtElement? body = ElementAt(unit);
        if (body is null || !IsFlowUnit(body)) return null;
        AxtElement? target = ElementAt(targetUnit);
        if (target is null || !IsFlowUnit(target)) return null;

        List<AxtElement> blocks = [.. body.Elements()];
        var range = PageRange(blocks, page);
        if (range is not (int first, int last)) return null;
        bool sameUnit = body == target;
        List<AxtElement> targetBlocks = sameUnit ? blocks : [.. target.Elements()];
        // An at equal to the block count means append at the end.
        if (at < 0 || at > targetBlocks.Count) return null;

        // A position inside (or at either edge of) the moved block is a
        // no-op at best: guard before anything mutates.
        if (sameUnit) {
            // The guarded zone widens over plain breaks on both sides. For example, in [A, break,
            // B, C, break, D], moving B..C (2..3) rejects every at from 1 through 5.
            int start = first, end = last + 1;
            while (start > 0 && IsPlainBreak(blocks[start - 1])) start--;
            while (end < blocks.Count && IsPlainBreak(blocks[end])) end++;
            if (at >= start && at <= end) return null;
        }
        List<AxtElement> moving = blocks.GetRange(first, last - first + 1);
        // A page holding a section break is never moved.
        if (moving.Any(IsSectionBreak)) return null;

        List<FlowSection> sectionsBefore = FlowSections(body);
        List<FlowSection> sectionsAfter = sameUnit ? sectionsBefore : FlowSections(target);
        FlowSection? src = SectionOfIndex(sectionsBefore, first);
        FlowSection? dst = SectionOfIndex(sectionsAfter, at);
        if (dst is null) return null;

        // This is set only for a move to another unit that leaves the source holding nothing but
        // page breaks.
        bool emptiesSource = !sameUnit && blocks.Where(e => !moving.Contains(e)).All(IsPageBreak);
        string newline = NewlineOf();
        string indent = targetBlocks.Count > 0 ? IndentOf(targetBlocks[0]) : ChildIndent(target);
        return Apply("Move the page", PositionOf(moving[0]), () => {
            // Each section break's master as it stands before the move:
            // TidyBreaks tells a break the move made redundant by it.
            Dictionary<AxtElement, string?> masterBefore = new();
            // Both units are recorded, because breaks on either side may end up under a different
            // master.
            foreach (AxtElement element in blocks.Where(IsSectionBreak))
                masterBefore[element] = MasterNameBefore(body, element);
            if (!sameUnit)
                foreach (AxtElement element in targetBlocks.Where(IsSectionBreak))
                    masterBefore[element] = MasterNameBefore(target, element);

            HashSet<AxtElement> touched = [];
            // Neighbours of the gap and of the insertion point are marked, because each may now
            // sit beside a redundant break.
            if (first > 0) touched.Add(blocks[first - 1]);
            if (last + 1 < blocks.Count) touched.Add(blocks[last + 1]);
            // The anchor is taken before removal. In the same unit the guard keeps at outside the
            // moved range, so the anchor is never a moving element.
            AxtElement? anchor = at < targetBlocks.Count ? targetBlocks[at] : null;
            if (at > 0) touched.Add(targetBlocks[at - 1]);
            if (anchor is not null) touched.Add(anchor);

            // All are removed first, then each is inserted before the same anchor, which keeps
            // their original order.
            foreach (AxtElement element in moving) ((AxtNode)element).Remove();
            foreach (AxtElement element in moving) {
                if (anchor is not null) anchor.AddBeforeSelf(element);
                else target.AppendChild(element);
            }
            HashSet<AxtElement> inserted = [.. moving];
            touched.UnionWith(moving);

            // A flow the move leaves with nothing but breaks keeps its
            // last one.
            AxtElement? trailing = emptiesSource ? body.Elements().LastOrDefault() : null;
            // When the source was emptied, trailing is its last remaining element, a page break,
            // if any is left.
            TidyBreaks(body, touched, inserted, masterBefore, trailing);
            // A move within one unit tidies it only once, and the target gets no trailing
            // exemption.
            if (!sameUnit) TidyBreaks(target, touched, inserted, masterBefore, null);
            return moving[0];
        });
    }

    /// <summary>
    /// Whether the blocks a page prints include a loop.
    /// </summary>
    public bool PageMoveTakesLoop(SourcePosition unit, PageBlocks page) {
        AxtElement? flow = ElementAt(unit);
        if (flow is null || !IsFlowUnit(flow)) return false;
        List<AxtElement> blocks = [.. flow.Elements()];
        // A loop here is an element named for inside the page's widened range.
        return PageRange(blocks, page) is (int first, int last)
            && blocks.Skip(first).Take(last - first + 1).Any(e => e.LocalName == "for");
    }

    /// <summary>
    /// Whether moving this page would change the first-page master.
    /// </summary>
    public bool PageMoveChangesFirstPage(SourcePosition unit, PageBlocks page, SourcePosition targetUnit, int at) =>
        TryMovePage(unit, page, targetUnit, at)?.ChangesFirstPage == true;

    /// <summary>
    /// The contiguous run of elements a page block prints: its own range,
    /// widened to whole chains of elements that print together, and to the
    /// page breaks that open and end the page – never reaching the blocks
    /// the page names before and after it. Null when the block has no
    /// elements in this flow.
    /// </summary>
    static (int First, int Last)? PageRange(List<AxtElement> blocks, PageBlocks page) {
        // A range ending past this flow's elements is refused rather than clamped.
        if (page is null || !page.HasBlocks || page.Last >= blocks.Count) return null;
        int first = page.First, last = page.Last;
        // A second pass lets the chains widen again from edges that the page-break widening moved.
        for (int pass = 0; pass < 2; pass++) {
            // A chained element prints with the one before it: the range
            // takes the whole chain on either side.
            while (first > 0 && ChainTail.Contains(blocks[first].LocalName)) first--;
            while (last + 1 < blocks.Count && ChainTail.Contains(blocks[last + 1].LocalName)) last++;
            // Back to the page break that opens the page.
            if (page.Before is int before) {
                int start = first;
                while (start - 1 > before && !IsPageBreak(blocks[start - 1])) start--;
                // The widened start is taken only when it reaches the flow's start or a page
                // break; otherwise first stays where the chains left it. It never moves to or
                // before page.Before.
                if (start == 0 || IsPageBreak(blocks[start - 1])) first = start;
            }
            // Forward to the page break that ends the page.
            if (page.After is int after) {
                int end = last;
                while (end + 1 < after && end + 1 < blocks.Count && !IsPageBreak(blocks[end + 1])) end++;
                // Likewise forward, the end is taken only up to a page break or the flow's end,
                // never reaching page.After.
                if (end + 1 >= blocks.Count || IsPageBreak(blocks[end + 1])) last = end;
            }
        }
        return (first, last);
    }

    /// <summary>
    /// Removes the breaks a move left redundant next to the touched
    /// blocks: a plain break at the flow's start, at its end (unless it is
    /// <paramref name="trailing"/>) or beside another break; a section
    /// break ending the flow or directly followed by another; a section
    /// break opening the flow (its master becomes the flow's); and the
    /// master of a section break that names what its section already runs
    /// under. Repeated until nothing changes, at most 100 passes.
    /// </summary>
    void TidyBreaks(AxtElement flow, HashSet<AxtElement> touched, HashSet<AxtElement> inserted,
            Dictionary<AxtElement, string?> masterBefore, AxtElement? trailing) {
        // Removing an element marks both its neighbours, which now face new neighbours and must be
        // checked again.
        void Take(AxtElement element) {
            List<AxtElement> line = flow.Elements().ToList();
            int at = line.IndexOf(element);
            if (at > 0) touched.Add(line[at - 1]);
            if (at >= 0 && at + 1 < line.Count) touched.Add(line[at + 1]);
            element.Remove();
            touched.Remove(element);
        }
        // Each pass makes at most one change on a freshly read element list, since the list is
        // stale after any removal.
        for (int pass = 0; pass < 100; pass++) {
            List<AxtElement> line = flow.Elements().ToList();
            bool changed = false;
            for (int at = 0; at < line.Count && !changed; at++) {
                AxtElement element = line[at];
                AxtElement? previous = at > 0 ? line[at - 1] : null;
                AxtElement? next = at + 1 < line.Count ? line[at + 1] : null;
                // Only breaks at or beside a touched element are considered, and breaks elsewhere
                // are left as they are.
                if (!(touched.Contains(element) || previous is not null && touched.Contains(previous) || next is not null && touched.Contains(next))) continue;
                if (!IsPageBreak(element)) continue;
                bool lastInFlow = at == line.Count - 1;
                if (IsPlainBreak(element)) {
                    // A plain break goes when it sits beside another break, first in the flow, or
                    // last in it unless it is the kept trailing one.
                    bool leftover = next is not null && IsPageBreak(next) ||
                        previous is not null && IsPageBreak(previous) ||
                        at == 0 || lastInFlow && element != trailing;
                    if (leftover) { Take(element); changed = true; continue; }
                }
                if (IsSectionBreak(element) && (next is null || IsSectionBreak(next))) {
                    // A section with nothing in it before the flow ends or
                    // the next section starts.
                    string? name = element.GetAttribute("master");
                    if (next is not null) touched.Add(next);
                    Take(element); PruneMaster(name); changed = true;
                    continue;
                }
                // An opening section break starts no new section, so its master is moved onto the
                // flow itself.
                if (IsSectionBreak(element) && at == 0) {
                    string? name = element.GetAttribute("master");
                    Take(element); SetFlowMaster(flow, name); changed = true;
                } else if (IsSectionBreak(element)) {
                    // A break naming the master its section already runs
                    // under adds nothing – dropped only where the move
                    // brought that about: the break moved, is new, or the
                    // master before it changed.
                    string? beforeName = MasterNameBefore(flow, element);
                    // A break missing from masterBefore was not there before the move and counts
                    // as carried.
                    bool carried = inserted.Contains(element) ||
                        !masterBefore.TryGetValue(element, out string? kept) || kept != beforeName;
                    string? name = element.GetAttribute("master");
                    if (carried && SameNamedMaster(beforeName, name)) {
                        // Only the attribute goes and the break stays as a plain break, which a
                        // later pass may remove if it has become redundant.
                        element.RemoveAttribute("master");
                        PruneMaster(name);
                        changed = true;
                    }
                }
            }
            if (!changed) return;
        }
    }

    /// <summary>The elements of a flow unit split into the page sections
    /// a section break opens: the first runs under the flow's own master,
    /// each further one starts at its break.</summary>
    static List<FlowSection> FlowSections(AxtElement flow) {
        List<AxtElement> line = flow.Elements().ToList();
        // The flow's own section has break index -1 and starts at 0. Each End is the next break's
        // index, or the element count for the last one. For example, [A, break, B] gives (flow,
        // -1, 0, 1) and (break, 1, 2, 3).
        FlowSection current = new(NameOrNull(flow.GetAttribute("master")), -1, 0, line.Count);
        List<FlowSection> sections = [current];
        for (int at = 0; at < line.Count; at++) {
            if (!IsSectionBreak(line[at])) continue;
            current.End = at;
            current = new(line[at].GetAttribute("master"), at, at + 1, line.Count);
            sections.Add(current);
        }
        return sections;
    }

    /// <summary>The span an element index falls in (an index at a boundary
    /// stays with the earlier span).</summary>
    static FlowSection? SectionOfIndex(List<FlowSection> sections, int at) =>
        sections.FirstOrDefault(s => s.Start <= at && at <= s.End) ??
        (at == 0 ? sections[0] : null);

    /// <summary>The master of the section an element belongs to (what its
    /// own break names, defaulting to the flow's).</summary>
    static string? MasterNameBefore(AxtElement flow, AxtElement element) {
        List<AxtElement> line = flow.Elements().ToList();
        // An element not in the flow gives IndexOf -1, so the loop is skipped and the flow's
        // master is returned.
        for (int at = line.IndexOf(element) - 1; at >= 0; at--) {
            if (IsSectionBreak(line[at])) return line[at].GetAttribute("master");
        }
        return NameOrNull(flow.GetAttribute("master"));
    }

    /// <summary>Whether two section masters paginate alike: the literally
    /// same element, or identically named default copies (same band,
    /// same inheritance).</summary>
    bool SameMaster(AxtElement? a, AxtElement? b) {
        if (ReferenceEquals(a, b)) return true;
        // Without an unnamed master, only the very same element counts as the same.
        if (a is null || b is null || UnnamedMaster() is not { } generated) return false;
        string generatedText = MasterText(generated);
        // Default-like means the unnamed master itself, or a master whose name matches
        // GeneratedMasterPattern and whose text equals it.
        bool DefaultLike(AxtElement m) => ReferenceEquals(m, generated) || m.GetAttribute("name") is { } n &&
            GeneratedMasterPattern().IsMatch(n) && MasterText(m) == generatedText;
        return DefaultLike(a) && DefaultLike(b);
    }

    /// <summary>Like <see cref="SameMaster"/> for references: the same
    /// name, or two names that currently identify one master
    /// structure.</summary>
    bool SameNamedMaster(string? a, string? b) {
        if (NameOrNull(a) == NameOrNull(b)) return true;
        AxtElement? left = MasterNamed(a), right = MasterNamed(b);
        // Names that resolve to no master are never the same unless they were already equal above.
        return left is not null && right is not null && SameMaster(left, right);
    }

    /// <summary>
    /// Gives a flow unit its master – none when the name is a default
    /// copy – and prunes the masters the change may have left unused.
    /// </summary>
    void SetFlowMaster(AxtElement flow, string? name) {
        string? old = NameOrNull(flow.GetAttribute("master"));
        bool defaultCopy = IsDefaultCopy(name);
        // For a default copy the attribute is removed and the copy itself is pruned.
        SetOrRemove(flow, "master", defaultCopy ? null : name);
        if (defaultCopy) PruneMaster(name);
        // The previous master is pruned only when the flow's master actually changed.
        if (old != NameOrNull(name)) PruneMaster(old);
    }

    /// <summary>The master a page break's section starts under: the
    /// section's own, else the name of the unnamed master's element when
    /// it has one, else the name a break would give it.</summary>
    string? BreakMasterOfFirst(FlowSection first) {
        string? name = first.Master;
        if (name is null) {
            string? unnamed = MasterNamed(null)?.GetAttribute("name");
            // An empty name on the unnamed master's element is treated as none.
            if (unnamed is { Length: > 0 }) name = unnamed;
            else return MasterNameForBreak(null);
        }
        return name;
    }

    /// <summary>The master of the first page section, or null when there
    /// is none or it is a fixed page without a master.</summary>
    AxtElement? FirstPageMaster() => Sections() is
        [{ IsFixedPage: false } or {  Master: not null }, ..] sections ?
            MasterNamed(sections[0].Master) : null;

    bool IsFlowUnit(AxtElement element) => element.LocalName
        is "flow" or "merge" && IsUnit(element);

    static bool IsPageBreak(AxtElement element) => element.LocalName is "page-break";

    /// <summary>
    /// A page break carrying no master: safe to remove wholesale.
    /// </summary>
    static bool IsPlainBreak(AxtElement element) => IsPageBreak(element) &&
        string.IsNullOrEmpty(element.GetAttribute("master"));

    /// <summary>
    /// The unit nodes of a template: the elements directly under its root
    /// that name a unit; none without a root.
    /// </summary>
    public IReadOnlyList<AxtElement> PageUnits()
        => Document.Root?.Elements().Where(e => IsUnitName(e.LocalName))
            .ToList() ?? [];

    /// <summary>
    /// What every page of the template prints, in page order: each page
    /// unit for itself, with a new section also at every section break
    /// the unit has.
    /// </summary>
    public IReadOnlyList<PageSection> Sections() {
        List<PageSection> result = [];
        foreach (AxtElement unit in PageUnits()) {
            SourcePosition position = PositionOf(unit);
            PageSectionKind kind = KindOf(unit);
            result.Add(new(position, kind, null, NameOrNull(unit.GetAttribute("master"))));
            if (kind == PageSectionKind.Page) continue;   // exactly one page, no own section breaks
            foreach (AxtElement child in unit.Elements()) {
                if (IsSectionBreak(child))
                    result.Add(new(position, kind, PositionOf(child), NameOrNull(child.GetAttribute("master"))));
            }
        }
        return result;
    }
}

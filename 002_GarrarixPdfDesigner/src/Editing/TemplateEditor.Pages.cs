namespace Garrarix.Pdf.Designer.Editing;
#pragma warning disable CS1591

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

/// <summary>Page setup: named masters, flow sections and whole sections.</summary>
public sealed partial class TemplateEditor
{
    /// <summary>
    /// The positions of a section's elements and of their descendants, in document order. The list stops at
    /// <paramref name="max"/> so an enormous flow cannot build an enormous probe list.
    /// </summary>
    public IReadOnlyList<SourcePosition> SectionProbes(PageSection section, int max = 40)
    {
        ArgumentNullException.ThrowIfNull(section);
        var probes = new List<SourcePosition>();
        foreach (var root in SectionRun(section))
        {
            probes.Add(PositionOf(root));
            foreach (var element in root.Descendants())
            {
                // Checking before each descendant keeps the list within max. With max at 0 or
                // below, the first root is still added.
                if (probes.Count >= max)
                {
                    return probes;
                }

                probes.Add(PositionOf(element));
            }

            if (probes.Count >= max)
            {
                break;
            }
        }

        return probes;
    }

    /// <summary>The section a position is in, so an overlay's drag can refuse to cross it.</summary>
    public PageSection? SectionOf(SourcePosition position)
    {
        var element = ElementAt(position);
        if (element is null)
        {
            return null;
        }

        // Walks up to the page or flow under the root, remembering the child of it that holds `position`.
        AxtElement? child = null;
        var unit = element;
        // The loop stops at a child of the root, so `unit` is that child, and `child` stays null
        // when the position is the unit itself.
        while (unit.Parent is AxtElement parent && parent != Document.Root)
        {
            child = unit;
            unit = parent;
        }

        // A position outside any page or flow, or an element not under the root, has no section.
        if (!IsUnitName(unit.LocalName) || unit.Parent != Document.Root)
        {
            return null;
        }

        var results = Sections().Where(s => s.Unit == PositionOf(unit)).ToList();
        if (child is null || results.Count == 1)
        {
            return results.FirstOrDefault();
        }

        // Several sections share one unit, and each starts at a break: the one whose run contains `position`
        // is the last break above it.
        var result = results[0];
        // Siblings are walked in order up to the one holding the position, so the last break seen
        // wins. A break that is itself the child counts as starting its section.
        foreach (var sibling in unit.Elements())
        {
            if (IsSectionBreak(sibling))
            {
                // A break with no matching section keeps the previous answer.
                result = results.FirstOrDefault(s => s.Break == PositionOf(sibling)) ?? result;
            }

            if (sibling == child)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>The names the document's masters carry, in order and without repeats.</summary>
    public IReadOnlyList<string> MasterNames() =>
        Document.Root?.Elements("master").Select(m => m.GetAttribute("name")).OfType<string>().Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList() ?? [];

    /// <summary>The master named <paramref name="name"/>, or the default master when no name is given.</summary>
    public AxtElement? MasterNamed(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return DefaultMaster();
        }

        // Names match exactly, and the first master with the name wins.
        return Document.Root?.Elements("master").FirstOrDefault(m => (string?)m.GetAttribute("name") == name);
    }

    /// <summary>The setup DESIGN should show for a section: read from its master, or from a fixed page's own element.</summary>
    public SectionSetup ReadSetup(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        var sizeElement = ElementAt(section.Unit);
        var pages = section.IsFixedPage ? sizeElement : MasterNamed(section.Master);
        var (size, landscape) = SectionSetup.SplitSize((string?)pages?.GetAttribute("size"));
        var (top, right, bottom, left) = SectionSetup.SplitMargin((string?)pages?.GetAttribute("margin"));
        var run = SectionRun(section);
        // Columns are recognised only when the run is a single columns element.
        var columnsElement = run is [{ LocalName: "columns" }] run1 ? run1[0] : null;
        // A count is clamped to 1–4, so "7" gives 4 and "0" gives 1. A columns element without a
        // readable count gives 2, and no columns element gives 1.
        var columns = int.TryParse(columnsElement?.GetAttribute("count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? Math.Clamp(count, 1, 4) : columnsElement is null ? 1 : 2;
        return new()
        {
            Size = size,
            Landscape = landscape,
            MarginTop = pages?.GetAttribute("margin-top") ?? top,
            MarginRight = pages?.GetAttribute("margin-right") ?? right,
            MarginBottom = pages?.GetAttribute("margin-bottom") ?? bottom,
            MarginLeft = pages?.GetAttribute("margin-left") ?? left,
            Columns = columns,
            ColumnGap = columnsElement?.GetAttribute("gap") ?? string.Empty,
            Master = section.Master,
            Background = section.IsFixedPage ? (string?)sizeElement?.GetAttribute("background") ?? string.Empty : string.Empty,
            PageNumbering = section.StartsWithBreak ? string.Empty : (string?)sizeElement?.GetAttribute("page-numbering") ?? string.Empty,
            PageStart = section.StartsWithBreak ? string.Empty : (string?)sizeElement?.GetAttribute("page-start") ?? string.Empty,
            Facing = !section.IsFixedPage && string.Equals((string?)pages?.GetAttribute("facing"), "true", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Applies a section's setup. A fixed page carries its own size and margins; a flow section writes them on its
    /// master, and takes a new master of its own when it has none or shares it with other sections. With
    /// <paramref name="wholeDocument"/> every master and page takes the setup.
    /// </summary>
    public EditResult? ApplySetup(PageSection section, SectionSetup setup, bool wholeDocument = false)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(setup);
        var unit = ElementAt(section.Unit);
        if (unit is null)
        {
            return null;
        }

        var before = ReadSetup(section);
        // Facing counts as a page change only for flow sections, because a fixed page never reads
        // or writes it.
        var pageChanged = before.SizeValue != setup.SizeValue || before.Margin != setup.Margin || (!section.IsFixedPage && before.Facing != setup.Facing);

        // An unchanged setup is still applied to the whole document, so every master and page can
        // be brought in line with it.
        if (!wholeDocument && before == setup)
        {
            return null;
        }

        var breakElement = section.Break is { } breakAt ? ElementAt(breakAt) : null;
        // These are gathered before the edit runs, so they describe the tree as it was before any
        // new master is added.
        var flows = Sections().Where(s => s != section && !s.IsFixedPage).ToList();
        // This counts the other flow sections on the chosen master, plus this one. Above 1,
        // writing on that master would also change the other sections.
        var sharing = flows.Count(s => s.Master == NameOrNull(setup.Master)) + 1;
        var run = SectionRun(section);
        var masters = Document.Root?.Elements("master").ToList() ?? [];
        var pages = PageUnits().Where(u => u.LocalName == "page").ToList();
        var label = wholeDocument ? "Set up the pages of the whole document" : section.IsFixedPage ? "Set up the page" : "Set up the section";
        // The source is captured before the edit, and the engine check is given that earlier text.
        var document = source;
        return Apply(label, section.Unit, () =>
        {
            var master = section.Master;

            // A changed master is written on the section's break, or on the unit when the section has none.
            if (setup.Master != section.Master)
            {
                master = NameOrNull(setup.Master);
                SetOrRemove(breakElement ?? unit, "master", master);
            }

            if (wholeDocument)
            {
                foreach (var page in masters.Concat(pages))
                {
                    SetPageAttributes(page, setup);
                }

                // The masters list was taken before the edit, so a master created here for the
                // section is not in it and is set up separately.
                if (!section.IsFixedPage && MasterNamed(master) is null)
                {
                    SetPageAttributes(NewMaster(master, null), setup);
                }
            }
            else if (pageChanged)
            {
                if (section.IsFixedPage)
                {
                    SetPageAttributes(unit, setup);
                }
                else
                {
                    var target = MasterNamed(master);
                    if (target is null || sharing > 1)
                    {
                        // The section's own master name is reused only when no such master exists
                        // and no other section names it. Otherwise a fresh name is taken, and
                        // NewMaster copies the current master when there is one.
                        var name = target is null && sharing <= 1 ? master : UniqueMasterName();
                        target = NewMaster(name, target);
                        // With a new name, the break, or the unit when there is no break, must
                        // point at the new master, or the section keeps reading the old one.
                        if (name != master)
                        {
                            SetOrRemove(breakElement ?? unit, "master", name);
                        }
                    }

                    SetPageAttributes(target, setup);
                    SetOrRemove(target, "facing", setup.Facing ? "true" : null);
                }
            }

            if (section.IsFixedPage)
            {
                SetOrRemove(unit, "background", NameOrNull(setup.Background.Trim()));
            }

            // Numbering belongs to the unit. A section that begins at a break has no place to
            // write it and keeps what it has.
            if (!section.StartsWithBreak)
            {
                var numbering = NameOrNull(setup.PageNumbering.Trim());
                SetOrRemove(unit, "page-numbering", numbering);
                // A start number without numbering is removed too.
                SetOrRemove(unit, "page-start", numbering is null ? null : NameOrNull(setup.PageStart.Trim()));
            }

            // Columns are written in every case, even when the page setup did not change.
            SetColumnsNow(run, unit, Math.Clamp(setup.Columns, 1, 4), setup.ColumnGap.Trim());
            return breakElement ?? unit;
        }, () => EngineProblem(document));
    }

    /// <summary>Sets the selected section's page size and orientation.</summary>
    public EditResult? SetSectionSize(PageSection section, string size, bool landscape)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentException.ThrowIfNullOrWhiteSpace(size);
        var result = ApplySetup(section, ReadSetup(section) with { Size = size, Landscape = landscape });
        return Relabel(result, landscape ? $"Set the page size to {size} landscape" : $"Set the page size to {size}");
    }

    /// <summary>Sets every margin of the selected section.</summary>
    public EditResult? SetSectionMargins(PageSection section, string margin)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentException.ThrowIfNullOrWhiteSpace(margin);
        var (top, right, bottom, left) = SectionSetup.SplitMargin(margin);
        var result = ApplySetup(section, ReadSetup(section) with { MarginTop = top, MarginRight = right, MarginBottom = bottom, MarginLeft = left });
        return Relabel(result, $"Set the page margins to {margin}");
    }

    /// <summary>Adds a page after <paramref name="after"/>, or at the end, with the size and margin of <paramref name="like"/> when given.</summary>
    public EditResult AddPage(SourcePosition? after, SectionSetup? like)
    {
        var root = Document.Root ?? throw new InvalidOperationException("The template has no root element.");
        AxtElement? anchor = after is { } position ? ElementAt(position) : null;
        // An anchor that is not a direct child of the root falls back to the last root child. An
        // empty root takes the page inside.
        if (anchor is null || anchor.Parent != root)
        {
            anchor = root.Elements().LastOrDefault();
        }

        var attributes = string.Empty;
        if (like is not null)
        {
            if (like.SizeValue.Length > 0)
            {
                // Escaping keeps a quote or angle bracket in the value from breaking the markup.
                attributes += $" size=\"{SecurityElement.Escape(like.SizeValue)}\"";
            }

            if (like.Margin.Length > 0)
            {
                attributes += $" margin=\"{SecurityElement.Escape(like.Margin)}\"";
            }
        }

        var markup = $"<page{attributes}>\n  <text></text>\n</page>";
        var result = anchor is null ? Insert("Add a page", [markup], PositionOf(root), DropPlacement.Inside)
            : Insert("Add a page", [markup], PositionOf(anchor), DropPlacement.After);
        // The selection moves to the new page's first child, its empty text.
        var selected = result.Selection is { } at ? ElementAt(at)?.Elements().FirstOrDefault() : null;
        return result with { Selection = selected is not null ? PositionOf(selected) : result.Selection };
    }

    /// <summary>Duplicates the page or section at <paramref name="unit"/>, removing the ids from the copy.</summary>
    public EditResult? DuplicateUnit(SourcePosition unit)
    {
        var element = ElementAt(unit);
        if (element is null || !IsUnit(element))
        {
            return null;
        }

        // Parsing the markup gives a separate tree, so removing ids leaves the original alone.
        var copy = AxtElement.Parse(MarkupOf(element), Limits);
        // The copy itself is included, and the list is built first so attributes are not removed
        // while enumerating.
        foreach (var given in copy.Descendants().Prepend(copy).Where(e => e.GetAttribute("id") is not null).ToList())
        {
            given.RemoveAttribute("id");
        }

        return Insert(element.LocalName == "page" ? "Duplicate the page" : "Duplicate the section", [copy.ToString()], unit, DropPlacement.After);
    }

    /// <summary>Deletes the page or section at <paramref name="unit"/>, keeping at least one page in the document.</summary>
    public EditResult? DeleteUnit(SourcePosition unit)
    {
        var element = ElementAt(unit);
        if (element is null || !IsUnit(element))
        {
            return null;
        }

        // Deleting the last remaining page or section is refused.
        if (PageUnits().Count <= 1)
        {
            throw new InvalidOperationException("The document needs at least one page. Change this page instead, or add another page first.");
        }

        return Relabel(Delete(unit), element.LocalName == "page" ? "Delete the page" : "Delete the section");
    }

    /// <summary>Moves a page or section to before or after another.</summary>
    public EditResult? MoveUnit(SourcePosition unit, SourcePosition target, bool after)
    {
        var element = ElementAt(unit);
        var destination = ElementAt(target);
        return element is null || !IsUnit(element) || destination is null || !IsUnit(destination)
            ? null
            : Relabel(Move(unit, target, after ? DropPlacement.After : DropPlacement.Before), element.LocalName == "page" ? "Move the page" : "Move the section");
    }

    /// <summary>
    /// Inserts a section break into a flow. The break gets a new master copied from the current section's,
    /// turned to landscape or portrait when <paramref name="landscape"/> is given.
    /// </summary>
    public EditResult InsertSectionBreak(SourcePosition? after, PageSection? section, bool? landscape)
    {
        AxtElement? anchor = null, flow = null;
        if (after is { } position && ElementAt(position) is { } element)
        {
            // This walks up to the child of a top-level flow or merge, so the break lands at the
            // flow's top level rather than inside a nested element.
            for (AxtElement? node = element; node?.Parent is AxtElement parent; node = parent)
            {
                if (parent is { LocalName: "flow" or "merge" } && parent.Parent == Document.Root)
                {
                    anchor = node;
                    flow = parent;
                    break;
                }
            }
        }

        if (flow is null && section is { IsFixedPage: false } && ElementAt(section.Unit) is { } current)
        {
            flow = current;
            // The break goes after the section's last element, or after its own break when the
            // section is empty.
            anchor = SectionRun(section).LastOrDefault() ?? (section.Break is { } breakAt ? ElementAt(breakAt) : null);
        }

        if (flow is null)
        {
            throw new InvalidOperationException("A section break goes into a flow. A fixed page has its own size: use Add a page for a page with another setup.");
        }

        // The new master copies the master of the section the break is placed in.
        var owner = anchor is not null ? SectionOf(PositionOf(anchor)) : Sections().FirstOrDefault(s => s.Unit == PositionOf(flow));
        var model = MasterNamed(owner?.Master);
        var name = UniqueMasterName();
        var pageBreak = AxtElement.Parse($"<page-break master=\"{name}\"/>", Limits);
        // The master is created inside the edit, so undoing the step removes it along with the
        // break.
        return Apply("Insert a section break", after, () =>
        {
            var master = NewMaster(name, model);
            if (landscape is { } shape)
            {
                var size = SectionSetup.SplitSize((string?)master.GetAttribute("size")).Size;
                // The orientation is dropped and set again. For example "Letter" becomes "Letter
                // landscape", and a master with no size starts from "A4".
                master.SetAttribute("size", (size.Length > 0 ? size : "A4") + (shape ? " landscape" : string.Empty));
            }

            if (anchor is not null)
            {
                anchor.AddAfterSelf(pageBreak);
            }
            else
            {
                // Without an anchor, the break goes at the end of the flow.
                flow.AppendChild(pageBreak);
            }

            return pageBreak;
        });
    }

    /// <summary>
    /// Splits the paragraph at the caret and puts a page break before its right half, merged into one undo step.
    /// When the break cannot be inserted, the split is undone, so a refused break changes nothing.
    /// </summary>
    public WritingResult? SplitWithPageBreak(SourcePosition position, RichText content, int caret)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (ElementAt(position) is not { Parent: AxtElement paragraph })
        {
            return null;
        }

        // This is checked before splitting, so a paragraph that cannot hold a break is refused
        // with no edit to undo.
        if (!ElementCatalog.CanContain(paragraph.LocalName, "page-break"))
        {
            throw new InvalidOperationException($"A page break cannot go into <{paragraph.Name}>. Put the caret in a paragraph of the flow.");
        }

        var split = SplitParagraph(position, content, caret);
        // When the split fails or selects nothing, no break is attempted.
        if (split?.Selection is not { } head)
        {
            return split;
        }

        EditResult inserted;
        try
        {
            inserted = Insert("Insert a page break", ["<page-break/>"], head, DropPlacement.Before);
        }
        catch (InvalidOperationException)
        {
            Undo();
            // Undo puts the split on the redo stack. Removing it there means a refused break
            // leaves nothing behind to redo.
            redo.RemoveAt(redo.Count - 1);
            throw;
        }

        // The split and the break are two edits up to here. Merging them makes one undo remove
        // both.
        MergeLast("Insert a page break");
        var selection = inserted.Selection;
        // The caret goes to the element after the inserted break. When there is none, it stays on
        // the head.
        var right = selection is { } at && ElementAt(at) is { } label && Sibling(label, true) is { } next
            ? PositionOf(next) : head;

        // The caret goes to the right half of the split paragraph, after the break.
        return new WritingResult("Insert a page break", right, 0);
    }

    // The elements of a section: a fixed page's children, or a flow's children from after the section's break up to the next break.
    private List<AxtElement> SectionRun(PageSection section)
    {
        if (ElementAt(section.Unit) is not { } unit)
        {
            return [];
        }

        var children = unit.Elements().ToList();
        if (section.IsFixedPage)
        {
            return children;
        }

        var start = 0;
        if (section.Break is { } at)
        {
            // A break that is not found gives −1 + 1 = 0, which is treated as an empty run.
            start = children.FindIndex(c => PositionOf(c) == at) + 1;
            if (start <= 0)
            {
                return [];
            }
        }

        var run = new List<AxtElement>();
        // The run ends at the next break, which belongs to the following section.
        for (var i = start; i < children.Count && !IsSectionBreak(children[i]); i++)
        {
            run.Add(children[i]);
        }

        return run;
    }
}

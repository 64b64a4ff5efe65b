using System.Text;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor
{
    /// <summary>
    /// Moves a section to where <paramref name="target"/> is, before or after it. The section keeps
    /// its page breaks and its margins: an order is a different arrangement of whole units.
    /// </summary>
    public EditResult? MoveSection(PageSection section, PageSection target, bool after)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(target);

        if (!CanMoveSection(section, target, after) || ElementAt(section.Unit) is not { } unit)
        {
            return null;
        }

        var all = SectionsOfUnit(section).ToList();
        var order = Reordered(all, all.IndexOf(section), all.IndexOf(target), after);
        // Runs and breaks are captured before anything moves, because SectionRun and ElementAt
        // read the current layout, which the loop below rewrites.
        var runs = all.ToDictionary(s => s, SectionRun);
        var breaks = all.ToDictionary(
            s => s, s => s.Break is { } position ? ElementAt(position) : null);

        // The section that now leads can no longer be started by the page it managed: that element
        // stays with the one that gave up its place. A formatted copy goes with it, because the
        // change belongs to the section, and goes once nothing else refers to it; a named master
        // the author wrote is someone else's text, so the section is pinned to it instead.
        var oldFirst = all[0];
        var newFirst = order[0];
        var newline = NewlineOf();
        // This is taken before the move, so the new break is indented like the unit's current
        // first child.
        var indent = unit.Elements().FirstOrDefault() is { } first ? IndentOf(first) : ChildIndent(unit);
        var adopting = newFirst != oldFirst;

        return Apply("Move the section", section.Break ?? section.Unit, () =>
        {
            string? orphaned = null;
            if (adopting)
            {
                var turningUp = IsDefaultCopy(newFirst.Master);
                // If the old leader used the unnamed master and the new leader's copy matches it,
                // that copy's name goes to the old leader's new break. No second identical copy is
                // made and nothing is left orphaned.
                var promotingUnnamed = turningUp && oldFirst.Master is null && UnnamedMaster() is not null;
                var displaced = promotingUnnamed ? newFirst.Master! : MasterNameForBreak(oldFirst.Master);

                // A default copy has the same content as the unnamed master, so the unit drops the
                // attribute and falls back to the unnamed one instead of naming the copy.
                SetOrRemove(unit, "master", turningUp ? null : newFirst.Master);
                // A leading section is started by the unit itself, so its own break element goes.
                breaks[newFirst]?.Remove();
                breaks[newFirst] = null;
                breaks[oldFirst] = AxtElement.Parse(Reindent(
                    "<page-break master=\"" + AttributeEscape(displaced) + "\"/>", indent, newline), Limits);
                // Only a default copy that the unit dropped and that was not handed on can end up
                // unreferenced. A master the author named never lands here.
                orphaned = (turningUp && !promotingUnnamed) ? newFirst.Master : null;
            }

            // Each break and run is re-appended in the new order. Append moves existing elements
            // to the end, so the sections' elements come out in that order.
            foreach (var part in order)
            {
                if (breaks[part] is { } moved)
                {
                    Append(unit, moved);
                }

                foreach (var element in runs[part])
                {
                    Append(unit, element);
                }
            }

            // Pruning runs after the new leader's break is removed and the unit attribute is
            // cleared, so the reference check sees the final arrangement.
            PruneMaster(orphaned);
            // The selection falls to the moved section's first element, then to its break when the
            // run is empty, then to the unit.
            return runs[section].FirstOrDefault() ?? breaks[section] ?? unit;
        });
    }

    /// <summary>
    /// Gives a section its own header and footer, before this change and after every other one:
    /// what the section already had becomes a name it keeps, and the new copy opens that page. Later
    /// changes then have their own element to edit rather than one shared with the mass of the book.
    /// </summary>
    public EditResult? OwnMasterForSection(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);

        // When no other section shares the master, there is nothing to split off.
        if (SectionsSharingMaster(section).Count == 0
            || ElementAt(section.Unit) is not { } unit)
        {
            return null;
        }

        // A section without a break takes its master from the unit's attribute, so the new name
        // goes there.
        var holder = section.Break is { } position ? ElementAt(position) : unit;
        if (holder is null)
        {
            return null;
        }

        var model = MasterNamed(section.Master);

        return Apply("Give the section its own header and footer",
            section.Break ?? section.Unit,
            () =>
            {
                var fresh = UniqueMasterName();
                var copy = NewMaster(fresh, model);
                holder.SetAttribute("master", fresh);
                return copy;
            });
    }

    /// <summary>
    /// Copies a section's master page as the first of two steps that give the section its own
    /// header and footer: the copy is remembered as connected to the section, and
    /// <see cref="PromoteConnectedCopyToMaster"/> then points the section at it.
    /// </summary>
    public EditResult? DuplicateMaster(string? name, PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        connectedCopy = null;
        if (MasterNamed(name) is not { } model)
        {
            return null;
        }

        var copy = UniqueMasterName();
        var result = Apply("Duplicate the master page " + (name ?? "Default"), PositionOf(model), () => NewMaster(copy, model));
        connectedCopy = (section.Unit, copy);
        return result;
    }

    /// <summary>
    /// Makes the copy that <see cref="DuplicateMaster(string?, PageSection)"/> made for
    /// <paramref name="section"/> its master page. Null when there is no such copy left.
    /// </summary>
    public EditResult? PromoteConnectedCopyToMaster(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (connectedCopy is not { } connected || connected.Unit != section.Unit || MasterNamed(connected.Copy) is null)
        {
            return null;
        }

        connectedCopy = null;
        // A section without a break takes its master from the unit's attribute.
        if ((section.Break is { } position ? ElementAt(position) : ElementAt(section.Unit)) is not { } holder)
        {
            return null;
        }

        return Apply("Give the section its own header and footer", section.Break ?? section.Unit, () =>
        {
            holder.SetAttribute("master", connected.Copy);
            return holder;
        });
    }

    /// <summary>The master copy the last two-step duplicate made, and the section it is for.</summary>
    private (SourcePosition Unit, string Copy)? connectedCopy;

    /// <summary>
    /// Removes a section's header or footer, every band of it that has that name. Other sections may
    /// keep using the same header; they still point at whatever is left of the master, which is why
    /// the master element stays: it is where the header lived, not necessarily what it contained.
    /// </summary>
    public EditResult? RemoveMasterArea(string? name, MasterArea area)
    {
        if (area is not (MasterArea.Header or MasterArea.Footer))
        {
            throw new ArgumentException("Only a header or a footer can be removed this way.", nameof(area));
        }

        if (MasterNamed(name) is not { } master)
        {
            return null;
        }

        var element = AreaElementName(area);
        var bands = master.Elements(element).ToList();

        // The first band's position is read before removal. The master is returned as the
        // selection because its bands are gone.
        return bands.Count == 0
            ? null
            : Apply(area == MasterArea.Header ? "Remove the header" : "Remove the footer",
                PositionOf(bands[0]),
                () =>
                {
                    foreach (var band in bands)
                    {
                        band.Remove();
                    }

                    return master;
                });
    }

    /// <summary>
    /// Whether anything behaves differently on the first page of a section from its body pages: a
    /// band or an element stating on which page it applies.
    /// </summary>
    public static bool HasFirstPageContent(AxtElement? master)
    {
        if (master is null)
        {
            return false;
        }

        if (master.Elements().Any(e => IsBand(e) && e.GetAttribute("page") == "first"))
        {
            return true;
        }

        // The layer element itself is checked as well as its descendants, and "when" is compared
        // after trimming.
        return master.Elements().Where(layer => layer.LocalName is "background" or "foreground")
            .Any(layer => layer.Descendants().Prepend(layer).Any(e =>
            {
                var when = e.GetAttribute("when")?.Trim();

                return when is "first" or "not-first";
            }));
    }

    /// <summary>The name the editor gives a master it makes for a section to own.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^section-[0-9]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex GeneratedMasterPattern();

    private EditResult AddPageBefore(PageSection section)
    {
        var setup = ReadSetup(section);
        var attributes = string.Empty;

        // Empty setup values are left out instead of being written as empty attributes.
        if (setup.SizeValue.Length > 0)
        {
            attributes += " size=\"" + AttributeEscape(setup.SizeValue) + "\"";
        }

        if (setup.Margin.Length > 0)
        {
            attributes += " margin=\"" + AttributeEscape(setup.Margin) + "\"";
        }

        var result = Insert(
            "Add a page",
            ["<page" + attributes + ">\n  <text></text>\n</page>"],
            section.Unit,
            DropPlacement.Before);

        // The selection moves to the new page's first child, the text element, when it can be
        // found.
        return result with { Selection = result.Selection is { } position && ElementAt(position)?.Elements().FirstOrDefault() is { } text
            ? PositionOf(text)
            : result.Selection };
    }

    private SectionEnd EndOf(PageSection section)
    {
        var unit = ElementAt(section.Unit) ?? throw new InvalidOperationException("The section is no longer in the template.");
        var last = SectionRun(section).LastOrDefault() ?? (section.Break is { } position ? ElementAt(position) : null);

        // A section with neither a run nor a break has no element of its own. New markup goes in
        // front of the unit's first child, or is appended when the unit is empty.
        return new SectionEnd(unit, last, last is null ? unit.Elements().FirstOrDefault() : null);
    }

    private List<AxtElement> InsertAt(SectionEnd end, IReadOnlyList<string> markup)
    {
        var (unit, after, before) = end;
        var indent = after is not null ? IndentOf(after) : before is not null ? IndentOf(before) : ChildIndent(unit);
        var newline = NewlineOf();
        var elements = markup.Select(m => AxtElement.Parse(Reindent(m, indent, newline), Limits)).ToList();

        foreach (var element in elements)
        {
            if (after is not null)
            {
                after.AddAfterSelf(element);
                // The anchor advances so several elements keep their markup order. The before
                // branch puts each in front of the same anchor, which keeps the order too.
                after = element;
            }
            else if (before is not null)
            {
                before.AddBeforeSelf(element);
            }
            else
            {
                unit.AppendChild(element);
            }
        }

        return elements;
    }

    /// <summary>
    /// The master a page break should name: the one it already names, or a fresh formatted copy of
    /// the unnamed master, which every page that begins a section was using until now.
    /// </summary>
    private string MasterNameForBreak(string? name)
    {
        if (name is not null)
        {
            return name;
        }

        // The copy is created right away, inside the caller's edit.
        var fresh = UniqueMasterName();
        NewMaster(fresh, MasterNamed(null));
        return fresh;
    }

    private AxtElement? UnnamedMaster()
        => Document.Root?.Elements("master").FirstOrDefault(m => string.IsNullOrEmpty(m.GetAttribute("name")));

    /// <summary>
    /// Whether a master is the per-section copy this editor makes rather than one the author named.
    /// </summary>
    private bool IsDefaultCopy(string? name)
    {
        // Only names of the generated pattern count. A master the author named is never treated as
        // a default copy, even with identical content.
        if (name is not null && GeneratedMasterPattern().IsMatch(name)
            && UnnamedMaster() is { } unnamed && MasterNamed(name) is { } copy)
        {
            return MasterText(copy) == MasterText(unnamed);
        }

        return false;
    }

    /// <summary>
    /// The master as content: everything but what has to be unique (its name and any identifiers).
    /// </summary>
    private static string MasterText(AxtElement master)
    {
        // This works on a parsed copy, so removing attributes never touches the live document.
        var copy = AxtElement.Parse(MarkupOf(master), Limits);
        copy.RemoveAttribute("name");

        foreach (var element in copy.Descendants().Prepend(copy).Where(e => e.GetAttribute("id") is not null).ToList())
        {
            element.RemoveAttribute("id");
        }

        // Whitespace runs collapse to one space, so reindentation alone does not make a copy count
        // as different. The match is limited to one second; beyond that Regex throws.
        return System.Text.RegularExpressions.Regex.Replace(
            copy.ToString(), "\\s+", " ",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    /// <summary>Deletes a master the editor made once no section refers to it any more.</summary>
    private void PruneMaster(string? name)
    {
        // Only generated names are deleted, and only when no element still names them.
        if (name is null || !GeneratedMasterPattern().IsMatch(name)
            || MasterReferences().Any(e => e.GetAttribute("master") == name)
            || Document.Root is not { } root)
        {
            return;
        }

        root.Elements("master").FirstOrDefault(m => m.GetAttribute("name") == name)?.Remove();
    }

    private static List<PageSection> Reordered(List<PageSection> sections, int from, int to, bool after)
    {
        var order = new List<PageSection>(sections);
        var moving = order[from];
        var destination = order[to];

        order.RemoveAt(from);
        // The destination's index is looked up again after the removal, because taking out an
        // earlier item shifts it down. For example, moving A after C in [A, B, C, D]: the removal
        // leaves [B, C, D], C sits at 1, and A goes in at 2, giving [B, C, A, D].
        var index = order.IndexOf(destination) + (after ? 1 : 0);
        order.Insert(index, moving);

        return order;
    }

    private static void Append(AxtElement unit, AxtElement element)
    {
        // A freshly parsed break has no parent yet and is attached. Elements already in the tree
        // are moved.
        if (element.Parent is null)
        {
            unit.AppendChild(element);
            return;
        }

        element.MoveTo(unit);
    }

    /// <summary>
    /// SecurityElement.Escape returns null for null, which becomes an empty string.
    /// </summary>
    private static string AttributeEscape(string value) => System.Security.SecurityElement.Escape(value) ?? string.Empty;

    /// <summary>
    /// Remembers <paramref name="positions"/> under a tag so later edits can refer to the same
    /// elements without recomputing positions the editor cannot see.
    /// </summary>
    public void SetTagged(
        string tag, IEnumerable<SourcePosition> positions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        ArgumentNullException.ThrowIfNull(positions);

        var resolved = new List<AxtElement>();

        foreach (var position in positions)
        {
            // Positions that resolve to nothing are dropped, and repeats of one element are kept
            // once. The tag's earlier membership is replaced.
            if (ElementAt(position) is { } element && !resolved.Contains(element))
            {
                resolved.Add(element);
            }
        }

        tags[tag] = resolved;
    }

    /// <summary>
    /// The positions of everything tagged <paramref name="tag"/>, excluding anything removed from
    /// this editor's document since it was tagged.
    /// </summary>
    public IReadOnlyList<SourcePosition> Tagged(string tag)
    {
        ArgumentNullException.ThrowIfNull(tag);

        if (!tags.TryGetValue(tag, out var elements))
        {
            return [];
        }

        // This prunes the stored list itself, so removed elements leave the tag for good.
        elements.RemoveAll(e => e.Document != Document);
        return elements.ConvertAll(PositionOf);
    }

    /// <summary>
    /// Captures what a tag currently means. Without this, the element behind a tag keeps working
    /// after its structural edit is undone: the tag still names it, and the undo marks no structural
    /// change, so the presentation may not rebuild around it.
    /// </summary>
    public TagSnapshot SnapshotTagged(string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        // The membership is copied, so later changes to the tag do not alter the snapshot.
        var elements = tags.TryGetValue(tag, out var list)
            ? list.Where(e => e.Document == Document).ToList()
            : new List<AxtElement>();

        return new TagSnapshot(tag, Document, elements);
    }

    /// <summary>
    /// Restores a tag to an earlier membership. Returns false when the snapshot belongs to a
    /// different document.
    /// </summary>
    public bool RestoreTagged(TagSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        if (snapshot.Document != Document)
        {
            return false;
        }

        // Members removed from the document since the snapshot are not restored.
        tags[snapshot.Tag] = snapshot.Elements.Where(e => e.Document == Document).ToList();
        return true;
    }

    /// <summary>
    /// Folds the two most recent undo entries into one under a single label, so a gesture the user
    /// experiences as one action undoes as one even when its first half had to change the structure.
    /// Returns false when the last two entries are not what <paramref name="label"/> describes.
    /// </summary>
    public bool MergeLastEdits(string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);

        if (undo.Count < 2 || undo[^1].Label != label || undo[^2].Label != label)
        {
            return false;
        }

        var first = undo[^2];
        var second = undo[^1];

        undo.RemoveRange(undo.Count - 2, 2);
        // The merged entry goes back to the first entry's before state and selection and ends at
        // the second's after state.
        undo.Add(new UndoEntry(label, first.Before, second.After, first.SelectionBefore, second.SelectionAfter));
        return true;
    }

    /// <summary>
    /// Takes the tags from another editor, keeping only the members still in that editor's document,
    /// and then retags them for this one.
    /// </summary>
    public void TakeTagsFrom(TemplateEditor other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The tags are cleared first, so a tag the other editor lacks does not survive here.
        tags.Clear();

        foreach (var (tag, elements) in other.tags)
        {
            tags[tag] = elements.Where(e => e.Document == other.Document).ToList();
        }

        RetagAfterReload(other.Document);
    }

    /// <summary>
    /// The template source with the given elements' markup turned to spaces, everything else left in
    /// place. Positions given here inside a selected element's subtree are covered by the same blank.
    /// </summary>
    public byte[] SourceWithout(IReadOnlyList<SourcePosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var chars = Document.ToString().ToCharArray();

        // The root is excluded because its parent is not an element. Outermost keeps nested
        // selections from being blanked twice.
        var resolved = positions
            .Where(p => ElementAt(p) is { } i && i.Parent is AxtElement)
            .ToList();

        foreach (var element in Outermost(resolved))
        {
            var span = element.Span;

            for (var i = span.Start; i < span.Start + span.Length && i < chars.Length; i++)
            {
                // Line breaks stay, so the text below the blanked ones keeps its distance from the margin.
                if (chars[i] is not ('\n' or '\r'))
                {
                    chars[i] = ' ';
                }
            }
        }

        // The character count is kept. Byte offsets shift where blanked text held multi-byte
        // characters, since each becomes a one-byte space.
        return Encoding.UTF8.GetBytes(chars);
    }

    /// <summary>
    /// Replaces some attributes of several elements in one undoable change: the gesture that stands
    /// for the change in its entirety is one undo. Unknown or identical elements are skipped, and
    /// when nothing would change nothing is recorded.
    /// </summary>
    public EditResult? SetAttributesOf(
        string label,
        IReadOnlyList<(SourcePosition Position, IReadOnlyList<KeyValuePair<string, string>> Values)> changes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(changes);

        var resolved = new List<(AxtElement Element, IReadOnlyList<KeyValuePair<string, string>> Values)>();

        foreach (var (position, values) in changes)
        {
            // A missing attribute and an empty or null value compare equal, so setting one to the
            // other is not a change.
            if (ElementAt(position) is { } element && values.Any(v =>
                (element.GetAttribute(v.Key) ?? string.Empty) != (v.Value ?? string.Empty)))
            {
                resolved.Add((element, values));
            }
        }

        if (resolved.Count == 0)
        {
            return null;
        }

        // The selection anchors on the first requested position, even if that element was skipped.
        var first = ElementAt(changes[0].Position) ?? resolved[0].Element;

        return Apply(label, PositionOf(first), () =>
        {
            foreach (var (element, values) in resolved)
            {
                foreach (var (name, value) in values)
                {
                    // An empty or null value removes the attribute instead of writing it empty.
                    if (string.IsNullOrEmpty(value))
                    {
                        element.RemoveAttribute(name);
                    }
                    else
                    {
                        element.SetAttribute(name, value);
                    }
                }
            }

            return first;
        });
    }
}

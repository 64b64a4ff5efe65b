using System.Globalization;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
///     Editing the text a template holds, and the sections it holds.
/// </summary>
public sealed partial class TemplateEditor
{
    /// <summary>
    ///     The content of a positioned block and the <c>&lt;place&gt;</c> or <c>&lt;float&gt;</c>
    ///     that holds it, if any. A wrapper pairs with its only child, and an element held alone by
    ///     a wrapper pairs with that wrapper, as long as the wrapper sits in an element that
    ///     accepts blocks. A block directly inside such an element stands alone. Anything else
    ///     gives <c>null</c>.
    /// </summary>
    private static (AxtElement Content, AxtElement? Position)? Positioned(AxtElement element)
    {
        // A place or float counts only when it holds exactly one element and sits in an element
        // that accepts blocks. Otherwise it gives null, even if something else could hold it.
        if (element.LocalName is "place" or "float")
        {
            if (element.Elements().ToList() is [{ } held] && element.Parent is AxtElement block &&
                ElementCatalog.AcceptsBlocks(block.LocalName))
            {
                return (held, element);
            }

            return null;
        }

        // The wrapper has to hold this element alone. If it has a second child, falling through
        // means the element is treated as standing alone.
        if (element.Parent is AxtElement { LocalName: "place" or "float" } placed && placed.Elements().Count() == 1 &&
            placed.Parent is AxtElement container && ElementCatalog.AcceptsBlocks(container.LocalName))
        {
            return (element, placed);
        }

        return element.Parent is AxtElement hoisting && ElementCatalog.AcceptsBlocks(hoisting.LocalName) &&
               ElementCatalog.IsBlock(element.LocalName)
            ? (element, null)
            : null;
    }

    /// <summary>
    ///     Replaces the wrapper, or the content when there is none, with a new element called
    ///     <paramref name="name"/> that carries <paramref name="attributes"/> and holds the content.
    ///     An address window moved this way loses its <c>standard</c> attribute.
    /// </summary>
    private AxtElement Rewrap(AxtElement content, AxtElement? wrapper, string name,
        IReadOnlyList<KeyValuePair<string, string>> attributes)
    {
        var replaced = wrapper ?? content;
        var indent = IndentOf(replaced);
        var step = IndentStep(replaced);
        var newline = NewlineOf();
        // Only attribute values are escaped. Names are written as given.
        var opening = "<" + name + string.Concat(attributes.Select(a => " " + a.Key + "=\"" + EscapeAttribute(a.Value) + "\"")) + ">";
        // The content is indented one step below the opening tag using "\n", then the whole
        // element is indented to the replaced element's depth. That outer pass brings in the
        // document's own newline.
        var rewrapped = AxtElement.Parse(
            Reindent(opening + "\n" + step + Reindent(MarkupOf(content), step, "\n") + "\n</" + name + ">", indent, newline),
            Limits);
        // Inserting before removing keeps the new element at the replaced one's place among its
        // siblings.
        replaced.AddBeforeSelf(rewrapped);
        replaced.Remove();
        // Only the first child is checked, which is the content that was wrapped.
        if (rewrapped.Elements().FirstOrDefault() is { LocalName: "address-window" } first)
        {
            first.RemoveAttribute("standard");
        }

        return rewrapped;
    }

    private static void SetOrRemove(AxtElement element, IReadOnlyList<KeyValuePair<string, string>> values)
    {
        foreach (var (name, value) in values)
        {
            // Both null and empty mean the attribute is removed rather than written empty.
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

    private static string EscapeAttribute(string value)
    {
        // The ampersand has to be escaped first. Otherwise the entities added by the later
        // replacements would be escaped again, turning &quot; into &amp;quot;.
        return value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal);
    }

    public static PlacementGeometry GeometryOf(PageBox box, double contentX, double contentY)
    {
        // The result is relative to the content origin. For example, a box at X 120 with contentX
        // 50 gives 70. The width is passed through unchanged.
        return new PlacementGeometry(box.X - contentX, box.Y - contentY, box.Width);
    }

    internal static string Millimetres(double points)
    {
        // Points are converted at 72 per 25.4 mm, so 100 points gives "35.3 mm". The invariant
        // culture keeps the decimal point a dot on every system.
        return (points / Lengths.PointsPerMillimetre).ToString("0.0", CultureInfo.InvariantCulture) + " mm";
    }

    /// <summary>
    ///     Replaces the text of the element at <paramref name="position"/> with
    ///     <paramref name="markup"/>: an element that accepts blocks is emptied and receives the
    ///     new elements as its children, any other element is replaced by them. The element has to
    ///     hold only text or rich text that parses completely.
    /// </summary>
    public EditResult ReplaceText(SourcePosition position, string label, IReadOnlyList<string> markup)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(markup);
        // The edit returns the first new element, so at least one is required.
        if (markup.Count == 0)
        {
            throw new ArgumentException("Nothing to insert.", nameof(markup));
        }

        if (ElementAt(position) is not { } element)
        {
            return null;
        }

        if (!HoldsOnlyText(element))
        {
            // The text is refused when the rich-text parse fails or leaves anything in rich.
            if (RichText.Parse(element, out var rich) is null || rich is not null)
            {
                throw new InvalidOperationException("<" + element.Name + "> holds more than text. Insert next to it instead.");
            }
        }

        var inside = ElementCatalog.AcceptsBlocks(element.LocalName);
        // An element that does not accept blocks is replaced inside its parent, so it must have
        // one.
        if (!inside && element.Parent is not AxtElement)
        {
            throw new InvalidOperationException("The root element cannot be replaced.");
        }

        var unit = inside ? element : (AxtElement)element.Parent!;
        // Children of a container go one indent step deeper than the container itself.
        var indent = inside ? IndentOf(element) + IndentStep(element) : IndentOf(element);
        var newline = NewlineOf();
        // Parsing, naming and the refusal check all happen before Apply. A bad fragment therefore
        // throws before the template changes.
        var elements = markup.Select(m => AxtElement.Parse(Reindent(m, indent, newline), Limits)).ToList();
        // Form field names are made unique against the whole document before anything is inserted.
        FormFields.GiveUniqueNames(Document.Root, elements);

        if (RefusalOf(unit, elements.Select(e => e.Name)) is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }

        return Apply(label, position, () =>
        {
            if (inside)
            {
                // Any existing text is cleared before the new children are appended.
                element.SetText(string.Empty);
                foreach (var inserted in elements)
                {
                    element.AppendChild(inserted);
                }
            }
            else
            {
                // Adding each element before the old one keeps the markup's order.
                foreach (var inserted in elements)
                {
                    element.AddBeforeSelf(inserted);
                }

                element.Remove();
            }

            return elements[0];
        }, () => EngineRefusal(elements));
    }

    /// <summary>
    ///     The sections that belong to the same unit as <paramref name="section"/>, in the order
    ///     the template lists them.
    /// </summary>
    public IReadOnlyList<PageSection> SectionsOfUnit(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        var found = new List<PageSection>();
        found.AddRange(Sections().Where(s => s.Unit == section.Unit));
        return found;
    }

    /// <summary>
    ///     The other sections whose master is the same element as the one
    ///     <paramref name="section"/> names. Empty when that master does not exist, and for a
    ///     fixed-format page that names no master.
    /// </summary>
    public IReadOnlyList<PageSection> SectionsSharingMaster(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        // A fixed-format page without a master, or a master name that resolves to nothing, shares
        // with nobody.
        if (section is { IsFixedPage: true, Master: null } ||
            MasterNamed(section.Master) is not { } master)
        {
            return [];
        }

        var found = new List<PageSection>();
        // Masters are compared as the elements they resolve to, not by name.
        found.AddRange(Sections().Where(s => s != section && s is not { IsFixedPage: true, Master: null } &&
                                             MasterNamed(s.Master) == master));
        return found;
    }

    /// <summary>
    ///     Another page of the same section: a fixed-format page gets another page after its
    ///     unit; a flow section gets a page break, unless its run already ends with one, and an
    ///     empty text element at its end.
    /// </summary>
    public EditResult AddPageToSection(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (section.IsFixedPage)
        {
            return AddPage(section.Unit, ReadSetup(section));
        }

        var last = SectionRun(section).LastOrDefault();
        // An empty run also gets only the text element, because a null last element fails this
        // pattern.
        var fresh = last is { LocalName: not ("page-break" or "blank-page") }
            ? new[] { "<page-break/>", "<text></text>" }
            : new[] { "<text></text>" };
        // The insertion point is found before Apply, while the section is unchanged.
        var end = EndOf(section);
        return Apply("Add a page to the section", section.Break ?? section.Unit, () =>
        {
            var inserted = InsertAt(end, fresh);
            return inserted[^1];
        });
    }

    /// <summary>
    ///     A new section above or below the one shown: another page for a fixed-format page, a
    ///     page break and an empty text element for a flow. A section added after this one, or
    ///     before one that has its own page break, gets a new master copied from this section's.
    /// </summary>
    public EditResult AddSection(PageSection section, bool before)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (section.IsFixedPage)
        {
            return before ? AddPageBefore(section) : AddPage(section.Unit, ReadSetup(section));
        }

        var unit = ElementAt(section.Unit) ?? throw new InvalidOperationException("The section is no longer in the template.");
        var model = MasterNamed(section.Master);
        var newline = NewlineOf();
        var end = EndOf(section);

        // The section's own break is resolved outside the edit so the edit can check it directly.
        var ownBreak = section.Break is { } b ? ElementAt(b) : null;
        return Apply("Add a section", section.Break ?? section.Unit, () =>
        {
            if (!before)
            {
                // after the section: a page break to a new master, then the new text
                var mark = UniqueMasterName();
                NewMaster(mark, model);
                var inserted = InsertAt(end, [$"<page-break master=\"{AttributeEscape(mark)}\"/>", "<text></text>"]);
                return inserted[^1];
            }

            if (ownBreak is { } pageBreak)
            {
                // before a section with its own break: a break to a new master and the new text
                // go in front of that break
                var mark = UniqueMasterName();
                NewMaster(mark, model);
                var indent = IndentOf(pageBreak);
                var inserted = new[] { $"<page-break master=\"{AttributeEscape(mark)}\"/>", "<text></text>" }
                    .Select(m => AxtElement.Parse(Reindent(m, indent, newline), TemplateEditor.Limits))
                    .ToList();
                foreach (var element in inserted)
                {
                    pageBreak.AddBeforeSelf(element);
                }

                return inserted[^1];
            }

            // before the first section of the unit: the new text goes first, followed by a break
            // back to the master the first section used
            var existingMaster = MasterNameForBreak(section.Master);
            var first = unit.Elements().FirstOrDefault();
            var markup = new[] { "<text></text>", $"<page-break master=\"{AttributeEscape(existingMaster)}\"/>" };
            // An empty unit has no first child, so its child indent is used instead.
            var indentFirst = first is not null ? IndentOf(first) : ChildIndent(unit);
            var added = markup
                .Select(m => AxtElement.Parse(Reindent(m, indentFirst, newline), Limits))
                .ToList();
            foreach (var element in added)
            {
                if (first is not null)
                {
                    first.AddBeforeSelf(element);
                }
                else
                {
                    unit.AppendChild(element);
                }
            }

            // This path returns the new text, which comes first here.
            return added[0];
        });
    }

    /// <summary>
    ///     <para>
    ///         Removes the section's run of elements. A fixed-format page, or the only section of
    ///         its unit, removes the whole unit instead.
    ///     </para>
    ///     <para>
    ///         A section with its own page break loses that break and its master. The first
    ///         section of a unit instead removes the next section's break, gives the unit that
    ///         section's master and drops its own.
    ///     </para>
    /// </summary>
    public EditResult DeleteSection(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        var sections = SectionsOfUnit(section);
        // Removing the only section would leave its unit empty, so the whole unit goes.
        if (section.IsFixedPage || sections.Count <= 1)
        {
            return DeleteUnit(section.Unit);
        }

        if (ElementAt(section.Unit) is not { } unit)
        {
            return null;
        }

        var run = SectionRun(section);
        var pageBreak = section.Break is { } b ? ElementAt(b) : null;
        var index = sections.ToList().IndexOf(section);
        // The last section has no next one.
        var next = index + 1 < sections.Count ? sections[index + 1] : null;

        var nextBreak = next?.Break is { } n2 ? ElementAt(n2) : null;
        return Apply("Delete the section", section.Break ?? section.Unit, () =>
        {
            foreach (var element in run)
            {
                element.Remove();
            }

            // A section with its own break is not the first one in its unit.
            if (pageBreak is not null)
            {
                pageBreak.Remove();
                PruneMaster(section.Master);
            }
            else if (nextBreak is not null)
            {
                // the first section: the next one takes its place at the start of the unit
                nextBreak.Remove();
                // The unit now begins with the next section, so it takes that section's master.
                SetOrRemove(unit, "master", next!.Master);
                PruneMaster(section.Master);
            }

            // The first remaining child serves as the result, or the unit when nothing is left.
            return unit.Elements().FirstOrDefault() as AxtNode ?? unit;
        });
    }

    /// <summary>
    ///     Takes the master off the selected section's page break, and its <c>to</c> and
    ///     <c>suppress-master-content</c> unless it turns to a right or left page, so the section
    ///     continues the previous one; the section's master is pruned.
    /// </summary>
    public EditResult JoinWithPreviousSection(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (section.Break is not { } position || ElementAt(position) is not { } pageBreak)
        {
            return null;
        }

        return Apply("Join with the previous section", position, () =>
        {
            pageBreak.RemoveAttribute("master");
            // Turns to a right or left page keep their to and suppress-master-content attributes.
            // Only the master goes.
            if (pageBreak.GetAttribute("to") is not ("right" or "left"))
            {
                pageBreak.RemoveAttribute("to");
                pageBreak.RemoveAttribute("suppress-master-content");
            }

            PruneMaster(section.Master);
            return pageBreak;
        });
    }

    public EditResult DuplicateSection(PageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (section.IsFixedPage)
        {
            return DuplicateUnit(section.Unit);
        }

        if (ElementAt(section.Unit) is not { })
        {
            return null;
        }

        var model = MasterNamed(section.Master);
        var run = SectionRun(section).Select(e =>
        {
            // Copies are reparsed from markup, so the template stays untouched until Apply.
            var copy = AxtElement.Parse(MarkupOf(e), Limits);

            // ids have to stay unique, so the copy carries none
            foreach (var step in copy.Descendants().Prepend(copy).Where(n => n.GetAttribute("id") is not null).ToList())
            {
                step.RemoveAttribute("id");
            }

            return copy;
        }).ToList();

        // the copied form fields get names of their own
        FormFields.GiveUniqueNames(Document.Root, run);

        // The copies are serialised so InsertAt can place them as markup.
        var markup = run.ConvertAll(c => c.ToString());
        var end = EndOf(section);

        return Apply("Duplicate the section", section.Break ?? section.Unit, () =>
        {
            var mark = UniqueMasterName();
            NewMaster(mark, model);
            // The copy follows the section behind a break to a fresh master copied from the
            // original. The break is returned.
            var inserted = InsertAt(end, [$"<page-break master=\"{AttributeEscape(mark)}\"/>", .. markup]);
            return inserted[0];
        });
    }

    /// <summary>
    ///     Whether <paramref name="section"/> can be moved below (<paramref name="after"/>) or
    ///     above <paramref name="target"/>: both have to be different flow sections of the same
    ///     unit, and the move has to change the section's place. Fixed-format pages don't move
    ///     this way.
    /// </summary>
    public bool CanMoveSection(PageSection section, PageSection target, bool after)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(target);
        if (section.IsFixedPage || section.Unit != target.Unit || section == target)
        {
            return false;
        }

        var sections = SectionsOfUnit(section).ToList();
        var from = sections.IndexOf(section);
        var position = sections.IndexOf(target);
        if (from < 0 || position < 0)
        {
            return false;
        }

        // Wanted is the index the section would be placed in front of. Wanted equal to from or
        // from + 1 leaves it in place. For example, in A B C, moving A above B gives 1, which is
        // from + 1, so the move is refused.
        var wanted = after ? position + 1 : position;
        return wanted != from && wanted != from + 1;
    }

    /// <summary>
    ///     Whether the move <see cref="CanMoveSection"/> allows puts another section first in its
    ///     unit, with a different master, where either the old or the new first master has
    ///     first-page content.
    /// </summary>
    public bool MoveChangesFirstPage(PageSection section, PageSection target, bool after)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(target);
        if (!CanMoveSection(section, target, after))
        {
            return false;
        }

        var sections = SectionsOfUnit(section).ToList();
        var wanted = Reordered(sections, sections.IndexOf(section), sections.IndexOf(target), after);
        // If the first section stays the same, the first page cannot change.
        if (wanted[0] == sections[0])
        {
            return false;
        }

        var before = MasterNamed(sections[0].Master);
        var afterMaster = MasterNamed(wanted[0].Master);
        return before != afterMaster &&
               (HasFirstPageContent(before) || HasFirstPageContent(afterMaster));
    }
}

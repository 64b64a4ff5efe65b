using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor
{
    private static (string Attributes, List<string> Dropped) Carry(AxtElement source, string target)
    {
        var keep = new HashSet<string>(
            Registry.Value.Elements
                .Where(d => d.Name == target)
                .SelectMany(d => d.Attributes).Select(a => a.Name),
            StringComparer.Ordinal);
        var result = new System.Text.StringBuilder();
        var dropped = new List<string>();
        foreach (var attribute in source.Attributes)
        {
            // Namespace declarations are neither carried over nor reported as dropped.
            if (attribute.Name.StartsWith("xmlns", StringComparison.Ordinal))
            {
                continue;
            }

            // An attribute is kept only when the target element declares it and it has a value.
            // Every other one is reported as dropped.
            if (keep.Contains(attribute.Name)
                && source.GetAttribute(attribute.Name) is { } value)
            {
                // Escaping keeps quotes, ampersands and angle brackets in the value from breaking
                // the attribute. Each attribute begins with a space, such as ` size="A4"`, so the
                // result can follow an element name directly.
                result.Append(' ').Append(attribute.Name).Append("=\"")
                    .Append(System.Security.SecurityElement.Escape(value)).Append('"');
            }
            else
            {
                dropped.Add(attribute.Name);
            }
        }

        return (result.ToString(), dropped);
    }

    /// <summary>
    /// Makes the selected items one level deeper or shallower. Nested items inside the change move with
    /// their parent, so a list keeps its shape.
    /// </summary>
    public EditResult? ChangeItemLevels(IReadOnlyList<SourcePosition> positions, int step)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var selected = positions.Select(ElementAt).OfType<AxtElement>()
            .Where(e => e.LocalName == "item").Distinct().ToList();
        var order = new Dictionary<AxtElement, int>(ReferenceEqualityComparer.Instance);
        foreach (var (element, _, _) in TreeOrder(Document))
        {
            // TryAdd keeps the first index if the walk yields an element twice, so every element
            // has exactly one position, counting up from 0.
            order.TryAdd(element, order.Count);
        }

        // Items whose ancestor is also selected are left out because they move with that ancestor.
        // Changing both would move the nested item two levels. The rest run in document order, and
        // an item the tree walk did not reach goes last.
        var ordered = selected.Where(item => !Ancestors(item).Any(selected.Contains))
            .OrderBy(item => order.TryGetValue(item, out var position) ? position : int.MaxValue).ToList();
        var label = step >= 0 ? "Indent the items" : "Outdent the items";
        var changed = 0;
        AxtElement? firstChanged = null;
        foreach (var element in ordered)
        {
            var position = PositionOf(element);
            if (RichTextOf(position) is not { } text)
            {
                continue;
            }

            try
            {
                var written = step >= 0 ? Indent(position, text) : Outdent(position, text);
                if (written is null)
                {
                    continue;
                }

                changed++;
                firstChanged ??= written.Selection is { } selection ? ElementAt(selection) : null;
            }
            catch (InvalidOperationException)
            {
                // An item no raw step applies to cannot stop the others.
            }
        }

        if (changed == 0)
        {
            return null;
        }

        // Several items do not mean several pieces of undo text for one gesture.
        for (var previous = 1; previous < changed; previous++)
        {
            JoinLastSteps(label);
        }

        if (changed == 1)
        {
            // With one change no steps are joined, so that single step gets the label here and
            // reads the same as a joined one.
            undo[^1] = undo[^1] with { Label = label };
        }

        // A later edit in the loop can detach the element that changed first, so a position is
        // returned only while it still belongs to a document.
        return new EditResult(label, firstChanged?.Document is { } ? PositionOf(firstChanged) : null);
    }

    private static IEnumerable<AxtElement> Ancestors(AxtElement element)
    {
        // The walk stops at the first parent that is not an element, such as the document itself.
        for (var parent = element.Parent as AxtElement; parent is not null; parent = parent.Parent as AxtElement)
        {
            yield return parent;
        }
    }

    private static string Removed(List<string> dropped)
        => dropped.Count == 0 ? string.Empty : " (removed " + string.Join(", ", dropped) + ")";

    /// <summary>The element that holds an area.</summary>
    public static string AreaElementName(MasterArea area) => area switch
    {
        MasterArea.Header => "header",
        MasterArea.Footer => "footer",
        MasterArea.Background => "background",
        _ => "foreground",
    };

    /// <summary>What the <c>page</c> attribute names for a page set. Null means every page.</summary>
    public static string? PagesValue(MasterPages pages) => pages switch
    {
        MasterPages.First => "first",
        MasterPages.Odd => "odd",
        MasterPages.Even => "even",
        _ => null,
    };

    /// <summary>The master pages of the template.</summary>
    public IReadOnlyList<MasterInfo> Masters()
    {
        if (Document.Root is not { } root)
        {
            return [];
        }

        var declared = root.Elements("master").ToList();
        var defaultMaster = DefaultMaster();
        var users = MasterUsers().ToList();
        var result = new List<MasterInfo>();
        result.AddRange(declared.Select(m => new MasterInfo(
            NameOrNull(m.GetAttribute("name")),
            PositionOf(m),
            users.Count(u => ReferenceEquals(MasterNamed(u), m)
                || (u is null && ReferenceEquals(m, defaultMaster))))));
        return result;
    }

    /// <summary>The master that holds a position.</summary>
    public AxtElement? MasterAround(SourcePosition position)
    {
        for (AxtNode? node = ElementAt(position); node is AxtElement element; node = element.Parent)
        {
            // Only a master directly under the root counts. An element called master deeper in the
            // tree is passed over.
            if (element.LocalName == "master" && element.Parent == Document.Root)
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>The header, footer or layer band a position is in, if any.</summary>
    public AxtElement? AreaAround(SourcePosition position)
    {
        for (AxtNode? node = ElementAt(position); node is AxtElement element; node = element.Parent)
        {
            // Any band whose parent is a master element counts, wherever that master sits.
            if (element.Parent is AxtElement { LocalName: "master" }
                && element.LocalName is "header" or "footer" or "background" or "foreground")
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>Whether a master already has a different first page.</summary>
    public bool HasDifferentFirstPage(string? name)
        => MasterNamed(name) is { } m && m.Elements().Any(e => IsBand(e) && e.GetAttribute("page") == "first");

    /// <summary>Whether a master already has different odd and even pages.</summary>
    public bool HasDifferentOddEven(string? name)
        => MasterNamed(name) is { } m && m.Elements().Any(e => IsBand(e)
            && e.GetAttribute("page") is "odd" or "even");

    /// <summary>The area of a master for one page set, if it has one.</summary>
    public AxtElement? AreaOf(string? name, MasterArea area, MasterPages pages = MasterPages.All)
    {
        if (MasterNamed(name) is not { } master)
        {
            return null;
        }

        var element = AreaElementName(area);
        // Only headers and footers are split by page set, so layers are always looked up as the
        // all-pages band. A null value also matches page="all", which makes both <header> and
        // <header page="all"> the all-pages header.
        var value = area is MasterArea.Header or MasterArea.Footer ? PagesValue(pages) : null;
        return master.Elements(element).FirstOrDefault(
            e => NameOrNull(e.GetAttribute("page")) == value || (value is null && e.GetAttribute("page") == "all"));
    }

    /// <summary>Adds a master page, like the one it copies.</summary>
    public EditResult AddMaster(string? like)
    {
        var model = MasterNamed(like);
        var name = UniqueName("master-");
        return Apply("Add the master page " + name, null, () =>
        {
            var master = NewMaster(name, null);
            // Only size and margin come from the model. Its bands are not copied, and the new
            // master gets an empty header and footer.
            SetOrRemove(master, "size", model?.GetAttribute("size"));
            SetOrRemove(master, "margin", model?.GetAttribute("margin"));
            AddArea(master, MasterArea.Header, MasterPages.All, null);
            AddArea(master, MasterArea.Footer, MasterPages.All, null);
            return master;
        });
    }

    /// <summary>Copies a master page.</summary>
    public EditResult? DuplicateMaster(string? name)
    {
        if (MasterNamed(name) is not { } model)
        {
            return null;
        }

        // Copying "cover" gives a unique name that starts with "cover-copy-". The unnamed master
        // starts with "default-copy-".
        var copy = UniqueName((name ?? "default") + "-copy-");
        return Apply("Duplicate the master page " + (name ?? "Default"), PositionOf(model), () => NewMaster(copy, model));
    }

    /// <summary>Renames a master page, and every section that uses it.</summary>
    /// <exception cref="InvalidOperationException">The name is not a valid one, or is already taken.</exception>
    public EditResult? RenameMaster(string? name, string newName)
    {
        ArgumentNullException.ThrowIfNull(newName);
        newName = newName.Trim();
        // The name is trimmed before the comparison, so the same name with spaces around it does
        // nothing. An unchanged name returns null without being validated.
        if (MasterNamed(name) is not { } master || newName == name)
        {
            return null;
        }

        if (!MasterNamePattern().IsMatch(newName))
        {
            throw new InvalidOperationException("A master name starts with a letter and has only letters, digits, '-', '_' and '.', such as 'cover'.");
        }

        if (MasterNames().Contains(newName, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("Another master page is called '" + newName + "' already. Choose another name.");
        }

        // Taken before the edit runs, since the master is renamed inside it.
        var wasDefault = ReferenceEquals(master, DefaultMaster());
        return Apply("Rename the master page to " + newName, PositionOf(master), () =>
        {
            foreach (var reference in MasterReferences())
            {
                var refers = NameOrNull(reference.GetAttribute("master"));
                // Flow and merge elements without a master attribute relied on this unnamed master
                // as the default, so they get the new name explicitly and keep using it.
                if (refers == name
                    || (refers is null && wasDefault && name is null && reference.LocalName is "flow" or "merge"))
                {
                    reference.SetAttribute("master", newName);
                }
            }

            master.SetAttribute("name", newName);
            return master;
        });
    }

    /// <summary>
    /// Deletes a master page. Every section that used it uses the default one instead — the name cannot
    /// be left pointing at nothing, because the template would stop being valid.
    /// </summary>
    public EditResult? DeleteMaster(string? name)
    {
        if (MasterNamed(name) is not { } master)
        {
            return null;
        }

        // References name a master, so deleting the unnamed one rewrites no section.
        var users = name is null
            ? []
            : MasterReferences().Where(u => u.GetAttribute("master") == name).ToList();
        var label = "Delete the master page " + (name ?? "Default")
            + (users.Count == 0 ? string.Empty : users.Count == 1 ? " (1 section now uses the default master)"
                : " (" + users.Count + " sections now use the default master)");
        return Apply(label, PositionOf(master), () =>
        {
            foreach (var user in users)
            {
                user.RemoveAttribute("master");
            }

            // The neighbour is looked up before Remove detaches the master. It is null when the
            // master stands alone.
            var near = Sibling(master, true) ?? Sibling(master, false);
            master.Remove();
            return near;
        });
    }

    /// <summary>Creates the area of a master page if it has none yet, and says where it is.</summary>
    public (SourcePosition Position, EditResult? Result) EnsureArea(
        string? name, MasterArea area, MasterPages pages = MasterPages.All)
    {
        if (AreaOf(name, area, pages) is { } existing)
        {
            return (PositionOf(existing), null);
        }

        var label = "Add " + AreaWords(area, pages) + " to the master page " + (name ?? "Default");
        // An unknown master name creates that master first, so the area always has somewhere to
        // go.
        var result = Apply(label, null, () => AddArea(MasterNamed(name) ?? NewMaster(name, null), area, pages));
        return (result.Selection.GetValueOrDefault(), result);
    }

    /// <summary>Puts text where a layer band is, creating the band first when the layer is empty.</summary>
    /// <remarks>
    /// One step, one undo, the text in the band and the band selected.
    /// </remarks>
    public EditResult? InsertInArea(string? name, MasterArea area, IReadOnlyList<string>? markup, string label)
    {
        ArgumentNullException.ThrowIfNull(markup);
        // Once odd and even pages differ there is no all-pages header or footer, so the text goes
        // into the odd band.
        MasterPages pages = area is MasterArea.Header or MasterArea.Footer && HasDifferentOddEven(name)
            ? MasterPages.Odd : MasterPages.All;
        if (AreaOf(name, area, pages) is { } band)
        {
            return Insert(label, markup, PositionOf(band), DropPlacement.Inside);
        }

        AxtElement? first = null;
        return Apply(label, null, () =>
        {
            var target = AddArea(MasterNamed(name) ?? NewMaster(name, null), area, pages, markup);
            first = target.Elements().FirstOrDefault();
            // The first inserted element is selected, or the band itself when the markup added no
            // element.
            return first ?? target;
        });
    }

    /// <summary>Starts a master page's first page on its own pages, or puts the same pages back.</summary>
    public EditResult? SetDifferentFirstPage(string? name, bool on)
    {
        // Null means the master does not exist or is already in the requested state.
        if (MasterNamed(name) is not { } master || HasDifferentFirstPage(name) == on)
        {
            return null;
        }

        var label = (on ? "Use a different first page in the master page " : "Use the same first page in the master page ")
            + (name ?? "Default");
        return Apply(label, PositionOf(master), () =>
        {
            if (!on)
            {
                // ToList lets bands be removed while looping.
                foreach (var band in master.Elements().Where(e => IsBand(e) && e.GetAttribute("page") == "first").ToList())
                {
                    band.Remove();
                }

                return master; // Nothing left to select once the bands are gone; the master is.
            }

            var header = AddArea(master, MasterArea.Header, MasterPages.First);
            AddArea(master, MasterArea.Footer, MasterPages.First);
            return header;
        });
    }

    /// <summary>
    /// Uses different bands on the odd and the even pages of a master, or puts the same bands back.
    /// </summary>
    /// <remarks>
    /// Turning it on copies a header and a footer straight away, so the odd and the even pages each have
    /// a band to change.
    /// </remarks>
    public EditResult? SetDifferentOddEven(string? name, bool on)
    {
        if (MasterNamed(name) is not { } master || HasDifferentOddEven(name) == on)
        {
            return null;
        }

        var label = (on ? "Use different odd and even pages in the master page "
            : "Use the same odd and even pages in the master page ") + (name ?? "Default");
        var newline = NewlineOf();
        return Apply(label, PositionOf(master), () =>
        {
            // The list is taken before any band is added, so bands created below are not walked.
            var bands = master.Elements().Where(IsBand).ToList();
            if (!on)
            {
                // Turning it off removes the even bands and makes the odd ones apply to every
                // page. Bands for the first page are left as they are.
                foreach (var band in bands)
                {
                    switch (band.GetAttribute("page"))
                    {
                        case "even":
                            band.Remove();
                            break;
                        case "odd":
                            band.RemoveAttribute("page");
                            break;
                    }
                }

                return master;
            }

            AxtElement? shown = null;
            foreach (var area in new[] { MasterArea.Header, MasterArea.Footer })
            {
                var local = AreaElementName(area);
                // Only a band for all pages turns into the odd one. Without such a band an empty
                // odd band is created, so header and footer always end up as an odd and even pair.
                var band = bands.FirstOrDefault(b => b.LocalName == local
                    && NameOrNull(b.GetAttribute("page")) is null or "all");
                if (band is null)
                {
                    band = AddArea(master, area, MasterPages.Odd);
                }
                else
                {
                    band.SetAttribute("page", "odd");
                }

                shown ??= band;
                // The even copy is built from the odd band's markup, dedented and reindented to
                // the band's own indent, so it lines up when placed straight after that band.
                var copy = AxtElement.Parse(Reindent(Dedent(MarkupOf(band), IndentOf(band)), IndentOf(band), newline), Limits);
                copy.SetAttribute("page", "even");
                // Ids are stripped from the copy and everything in it so that no id appears twice.
                // ToList lets the loop remove attributes while walking.
                foreach (var inner in copy.Descendants().Prepend(copy).Where(e => e.GetAttribute("id") is not null).ToList())
                {
                    inner.RemoveAttribute("id");
                }

                band.AddAfterSelf(copy);
            }

            // The first pass of the loop always sets shown, so the header band is selected.
            return shown!;
        });
    }

    /// <summary>Names the area of a page set, in a sentence that reads after “Add”.</summary>
    public static string AreaWords(MasterArea area, MasterPages pages = MasterPages.All)
    {
        var words = area switch
        {
            MasterArea.Header => "a header",
            MasterArea.Footer => "a footer",
            MasterArea.Background => "a background layer",
            _ => "a foreground layer",
        };
        return area is MasterArea.Header or MasterArea.Footer
            ? pages switch
            {
                MasterPages.First => words + " for the first page",
                MasterPages.Odd => words + " for the odd pages",
                MasterPages.Even => words + " for the even pages",
                _ => words,
            }
            : words;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

public sealed partial class TemplateEditor
{
    /// <summary>
    /// Sets the content of a section in the given number of columns, or takes its columns away.
    /// </summary>
    /// <param name="run">The section's own children, in document order.</param>
    /// <param name="unit">A page, a flow or a merge, not null.</param>
    /// <param name="count">The number of columns; one or fewer takes the columns away.</param>
    /// <param name="gap">Empty, or kept as written.</param>
    /// <exception cref="InvalidOperationException">The content of the section cannot stand in columns.</exception>
    private void SetColumnsNow(List<AxtElement> run, AxtElement unit, int count, string gap)
    {
        var first = run.Count == 1 && run[0].LocalName == "columns" ? run[0] : null;
        if (first is not null)
        {
            if (count <= 1)
            {
                // Back to a single column is the same document as no columns at all.
                UnwrapNow(first);
                return;
            }

            first.SetAttribute("count", count.ToString(CultureInfo.InvariantCulture));
            SetOrRemove(first, "gap", NameOrNull(gap));
            return;
        }

        if (count <= 1)
        {
            return;
        }

        if (run.Count == 0)
        {
            throw new InvalidOperationException("The section has no content to set in columns yet. Write something first.");
        }

        if (!ElementCatalog.CanContain(unit.LocalName, "columns", false) || run.Any(e => !ElementCatalog.CanContain("columns", e.LocalName, e.Prefix is { Length: > 0 })))
        {
            throw new InvalidOperationException("The content of this section cannot stand in columns.");
        }

        var firstChild = run[0];
        var last = run[run.Count - 1];
        var text = Document.ToString();
        // The span runs from the start of the first child to the end of the last and takes in
        // everything between them. For example, a first child at 100 and a last child at 180 with
        // length 20 give 100 characters, from 100 to 200.
        var markup = text.Substring(firstChild.Span.Start, last.Span.Start + last.Span.Length - firstChild.Span.Start);
        var indent = IndentOf(firstChild);
        var step = IndentStep(firstChild);
        var newline = NewlineOf();
        var opening = "<columns count=\"" + count.ToString(CultureInfo.InvariantCulture) + "\""
            + (gap.Length > 0 ? " gap=\"" + SecurityElement.Escape(gap) + "\"" : string.Empty) + ">";
        // The run is dedented from its own indent, pushed in by one step inside the wrapper, and
        // then moved as a whole to the section's indent. It is built with "\n" and only takes the
        // document's newline at the end.
        var wrapper = AxtElement.Parse(Reindent(opening + "\n" + step + Reindent(Dedent(markup, indent), step, "\n") + "\n</columns>", indent, newline), Limits);

        var removed = new List<AxtNode>();
        // Elements and comments after the first, up to and including the last, are gathered first
        // and removed afterwards, because removing them during the walk would break NextSibling.
        // When the run has one element the loop never starts. Text between them is not collected.
        for (var n = ReferenceEquals(firstChild, last) ? null : firstChild.NextSibling; n is not null; n = n.NextSibling)
        {
            if (n is AxtElement or AxtComment)
            {
                removed.Add(n);
            }

            if (ReferenceEquals(n, last))
            {
                break;
            }
        }

        foreach (var n in removed)
        {
            n.Remove();
        }

        // The wrapper goes in before the first child, and only then is the first child removed, so
        // the wrapper takes its place and keeps the whitespace that led up to it.
        firstChild.AddBeforeSelf(wrapper);
        firstChild.Remove();
    }

    /// <summary>Lifts the children of an element to its position and removes it.</summary>
    /// <param name="element">The element to take away, not null.</param>
    /// <returns>The first element lifted, or null when there was none.</returns>
    private AxtElement? UnwrapNow(AxtElement element)
    {
        var indent = IndentOf(element);
        var newline = NewlineOf();
        // Only elements and comments are lifted. Whitespace text inside the element goes away with
        // it.
        var children = element.Nodes.Where(n => n is AxtElement or AxtComment).ToList();
        var relocated = children
            .Select(n => n as AxtElement is { } child ? AxtElement.Parse(Reindent(MarkupOf(child), indent, newline), Limits) : null)
            .ToList();

        AxtElement? first = null;
        for (var i = 0; i < children.Count; i++)
        {
            if (relocated[i] is { } moved)
            {
                // A comment is taken as it is, with its lines and its frame. An element is rewritten:
                // the original's leading trivia, up to the line it stands on, is left behind, and the
                // new end tag carries the indentation of its final position.
                element.AddBeforeSelf(moved);
                first ??= moved;
            }
            else
            {
                var node = children[i];
                node.Remove();

                // The comment is followed by a newline and the element's indent, so whatever comes
                // after it starts on a line of its own. It must leave the element before it is
                // inserted again.
                element.AddBeforeSelf(new AxtText(newline + indent));
                // The comment is placed before the text node just added, giving the order comment,
                // break, element.
                element.PreviousSibling!.AddBeforeSelf(node);
            }
        }

        element.Remove();
        return first;
    }

    /// <summary>Creates a master in the document's configuration region, copying the measurements of a first one.</summary>
    /// <param name="name">A name, empty for the default master. Written as it is.</param>
    /// <param name="model">The master to copy, or null for a bare master.</param>
    /// <returns>The master, not null.</returns>
    /// <exception cref="InvalidOperationException">The document has no root element.</exception>
    private AxtElement NewMaster(string name, AxtElement? model)
    {
        var root = Document.Root ?? throw new InvalidOperationException("The template has no root element.");
        var newline = NewlineOf();

        // A master reads from the configuration region, which precedes its content. Right
        // after the last master when there is one, and ahead of the content otherwise.
        var lastMaster = root.Elements("master").LastOrDefault();
        var anchor = lastMaster ?? root.Elements().FirstOrDefault(e => IsUnitName(e.LocalName));
        // With no master and no content there is nothing to measure against, so the root's child
        // indent is used.
        var indent = anchor is not null ? IndentOf(anchor) : ChildIndent(root);

        var created = model is not null ? AxtElement.Parse(Reindent(MarkupOf(model), indent, newline), Limits) : AxtElement.Parse("<master/>", Limits);
        // An empty name removes the attribute, which makes the master unnamed, and an unnamed
        // master is the one DefaultMaster prefers.
        SetOrRemove(created, "name", name);
        // The list is taken before ids are removed, so the tree is not changed while it is being
        // walked. Prepend includes the copied master itself.
        foreach (var e in created.Descendants().Prepend(created).Where(e => e.GetAttribute("id") is not null).ToList())
        {
            // The copy must not repeat the ids of its model.
            e.RemoveAttribute("id");
        }

        if (lastMaster is not null)
        {
            // Masters stay together, and the new one is last among them.
            lastMaster.AddAfterSelf(created);
        }
        else if (anchor is not null)
        {
            anchor.AddBeforeSelf(created);
        }
        else
        {
            root.AppendChild(created);
        }

        return created;
    }

    /// <summary>Chooses a name for a new master which the document does not already use.</summary>
    /// <returns>A name.</returns>
    private string UniqueMasterName()
    {
        var used = new HashSet<string>(MasterNames(), StringComparer.Ordinal);
        // The loop ends because the set of used names is finite. Numbering starts at 2, so with
        // section-2 and section-3 in use, the result is section-4. Names are compared ordinally,
        // so a name that differs only in case counts as free.
        for (var number = 2; ; number++)
        {
            var name = "section-" + number.ToString(CultureInfo.InvariantCulture);
            if (!used.Contains(name))
            {
                return name;
            }
        }
    }

    private static void SetPageAttributes(AxtElement element, SectionSetup setup)
    {
        SetOrRemove(element, "size", NameOrNull(setup.SizeValue));
        var margin = setup.Margin;
        SetOrRemove(element, "margin", NameOrNull(margin));
        // The side attributes are removed even when the margin itself is blank.
        foreach (var side in new[] { "margin-top", "margin-right", "margin-bottom", "margin-left" })
        {
            // Four values and one value set the same margins; the engine reads them as one override.
            element.RemoveAttribute(side);
        }
    }

    /// <summary>The first mistake the current text would have which the old text did not have.</summary>
    /// <param name="before">The text the document still has an undo entry for.</param>
    /// <returns>The message of the new mistake, or null when the current text fails no worse.</returns>
    private string? EngineProblem(byte[] before)
    {
        // The engine is the judge and its messages are not compared by position: positions
        // shift on every keystroke.
        HashSet<string> Errors(string text)
        {
            try
            {
                return new TemplateEngine(new TemplateOptions()).Parse(text, "edit.axt").Diagnostics
                    .Where(d => d.Severity == TemplateSeverity.Error).Select(d => d.Message)
                    .ToHashSet(StringComparer.Ordinal);
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or FormatException)
            {
                return new HashSet<string>();
            }
        }

        // A parse that throws counts as having no errors. If the old text throws, every error in
        // the current text is new; if the current text throws, nothing is reported.
        var old = Errors(TemplatePreview.Decode(before));
        // A message already present before is not reported again, even if it now occurs in another
        // place.
        return Errors(Document.ToString()).FirstOrDefault(e => !old.Contains(e));
    }

    /// <summary>Folds the entry just pushed into the one before it.</summary>
    /// <param name="label">The label of the merged entry.</param>
    private void MergeLast(string label)
    {
        // With fewer than two entries there is nothing to fold.
        if (undo.Count < 2)
        {
            return;
        }

        var first = undo[undo.Count - 2];
        var second = undo[undo.Count - 1];
        undo.RemoveRange(undo.Count - 2, 2);
        // The merged entry restores the state from before both edits and redoes to the state after
        // both.
        undo.Add(new UndoEntry(label, first.Before, second.After, first.SelectionBefore, second.SelectionAfter));
    }

    /// <summary>Renames the last undo entry and the result that reports it.</summary>
    /// <param name="result">What the keystroke will report as having happened, or null when it did not.</param>
    /// <param name="label">The name it should count under.</param>
    /// <returns>The result, with the new name when there is one to report.</returns>
    private EditResult? Relabel(EditResult? result, string label)
    {
        if (result is null || undo.Count == 0)
        {
            return result;
        }

        // The entry and the result get the same label, so the undo list and the report agree.
        undo[undo.Count - 1] = undo[undo.Count - 1] with { Label = label };
        return result with { Label = label };
    }

    /// <summary>Sets an attribute, or removes it when the value is null or empty.</summary>
    private static void SetOrRemove(AxtElement element, string name, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            element.RemoveAttribute(name);
            return;
        }

        // An equal value is left as it is.
        if (element.GetAttribute(name) != value)
        {
            element.SetAttribute(name, value);
        }
    }

    /// <summary>
    /// A blank or whitespace-only value becomes null, so SetOrRemove removes the attribute instead
    /// of writing spaces.
    /// </summary>
    private static string? NameOrNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static bool IsUnitName(string name) => name is "page" or "flow" or "merge";

    /// <summary>
    /// Only direct children of the root count as units.
    /// </summary>
    private bool IsUnit(AxtElement element) => IsUnitName(element.LocalName) && ReferenceEquals(element.Parent, Document.Root);

    private static bool IsSectionBreak(AxtElement element) =>
        element.LocalName == "page-break" && !string.IsNullOrEmpty(element.GetAttribute("master"));

    private static PageSectionKind KindOf(AxtElement unit) => unit.LocalName switch
    {
        "page" => PageSectionKind.Page,
        "merge" => PageSectionKind.Merge,
        _ => PageSectionKind.Flow,
    };

    /// <summary>The document's default master, or its first unnamed master, or its first master, or none.</summary>
    /// <returns>The master whose measurements a new <c>page</c> starts from, or null.</returns>
    public AxtElement? DefaultMaster()
    {
        var masters = Document.Root?.Elements("master").ToList() ?? [];
        // A named master is used only when every master has a name.
        return masters.FirstOrDefault(m => string.IsNullOrEmpty(m.GetAttribute("name"))) ?? masters.FirstOrDefault();
    }

    /// <summary>Reads the document's default master.</summary>
    /// <returns>The page setup, or null for a document without a master.</returns>
    public PageSetup? ReadPageSetup()
    {
        var master = DefaultMaster();
        if (master is null)
        {
            return null;
        }

        // The first word is the size. Landscape is any later word equal to "landscape", ignoring
        // case, so "A4 landscape" reads as A4 and true. A missing size gives an empty size and
        // false.
        var size = (master.GetAttribute("size") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new PageSetup(
            size.Length == 0 ? string.Empty : size[0],
            size.Skip(1).Any(p => string.Equals(p, "landscape", StringComparison.OrdinalIgnoreCase)),
            master.GetAttribute("margin") ?? string.Empty);
    }

    /// <summary>Writes the page size and orientation to the document's default master.</summary>
    /// <param name="size">One of the names the engine recognises.</param>
    /// <param name="landscape">Whether the pages are broader than they are tall.</param>
    /// <returns>What the edit amounted to, or null for a document without a master.</returns>
    public EditResult? SetPageSize(string size, bool landscape)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(size);
        var master = DefaultMaster();
        // The value is written in the same form ReadPageSetup reads, size first and then
        // "landscape".
        return master is null ? null : SetAttributes(PositionOf(master), landscape ? "Set the page size to " + size + " landscape" : "Set the page size to " + size, [new KeyValuePair<string, string?>("size", landscape ? size + " landscape" : size)]);
    }

    /// <summary>Writes the page margins to the document's default master, replacing the margins of single sides.</summary>
    /// <param name="margin">One to four measurements, not empty.</param>
    /// <returns>What the edit amounted to, or null for a document without a master.</returns>
    public EditResult? SetPageMargins(string margin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(margin);
        var master = DefaultMaster();
        return master is null ? null : SetAttributes(PositionOf(master), "Set the page margins to " + margin,
        [
            // The margin replaces the four side attributes as well, so that the document does not
            // say two things at once.
            new("margin", margin),
            new("margin-top", null),
            new("margin-right", null),
            new("margin-bottom", null),
            new("margin-left", null),
        ]);
    }

    /// <summary>
    /// Replaces the content of an element and sets or removes its attributes, as one undo entry.
    /// A null or empty value removes the attribute.
    /// </summary>
    /// <returns>The result, or null when the element is not writable.</returns>
    public WritingResult? WriteWithAttributes(SourcePosition position, RichText content, string label,
        IReadOnlyList<KeyValuePair<string, string?>> values, int caret)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(values);

        var element = ElementAt(position);
        // The root has no element parent, so it is never written.
        if (element is not { Parent: AxtElement } || !IsWritable(element))
        {
            return null;
        }

        var written = Apply(label, position, () =>
        {
            WriteInline(element, content);
            foreach (var (name, value) in values)
            {
                if (string.IsNullOrEmpty(value))
                {
                    element.RemoveAttribute(name);
                }
                else
                {
                    element.SetAttribute(name, value);
                }
            }

            return element;
        });
        return new WritingResult(written.Label, written.Selection, caret);
    }

    /// <summary>Every class the selection uses, each with its definition, classes it is built on included.</summary>
    /// <param name="positions">The selected elements.</param>
    /// <returns>The styles, in document order; empty when the selection uses none.</returns>
    public IReadOnlyList<CopiedStyle> StylesUsedBy(IReadOnlyList<SourcePosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var model = ClassModel.Read(Document);
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in positions.Select(ElementAt).OfType<AxtElement>().SelectMany(SelfAndDescendants))
        {
            // Tokens the document does not define are skipped. Each class brings its ancestors, so
            // the copy can be rebuilt elsewhere.
            foreach (var name in ClassTokens(element).Where(model.Classes.ContainsKey))
            {
                wanted.Add(name);
                wanted.UnionWith(model.Ancestors(name));
            }
        }

        // Each class appears once, in the model's order. Its own settings are copied into a new
        // dictionary.
        return [.. model.Order.Where(wanted.Contains).Select(n => model.Classes[n]).Select(c =>
            new CopiedStyle(c.Name, c.BasedOn, new Dictionary<StyleProperty, string>(c.Own)))];
    }

    /// <summary>The pictures a selection refers to by a folder-relative <c>src</c>, each once, in document order.</summary>
    /// <param name="positions">The selected elements.</param>
    /// <returns>The file names, not null; empty when the selection refers to no picture.</returns>
    public IReadOnlyList<string> PicturesUsedBy(IReadOnlyList<SourcePosition> positions)
    {
        // Absolute sources travel as they are. A duplicate name is one file and one reference
        // however many controls refer to it.
        ArgumentNullException.ThrowIfNull(positions);
        return [.. positions.Select(ElementAt).OfType<AxtElement>().SelectMany(SelfAndDescendants).Select(e => e.GetAttribute("src")).OfType<string>().Where(IsRelativePicture).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Inserts markup like <see cref="Insert"/>, adding the classes it relies on which the document
    /// does not define.
    /// </summary>
    /// <param name="label">The label of the entry.</param>
    /// <param name="markup">Markup fragments, in document order.</param>
    /// <param name="target">Where to put them, or null when none is known.</param>
    /// <param name="placement">Where relative to <paramref name="target"/> to put them.</param>
    /// <param name="styles">The clipboard's classes, base-first.</param>
    /// <returns>What the edit amounted to, the classes added, and the classes which reached one under another name.</returns>
    public PasteResult InsertWithStyles(string label, IReadOnlyList<string> markup, SourcePosition? target,
        DropPlacement placement, IReadOnlyList<CopiedStyle> styles)
    {
        ArgumentNullException.ThrowIfNull(markup);
        ArgumentNullException.ThrowIfNull(styles);
        var current = ReadStyles();
        var model = ClassModel.Read(Document);
        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
        var toAdd = new List<CopiedStyle>();
        foreach (var style in styles)
        {
            // An ancestor which was renamed here is found here under its new name, and every
            // relation written below has to name the one this document now knows it by.
            var basedOn = style.BasedOn is not null && renamed.TryGetValue(style.BasedOn, out var mapped) ? mapped : style.BasedOn;
            var fixedStyle = style with { BasedOn = basedOn };
            if (model.Classes.TryGetValue(style.Name, out var existing) && Same(existing, fixedStyle))
            {
                // Already here with the same definition.
                continue;
            }

            var name = style.Name;
            // A name is replaced when the document defines it differently or uses it in some other
            // way.
            if (model.Classes.ContainsKey(name) || !IsFreeName(current, name))
            {
                // An equal class under another name is reused.
                var existingName = EqualRenamed(model, style.Name, fixedStyle);
                if (existingName is not null)
                {
                    renamed[style.Name] = existingName;
                    continue;
                }

                // The classes about to be added are passed in as well, so two renamed classes
                // cannot end up with the same name.
                name = FreeName(current, model, toAdd, style.Name);
                renamed[style.Name] = name;
            }

            toAdd.Add(fixedStyle with { Name = name });
        }

        var rewritten = renamed.Count == 0 ? markup : [.. markup.Select(m => RenameClasses(m, renamed))];
        // When there are no classes to add, the paste is a plain insertion, with the renamed
        // classes still reported.
        if (toAdd.Count == 0)
        {
            return new PasteResult(Insert(label, rewritten, target, placement), [], renamed);
        }

        // The same rules an insertion is held to, judged where the fragments would land.
        var anchor = target is { } t ? ElementAt(t) : null;
        if (anchor is null)
        {
            anchor = DefaultContainer() ?? throw new InvalidOperationException("The template has no root element to insert into.");
            placement = DropPlacement.Inside;
        }

        // Before and After need an element parent. Next to the root, the fragments go inside it
        // instead.
        if (placement != DropPlacement.Inside && anchor.Parent is not AxtElement)
        {
            placement = DropPlacement.Inside;
        }

        var indent = placement == DropPlacement.Inside ? ChildIndent(anchor) : IndentOf(anchor);
        var newline = NewlineOf();
        var elements = rewritten.Select(m => AxtElement.Parse(Reindent(m, indent, newline), Limits)).ToList();
        // The rules are judged against the element that would receive the fragments.
        var refusal = RefusalOf(placement == DropPlacement.Inside ? anchor : (AxtElement)anchor.Parent!, elements.Select(e => e.Name));
        if (refusal is not null)
        {
            throw new InvalidOperationException(refusal);
        }

        // The classes and the markup are one entry, so that undoing the paste leaves no
        // class behind.
        var result = Apply(label, target, () =>
        {
            var writer = new StyleWriter(this, current);
            var working = writer.Current.Clone();
            foreach (var style in toAdd)
            {
                // A class takes the origin of its base, including a base added earlier in this
                // loop. Without a base, it goes into settings in the XML form and inline
                // otherwise.
                var origin = style.BasedOn is { } basedOn && working.Classes.TryGetValue(basedOn, out var base_)
                    ? base_.Origin
                    : current.Form == StyleForm.Xml ? StyleOrigin.Xml : StyleOrigin.Css;
                working.Add(new ClassDefinition(style.Name, style.BasedOn, origin, new Dictionary<StyleProperty, string>(style.Settings), null));
            }

            // The classes are committed before the markup goes in, inside the same entry.
            writer.Sync(working);
            writer.Commit();
            AxtElement? at = anchor;
            foreach (var element in elements)
            {
                switch (placement)
                {
                    // Each fragment goes in directly before the anchor, so the fragments keep
                    // their order.
                    case DropPlacement.Before:
                        anchor.AddBeforeSelf(element);
                        break;
                    case DropPlacement.Inside:
                        anchor.AppendChild(element);
                        break;
                    // The last fragment inserted becomes the new anchor. For example, A and B
                    // after X give X, A, B.
                    default:
                        at!.AddAfterSelf(element);
                        at = element;
                        break;
                }
            }

            return elements[0];
        }, () => EngineRefusal(elements));
        return new PasteResult(result, [.. toAdd.Select(s => s.Name)], renamed);
    }
}

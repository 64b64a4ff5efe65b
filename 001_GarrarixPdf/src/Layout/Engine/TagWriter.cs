using System.Buffers;
using System.Buffers.Text;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Builds the document's structure tree while painting.</summary>
internal sealed class TagWriter : IObjectWriter
{
    // Marked content per page, in mcid order; every kid carries its page.
    private readonly List<List<StructNode>> _pages = new();
    private int _page = -1;
    private IReadOnlyList<PdfReference> _pageReferences = Array.Empty<PdfReference>();
    private PdfReference _namespace;
    private PdfReference _namespace17; // only when a PDF 1.7 element is written
    internal const string Pdf2Namespace = "http://iso.org/pdf2/ssn";
    internal const string Pdf17Namespace = "http://iso.org/pdf/ssn";
    private PdfReference _rootReference;
    private readonly List<(PdfReference Reference, StructNode Element)> _annotations = new();
    private readonly List<FormContent> _forms = new();
    private FormContent _form;
    public int FirstForm { get; private set; } = int.MaxValue; // lowest object number of a form XObject that holds tagged content
    // Imported copies hang under a Part; their dictionaries get /P once the Part is numbered.
    private readonly List<(PdfDictionary Copy, StructNode Part)> _importedTops = new();
    private readonly Dictionary<int, PdfArray> _importedPages = new();
    private readonly List<(PdfObject Value, PdfDictionary Owner, PdfName Key)> _importedEntries = new();
    private readonly List<PdfReference> _importedNamespaces = new();
    private readonly Dictionary<string, PdfReference> _importedNamespacesByUri = new(StringComparer.Ordinal);
    /// <summary>Every element's id, so IDTree can be written once the elements exist.</summary>
    private readonly Dictionary<string, PdfReference> _ids = new(StringComparer.Ordinal);
    private const int MaxKidLength = 88;
    public TagWriter(StructNode root)
    {
        Root = root;
        RoleMap = new PdfDictionary();
        ClassMap = new PdfDictionary();
    }

    /// <summary>How deeply the current paint is nested inside a marked sequence; above zero, items are drawn without marks of their own.</summary>
    public int Depth { get; set; }
    public StructNode Root { get; }

    // Written into the tree root when not empty.
    public PdfDictionary RoleMap { get; }
    public PdfDictionary ClassMap { get; }
    public StructNode BeginImport(object key, string lang)
    {
        var part = Root.Add(key, "Part");
        part.Lang = lang;
        Mark(part);
        return part;
    }
    public void AddImported(StructNode part, PdfReference element, PdfDictionary dictionary)
    {
        part.AddKid(StructKid.Foreign(element));
        _importedTops.Add((dictionary, part));
    }
    public void AddImportedPage(int page, PdfArray elements) => _importedPages[page] = elements;
    /// <summary>An imported value that needs its own parent tree key; the owner's key is set to that number when the tree is written.</summary>
    public void AddImportedEntry(PdfObject value, PdfDictionary owner, PdfName key) => _importedEntries.Add((value, owner, key));
    /// <summary>
    /// The PDF 2.0 and 1.7 namespaces each get one number, reserved on first request. Any other URI
    /// is looked up among the imported namespaces only when plain, and gives null otherwise.
    /// </summary>
    public PdfReference Namespace(ObjectTable table, string? uri, bool plain)
        => uri switch
        {
            Pdf2Namespace => _namespace ??= table.Reserve(),
            Pdf17Namespace => _namespace17 ??= table.Reserve(),
            { } when plain => _importedNamespacesByUri.GetValueOrDefault(uri!),
            _ => null,
        };
    public void AddNamespace(PdfReference ns, string? uri, bool plain)
    {
        // The first namespace registered for a URI wins. The list keeps each reference once.
        if (uri is not null && plain) _importedNamespacesByUri.TryAdd(uri, ns);
        if (!_importedNamespaces.Contains(ns)) _importedNamespaces.Add(ns);
    }
    public bool HasId(string id) => _ids.ContainsKey(id);
    /// <summary>
    /// The first element given an id keeps it.
    /// </summary>
    public void AddId(string id, PdfReference element) => _ids.TryAdd(id, element);

    /// <summary>
    /// Returns the annotation's parent tree key. With 3 pages and this as the second annotation,
    /// the key is 3 + 2 - 1 = 4.
    /// </summary>
    public int AddImportedAnnotation(PdfReference annotation, int page, string role, StructNode? parent = null)
    {
        var element = (parent ?? Root).Child(annotation, role);
        Mark(element);
        element.HasAnnotation = true;
        element.AddKid(StructKid.Object(page, annotation));
        _annotations.Add((annotation, element));
        // Parent keys are the pages first, then the annotations in the order they were added.
        return _pages.Count + _annotations.Count - 1;
    }
    public FormContent BeginForm(PdfReference stream)
    {
        // Inside a marked sequence the form's marks are not tagged on their own.
        if (Depth > 0) return null;
        // Forms can nest. The outer form is kept here and EndForm restores it.
        var form = new FormContent(stream, _page, _form);
        _form = form;
        return form;
    }
    public void EndForm(FormContent form, PdfDictionary dictionary)
    {
        // A null form came from BeginForm inside a marked sequence and changes nothing.
        if (form is null) return;
        _form = form.Outer;
        // Only a form that got tagged content receives a parent tree key and counts toward
        // FirstForm.
        if (form.Elements.Count > 0)
        {
            form.Dictionary = dictionary;
            _forms.Add(form);
            FirstForm = Math.Min(FirstForm, form.Stream.Id.Number);
        }
    }
    public void BeginPage(int index)
    {
        _page = index;
        while (_pages.Count <= index) _pages.Add(new());
    }

    public void Draw(Drawn item, RenderContext context)
    {
        // Inside a marked sequence, or for an item that marks itself, no new mark is opened.
        if (Depth > 0 || item.IsMark) { item.Draw(context); return; }
        // Case order matters. The narrower patterns on Group, TextLine, VerticalLine and
        // ImportedPagePaint must stay above the broader ones.
        switch (item)
        {
            // A group that emits its own artifact marks is drawn as it is.
            case Group { MarksArtifact: true } artifact:
                Inside(artifact, context);
                return;
            case Group { Tag: { IsArtifact: true } tag } group:
                AsArtifact(context, group, null); // a group tagged as an artifact is wrapped as one
                return;
            case Group { IsOpaque: true } clipped:
                clipped.Draw(context);
                return;
            case Group other:
                other.Draw(context);
                return;
            case ContainerPaint:
                Inside(item, context);
                return;

            // Lines with inline tags get one marked sequence per inline run.
            case TextLine { HasInline: true } line when line.Tag is { IsArtifact: false } lineTag:
                DrawInline(lineTag, line, context);
                return;
            case VerticalLine { HasInline: true } column when column.Tag is { IsArtifact: false } columnTag:
                DrawInline(columnTag, column, context);
                return;

            // A form control is an annotation: it needs no mark of its own and must not get one, same as a link.
            case ElementPaint { Element: FormFieldElement }:
                item.Draw(context);
                return;

            // A layer declared as a figure is content with its alternate text.
            case LayerFigure figure:
                AsContent(figure.Figure, context, figure.Paint);
                return;
            case ImportedPagePaint { Readable: { } readable } import:
                DrawReadableImport(import, readable, context);
                return;
            // Imported pages nobody reads, backgrounds, watermarks and sheet canvases are always artifacts.
            case ImportedPagePaint or BackgroundPaint or WatermarkPaint or SheetCanvasPaint:
                AsArtifact(context, item, null);
                return;
            // A line or element whose tag is missing or an artifact falls through to the alternate
            // text check below.
            case TextLine or VerticalLine or ElementPaint:
                if (item.Tag is { IsArtifact: false } element) { AsContent(element, context, item); return; }
                break;
        }
        // Other paint is content only when its tag carries alternate text.
        if (item.Tag is { IsArtifact: false, Alt: not null }) AsContent(item.Tag, context, item);
        else AsArtifact(context, item, null);
    }
    /// <summary>Draws an item as an artifact with the given properties; groups that mark themselves and containers are drawn as they are.</summary>
    public void DrawArtifact(Drawn item, RenderContext context, PdfDictionary properties)
    {
        if (Depth > 0 || item.IsMark) { item.Draw(context); return; }
        if (item is Group { MarksArtifact: true } or ContainerPaint) { Inside(item, context); return; }
        AsArtifact(context, item, properties);
    }
    /// <summary>An imported page keeps its own structure under a Part, or becomes a figure with its alternate text.</summary>
    private void DrawReadableImport(ImportedPagePaint import, StructNode readable, RenderContext context)
    {
        // An import that has its own structure is placed under a new Part. Otherwise it needs
        // alternate text, or this throws.
        if (context.Renderer.HasStructure(import.Source, import.Page))
        {
            var part = readable.Add(new object(), "Part");
            Mark(part);
            import.DrawStructured(context, part);
            return;
        }
        var alt = import.Alt ?? throw new InvalidOperationException(
            $"Page {import.Page} of {import.Source.Name} is imported with artifact: LayerArtifact.None, but it has no structure that readers could follow. "
            + "Give it alternate text with .Alt(\"...\") to make it a figure, or mark it as an artifact.");
        var figure = readable.Add(new object(), "Figure");
        figure.Alt = alt;
        AsContent(figure, context, import);
    }
    public void AsArtifact(RenderContext context, Action draw, PdfDictionary? properties = null)
    {
        BeginArtifact(context.Canvas, properties);
        // Depth is raised while drawing, so nothing inside opens marks of its own.
        Depth++;
        try { draw(); }
        finally { Depth--; }
        context.Canvas.EndMarkedContent();
    }

    /// <summary>Ties an annotation to a structure element: the element itself when its role matches, a child of it with the role otherwise, or a new child of the root when there is no element or it is an artifact.</summary>
    public int AddAnnotation(PdfReference annotation, int page, StructNode? element, string role = "Link")
    {
        if (element is null || element.IsArtifact) element = Root.Child(annotation, role);
        else if (element.Role != role) element = element.Child(annotation, role);
        Mark(element);
        element.HasAnnotation = true;
        element.AddKid(StructKid.Object(page, annotation));
        _annotations.Add((annotation, element));
        return _pages.Count + _annotations.Count - 1; // the annotation's StructParent key
    }

    /// <summary>While a reading order is collected: each newly marked element's parent, kid index, run and whether it belongs to the item itself.</summary>
    private List<(StructNode Parent, int Kid, int Run, bool Own)> _order;
    private int _orderBlock;
    private bool _orderOwn;
    /// <summary>
    /// ReadingItem numbers the blocks from 1. Elements marked before the first item carry run 0.
    /// </summary>
    public void BeginReadingOrder() { _order = new(); _orderBlock = 0; }
    public void ReadingItem(bool own) { _orderBlock++; _orderOwn = own; }
    public void EndReadingOrder()
    {
        var kids = _order; _order = null;
        // There is nothing to reorder when no order was started or at most one kid was recorded.
        if (kids is null || kids.Count <= 1) return;
        // Parents in the order their first element is drawn.
        var parents = new List<StructNode>();
        var groups = new Dictionary<StructNode, List<(int Kid, int Run, bool Own)>>(ReferenceEqualityComparer.Instance);
        foreach (var (parent, kid, run, own) in kids)
        {
            if (!groups.TryGetValue(parent, out var list)) { groups[parent] = list = new(); parents.Add(parent); }
            list.Add((kid, run, own));
        }
        // Within a parent, the item's own runs are merged by sequence; kids that are not the item's own, or come after the stories, go last.
        foreach (var parent in parents)
        {
            var list = groups[parent];
            // Kids are reordered only when the recorded kids are exactly the parent's trailing
            // kids, from the first recorded index to the end. If the parent gained any other kid
            // in between, its order is left as drawn.
            if (list.Count < 2 || list.Count != parent.KidCount - list[0].Kid) continue;
            var runs = new List<Queue<StructKid>>();
            var own = new List<StructKid>();
            int previous = -1;
            foreach (var (index, run, isOwn) in list)
            {
                var kid = parent.KidAt(index);
                if (!isOwn || kid.Element.AfterStories) own.Add(kid);
                else { if (run != previous) { runs.Add(new()); previous = run; } runs[^1].Enqueue(kid); }
            }
            var result = new List<StructKid>(list.Count);
            // This merges the runs by Sequence. Each step takes the smallest head, and a tie goes
            // to the earlier run. Runs [1, 4] and [2, 3] give 1, 2, 3, 4.
            while (true)
            {
                Queue<StructKid> winner = null;
                foreach (var queue in runs)
                    if (queue.Count > 0 && (winner is null || queue.Peek().Element.Sequence < winner.Peek().Element.Sequence)) winner = queue;
                if (winner is null) break;
                result.Add(winner.Dequeue());
            }
            result.AddRange(own);
            parent.ReorderKids(list[0].Kid, result);
        }
    }

    /// <summary>Whether paint on this page is tagged and so ends up in the tree.</summary>
    public bool HasContent(int page) => page < _pages.Count && _pages[page].Count > 0;

    public void Number(ObjectTable table)
    {
        // Numbers are reserved parent first, then children in Written order.
        void Visit(StructNode node)
        {
            node.Reference = table.Reserve();
            foreach (var child in Written(node)) Visit(child);
        }
        // The root has no parent, so marking it only sets Seen. It is numbered and written even
        // when nothing was tagged.
        Mark(Root);
        Visit(Root);
    }

    /// <summary>Writes a namespace dictionary, into its reserved number when there is one.</summary>
    private static PdfReference SetNamespace(ObjectTable table, PdfReference reserved, string uri)
    {
        var dictionary = new PdfDictionary { [PdfName.Type] = PdfName.Of("Namespace"), [PdfName.Of("NS")] = new PdfString(uri) };
        if (reserved is null) return table.Add(dictionary);
        table.Set(reserved, dictionary);
        return reserved;
    }

    /// <summary>Builds the structure tree root with its parent tree, namespaces, role and class maps and ids, and returns its reference.</summary>
    public PdfReference Write(ObjectTable table, IReadOnlyList<PdfReference> pages)
    {
        // The root's number is reserved first, so top-level elements can name it in /P before the
        // root dictionary is set at the end.
        var root = table.Reserve();
        // The PDF 2.0 namespace is always written and listed first, even when nothing reserved it.
        var pdf2 = SetNamespace(table, _namespace, Pdf2Namespace);
        // WriteObject reads the page references, the PDF 2.0 namespace and the root reference, so
        // all three are set before any element goes to the table.
        _pageReferences = pages; _namespace = pdf2; _rootReference = root;
        var namespaces = new PdfArray { pdf2 };
        if (_namespace17 is { } pdf175) namespaces.Add(SetNamespace(table, pdf175, Pdf17Namespace));
        // This walks Written in the same order as Number, so every number reserved there receives
        // its object.
        Visit(Root);
        // Imported top elements get their Part as parent.
        foreach (var (copy, part) in _importedTops) copy[PdfName.Of("P")] = part.Reference;
        foreach (var ns in _importedNamespaces) namespaces.Add(ns);
        var order = new PdfArray();
        // A page with no tagged content and no copied array gets no entry, so page keys can have
        // gaps.
        for (var page = 0; page < _pages.Count; page++)
        {
            if (_pages[page].Count == 0)
            {
                // A copied page with no content of its own still has tagged things on it, so it gets its own array here.
                if (!_importedPages.TryGetValue(page, out var copied)) continue;
                order.Add(PdfInteger.Of(page));
                order.Add(table.Add(copied));
                continue;
            }
            var array = new PdfArray();
            foreach (var element in _pages[page]) array.Add(element.Reference);
            order.Add(PdfInteger.Of(page));
            order.Add(table.Add(array));
        }
        // Nums must list keys in ascending order. That is why pages, annotations, forms and
        // imported entries are added in exactly this sequence. With 3 pages, annotation 0 gets key
        // 3.
        for (var i = 0; i < _annotations.Count; i++)
        {
            order.Add(PdfInteger.Of(_pages.Count + i));
            order.Add(_annotations[i].Element.Reference);
        }
        for (var i = 0; i < _forms.Count; i++)
        {
            var form = _forms[i];
            // Form keys follow the annotations. With 3 pages and 2 annotations, the first form
            // gets key 5.
            var key = _pages.Count + _annotations.Count + i;
            form.Dictionary[PdfName.Of("StructParents")] = PdfInteger.Of(key);
            var array = new PdfArray();
            foreach (var element in form.Elements) array.Add(element.Reference);
            order.Add(PdfInteger.Of(key));
            order.Add(table.Add(array));
        }
        // next is the first free key. After the imported entries it becomes ParentTreeNextKey.
        var next = _pages.Count + _annotations.Count + _forms.Count;
        // Each imported entry gets the next parent tree key; arrays are written as objects of their own.
        foreach (var (value, owner, key) in _importedEntries)
        {
            owner[key] = PdfInteger.Of(next);
            order.Add(PdfInteger.Of(next));
            // Arrays are written as objects of their own. Any other value goes into Nums directly.
            order.Add(value is PdfArray copyArray ? table.Add(copyArray) : value);
            next++;
        }
        var tree = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("StructTreeRoot"),
            [PdfName.Of("K")] = new PdfArray { Root.Reference },
            [PdfName.Of("ParentTree")] = table.Add(new PdfDictionary { [PdfName.Of("Nums")] = order }),
            [PdfName.Of("ParentTreeNextKey")] = PdfInteger.Of(next),
            [PdfName.Of("Namespaces")] = namespaces,
        };
        if (RoleMap.Count > 0) tree[PdfName.Of("RoleMap")] = RoleMap;
        if (ClassMap.Count > 0) tree[PdfName.Of("ClassMap")] = ClassMap;
        if (_ids.Count > 0)
        {
            var byId = new PdfArray();
            // Name tree keys must be sorted. For ASCII ids, ordinal order is the same as byte
            // order.
            foreach (var id in _ids.Keys.Order(StringComparer.Ordinal))
            {
                // PDFDocEncoding of an ASCII id; Latin-1 bytes are exactly that.
                byId.Add(new PdfString(System.Text.Encoding.Latin1.GetBytes(id)));
                byId.Add(_ids[id]);
            }
            tree[PdfName.Of("IDTree")] = table.Add(new PdfDictionary { [PdfName.Of("Names")] = byId });
        }
        table.Set(root, tree);
        return root;

        void Visit(StructNode node)
        {
            // A PDF 1.7 element needs the 1.7 namespace; it is added the first time one is written.
            if (node.IsPdf17Type && _namespace17 is null)
            {
                _namespace17 = SetNamespace(table, null, Pdf17Namespace);
                namespaces.Add(_namespace17);
            }
            table.Set(node.Reference, this, node);
            foreach (var child in Written(node)) Visit(child);
        }
    }
    public void WriteObject(IBufferWriter<byte> output, object? state)
    {
        var node = (StructNode)state!;
        var role = StructureNames.Token(node.WrittenRole);
        var alt = node.Alt is not null ? PdfObjectWriter.ToBytes(new PdfString(node.Alt)) : null;
        var actual = node.ActualText is not null ? PdfObjectWriter.ToBytes(new PdfString(node.ActualText)) : null;
        var lang = node.Lang is not null ? PdfObjectWriter.ToBytes(new PdfString(node.Lang)) : null;
        var numbering = node.ListNumbering is not null ? StructureNames.Token(node.ListNumbering) : null;
        // NoteType is written only for FENote elements.
        var noteType = node.NoteType is not null && node.Role == "FENote" ? StructureNames.Token(node.NoteType) : null;
        var kidCount = node.KeepsChildren ? node.ChildCount : node.KidCount;
        var scope = node.IsCell ? node.Scope is { } scoped ? StructureNames.Token(scoped).Length : 0 : 0;
        // Room for the fixed parts, the strings and each kid.
        var reserved = checked(160 + role.Length + (alt?.Length ?? 0) + (actual is null ? 0 : 16 + actual.Length)
            + (lang?.Length ?? 0) + 8 + (numbering?.Length ?? 0) + 40 + (noteType is null ? 0 : 40 + noteType.Length)
            + 40 + 96 + scope + kidCount * MaxKidLength);

        var span = output.GetSpan(reserved);
        var cursor = new Cursor(span);
        cursor.Put("<</Type /StructElem /S "u8); cursor.Put(role);
        // Top-level elements point at the tree root.
        cursor.Put(" /P "u8); cursor.Reference((node.Parent?.Reference ?? _rootReference).Id);
        // A 1.7 element points at the 1.7 namespace. Visit creates that namespace before the
        // element is handed to the table.
        cursor.Put(" /NS "u8); cursor.Reference((node.IsPdf17Type ? _namespace17 : _namespace).Id);
        if (node.Page >= 0) { cursor.Put(" /Pg "u8); cursor.Reference(_pageReferences[node.Page].Id); }
        if (alt is not null) { cursor.Put(" /Alt "u8); cursor.Put(alt); }
        if (actual is not null) { cursor.Put(" /ActualText "u8); cursor.Put(actual); }
        if (lang is not null) { cursor.Put(" /Lang "u8); cursor.Put(lang); }
        // A reference to text is resolved through the root's index; otherwise the element referred to counts once it is in the tree.
        if (node.Ref is { } declared && Root.Index?.Find(declared) is { } target && target.Reference is { } referenced)
        {
            cursor.Put(" /Ref ["u8); cursor.Reference(referenced.Id); cursor.Put("]"u8);
        }
        else if (node.RefElement is { Seen: true } directElement && directElement.Reference is { } pointedTo)
        {
            cursor.Put(" /Ref ["u8); cursor.Reference(pointedTo.Id); cursor.Put("]"u8);
        }
        if (numbering is not null) { cursor.Put(" /A <</O /List /ListNumbering "u8); cursor.Put(numbering); cursor.Put(">>"u8); }
        if (noteType is not null) { cursor.Put(" /A <</O /Layout /NoteType "u8); cursor.Put(noteType); cursor.Put(">>"u8); }
        // Cells get table attributes only when they have any.
        if (node.IsCell && (node.Scope is not null || node.ColSpan > 1 || node.RowSpan > 1))
        {
            cursor.Put(" /A <</O /Table"u8);
            if (node.Scope is { } scope2) { cursor.Put(" /Scope "u8); cursor.Put(StructureNames.Token(scope2)); }
            if (node.ColSpan > 1) { cursor.Put(" /ColSpan "u8); cursor.Integer(node.ColSpan); }
            if (node.RowSpan > 1) { cursor.Put(" /RowSpan "u8); cursor.Integer(node.RowSpan); }
            cursor.Put(">>"u8);
        }
        if (kidCount > 0)
        {
            cursor.Put(" /K ["u8);
            for (var i = 0; i < kidCount; i++)
            {
                if (i > 0) cursor.Put(" "u8);
                WriteKid(ref cursor, node, i);
            }
            cursor.Put("]"u8);
        }
        cursor.Put(">>"u8);

        // Only the bytes actually written are committed. The rest of the reserved span stays
        // unused.
        output.Advance(cursor.Position);
    }
    private void WriteKid(ref Cursor cursor, StructNode node, int index)
    {
        // An element that keeps only children writes child references, and kidCount in WriteObject
        // counts those children.
        if (node.KeepsChildren) { cursor.Reference(node.ChildAt(index).Reference.Id); return; }
        var kid = node.KidAt(index);
        // The checks run in this order: element, foreign element, mcid in a stream, annotation,
        // then a plain mcid.
        if (kid.Element is { } element) { cursor.Reference(element.Reference.Id); return; }
        if (kid.ForeignElement is { } foreign) { cursor.Reference(foreign.Id); return; }
        if (kid.Stream is { } stream)
        {
            cursor.Put("<</Type /MCR /Pg "u8); cursor.Reference(_pageReferences[kid.Page].Id);
            cursor.Put(" /Stm "u8); cursor.Reference(stream.Id);
            cursor.Put(" /MCID "u8); cursor.Integer(kid.Mcid); cursor.Put(">>"u8);
            return;
        }
        if (kid.Annotation is { } annotation)
        {
            cursor.Put("<</Type /OBJR /Pg "u8); cursor.Reference(_pageReferences[kid.Page].Id);
            cursor.Put(" /Obj "u8); cursor.Reference(annotation.Id); cursor.Put(">>"u8);
            return;
        }
        // A bare mcid is resolved against the element's own page; a kid on another page has to say which page it is on.
        if (kid.Page == node.Page) { cursor.Integer(kid.Mcid); return; }
        cursor.Put("<</Type /MCR /Pg "u8); cursor.Reference(_pageReferences[kid.Page].Id);
        cursor.Put(" /MCID "u8); cursor.Integer(kid.Mcid); cursor.Put(">>"u8);
    }
    private static WrittenChildren Written(StructNode node) => new(node);
    private void Mark(StructNode node)
    {
        // A node joins its parent's kids only once, however often it is marked.
        if (node.Seen) return;
        node.SettleLeadingCaption();
        node.Seen = true;
        if (node.Parent is { } parent)
        {
            // The parent is marked first, so it is already among its own parent's kids before it
            // gains this node.
            Mark(parent);
            parent.AddKid(StructKid.Of(node));
            // The index of the kid just added is recorded so EndReadingOrder can find it again.
            _order?.Add((parent, parent.KidCount - 1, _orderBlock, _orderOwn));
            if (node.LinkedBy is { } container) Mark(container);
        }
    }

    private static readonly PdfName ArtifactTag = StructureNames.Name("Artifact");
    private static void BeginArtifact(PdfCanvas canvas, PdfDictionary? properties)
    {
        if (properties is null) canvas.BeginMarkedContent(ArtifactTag);
        else canvas.BeginMarkedContent("Artifact", properties);
    }
    private void AsArtifact(RenderContext context, Drawn item, PdfDictionary? properties)
    {
        BeginArtifact(context.Canvas, properties);
        Inside(item, context);
        context.Canvas.EndMarkedContent();
    }
    private Func<int> Continuation(StructNode element)
    {
        // Each later piece of a split takes a new mcid on the same page or form.
        var pageIndex = _page;
        var form = _form;
        if (form is not null)
            return () =>
            {
                // This continues the form's own mcid count, the same way AsContent does.
                var index = form.Elements.Count;
                form.Elements.Add(element);
                element.AddKid(StructKid.InStream(pageIndex, index, form.Stream));
                return index;
            };
        var page = _pages[pageIndex];
        return () =>
        {
            var index = page.Count;
            page.Add(element);
            element.AddKid(StructKid.Content(pageIndex, index));
            return index;
        };
    }
    private void AsContent(StructNode element, RenderContext context, Drawn item)
    {
        // An element that holds no content gets a paragraph child, or makes the paint an artifact when it keeps only children.
        if (!element.HoldsContent)
        {
            if (element.KeepsChildren) { AsArtifact(context, item, null); return; }
            element = element.Child(new object(), "P");
        }
        Mark(element);
        // The element's page is the one where it first gets content. Kids on other pages name
        // their page in WriteKid.
        if (element.Page < 0) element.Page = _page;
        // Inside a form the kid points at the form stream rather than the page, since marked content in a content stream is resolved against that stream; the form's own MCIDs are numbered independently of the page's.
        int mcid;
        var form = _form;
        if (form is not null)
        {
            // Form mcids likewise equal the element's index in form.Elements.
            mcid = form.Elements.Count;
            form.Elements.Add(element);
            element.AddKid(StructKid.InStream(_page, mcid, form.Stream));
        }
        else
        {
            var elements = _pages[_page];
            // Mcids count from zero on each page. The third tagged item on a page gets mcid 2 and
            // sits at index 2 of that page's list, which later becomes the page's parent tree
            // array.
            mcid = elements.Count;
            elements.Add(element);
            element.AddKid(StructKid.Content(_page, mcid));
        }
        var canvas = context.Canvas;
        // While projecting, later pieces of a split get their mcid through the continuation.
        canvas.BeginMarkedContent(StructureNames.Name(element.Role), mcid, canvas.IsProjecting ? Continuation(element) : null);
        Inside(item, context);
        canvas.EndMarkedContent();
    }

    /// <summary>Wraps a line's runs by inline tag, so each inline gets its own marked sequence; decoration runs are wrapped as artifacts.</summary>
    private void DrawInline(StructNode paragraph, TextLine line, RenderContext context)
    {
        var runs = line.Runs;
        var index = 0;
        while (index < runs.Count)
        {
            var inline = runs[index].Inline;
            var end = index + 1;
            var width = runs[index].Width;
            // Adjacent runs with an equal inline, null included, form one segment with summed
            // width. Inlines [null, a, a, null] give three segments.
            while (end < runs.Count && Equals(runs[end].Inline, inline)) { width += runs[end].Width; end++; }
            var segment = new TextRun[end - index];
            for (var i = index; i < end; i++) segment[i - index] = runs[i];
            if (inline?.Decoration == true)
            {
                AsArtifact(context, new TextLine(line.X, line.Baseline, segment, width) { Tag = StructNode.Artifact, Areas = line.Areas }, null);
                index = end;
                continue;
            }
            var element = inline is null ? paragraph : InlineElement(paragraph, inline);
            AsContent(element, context, new TextLine(line.X, line.Baseline, segment, width) { Tag = element, Areas = line.Areas });
            index = end;
        }
    }

    /// <summary>Wraps a vertical column's pieces by inline tag, the same way as a horizontal line; decoration pieces are wrapped as artifacts.</summary>
    private void DrawInline(StructNode paragraph, VerticalLine column, RenderContext context)
    {
        var pieces = column.Pieces;
        var index = 0;
        while (index < pieces.Count)
        {
            var inline = pieces[index].Style.Inline;
            var end = index + 1;
            while (end < pieces.Count && Equals(pieces[end].Style.Inline, inline)) end++;
            var segment = new VerticalPiece[end - index];
            for (var i = index; i < end; i++) segment[i - index] = pieces[i];
            if (inline?.Decoration == true)
            {
                AsArtifact(context, new VerticalLine(column.CenterX, column.Top, column.Pitch, segment) { Tag = StructNode.Artifact }, null);
                index = end;
                continue;
            }
            var element = inline is null ? paragraph : InlineElement(paragraph, inline);
            AsContent(element, context, new VerticalLine(column.CenterX, column.Top, column.Pitch, segment) { Tag = element });
            index = end;
        }
    }
    private static StructNode InlineElement(StructNode paragraph, InlineTag inline)
    {
        // An inline with the paragraph's role and no language is the paragraph itself, so no
        // nested element of the same role is made.
        if (paragraph.Role == inline.Role && inline.Lang is null) return paragraph;
        var element = paragraph.Child(inline.Key, inline.Role);
        if (inline.Lang is { } lang && element.Lang is null) element.Lang = lang;
        if (inline.Figure is { } alt && element.Alt is null) element.Alt = alt;
        if (inline.Callout is { } anchored)
        {
            // A callout points at its note, found through the index or made as a child; each refers to the other unless it already refers elsewhere.
            var note = paragraph.Index?.FindNote(anchored)
                ?? paragraph.Child(new ReferenceKey(anchored), "FENote");
            if (note.NoteType is null) note.NoteType = anchored.Kind == FieldKind.Endnote ? "Endnote" : "Footnote";
            // Each side keeps any reference it already has. Only an empty one is filled.
            if (element.RefElement is null) element.RefElement = note;
            if (note.RefElement is null) note.RefElement = element;
        }
        return element;
    }

    private void Inside(Drawn item, RenderContext context)
    {
        Depth++;
        try { item.Draw(context); }
        finally { Depth--; }
    }

    /// <summary>Writes bytes into a span reserved up front.</summary>
    private ref struct Cursor(Span<byte> span)
    {
        private readonly Span<byte> _span = span;
        public int Position { readonly get; private set; } = 0;
        /// <summary>
        /// Copying past the end of the reserved span throws instead of writing beyond it.
        /// </summary>
        public void Put(scoped ReadOnlySpan<byte> bytes) { bytes.CopyTo(_span[Position..]); Position += bytes.Length; }
        public void Integer(long value) { if (!Utf8Formatter.TryFormat(value, _span[Position..], out var w)) throw new InvalidOperationException("The structure element outgrew the space reserved for it."); Position += w; }
        /// <summary>
        /// Writes the number, the generation and R, as in 12 0 R.
        /// </summary>
        public void Reference(PdfObjectId id) { Integer(id.Number); _span[Position++] = (byte)' '; Integer(id.Generation); Put(" R"u8); }
    }
    /// <summary>A form XObject with tagged content; its marked content is listed under a parent tree key of its own.</summary>
    internal sealed class FormContent
    {
        public FormContent(PdfReference stream, int page, FormContent? outer)
        {
            Stream = stream; Page = page; Outer = outer;
            Elements = new();
        }
        public PdfReference Stream { get; }
        public int Page { get; }
        public FormContent Outer { get; }
        public List<StructNode> Elements { get; }
        public PdfDictionary Dictionary { get; set; }
    }
}

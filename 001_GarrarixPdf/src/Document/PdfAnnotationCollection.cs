using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The annotations of one <see cref="PdfPage"/> (/Annots). Adding one also stores the page
/// as its <c>/P</c>; removing one drops the pop-up that belongs to it.
/// </summary>
public sealed class PdfAnnotationCollection : IReadOnlyList<PdfAnnotation>
{
    /// <summary>The key that points from a pop-up back at its annotation.</summary>
    private static readonly PdfName ParentKey = PdfName.Parent;

    /// <summary>The structure tree keys (ISO 32000-1 §14.7.2).</summary>
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    private static readonly PdfName K = PdfName.Of("K");
    private static readonly PdfName Obj = PdfName.Of("Obj");

    /// <summary>
    /// The standard annotation subtypes (ISO 32000-1 §12.5.6) — an unknown one is not drawn
    /// when its Invisible flag is set (§12.5.3).
    /// </summary>
    private static readonly HashSet<string> StandardSubtypes = new(StringComparer.Ordinal)
    {
        "Text", "Link", "FreeText", "Line", "Square", "Circle", "Polygon", "PolyLine",
        "Highlight", "Underline", "Squiggly", "StrikeOut", "Caret", "Stamp", "Ink", "Popup",
        "FileAttachment", "Sound", "Movie", "Screen", "Widget", "PrinterMark", "TrapNet",
        "Watermark", "3D", "Redact", "Projection", "RichMedia",
    };

    private readonly PdfPage _page;

    internal PdfAnnotationCollection(PdfPage page) => _page = page;

    /// <summary>How many annotations the page has.</summary>
    public int Count => Items().Count;

    /// <summary>The annotation at <paramref name="index"/>.</summary>
    public PdfAnnotation this[int index] => Items()[index];

    /// <summary>
    /// Adds a raw annotation dictionary. It must carry <c>/Subtype</c> and a four-number
    /// <c>/Rect</c> — the only requirements of ISO 32000-1 §12.5.2 table 164. The page is
    /// stored as <c>/P</c>.
    /// <para>
    /// The dictionary is the one that is added: a caller who obtains the indirect object
    /// afterwards through <see cref="PdfAnnotation.Reference"/> is editing the stored one.
    /// </para>
    /// </summary>
    public PdfAnnotation Add(PdfDictionary annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        // Checked before anything is written, so a rejected dictionary is left exactly as the
        // caller passed it.
        if (annotation.GetName(PdfName.Subtype) == null)
            throw new ArgumentException("An annotation needs a /Subtype.", nameof(annotation));
        PdfRectangle? rect = Cos.Rectangle(annotation.Get(AnnotationNames.Rect));
        // A /Rect that does not read as four numbers fails here. A zero-width or zero-height one
        // is accepted, but Flatten later removes it without drawing it.
        if (rect is not { Width: >= 0, Height: >= 0 })
            throw new ArgumentException("An annotation needs a /Rect of four numbers.", nameof(annotation));

        // /Type and /P are overwritten even when the caller set them, so the annotation always
        // points at the page whose /Annots holds it.
        annotation[PdfName.Type] = DocumentNames.Annot;
        annotation[DocumentNames.P] = _page.Reference;
        // /Annots gets a reference rather than the dictionary itself, and the returned annotation
        // keeps that reference.
        PdfReference reference = _page.Document.File.Objects.Add(annotation);
        _page.OwnAnnotations().Add(reference);
        return new PdfAnnotation(_page, annotation, reference);
    }

    /// <summary>
    /// Removes this annotation and its pop-up, if it has one. The page content stream is
    /// untouched — removing an annotation never changes what the page draws.
    /// </summary>
    public bool Remove(PdfAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        // A widget is refused with an exception rather than a false result, so a form field is
        // never left pointing at a vanished widget.
        if (annotation.Subtype == "Widget")
            throw new ArgumentException(
                "A form widget is part of the AcroForm field tree; remove or flatten the field with Garrarix.Pdf.Forms instead.",
                nameof(annotation));
        // The set matches by reference, so only this very dictionary is removed, never another one
        // with equal contents.
        return RemoveAll(new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { annotation.Dictionary }) > 0;
    }

    /// <summary>
    /// Removes every annotation the predicate selects, and the pop-up each of them owns.
    /// Returns how many annotations were removed (pop-ups are not counted).
    /// </summary>
    public int RemoveAll(Func<PdfAnnotation, bool> select)
    {
        ArgumentNullException.ThrowIfNull(select);
        HashSet<PdfDictionary> selected = new(ReferenceEqualityComparer.Instance);
        // The predicate sees every annotation before anything is removed, so a selected widget
        // throws while the page is still unchanged.
        foreach (PdfAnnotation annotation in Items())
        {
            if (select(annotation))
            {
                if (annotation.Subtype == "Widget")
                    throw new ArgumentException(
                        "A form widget is part of the AcroForm field tree; remove or flatten the field with Garrarix.Pdf.Forms instead.",
                        nameof(select));
                selected.Add(annotation.Dictionary);
            }
        }
        return RemoveAll(selected);
    }

    /// <summary>
    /// Burns the selected annotations into the page content (ISO 32000-1 §12.5.3) as Form
    /// XObjects, then removes them. A hidden, no-view, zero-sized or appearance-less annotation
    /// is removed without being drawn; <c>null</c> selects every annotation that is not a link,
    /// a pop-up or a form widget — a widget is flattened through its form field.
    /// Returns the number of annotations removed.
    /// </summary>
    public int Flatten(Func<PdfAnnotation, bool>? select = null)
    {
        // The default leaves links, pop-ups and widgets. A pop-up selected by the caller is still
        // removed along with its owner.
        select ??= static annotation =>
            annotation.Subtype is not ("Link" or "Popup" or "Widget");
        return FlattenCore(select, retagged: null);
    }

    /// <inheritdoc />
    public IEnumerator<PdfAnnotation> GetEnumerator() => Items().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Burns the given form widgets of this page into its content and removes them, for form
    /// flattening (ISO 32000-1 §12.7).
    /// </summary>
    internal void FlattenWidgets(HashSet<PdfDictionary> widgets, HashSet<int>? unused, HashSet<PdfDictionary>? emptied)
        => FlattenCore(annot => widgets.Contains(annot.Dictionary), unused, emptied);

    private int FlattenCore(Func<PdfAnnotation, bool> select, HashSet<int>? retagged,
        HashSet<PdfDictionary>? emptied = null)
    {
        // The structure tree is only touched when retagging is asked for and at least one
        // annotation is selected. Flatten passes null, so it never retags.
        StructureRetagger? retagger = retagged != null
            && Items().Any(select)
            ? StructureRetagger.For(_page, retagged) : null;
        HashSet<PdfDictionary> chosen = new(ReferenceEqualityComparer.Instance);
        StringBuilder content = new();
        PdfDictionary? xObjects = null;
        int nextName = 1;
        // Items() is a snapshot, so the removals after the loop do not disturb this iteration.
        foreach (PdfAnnotation annotation in Items())
        {
            if (!select(annotation))
                continue;
            // Added before the skip checks, so a hidden, sizeless or appearance-less annotation is
            // still removed.
            chosen.Add(annotation.Dictionary);

            // Table 165: Hidden and NoView are never drawn; Invisible only hides a nonstandard subtype.
            PdfAnnotationFlags noDraw = PdfAnnotationFlags.Hidden | PdfAnnotationFlags.NoView
                | (StandardSubtypes.Contains(annotation.Subtype)
                    ? 0 : PdfAnnotationFlags.Invisible);
            if ((annotation.Flags & noDraw) != 0)
                continue; // removed, but not burnt in

            PdfRectangle? rect = Cos.Rectangle(annotation.Dictionary.Get(AnnotationNames.Rect));
            if (rect is not { Width: > 0, Height: > 0 })
                continue;

            PdfStream? appearance = PdfAnnotation.NormalAppearance(annotation.Dictionary);
            if (appearance == null)
                continue; // nothing drawn by a reader either

            PdfDictionary form = appearance.Dictionary;
            form[PdfName.Type] = PdfName.XObject; // a stream the file wrote without /Type
            form[PdfName.Subtype] = DocumentNames.Form; // ditto — no other kind can be a normal appearance
            // A missing or empty BBox becomes the rectangle's size at the origin, which
            // PlacementMatrix then maps one-to-one.
            if (Cos.Rectangle(form.Get(DocumentNames.BBox)) is not { Width: > 0, Height: > 0 })
                form[DocumentNames.BBox] = new PdfRectangle(0, 0, rect.Value.Width, rect.Value.Height).ToPdfArray();

            // Created on first use, so a page that draws nothing gets no /XObject dictionary.
            xObjects ??= XObjectsOf(_page);
            PdfName name = FreeName(xObjects, ref nextName);
            // Reuses the appearance's existing reference where there is one, so the stream is not
            // stored twice.
            xObjects[name] = ReferenceTo(annotation.Dictionary, appearance);

            PdfMatrix placement = PlacementMatrix(form, rect.Value);
            // An annotation in an optional content group is drawn inside that group's tag.
            PdfReference? group = annotation.Dictionary[DocumentNames.OC] switch
            {
                PdfReference r when r.Resolve() is PdfDictionary => r,
                PdfDictionary def => _page.Document.File.Objects.Add(def),
                _ => null,
            };
            // Opens the layer's marked content first; it is closed last, after the MCID's.
            byte[]? tag = group != null ? PdfPage.LayerTag(_page.GetResources(), group) : null;
            content.Append(tag != null ? Encoding.ASCII.GetString(tag) : null);
            // The retagger gives the drawn appearance its marked-content id.
            int? mcid = retagger?.Retag(annotation.Dictionary);
            if (mcid is int value)
                content.Append(CultureInfo.InvariantCulture, $"/Form <</MCID {value}>> BDC\n");
            // q/Q keeps this cm from compounding with the next annotation's placement.
            content.Append(CultureInfo.InvariantCulture,
                $"q {N(placement.A)} {N(placement.B)} {N(placement.C)} {N(placement.D)} {N(placement.E)} {N(placement.F)} cm /{name} Do Q\n");
            // Closes the MCID sequence before the layer's, keeping BDC/EMC nesting balanced.
            if (mcid != null)
                content.Append("EMC\n");
            if (tag != null)
                content.Append("EMC\n");
        }

        // Removal waits until drawing is done. When retagging, the annotations' indirect objects
        // are not freed.
        int removed = RemoveAll(chosen, deleteObjects: retagged == null, emptied);
        if (retagger != null)
        {
            // Forget runs after the removal and before Commit, once per removed dictionary,
            // including undrawn ones.
            foreach (PdfDictionary dead in chosen)
                retagger.Forget(dead);
            retagger.Commit();
        }

        // A page that drew nothing keeps its content untouched.
        if (content.Length > 0)
        {
            // ASCII is enough here: names, numbers, operators and the layer tag decoded as ASCII
            // are all the content holds.
            byte[] stream = Encoding.ASCII.GetBytes(content.ToString());
            _page.Overlay(canvas => canvas.Raw(stream));
        }
        return removed;
    }

    /// <summary>
    /// The matrix mapping the appearance's BBox into the annotation's rectangle (ISO 32000-1
    /// §12.5.5): BBox through Matrix, fitted to the bounds of its four corners — and
    /// unit-scaled when that bounds has no size.
    /// </summary>
    internal static PdfMatrix PlacementMatrix(PdfDictionary appearance, PdfRectangle rect)
    {
        // Falls back to the rectangle's size at the origin, as FlattenCore writes it.
        PdfRectangle bbox = Cos.Rectangle(appearance.Get(DocumentNames.BBox))
            ?? new PdfRectangle(0, 0, rect.Width, rect.Height);
        PdfMatrix matrix = ReadMatrix(appearance.Get(DocumentNames.Matrix));

        (double X, double Y)
            lowerLeft = matrix.Transform(bbox.Left, bbox.Bottom), lowerRight = matrix.Transform(bbox.Right, bbox.Bottom),
            upperLeft = matrix.Transform(bbox.Left, bbox.Top), upperRight = matrix.Transform(bbox.Right, bbox.Top);
        // Example: BBox 0 0 100 50, identity Matrix, rect 200 300 250 325 gives scale 0.5 × 0.5
        // and translation (200, 300).
        Span<(double X, double Y)> corners = [lowerLeft, lowerRight, upperLeft, upperRight];
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach ((double x, double y) in corners)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }

        // A bounds with no width or height keeps scale 1 rather than dividing by zero.
        double scaleX = maxX - minX > 0 ? rect.Width / (maxX - minX) : 1;
        double scaleY = maxY - minY > 0 ? rect.Height / (maxY - minY) : 1;
        return new PdfMatrix(scaleX, 0, 0, scaleY, rect.Left - minX * scaleX, rect.Bottom - minY * scaleY);
    }

    /// <summary>A snapshot of the page's annotations, with their indirect objects when stored as references.</summary>
    private List<PdfAnnotation> Items()
    {
        List<PdfAnnotation> items = [];
        PdfArray? array = _page.Dictionary.GetArray(DocumentNames.Annots);
        if (array == null) return items;
        // Entries that do not resolve to a dictionary are skipped. A direct dictionary gets a null
        // Reference.
        foreach (PdfObject entry in array)
            if (entry.Resolve() is PdfDictionary dictionary)
                items.Add(new PdfAnnotation(_page, dictionary, entry as PdfReference));
        return items;
    }

    /// <summary>Removes the given annotation dictionaries (and every pop-up reachable through one).</summary>
    /// <param name="chosen">the annotations to remove — a pop-up reached here is removed regardless of the count of links to it</param>
    internal int RemoveAll(HashSet<PdfDictionary> chosen, bool deleteObjects = true,
        HashSet<PdfDictionary>? emptied = null)
    {
        // Nothing is touched when nothing is chosen or the page has no /Annots.
        if (chosen.Count == 0 || _page.Dictionary.GetArray(DocumentNames.Annots) is not { } array)
            return 0;

        // A pop-up is reachable either from its owner's /Popup (the owner is removed too) or
        // from its own /Parent pointing at one of the annotations being removed.
        HashSet<PdfDictionary> alone = new(ReferenceEqualityComparer.Instance);
        foreach (PdfObject entry in array)
            if (entry.Resolve() is PdfDictionary dictionary)
            {
                if (chosen.Contains(dictionary) && dictionary.GetDictionary(DocumentNames.Popup) is { } popup)
                    alone.Add(popup);
                // Catches a pop-up whose owner has no /Popup pointing back at it.
                if (DocumentNames.Popup.Equals(dictionary.GetName(PdfName.Subtype))
                    && dictionary.GetDictionary(ParentKey) is { } parent && chosen.Contains(parent))
                    alone.Add(dictionary);
            }

        // Pruning happens here only when the caller gives no emptied set and objects are being
        // freed. Otherwise the emptied elements are left to the caller.
        HashSet<PdfDictionary>? detached = emptied == null && deleteObjects ? new(ReferenceEqualityComparer.Instance) : null;
        // Runs before the annotation objects are freed. Pop-ups are detached too.
        DetachFromStructure([.. chosen, .. alone], emptied ?? detached);
        PdfIndirectObjects objects = _page.Document.File.Objects;
        int removed = 0;
        // Walks backwards so RemoveAt never shifts an entry not yet visited.
        for (int i = array.Count - 1; i >= 0; i--)
        {
            PdfObject entry = array[i];
            if (entry.Resolve() is not PdfDictionary dictionary) continue;
            // Pop-ups are removed but not counted in the result.
            bool counted = chosen.Contains(dictionary);
            if (!counted && !alone.Contains(dictionary)) continue;

            array.RemoveAt(i);
            if (counted) removed++;
            // The removed annotation's indirect object is freed with it.
            if (deleteObjects && entry is PdfReference reference)
                objects.Remove(reference.Id.Number);
        }
        // An emptied /Annots is dropped rather than left as an empty array.
        if (array.Count == 0) _page.Dictionary.Remove(DocumentNames.Annots);

        if (detached is { Count: > 0 })
            StructureRetagger.PruneEmptied(_page.Document.File, detached);
        return removed;
    }

    /// <summary>
    /// Detaches the object references to removed annotations from the structure elements that
    /// hold them (ISO 32000-1 §14.7.4), found through the parent tree.
    /// </summary>
    private void DetachFromStructure(List<PdfDictionary> deleted, HashSet<PdfDictionary>? emptied)
    {
        // Only annotations with an integer /StructParent can be tagged. Without a structure tree
        // or parent tree there is nothing to detach.
        if (deleted.Where(d => d.Get(DocumentNames.StructParent) is PdfInteger).ToList() is not { Count: > 0 } tagged
            || _page.Document.File.Catalog.GetDictionary(StructTreeRoot)?.GetDictionary(ParentTree) is not { } tree)
            return;

        SortedDictionary<long, PdfObject> entries = PdfNameTree.ReadNumbers(tree);
        PdfIndirectObjects objects = _page.Document.File.Objects;

        // An object reference stored as an indirect object is freed with it.
        void RemoveObject(PdfObject item)
        {
            if (item is PdfReference reference) objects.Remove(reference.Id.Number);
        }
        foreach (PdfDictionary annotation in tagged)
        {
            // The cast holds because tagged keeps only integer /StructParent values.
            long id = ((PdfInteger)annotation.Get(DocumentNames.StructParent)!).Value;
            if (entries.TryGetValue(id, out PdfObject? holder)
                && holder.Resolve() is PdfDictionary parentElement)
            {
                if (parentElement.Get(K) is PdfArray kids)
                {
                    // Backwards, so RemoveAt does not skip the next kid.
                    for (int i = kids.Count - 1; i >= 0; i--)
                        if (IsReferenceTo(kids[i], annotation))
                        {
                            RemoveObject(kids[i]);
                            kids.RemoveAt(i);
                        }
                }
                else if (parentElement[K] is { } kid && IsReferenceTo(kid, annotation))
                {
                    RemoveObject(kid);
                    parentElement.Remove(K);
                }

                // An element left with no /K, or an empty one, is reported so the caller can prune
                // it.
                if (emptied != null && parentElement.Get(K) is null or PdfArray { Count: 0 })
                    emptied.Add(parentElement);
            }
        }
    }

    /// <summary>Whether a /K entry is an object reference whose /Obj is the dictionary.</summary>
    private static bool IsReferenceTo(PdfObject item, PdfDictionary annotation)
        => item.Resolve() is PdfDictionary dictionary && dictionary.Get(Obj) == annotation;

    /// <summary>A reference to the dictionary's own <c>/AP/N</c> stream when there is one, else a new one.</summary>
    private PdfReference ReferenceTo(PdfDictionary annotation, PdfStream appearance)
    {
        // A stream is always an indirect object.
        PdfObject? existing = annotation.GetDictionary(AnnotationNames.AP)?[PdfName.N];
        // The appearance is already this indirect object, so its own reference is reused.
        if (existing is PdfReference { } reference && reference.Resolve() == appearance)
            return reference;
        // A state dictionary: the reference is to the chosen state's stream.
        if (existing?.Resolve() is PdfDictionary states)
            foreach (var (_, state) in states)
                if (state is PdfReference referenced && referenced.Resolve() == appearance)
                    return referenced;
        // Otherwise the stream is stored as a new indirect object.
        return _page.Document.File.Objects.Add(appearance);
    }

    /// <summary>A matrix's six components, or the identity when the entry is absent or not six numbers.</summary>
    private static PdfMatrix ReadMatrix(PdfObject? value)
    {
        if (value?.Resolve() is not PdfArray { Count: 6 } array)
            return PdfMatrix.Identity;
        Span<double> components = stackalloc double[6];
        // Any non-numeric or non-finite component falls back to the identity, like a wrong-sized
        // array.
        for (int i = 0; i < 6; i++)
            if (!Cos.TryNumber(array.Get(i), out components[i]) || !double.IsFinite(components[i]))
                return PdfMatrix.Identity;
        return new PdfMatrix(components[0], components[1], components[2], components[3], components[4], components[5]);
    }

    /// <summary>
    /// The page's direct <c>/XObject</c> dictionary of its resources — created when absent and
    /// copied when indirect, since flattening must never write to another object's dictionary.
    /// </summary>
    private static PdfDictionary XObjectsOf(PdfPage page)
    {
        PdfDictionary resources = page.GetResources();
        PdfDictionary? names = resources.GetDictionary(PdfName.XObject);
        // An indirect /XObject dictionary may be shared with other pages or forms, so it is copied
        // before any name is added.
        if (names == null || resources[PdfName.XObject] is PdfReference)
        {
            names = names == null ? new PdfDictionary() : names.Clone();
            resources[PdfName.XObject] = names;
        }
        return names;
    }

    /// <summary>A name not yet present in the dictionary.</summary>
    private static PdfName FreeName(PdfDictionary dictionary, ref int next)
    {
        PdfName name;
        // next is advanced through ref, so later calls continue from the last name instead of
        // probing from 1 again.
        do { name = PdfName.Of(string.Create(CultureInfo.InvariantCulture, $"VelbevioAnnot{next++}")); }
        while (dictionary.ContainsKey(name));
        return name;
    }

    /// <summary>A number for a content-stream operand, without C#'s exponent forms.</summary>
    private static string N(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);
}

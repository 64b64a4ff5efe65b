/*
 * Copies the annotations of source pages onto their imported pages. Links are pointed at the
 * imported page, and widgets are rebuilt into a single AcroForm for the output document. Register
 * must be called for every source page first, then Copy for each page, then Finish once with the
 * output catalog; a link whose target page is not yet registered is dropped. The calls share
 * several pieces of state: the page map, a cache of copied parent fields, a table of root field
 * names, and the accumulated form dictionary with its default appearance and resources.
 */
using System.Globalization;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Preserves links and form widgets when their source pages are flattened onto fresh imported pages.
/// A widget keeps the source field hierarchy when its parent chain can be resolved;
/// widgets without a resolvable parent become root fields, joined by name under Merge.
/// </summary>
internal sealed class ImportedAnnotations
{
    private static readonly PdfName Annots = PdfName.Of("Annots");
    private static readonly PdfName Subtype = PdfName.Subtype;
    private static readonly PdfName Link = PdfName.Of("Link");
    private static readonly PdfName Widget = PdfName.Of("Widget");
    private static readonly PdfName Popup = PdfName.Of("Popup");
    private static readonly PdfName Irt = PdfName.Of("IRT");
    private static readonly PdfName P = PdfName.Of("P");
    private static readonly PdfName Dest = PdfName.Of("Dest");
    private static readonly PdfName A = PdfName.Of("A");
    private static readonly PdfName D = PdfName.Of("D");
    private static readonly PdfName S = PdfName.Of("S");
    private static readonly PdfName Next = PdfName.Of("Next");
    private static readonly PdfName T = PdfName.Of("T");
    private static readonly PdfName GoTo = PdfName.Of("GoTo");
    private static readonly PdfName Dests = PdfName.Of("Dests");
    private static readonly PdfName Names = PdfName.Of("Names");
    private static readonly PdfName AcroForm = PdfName.Of("AcroForm");
    private static readonly PdfName Fields = PdfName.Of("Fields");
    private static readonly PdfName DA = PdfName.Of("DA");
    private static readonly PdfName DR = PdfName.Of("DR");
    private static readonly PdfName NeedAppearances = PdfName.Of("NeedAppearances");
    private static readonly PdfName StructParent = PdfName.Of("StructParent");
    private static readonly PdfName Kids = PdfName.Kids;
    private static readonly PdfName V = PdfName.Of("V");
    private static readonly PdfName AP = PdfName.Of("AP");
    private static readonly PdfName AS = PdfName.Of("AS");
    /// <summary>
    /// Only these action types pass IsSafeAction, compared by ordinal string match against the
    /// action's S name.
    /// </summary>
    private static readonly HashSet<string> SafeActions = new(StringComparer.Ordinal) { "GoTo", "URI", "Named" };
    /// <summary>
    /// Field-level keys stripped from a widget that JoinRoot attaches under an existing root, so
    /// the widget takes its field data from that root.
    /// </summary>
    private static readonly PdfName[] FieldKeys =
        { T, PdfName.Of("TU"), PdfName.Of("TM"), PdfName.Of("FT"), PdfName.Of("Ff"), V, PdfName.Of("DV"), PdfName.Of("Opt"), PdfName.Of("MaxLen"), Kids };
    /// <summary>
    /// Caps the Parent links MapField follows; a field reached at this depth becomes a root.
    /// </summary>
    private const int MaxFieldDepth = 32;
    /// <summary>
    /// FindName stops descending into Kids at this depth but still scans the Names at that node.
    /// </summary>
    private const int MaxNameTreeDepth = 32;
    /// <summary>
    /// IsSafeAction rejects any action graph with more than this many distinct nodes.
    /// </summary>
    private const int MaxActionNodes = 256;

    private readonly ObjectTable _objects;
    private readonly Func<PdfFile, ObjectCopier> _copierFor;
    /// <summary>
    /// For each source file, maps source page dictionaries (by reference identity) to their target
    /// page references; Register fills it and MapLink reads it.
    /// </summary>
    private readonly Dictionary<PdfFile, Dictionary<PdfDictionary, PdfReference>> _pages = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Caches copied parent fields by file and source object number, so a parent shared by several
    /// widgets is copied only once.
    /// </summary>
    private readonly Dictionary<(PdfFile File, int Number), (PdfReference Reference, PdfDictionary Field)> _fields = new();
    /// <summary>
    /// Files whose AcroForm defaults have already been merged into _form.
    /// </summary>
    private readonly HashSet<PdfFile> _formDefaults = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Root field names after any renaming, mapped to their copies; AddRoot uses it for uniqueness
    /// and Merge uses it to find a root to join.
    /// </summary>
    private readonly Dictionary<string, (PdfReference Reference, PdfDictionary Field)> _roots = new(StringComparer.Ordinal);
    private readonly PdfArray _rootFields = new();
    private readonly PdfDictionary _form = new();
    /// <summary>
    /// Replaced by each Copy call on a page that has Annots, so later field mapping uses the
    /// options of the most recent such call.
    /// </summary>
    private PdfImportOptions _options = PdfImportOptions.Default;

    public ImportedAnnotations(ObjectTable table, Func<PdfFile, ObjectCopier> copierFor)
    {
        _objects = table;
        _copierFor = copierFor;
    }

    /// <summary>Associates a source page with the page that will contain its flattened content and annotations.</summary>
    public void Register(PdfFile file, PdfDictionary source, PdfReference target)
    {
        if (!_pages.TryGetValue(file, out var map))
        {
            map = new Dictionary<PdfDictionary, PdfReference>(ReferenceEqualityComparer.Instance);
            _pages[file] = map;
        }
        // TryAdd keeps the first target registered for a source page; any later registration of
        // the same page is ignored.
        map.TryAdd(source, target);
    }

    /// <summary>
    /// Copies the source page's annotations and returns their link destinations, which can be
    /// rewritten only once every imported page has been registered.
    /// </summary>
    public List<CopiedAnnotation> Copy(PdfFile file, PdfDictionary source, PdfDictionary page, PdfReference pageReference,
        PdfImportOptions? options = null)
    {
        var result = new List<CopiedAnnotation>();
        var annots = source.GetArray(Annots);
        // A page without Annots returns before the options are replaced.
        if (annots is null) return result;
        _options = options ?? PdfImportOptions.Default;

        var copier = _copierFor(file);
        // The first pass reserves a reference for every kept annotation. This lets the second pass
        // point Popup, IRT and Parent at sibling copies regardless of array order.
        var entries = new List<(PdfDictionary Annot, int SourceNumber, PdfReference Reference, PdfArray? LinkDestination)>();
        var references = new Dictionary<int, PdfReference>();
        for (var i = 0; i < annots.Count; i++)
        {
            if (annots.Get(i) is not PdfDictionary annot) continue;
            PdfArray? linkDestination = null;
            var subtype = annot.GetName(Subtype);
            // Widgets go only under Drop; other non-link annotations are kept only when
            // Annotations is set, while links are decided by MapLink.
            if (Widget.Equals(subtype) && _options.FormFields == PdfFieldConflict.Drop) continue;
            if (!Widget.Equals(subtype) && !Link.Equals(subtype) && !_options.Annotations) continue;
            if (Link.Equals(subtype))
            {
                var mapped = MapLink(file, annot);
                if (!mapped.Keep) continue;
                linkDestination = mapped.Destination;
            }
            var reference = _objects.Reserve();
            var sourceNumber = -1;
            // Only indirect annotations can be targets of sibling links; a direct one gets -1 and
            // no entry in references.
            if (annots[i] is PdfReference sourceReference)
            {
                sourceNumber = sourceReference.Id.Number;
                references[sourceNumber] = reference;
            }
            entries.Add((annot, sourceNumber, reference, linkDestination));
        }
        // When nothing is kept, the target page's Annots is left untouched.
        if (entries.Count == 0) return result;
        // New references are appended to any Annots the page already has.
        var target = page.GetArray(Annots) ?? new PdfArray();
        page[Annots] = target;

        foreach (var (original, sourceNumber, reference, linkDestination) in entries)
        {
            var isWidget = Widget.Equals(original.GetName(Subtype));
            var isSignatureWidget = isWidget && PdfFieldKinds.HasSignatureValue(original, true);
            var copy = new PdfDictionary();
            foreach (var (key, value) in original)
            {
                if (key.Equals(P))
                {
                    copy[key] = pageReference;
                    continue;
                }
                // Popup, IRT and a non-widget Parent survive only if they point at another
                // annotation copied from the same page; otherwise the key is dropped.
                if (key.Equals(Popup) || key.Equals(Irt) || (key.Equals(PdfName.Parent) && !isWidget))
                {
                    if (value is PdfReference referenced && references.TryGetValue(referenced.Id.Number, out var relatedReference))
                        copy[key] = relatedReference;
                    continue;
                }
                // A widget's Parent is rebuilt by AttachWidget; structure parents and additional
                // actions are never copied.
                if (key.Equals(PdfName.Parent) || key.Equals(StructParent) || key.Equals(ObjectCopier.AdditionalActions)) continue;
                // A remapped link loses both Dest and A; the rewritten Dest is added after the
                // loop.
                if (linkDestination is not null && (key.Equals(Dest) || key.Equals(A))) continue;
                if (key.Equals(A) && !IsSafeAction(value)) continue;
                // A signature widget loses its value, and one with a signature value also loses
                // its appearance keys.
                if (key.Equals(V) && isWidget && PdfFieldKinds.IsSignature(original)) continue;
                if (isSignatureWidget && (key.Equals(AP) || key.Equals(AS))) continue;
                copy[key] = copier.Copy(value);
            }
            if (linkDestination is not null)
                copy[Dest] = linkDestination;
            if (isWidget)
                AttachWidget(file, copier, original, copy, reference);
            // Set fills the reserved reference only now, after AttachWidget may have added Parent,
            // renamed T or removed field keys.
            _objects.Set(reference, copy);
            target.Add(reference);
            result.Add(new CopiedAnnotation(original, sourceNumber, reference, copy));
        }
        return result;
    }

    public void Finish(PdfDictionary catalog)
    {
        // With no root fields, Finish writes no AcroForm and leaves the catalog unchanged.
        if (_rootFields.Count == 0) return;
        _form[Fields] = _rootFields;
        catalog[AcroForm] = _objects.Add(_form);
    }

    /// <summary>
    /// Returns whether to keep the link and, for page destinations, the rewritten destination. A
    /// safe non-GoTo action is kept as is, an unsafe one drops the link, and a link with neither
    /// Dest nor A is kept unchanged.
    /// </summary>
    private (bool Keep, PdfArray? Destination) MapLink(PdfFile file, PdfDictionary link)
    {
        var destination = link.Get(Dest);
        if (destination is null)
        {
            if (link.GetDictionary(A) is { } action)
            {
                if (!IsSafeAction(action) || action.GetName(S) is not { } actionType) return (false, null);
                if (!GoTo.Equals(actionType)) return (true, null);   // a non-GoTo action is preserved on its own
                destination = action.Get(D);
            }
        }
        if (destination is null) return (true, null);
        // DropPageLinks removes every link with a page destination, while URI and Named actions
        // are still kept.
        if (_options.Links == PdfLinkPolicy.DropPageLinks) return (false, null);

        var array = Explicit(file, destination);
        // The destination's first entry must be a page dictionary registered for the same file;
        // anything else, including an unresolved name, drops the link.
        if (array is null || array.Count == 0 || array.Get(0) is not PdfDictionary pageDictionary
            || !_pages.TryGetValue(file, out var map) || !map.TryGetValue(pageDictionary, out var targetPage))
            return (false, null);

        var copier = _copierFor(file);
        // The remaining entries are copied after the new page reference; for example, [sourcePage
        // /XYZ 0 792 0] becomes [targetPage /XYZ 0 792 0].
        var mapped = new PdfArray { targetPage };
        for (var i = 1; i < array.Count; i++) mapped.Add(copier.Copy(array[i]));
        return (true, mapped);
    }

    /// <summary>
    /// Links and actions are copied in full, so the conservative subset is limited to navigation that
    /// cannot affect files, sound or scripts. "Launch" and "JavaScript" are intentionally absent.
    /// The check follows Next chains and arrays of actions.
    /// </summary>
    private static bool IsSafeAction(PdfObject? action)
    {
        // Walks the action graph depth-first; the reference-identity visited set stops cycles in
        // Next chains.
        var pending = new Stack<PdfObject?>();
        var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        if (action is not null) pending.Push(action);
        while (pending.Count > 0)
        {
            var current = pending.Pop().Resolve();
            // Null entries and nodes already seen are skipped rather than rejected.
            if (current is null || current is PdfNull || !visited.Add(current)) continue;
            if (visited.Count > MaxActionNodes) return false;
            switch (current)
            {
                case PdfDictionary dictionary:
                    // A missing S, or an S outside SafeActions, rejects the whole graph; the Next
                    // entry may be a single action or an array, and both are pushed.
                    if (dictionary.GetName(S) is not { } subtype || !SafeActions.Contains(subtype.ToString())) return false;
                    if (dictionary[Next] is { } next) pending.Push(next);
                    break;
                case PdfArray array:
                    foreach (var item in array) pending.Push(item);
                    break;
                default:
                    // Any other object type, such as a number or string, rejects the action.
                    return false;
            }
        }
        // An absent or empty action counts as safe.
        return true;
    }

    /// <summary>
    /// Resolves a destination to its explicit form (page, fit type, ... ), which is what must be
    /// remapped onto the imported page. A named destination absent from the catalog yields null.
    /// </summary>
    private static PdfArray? Explicit(PdfFile file, PdfObject destination)
    {
        var resolved = destination.Resolve();
        switch (resolved)
        {
            // A name is looked up first in the catalog's Dests dictionary, then in the Dests name
            // tree.
            case PdfName name:
                var viaName = file.Catalog.GetDictionary(Dests)?.Get(name);
                viaName ??= FindName(file.Catalog.GetDictionary(Names)?.GetDictionary(Dests), name.Bytes);
                resolved = viaName;
                break;
            case PdfString text:
                // A string destination is looked up only in the name tree.
                resolved = FindName(file.Catalog.GetDictionary(Names)?.GetDictionary(Dests), text.Bytes);
                break;
        }
        // A destination stored as a dictionary holds its explicit array under D.
        if (resolved?.Resolve() is PdfDictionary viaDictionary) resolved = viaDictionary.Get(D);
        return resolved?.Resolve() as PdfArray;
    }

    private static PdfObject? FindName(PdfDictionary? root, ReadOnlySpan<byte> key)
    {
        // Searches the tree depth-first, scanning each node's key/value pairs linearly without
        // consulting Limits; the value is returned unresolved.
        if (root is null) return null;
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(PdfDictionary Node, int Depth)>();
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            var (node, depth) = pending.Pop();
            if (!visited.Add(node)) continue;
            if (node.GetArray(Names) is { } names)
                for (var i = 0; i + 1 < names.Count; i += 2)
                    if (names.Get(i) is PdfString name && name.Bytes.SequenceEqual(key))
                        return names[i + 1];
            if (depth >= MaxNameTreeDepth || node.GetArray(Kids) is not { } kids) continue;
            foreach (var kid in kids)
                if (kid.Resolve() is PdfDictionary child) pending.Push((child, depth + 1));
        }
        return null;
    }

    private void AttachWidget(PdfFile file, ObjectCopier copier, PdfDictionary source, PdfDictionary copy,
        PdfReference reference)
    {
        // Called for every widget, but only the first call per file merges that file's defaults.
        CopyFormDefaults(file, copier);
        // Only an indirect Parent that resolves to a dictionary mirrors the source hierarchy;
        // otherwise the widget becomes a root field itself.
        if (source[PdfName.Parent] is PdfReference parent && parent.Resolve() is PdfDictionary)
        {
            var mapped = MapField(file, copier, parent, 0);
            copy[PdfName.Parent] = mapped.Reference;
            Children(mapped.Field).Add(reference);
            return;
        }
        // Merge joins a widget to an existing root field with the same T name.
        if (_options.FormFields == PdfFieldConflict.Merge && JoinRoot(copy, reference)) return;
        AddRoot(copy, reference);
    }

    private bool JoinRoot(PdfDictionary widget, PdfReference reference)
    {
        // Joining needs a root that has a Kids array. Roots created by MapField always have one,
        // while a widget added directly as a root usually has none. For example, two pages each
        // with a root widget "Name" give "Name" and "Name_2" even under Merge.
        if (widget.Get(T) is not PdfString name || !_roots.TryGetValue(name.ToText(), out var existing)
            || existing.Field.GetArray(Kids) is not { } kids)
            return false;
        foreach (var key in FieldKeys)
            widget.Remove(key);
        widget[PdfName.Parent] = existing.Reference;
        kids.Add(reference);
        return true;
    }

    private (PdfReference Reference, PdfDictionary Field) MapField(PdfFile file, ObjectCopier copier,
        PdfReference field, int depth)
    {
        // A cache hit returns the copy made earlier for this source field, so widgets and
        // descendants share one parent.
        if (_fields.TryGetValue((file, field.Id.Number), out var existing)) return existing;
        var source = (PdfDictionary)field.Resolve()!;
        // At the depth cap the field is treated as having no parent and becomes a root.
        var hasParent = depth < MaxFieldDepth && source[PdfName.Parent] is PdfReference sourceParent
            && sourceParent.Resolve() is PdfDictionary;
        // Under Merge, a root field whose name is already taken by a root with Kids is joined to that root.
        if (!hasParent && _options.FormFields == PdfFieldConflict.Merge && source.Get(T) is PdfString fieldName
            && _roots.TryGetValue(fieldName.ToText(), out var joined) && joined.Field.GetArray(Kids) is not null)
        {
            _fields[(file, field.Id.Number)] = joined;
            return joined;
        }
        var copy = new PdfDictionary();
        var signature = PdfFieldKinds.IsSignature(source);
        foreach (var (key, value) in source)
        {
            if (key.Equals(Kids) || key.Equals(PdfName.Parent) || key.Equals(ObjectCopier.AdditionalActions)
                || key.Equals(A) && !IsSafeAction(value)
                || signature && key.Equals(V)) continue;
            copy[key] = copier.Copy(value);
        }
        // Kids starts empty and is filled only by children mapped into this field.
        copy[Kids] = new PdfArray();
        var reference = _objects.Add(copy);
        // Registering the field before recursing into its parent means a cyclic Parent chain hits
        // the cache instead of recursing again.
        _fields[(file, field.Id.Number)] = (reference, copy);
        if (hasParent)
        {
            var mapped = MapField(file, copier, (PdfReference)source[PdfName.Parent]!, depth + 1);
            copy[PdfName.Parent] = mapped.Reference;
            Children(mapped.Field).Add(reference);
        }
        else AddRoot(copy, reference);
        return (reference, copy);
    }

    private static PdfArray Children(PdfDictionary field)
    {
        // Returns the field's Kids, creating an empty array if it has none.
        if (field.GetArray(Kids) is { } kids) return kids;
        kids = new PdfArray();
        field[Kids] = kids;
        return kids;
    }

    private void AddRoot(PdfDictionary field, PdfReference reference)
    {
        if (field.Get(T) is PdfString name)
        {
            var text = name.ToText();
            // Under Fail a repeated root name throws; other policies rename instead.
            if (_roots.ContainsKey(text) && _options.FormFields == PdfFieldConflict.Fail)
                throw new InvalidOperationException(
                    $"The form field name \"{text}\" is used by more than one imported page. Import with PdfFieldConflict.Rename or Merge, or rename the field in the source.");
            var unique = text;
            // Suffixes start at 2: if "Name" and "Name_2" are taken, the field becomes "Name_3".
            for (var index = 2; _roots.ContainsKey(unique); index++) unique = string.Create(CultureInfo.InvariantCulture, $"{text}_{index}");
            _roots[unique] = (reference, field);
            if (unique != text) field[T] = new PdfString(unique);
        }
        // A field without a T string still becomes a root but is not entered in _roots, so it
        // cannot be joined or conflict.
        _rootFields.Add(reference);
    }

    private void CopyFormDefaults(PdfFile file, ObjectCopier copier)
    {
        // Runs at most once per file and does nothing when the source has no AcroForm.
        if (!_formDefaults.Add(file) || file.Catalog.GetDictionary(AcroForm) is not { } acroForm) return;
        // The first file that supplies a DA keeps it; NeedAppearances becomes true if any source
        // sets it.
        if (!_form.ContainsKey(DA) && acroForm.Get(DA) is { } defaultAppearance) _form[DA] = copier.Copy(defaultAppearance);
        if (acroForm.Get(NeedAppearances) is PdfBoolean { Value: true }) _form[NeedAppearances] = PdfBoolean.True;
        var resources = acroForm.GetDictionary(DR);
        if (resources is null) return;
        var accumulated = _form.GetDictionary(DR);
        if (accumulated is null)
        {
            accumulated = new PdfDictionary();
            _form[DR] = accumulated;
        }
        // Resource categories such as fonts are merged by name, and an existing name keeps the
        // first resource copied.
        foreach (var (category, value) in resources)
        {
            if (value.Resolve() is not PdfDictionary categoryResources) continue;
            var target = accumulated.GetDictionary(category);
            if (target is null)
            {
                target = new PdfDictionary();
                accumulated[category] = target;
            }
            foreach (var (name, resource) in categoryResources)
                if (!target.ContainsKey(name)) target[name] = copier.Copy(resource);
        }
    }
}

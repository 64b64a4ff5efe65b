using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Deep copy of objects from a source document into a target object table. Each indirect
/// object is reserved in the target before its content is copied, so shared objects stay shared
/// and cycles end. /Parent, /AA, structure-parent keys and /P page references on annotations and
/// structure elements are dropped.
/// With a shared copier, only ids in <paramref name="own"/> are copied here; every other indirect
/// object goes through the shared copier, so several scopes share one copy of it.
/// </summary>
internal sealed class ObjectCopier(
    PdfFile source, ObjectTable target, ObjectCopier? shared = null,
    IReadOnlySet<PdfObjectId>? own = null)
{
    /// <summary>
    /// Caps recursion both for Copy and for the XObject walk in TaggedFormPaths.
    /// </summary>
    public const int MaxDepth = 256;

    /// <summary>
    /// Maps a source id to its reserved target reference. Entries are added before the object's
    /// content is copied, and Alias never replaces one.
    /// </summary>
    private readonly Dictionary<PdfObjectId, PdfReference> _copied = [];
    public List<TaggedCopy> Tagged { get; } = [];            // copied indirects carrying structure-parent keys
    public PdfFile Source => source;

    public PdfObject Copy(PdfObject value) => Copy(value, 0);

    /// Where <paramref name="id"/> was copied, or null if never. Consults the shared copier too.
    public PdfReference? Copied(PdfObjectId id) => _copied.GetValueOrDefault(id) ?? shared?.Copied(id);

    /// Whether <paramref name="id"/> was copied or aliased by this copier itself.
    public bool Owns(PdfObjectId id) => _copied.ContainsKey(id);

    /// Ids of the form XObjects that carry structure-parent keys, reachable from the page's
    /// /Resources, together with the indirect resource dictionaries and XObject maps on the way
    /// to them.
    public static HashSet<PdfObjectId> TaggedFormPaths(PdfDictionary page)
    {
        // Only indirect objects land here, because direct resource dictionaries and XObject maps
        // have no id to record.
        HashSet<PdfObjectId> result = [];
        // Memo per XObject id. A false placeholder is stored before descending, so a form reached
        // again through its own resources reads as not carrying.
        Dictionary<PdfObjectId, bool> known = [];
        bool Walk(PdfObject? value, int depth)
        {
            if (value?.Resolve() is not PdfDictionary resources
                || resources[PdfName.XObject]?.Resolve() is not PdfDictionary names)
            {
                return false;
            }
            bool found = false;
            foreach ((_, PdfObject entry) in names)
            {
                // The loop does not stop at the first hit, so every carrying sibling is added to
                // the result. Direct XObject entries are not inspected.
                if (entry is PdfReference reference && Carries(reference, depth + 1))
                {
                    found = true;
                }
            }
            if (found)
            {
                if (value is PdfReference resourcesReference)
                {
                    result.Add(resourcesReference.Id);
                }
                if (resources[PdfName.XObject] is PdfReference namesReference)
                {
                    result.Add(namesReference.Id);
                }
            }
            return found;
        }
        bool Carries(PdfReference reference, int depth)
        {
            if (known.TryGetValue(reference.Id, out bool cached))
            {
                return cached;
            }
            known[reference.Id] = false;                     // cycle guard
            // Past MaxDepth or 100,000 distinct ids, the walk gives up and the form counts as not
            // carrying. Its false placeholder stays cached.
            if (depth > MaxDepth || known.Count > 100_000
                || reference.Resolve() is not PdfStream { Dictionary: { } shape }
                || !PdfName.Of("Form").Equals(shape.GetName(PdfName.Subtype)))
            {
                return false;
            }
            // A form carries if any form in its own resources does, or if it has a
            // structure-parent key itself.
            bool carries = Walk(shape[PdfName.Resources], depth)
                || shape.ContainsKey(StructParentsKey) || shape.ContainsKey(StructParentKey);
            known[reference.Id] = carries;
            if (carries)
            {
                result.Add(reference.Id);
            }
            return carries;
        }
        // The walk starts from inherited resources, so a /Resources on an ancestor node is
        // searched too.
        Walk(PdfImport.Inherited(page, PdfName.Resources), 0);
        return result;
    }

    /// Map a source object to an already-copied object, unless it is mapped already.
    public void Alias(PdfObjectId id, PdfReference target) => _copied.TryAdd(id, target);

    private PdfObject Copy(PdfObject value, int depth)
    {
        if (depth > MaxDepth)
        {
            throw new InvalidOperationException("An imported page nests objects deeper than "
                + MaxDepth + " levels.");
        }
        switch (value)
        {
            case PdfReference reference:
                // This is checked before deferring to the shared copier, so an id aliased here
                // resolves here even when it is not in own.
                if (_copied.TryGetValue(reference.Id, out PdfReference? existing))
                {
                    return existing;                         // shared objects stay shared
                }
                // With a shared copier and no own set, every indirect object goes to the shared
                // copier.
                if (shared is not null && own?.Contains(reference.Id) != true)
                {
                    return shared.Copy(reference, depth);    // document-level: one copy, every scope
                }
                // Reserving and registering before resolving means a reference back to this object
                // during descent returns the reserved reference.
                PdfReference reserved = target.Reserve();
                _copied.Add(reference.Id, reserved);         // registered before descending — cycles exist
                PdfObject original = source.Resolve(reference.Id);
                PdfObject copy = Copy(original, depth + 1);
                target.Set(reserved, copy);
                // The key is read from the original because CopyDictionary strips structure-parent
                // keys from the copy. Objects copied while descending finish first, so they are
                // listed ahead of the object that refers to them.
                if (TaggedCopy.Of(original, reserved, copy) is { } tagged)
                {
                    Tagged.Add(tagged);                      // recorded once the copy exists, in referencing order
                }
                return reserved;
            case PdfDictionary dictionary:
                return CopyDictionary(dictionary, depth);
            case PdfArray array:
                PdfArray copiedArray = [];
                foreach (PdfObject item in array)
                {
                    copiedArray.Add(Copy(item, depth + 1));
                }
                return copiedArray;
            case PdfStream stream:
                // The stream dictionary shares the stream's depth. The body is passed on as
                // RawData without decoding, together with whatever filter entries the dictionary
                // carried.
                PdfDictionary head = CopyDictionary(stream.Dictionary, depth);
                head.Remove(PdfName.Length);                 // the serializer recomputes it
                return new PdfStream(head, stream.RawData);
            default:
                return value;                                // scalars are immutable
        }
    }

    private PdfDictionary CopyDictionary(PdfDictionary dictionary, int depth)
    {
        PdfDictionary copy = new();
        // /AA and the structure-parent keys are removed at every nesting level, not only on the
        // page. TaggedCopy reads them from the source instead.
        foreach ((PdfName key, PdfObject value) in dictionary)
        {
            // /Parent and /P page references would pull in the source's page tree.
            if (key.Equals(PdfName.Parent) || key.Equals(AdditionalActions)
                || key.Equals(StructParentKey) || key.Equals(StructParentsKey)
                || (key.Equals(PageReference) && IsPageReference(dictionary)))
            {
                continue;
            }
            copy[key] = Copy(value, depth + 1);
        }
        return copy;
    }

    /// /P is a page reference only on structure elements and annotations, or where it points at
    /// a page-tree node; anything else with that key copies normally.
    private static bool IsPageReference(PdfDictionary dictionary)
    {
        // On annotations and structure elements, /P is dropped whatever it points at.
        PdfName? type = dictionary.GetName(PdfName.Type);
        if (Annot.Equals(type) || StructElem.Equals(type))
        {
            return true;
        }
        // Without such a /Type, /P is dropped only when it leads straight to a dictionary typed
        // /Page or /Pages.
        return dictionary.Get(PageReference) is PdfDictionary target
            && (PdfName.Page.Equals(target.GetName(PdfName.Type)) || PdfName.Pages.Equals(target.GetName(PdfName.Type)));
    }

    public static readonly PdfName AdditionalActions = PdfName.Of("AA");
    private static readonly PdfName PageReference = PdfName.Of("P"), Annot = PdfName.Of("Annot"),
        StructElem = PdfName.Of("StructElem"),
        StructParentKey = PdfName.Of("StructParent"),
        StructParentsKey = PdfName.Of("StructParents");
}

/// One copied indirect object whose source carries a structure-parent key: /StructParents
/// when <see cref="Plural"/> is true, /StructParent otherwise.
internal sealed record TaggedCopy(PdfObject Source, PdfReference Target, PdfObject Copy, long Key, bool Plural)
{
    /// The copy's dictionary, or the stream's dictionary for a stream.
    public PdfDictionary CopyDictionary => Copy is PdfStream stream ? stream.Dictionary : (PdfDictionary)Copy;

    /// Null when the source carries no structure-parent key or the copy is neither a dictionary
    /// nor a stream.
    public static TaggedCopy? Of(PdfObject source, PdfReference target, PdfObject copy)
    {
        PdfDictionary? dictionary = source is PdfStream stream ? stream.Dictionary : source as PdfDictionary;
        // Returns null unless the source holds a dictionary and the copy is a dictionary or
        // stream.
        switch (dictionary is null, copy is PdfStream or PdfDictionary)
        {
            case (true, _) or (_, false):
                return null;   // tag objects are dictionaries or streams
        }
        // /StructParents is checked first, so an object with both keys is recorded as plural. A
        // non-integer value is treated as if the key were absent.
        if (dictionary!.Get(PdfName.Of("StructParents")) is PdfInteger plural)
        {
            return new TaggedCopy(source, target, copy, plural.Value, Plural: true);
        }
        return dictionary.Get(PdfName.Of("StructParent")) is PdfInteger singular
            ? new TaggedCopy(source, target, copy, singular.Value, Plural: false) : null;
    }
}

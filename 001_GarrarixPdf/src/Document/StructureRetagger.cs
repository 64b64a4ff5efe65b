using System.Buffers.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Keeps tagged field widgets inside the document's logical structure.
/// The structure tree refers to a <c>/Widget</c> annotation from inside a <c>/Form</c>
/// element, or from a page <c>/Annot</c> element by <c>/OBJR</c> reference (ISO 32000-1,
/// 14.7.2). Rewriting a widget renumbers it and replaces its dictionary, so the element has
/// to follow over to the new annotation. The replacement is an <c>/MCR</c> marked content
/// reference - for a widget merged onto its page that is what keeps its content under page
/// content rather than inside the <c>/Form</c>.
/// </summary>
internal sealed class StructureRetagger
{
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    private static readonly PdfName ParentTreeNextKey = PdfName.Of("ParentTreeNextKey");
    private static readonly PdfName K = PdfName.Of("K");
    private static readonly PdfName Obj = PdfName.Of("Obj");
    private static readonly PdfName Mcr = PdfName.Of("MCR");
    private static readonly PdfName Mcid = PdfName.Of("MCID");
    private static readonly PdfName Pg = PdfName.Of("Pg");
    private static readonly PdfName Objr = PdfName.Of("OBJR");

    private readonly PdfPage _page;
    private readonly PdfDictionary _root;
    private readonly PdfDictionary _tree;
    private readonly SortedDictionary<long, PdfObject> _parents;
    private readonly HashSet<int> _unused;
    private PdfArray _marks;
    private int _nextMcid = -1;
    private bool _noMcidLeft;
    private bool _changed;

    private StructureRetagger(
        PdfPage page, PdfDictionary root, PdfDictionary tree, HashSet<int> unused)
    {
        _page = page;
        _unused = unused;
        _root = root;
        _tree = tree;
        _parents = PdfNameTree.ReadNumbers(tree);
    }

    /// <summary>
    /// Null when the document is not tagged, or its structure tree has no parent tree.
    /// </summary>
    public static StructureRetagger For(PdfPage page, HashSet<int> unused)
    {
        var root = page.Document.File.Catalog.GetDictionary(StructTreeRoot);
        // Also null when the catalog has no /StructTreeRoot, since the null-conditional makes the
        // pattern fail.
        if (root?.GetDictionary(ParentTree) is not { } tree)
            return null;
        return new StructureRetagger(page, root, tree, unused);
    }

    /// <summary>
    /// Detaches references to the removed annotations from the structure tree and pulls out
    /// each element that is left with nothing beneath it. The tree otherwise pins the removed
    /// widgets as live, so their dictionaries and the appearance streams they reach would
    /// survive the save untouched.
    /// </summary>
    public static void RemoveReferences(
        PdfFile file, HashSet<PdfDictionary> removed, HashSet<int> unused,
        IReadOnlySet<PdfDictionary> emptied)
    {
        var root = file.Catalog.GetDictionary(StructTreeRoot);
        if (root is null) return;

        // Elements are matched by identity, so two distinct elements with equal entries stay
        // apart. The map records each element's parent so that pruning can later walk upward.
        var parents = new Dictionary<PdfDictionary, PdfDictionary>(
            ReferenceEqualityComparer.Instance);
        var pruned = new List<PdfDictionary>();
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfDictionary>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var element = stack.Pop();
            // The visited set stops a cycle, or an element shared by two parents, from being
            // walked and judged twice.
            if (!visited.Add(element)) continue;
            var changed = false;

            if (element.Get(K) is PdfArray kids)
            {
                // Walking backwards keeps the indices still to be visited valid after a RemoveAt.
                for (var i = kids.Count - 1; i >= 0; i--)
                {
                    // A kid that is not a dictionary, such as a bare MCID number, is kept and not
                    // descended into.
                    if (kids[i].Resolve() is not PdfDictionary kid) continue;
                    if (IsReferenceTo(kid, removed))
                    {
                        NoteUnused(kids[i], unused);
                        kids.RemoveAt(i);
                        changed = true;
                    }
                    else
                    {
                        // The first parent seen wins. An element reached from two parents is later
                        // detached from that one only.
                        parents.TryAdd(kid, element);
                        stack.Push(kid);
                    }
                }
            }
            else if (element[K] is { } single && single.Resolve() is PdfDictionary child)
            {
                if (IsReferenceTo(child, removed))
                {
                    NoteUnused(single, unused);
                    element.Remove(K);
                    changed = true;
                }
                else
                {
                    parents.TryAdd(child, element);
                    stack.Push(child);
                }
            }

            // An element that still holds content is left alone. Only an element that lost
            // its last reference in this pass, or one marked as emptied that has nothing
            // beneath it, is dropped.
            if (changed && !ReferenceEquals(element, root) && HasNoKids(element))
                pruned.Add(element);
            else if (emptied.Contains(element) && !ReferenceEquals(element, root)
                && HasNoKids(element))
                pruned.Add(element);
        }

        // Pruning waits until the walk is done, so the parent map is complete and no kids array is
        // edited while it is being iterated.
        foreach (var element in pruned)
            Prune(element, root, parents, unused);
    }

    /// <summary>
    /// Pulls the emptied elements out of the tree, drops the ID tree and parent tree entries
    /// that named them, and releases the objects nothing reaches any more.
    /// </summary>
    public static void PruneEmptied(PdfFile file, IReadOnlySet<PdfDictionary> emptied)
    {
        if (emptied.Count == 0) return;
        var root = file.Catalog.GetDictionary(StructTreeRoot);
        if (root is null) return;

        var orphans = new HashSet<int>();
        // With an empty removed set, no /OBJR is detached; only the emptied elements are pulled.
        // Orphans collects the object numbers of the references dropped along the way.
        RemoveReferences(file, new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance),
            orphans, emptied);
        // An emptied element that was held directly, not by reference, leaves no object number
        // behind, so there is nothing more to clean.
        if (orphans.Count == 0) return;

        var pruned = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Only numbers that are still present and still dictionaries count as pruned elements.
        foreach (var number in orphans)
            if (file.Objects.Contains(number) && file.Objects[number] is PdfDictionary element)
                pruned.Add(element);

        if (root.GetDictionary(PdfName.Of("IDTree")) is { } idTree)
        {
            var entries = PdfNameTree.ReadEntries(idTree);
            var kept = entries
                .Where(e => e.Item2.Resolve() is not PdfDictionary d || !pruned.Contains(d))
                .ToList();
            if (kept.Count != entries.Count)
                PdfNameTree.WriteEntries(idTree, kept);
        }

        if (root.GetDictionary(ParentTree) is { } parentTree)
        {
            var entries = PdfNameTree.ReadNumbers(parentTree);
            var removedKeys = entries
                .Where(p => p.Value.Resolve() is PdfDictionary d && pruned.Contains(d))
                .Select(p => p.Key)
                .ToList();
            if (removedKeys.Count > 0)
            {
                foreach (var key in removedKeys) entries.Remove(key);
                PdfNameTree.WriteNumbers(parentTree, entries);
            }
        }

        PdfObjectGraph.RemoveUnreachable(file, orphans);
    }

    private static void Prune(PdfDictionary element, PdfDictionary root,
        Dictionary<PdfDictionary, PdfDictionary> parents, HashSet<int> unused)
    {
        var current = element;
        // Walk up only as far as a parent that still has kids of its own.
        while (!ReferenceEquals(current, root)
            && parents.Remove(current, out var parent)
            && RemoveKid(parent, current, unused))
        {
            if (ReferenceEquals(parent, root) || !HasNoKids(parent)) break;
            current = parent;
        }
    }

    /// <summary>
    /// Absent, null or an empty array all mean empty. A single dictionary or an MCID number counts
    /// as content.
    /// </summary>
    private static bool HasNoKids(PdfDictionary element) =>
        element.Get(K) is null or PdfNull or PdfArray { Count: 0 };

    private static bool RemoveKid(PdfDictionary parent, PdfDictionary kid, HashSet<int> unused)
    {
        if (parent.Get(K) is PdfArray kids)
        {
            for (var i = 0; i < kids.Count; i++)
            {
                if (!ReferenceEquals(kids[i].Resolve(), kid)) continue;
                NoteUnused(kids[i], unused);
                kids.RemoveAt(i);
                // An emptied array is removed entirely, so no element is left holding an empty /K.
                if (kids.Count == 0) parent.Remove(K);
                return true;
            }
            return false;
        }

        if (parent[K] is { } single && ReferenceEquals(single.Resolve(), kid))
        {
            NoteUnused(single, unused);
            parent.Remove(K);
            return true;
        }

        return false;
    }

    private static bool IsReferenceTo(PdfDictionary kid, HashSet<PdfDictionary> removed) =>
        Objr.Equals(kid.GetName(PdfName.Type)) &&
        kid.Get(Obj) is PdfDictionary target && removed.Contains(target);

    private static void NoteUnused(PdfObject item, HashSet<int> unused)
    {
        if (item is PdfReference reference)
            unused.Add(reference.Id.Number);
    }

    /// <summary>
    /// Replaces the element's K with an <c>/MCR</c>, returning the MCID it now refers to.
    /// Null when the element is not part of the tree, or no content stream can name a number.
    /// </summary>
    public int? Retag(PdfDictionary annotation)
    {
        // The annotation's /StructParent is the key of its element in the parent tree.
        if (annotation.Get(DocumentNames.StructParent) is not PdfInteger number) return null;
        if (!_parents.TryGetValue(number.Value, out var existing)) return null;
        if (existing.Resolve() is not PdfDictionary element) return null;
        // The number is reserved before Replace, but the counter only advances once Replace has
        // succeeded.
        if (NextMcid() is not { } mcid) return null;

        var reference = new PdfDictionary
        {
            { PdfName.Type, Mcr },
            { Pg, _page.Reference },
            { Mcid, PdfInteger.Of(mcid) },
        };

        // Nothing has been written yet at this point, so a failed swap leaves the tree and the
        // marks as they were.
        if (!Replace(element, annotation, reference)) return null;

        var marks = Marks();
        while (marks.Count <= mcid) marks.Add(PdfNull.Instance);
        // The original entry is stored, reference or not, so the marks point at the same object as
        // the tree.
        marks[mcid] = existing;

        // The element no longer points at the annotation, so the annotation no longer names
        // the element. Left in place, /StructParent would look like a dangling tree key.
        annotation.Remove(DocumentNames.StructParent);
        _parents.Remove(number.Value);
        // Later calls continue from here without rescanning the content streams.
        _nextMcid = mcid + 1;
        _changed = true;
        return mcid;
    }

    /// <summary>
    /// Drops the tree entry for an annotation that used to be a field widget but is no
    /// longer one.
    /// </summary>
    public void Forget(PdfDictionary annotation)
    {
        if (annotation.Get(DocumentNames.StructParent) is not PdfInteger number) return;
        if (_parents.Remove(number.Value)) _changed = true;
    }

    /// <summary>
    /// Writes the updated tree back as a single flat leaf and advances
    /// /ParentTreeNextKey past every key in it.
    /// </summary>
    public void Commit()
    {
        // An untouched tree is never rewritten, so it keeps its nested form.
        if (!_changed) return;

        var nums = new PdfArray();
        var nextKey = _root.GetInt(ParentTreeNextKey, 0);
        // SortedDictionary yields keys in ascending order, which a /Nums array needs.
        foreach (var (key, value) in _parents)
        {
            nums.Add(PdfInteger.Of(key));
            nums.Add(value);
            // Example: with keys 0, 3 and 7 and a stored next key of 5, the result is 8. The clamp
            // keeps a huge key from overflowing the cast.
            nextKey = Math.Max(nextKey, (int)Math.Min(key + 1, int.MaxValue));
        }

        // A rewritten single-leaf tree drops the old /Kids and /Limits; a nested one would
        // contradict both.
        _tree.Remove(PdfName.Kids);
        _tree.Remove(PdfName.Of("Limits"));
        _tree[DocumentNames.Nums] = nums;
        _root[ParentTreeNextKey] = PdfInteger.Of(nextKey);

        _changed = false;
    }

    private static bool Refers(PdfObject item, PdfDictionary annotation) =>
        item.Resolve() is PdfDictionary d && ReferenceEquals(d.Get(Obj), annotation);

    /// <summary>
    /// Swaps one reference for another, entering <paramref name="reference"/> bare.
    /// </summary>
    private bool Replace(PdfDictionary element, PdfDictionary annotation, PdfDictionary reference)
    {
        if (element.Get(K) is PdfArray kids)
        {
            for (var i = 0; i < kids.Count; i++)
            {
                if (!Refers(kids[i], annotation)) continue;
                // If the replaced /OBJR was an indirect object, its number is now free to drop.
                NoteUnused(kids[i], _unused);
                kids[i] = reference;
                return true;
            }
            return false;
        }

        if (element[K] is { } single && Refers(single, annotation))
        {
            NoteUnused(single, _unused);
            element[K] = reference;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The reverse mapping from MCID to element. Adopts the page's existing array when it
    /// has one, otherwise adds a fresh one under a new key and points the page's
    /// /StructParents at it.
    /// </summary>
    private PdfArray Marks()
    {
        if (_marks is not null) return _marks;

        // The page's existing array is adopted only when /StructParents names a tree entry that
        // resolves to an array.
        if (_page.Dictionary.Get(DocumentNames.StructParents) is PdfInteger key
            && _parents.TryGetValue(key.Value, out var existing)
            && existing.Resolve() is PdfArray array)
            return _marks = array;

        // Take the larger of the stored next key and the highest key plus one, so no existing key
        // is reused. Example: a stored 5 with a highest key of 9 gives 10.
        var nextKey = Math.Max(
            _root.GetInt(ParentTreeNextKey, 0),
            _parents.Count == 0 ? 0 : (int)Math.Min(_parents.Keys.Max() + 1, int.MaxValue));
        var marks = new PdfArray();

        _parents[nextKey] = _page.Document.File.Objects.Add(marks);
        _page.Dictionary[DocumentNames.StructParents] = PdfInteger.Of(nextKey);
        // The next key is advanced at once, so a later Commit or Marks call cannot hand out the
        // same key again.
        _root[ParentTreeNextKey] = PdfInteger.Of(nextKey + 1);
        _changed = true;

        return _marks = marks;
    }

    private int? NextMcid()
    {
        // The refusal is remembered, so later calls skip the rescan.
        if (_noMcidLeft) return null;
        if (_nextMcid >= 0) return _nextMcid;

        // Numbers below the existing marks are already taken on this page, and so is every
        // MCID the page's content streams already use.
        var count = Marks().Count;
        // Marks 0 to count-1 are taken. For example, with 3 marks the first number handed out is
        // at least 3.
        var next = count - 1;

        foreach (var stream in ContentParts())
        {
            try
            {
                next = Math.Max(next, HighestMcid(stream.ReadDecoded()));
            }
            catch (Exception ex) when (ex is Parsing.PdfParseException or
                                            InvalidDataException or NotSupportedException)
            {
                // A stream that cannot be read contributes no numbers.
            }
        }

        // Example: with 3 marks and a highest MCID of 5000 in the streams, 5000 is at least 4099,
        // so no number is given.
        if (next >= count + MaxMcidGap)
        {
            _noMcidLeft = true;
            return null;
        }

        return _nextMcid = next + 1;
    }

    /// <summary>
    /// How far past the existing marks the page's own MCIDs may reach before no new number
    /// is handed out; the mapping array is index-addressed and would otherwise fill with holes.
    /// </summary>
    internal const int MaxMcidGap = 4096;

    private IEnumerable<PdfStream> ContentParts()
    {
        var contents = _page.Dictionary.Get(PdfName.Of("Contents"));
        // /Contents may be a single stream or an array of them. Anything else yields no streams,
        // and array items that do not resolve to a stream are skipped.
        if (contents is PdfStream single)
        {
            yield return single;
            yield break;
        }

        if (contents is not PdfArray array) yield break;
        foreach (var item in array)
            if (item.Resolve() is PdfStream stream)
                yield return stream;
    }

    /// <summary>
    /// The highest <c>/MCID</c> number in a content stream, found by a byte scan rather than
    /// a parse of its operators; -1 when there is none.
    /// </summary>
    private static int HighestMcid(ReadOnlySpan<byte> content)
    {
        var highest = -1;
        while (true)
        {
            // Any occurrence counts, even one that is not an operand. That can only raise the
            // result.
            var at = content.IndexOf("/MCID"u8);
            if (at < 0) break;
            // Advancing by 5, the length of "/MCID", moves past this match so the loop always
            // ends.
            content = content[(at + 5)..];

            // Skip the whitespace that may separate the number from the name.
            var start = 0;
            while (start < content.Length &&
                   content[start] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
                start++;
            // The value TryParse writes on failure is not used, so no further check is needed.
            if (Utf8Parser.TryParse(content[start..], out int number, out _))
                if (number >= 0)
                    highest = Math.Max(highest, number);
        }
        return highest;
    }
}

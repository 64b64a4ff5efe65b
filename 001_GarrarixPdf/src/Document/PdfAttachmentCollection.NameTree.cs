using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

public sealed partial class PdfAttachmentCollection
{
    /// <summary>
    /// Sorts a leaf's pairs by their keys' bytes, pairs whose key is not a string last; returns
    /// how many pairs it holds.
    /// </summary>
    private static int SortLeaf(PdfArray names)
    {
        var pairs = new List<(PdfString? Raw, PdfObject Key, PdfObject Value, int At)>(
            names.Count / 2);
        // Pairs only. An odd trailing item is kept aside and put back last.
        for (var i = 0; i + 1 < names.Count; i += 2)
            pairs.Add((names.Get(i) as PdfString, names[i], names[i + 1], i));
        // Ordinal over the keys' bytes; equal keys keep the order they had.
        pairs.Sort(static (a, b) =>
        {
            // Pairs with string keys come first, in byte order. Those without keep their relative
            // order after them.
            if (a.Raw is not null && b.Raw is not null)
            {
                var order = a.Raw.Bytes.SequenceCompareTo(b.Raw.Bytes);
                if (order != 0)
                    return order;
            }
            else if (a.Raw is not null)
                return -1;
            else if (b.Raw is not null)
                return 1;
            // List.Sort is not stable, so the original position breaks ties and keeps duplicate
            // keys in their order.
            return a.At.CompareTo(b.At);
        });
        // A trailing item past the last pair stays past it.
        var leftover = names.Count % 2 == 1 ? names[^1] : null;
        names.Clear();
        foreach (var (_, key, keyed, _) in pairs)
        {
            names.Add(key);
            names.Add(keyed);
        }
        if (leftover is not null)
            names.Add(leftover);
        // The pair count, which callers add to LeafMoves.
        return pairs.Count;
    }

    /// <summary>
    /// Adds or replaces one key: in place when the index is current and lacks it, else by
    /// rewriting the tree.
    /// </summary>
    private void AddToTree(string key, PdfObject value)
    {
        var keys = CurrentKeys(sort: true);
        // A key already present goes through a full rewrite, so its old pair is replaced rather
        // than duplicated.
        if (keys is not null && !keys.Entries.ContainsKey(key))
        {
            InsertKey(keys, key, value);
            return;
        }
        var entries = ReadTree();
        // Removes every pair with this key, duplicates included, before adding the single new one.
        entries.RemoveAll(entry => entry.Key == key);
        entries.Add(new TreeEntry(key, value));
        WriteTree(entries);
    }

    /// <summary>
    /// Rewrites the tree as one leaf sorted by the keys' bytes and rebuilds the key index; an
    /// empty list removes the tree.
    /// </summary>
    private void WriteTree(List<TreeEntry> entries)
    {
        // Bumped even when the list is empty and the tree is removed.
        Version++;
        var catalog = _document.File.Catalog;
        var names = catalog.GetDictionary(DocumentNames.Names);
        if (names is null)
        {
            names = new PdfDictionary();
            catalog[DocumentNames.Names] = names;
        }
        var root = names.GetDictionary(AttachmentNames.EmbeddedFiles);
        // Cleared before the write, so the early return below leaves no index pointing at a
        // removed tree.
        _keys = null;
        if (entries.Count == 0)
        {
            names.Remove(AttachmentNames.EmbeddedFiles);
            if (names.Count == 0)
                catalog.Remove(DocumentNames.Names);
            return;
        }
        if (root is null)
        {
            root = new PdfDictionary();
            names[AttachmentNames.EmbeddedFiles] = root;
        }
        // A key keeps the string it was read from while that still decodes to it.
        var sorted = entries.Select(entry => (
            entry.Key,
            Raw: entry.Raw is not null && entry.Raw.ToText() == entry.Key
                ? entry.Raw : new PdfString(entry.Key),
            entry.Value))
            // Not Text.CompareTo: a culture's collation may ignore characters such as "/" and
            // "_", and the order must be the order of the bytes.
            .ToList();
        sorted.Sort((a, b) => a.Raw.Bytes.SequenceCompareTo(b.Raw.Bytes));
        var names_ = new PdfArray();
        // A duplicate key leaves the tree without an index.
        var index = new Dictionary<string, (PdfString Raw, PdfObject Value)>(sorted.Count,
            StringComparer.Ordinal);
        var unique = true;
        foreach (var (key, raw, value) in sorted)
        {
            names_.Add(raw);
            names_.Add(value);
            // Keeps adding after a duplicate, so every pair still reaches the leaf. Only the index
            // is given up.
            unique &= index.TryAdd(key, (raw, value));
        }
        // The root becomes the single leaf, so old kids and any /Limits must go.
        root.Remove(PdfName.Kids);
        root.Remove(DocumentNames.Limits);
        root[DocumentNames.Names] = names_;
        _keys = unique ? new KeyIndex(root, names_, index) : null;
    }

    /// <summary>The first pair whose key sorts after the given bytes, by ordinal byte order.</summary>
    private static int UpperBound(PdfArray names, ReadOnlySpan<byte> key)
    {
        // Counts pairs, not items: a leaf of 6 items searches pairs 0 to 3.
        int lo = 0, hi = names.Count / 2;
        while (lo < hi)
        {
            // The unsigned shift keeps the midpoint from overflowing on large counts.
            var mid = (lo + hi) >>> 1;
            // An equal key sorts before the new one, so equal keys keep their order.
            if (((PdfString)names[mid * 2]).Bytes.SequenceCompareTo(key) <= 0)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Appends a key at the leaf's end; one that sorts before the last key marks the leaf
    /// unsorted, and the leaf is then sorted at the latest when the document commits.
    /// </summary>
    private void AppendKey(KeyIndex keys, string key, PdfObject value)
    {
        Version++;
        var raw = new PdfString(key);
        var names = keys.Names;
        // Only the first out-of-order append compares. Once the leaf is marked, later appends skip
        // the check.
        if (!keys.Unsorted && names.Count >= 2
            && names[names.Count - 2] is PdfString last
            && last.Bytes.SequenceCompareTo(raw.Bytes) > 0)
        {
            keys.Unsorted = true;
            if (!_sortHook)
            {
                _sortHook = true;
                // Sorts at commit even if no sorted read comes before it.
                _document.AddCommitHook(() => CurrentKeys(sort: true));
            }
        }
        names.Add(raw);
        names.Add(value);
        LeafMoves++;
        keys.Entries.Add(key, (raw, value));
        keys.Seal();
    }

    /// <summary>
    /// Inserts a key into the sorted leaf at its place.
    /// </summary>
    private void InsertKey(KeyIndex keys, string key, PdfObject value)
    {
        Version++;
        var raw = new PdfString(key);
        var names = keys.Names;
        int index = UpperBound(names, raw.Bytes);
        // A pair past every key is appended rather than inserted.
        if (index * 2 == names.Count)
        {
            names.Add(raw);
            names.Add(value);
        }
        else
        {
            names.Insert(index * 2, raw);
            names.Insert(index * 2 + 1, value);
        }
        // The new pair plus every pair after it. Inserting at pair 2 into a leaf that now holds 6
        // pairs moves 4.
        LeafMoves += names.Count / 2 - index;
        keys.Entries.Add(key, (raw, value));
        keys.Seal();
    }

    /// <summary>
    /// Removes a key from the leaf and returns its value. The binary search finds it in a sorted
    /// leaf; otherwise a scan finds its string by identity.
    /// </summary>
    private PdfObject RemoveKey(KeyIndex keys, string key)
    {
        Version++;
        var (raw, value) = keys.Entries[key];
        var names = keys.Names;
        // The last pair whose bytes are not above the key's. The identity check confirms it is
        // this very string.
        int at = UpperBound(names, raw.Bytes) - 1;
        if (at < 0 || !ReferenceEquals(names[at * 2], raw))
        {
            // In an unsorted leaf the search can miss, so the string is found by reference.
            at = -1;
            for (var i = 0; i + 1 < names.Count; i += 2)
                if (ReferenceEquals(names[i], raw))
                {
                    at = i / 2;
                    break;
                }
        }
        // The same index twice: once for the key, then for the value that moved into its place.
        names.RemoveAt(at * 2);
        names.RemoveAt(at * 2);
        keys.Entries.Remove(key);
        keys.Seal();
        return value;
    }

    /// <summary>
    /// Removes the attachments from the tree, from the collection's display key and from every
    /// /AF array and file-attachment annotation that lists them; returns the identities found.
    /// </summary>
    private System.Collections.Generic.HashSet<object> Unlink(
        List<PdfAttachment> attachments)
    {
        var hit = new System.Collections.Generic.HashSet<object>();
        // Nothing to unlink writes nothing.
        if (attachments.Count == 0)
            return hit;
        var identities = new System.Collections.Generic.HashSet<object>();
        var keys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var attachment in attachments)
        {
            identities.Add(Identity(attachment));
            if (attachment.Key is { } key)
                keys.Add(key);
        }
        var entries = ReadTree();
        var before = entries.Count;
        // Matched by identity, not key, so every tree entry naming the same file goes, whatever
        // its key.
        entries.RemoveAll(entry =>
        {
            var identity = Identity(entry.Value);
            if (!identities.Contains(identity))
                return false;
            hit.Add(identity);
            return true;
        });
        if (entries.Count != before)
            WriteTree(entries);
        var collection = _document.File.Catalog.GetDictionary(AttachmentNames.Collection);
        if (collection is not null
            && Cos.Text(collection.Get(DocumentNames.D)) is { } display
            && keys.Contains(display))
            collection.Remove(DocumentNames.D);
        RemoveFromArray(_document.File.Catalog, AttachmentNames.AF, identities, hit);
        foreach (var page in _document.Pages)
        {
            var dictionary = page.Dictionary;
            RemoveFromArray(dictionary, AttachmentNames.AF, identities, hit);
            var annotations = dictionary.GetArray(DocumentNames.Annots);
            if (annotations is not null)
                for (var i = annotations.Count - 1; i >= 0; i--)
                    if (annotations[i].Resolve() is PdfDictionary annotation)
                    {
                        RemoveFromArray(annotation, AttachmentNames.AF, identities, hit);
                        if (AttachmentNames.FileAttachment.Equals(
                                annotation.GetName(PdfName.Subtype))
                            && annotation[AttachmentNames.FS] is { } file
                            && identities.Contains(Identity(file)))
                        {
                            // The annotation goes, its object with it, from the page's own
                            // annotations array.
                            hit.Add(Identity(file));
                            if (annotations[i] is PdfReference reference)
                                _document.File.Objects.Remove(reference.Id.Number);
                            annotations = page.OwnAnnotations();
                            annotations.RemoveAt(i);
                        }
                    }
            // The page's own resources, else inherited ones, as a reader would resolve them.
            if ((dictionary.GetDictionary(PdfName.Resources)
                    ?? Cos.Inherited(dictionary, PdfName.Resources)?.Resolve() as PdfDictionary)
                    is { } resources
                && resources.GetDictionary(AttachmentNames.XObject) is { } xObjects)
                foreach (var (_, xObject) in xObjects)
                    if (xObject.Resolve() is PdfStream stream)
                        RemoveFromArray(stream.Dictionary, AttachmentNames.AF, identities, hit);
        }
        WalkStructure(_document, (element, _) =>
            RemoveFromArray(element, AttachmentNames.AF, identities, hit));
        return hit;
    }

    /// <summary>Removes every entry of the array whose identity is listed, recording it as hit;
    /// an array left empty goes too.</summary>
    private static void RemoveFromArray(PdfDictionary dictionary, PdfName key,
        System.Collections.Generic.HashSet<object> identities,
        System.Collections.Generic.HashSet<object> hit)
    {
        var array = dictionary.GetArray(key);
        if (array is null)
            return;
        var removed = false;
        for (var i = array.Count - 1; i >= 0; i--)
        {
            var identity = Identity(array[i]);
            if (identities.Contains(identity))
            {
                array.RemoveAt(i);
                hit.Add(identity);
                removed = true;
            }
        }
        // An /AF array left empty is removed rather than kept empty.
        if (removed && array.Count == 0)
            dictionary.Remove(key);
    }

    /// <summary>
    /// Deletes the attachments' objects: their specifications, embedded file streams and
    /// collection items, except those an attachment still listed uses.
    /// </summary>
    private void Delete(List<PdfAttachment> attachments)
    {
        if (attachments.Count == 0)
            return;
        var kept = new HashSet<int>();
        var remaining = new List<PdfAttachment>();
        // Listed after the unlink, so only attachments still reachable keep their objects.
        Collect(remaining, container: null, depth: MaxPortfolioNesting, new NestedBudget());
        foreach (var attachment in remaining)
            Uses(attachment.Specification, kept);
        var objects = _document.File.Objects;
        foreach (var attachment in attachments)
        {
            var used = new HashSet<int>();
            Uses(attachment.Specification, used);
            foreach (var number in used)
                if (!kept.Contains(number))
                    objects.Remove(number);
            // The specification's own object goes too, unless a remaining attachment uses that
            // number.
            if (attachment.Reference is { } reference && !kept.Contains(reference.Id.Number))
                objects.Remove(reference.Id.Number);
        }
        // Nested documents opened from streams just deleted are released.
        ReleaseStaleNested();

        static void Uses(PdfDictionary specification, HashSet<int> numbers)
        {
            if (specification.GetDictionary(AttachmentNames.EF) is { } embedded)
                foreach (var (_, entry) in embedded)
                    if (entry is PdfReference stream)
                        numbers.Add(stream.Id.Number);
            if (specification[AttachmentNames.CI] is PdfReference item)
                numbers.Add(item.Id.Number);
        }
    }
}

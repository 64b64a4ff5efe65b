/*
 * Sync calls the locate callback on every Contains and Add and compares the result with the cached
 * root, leaf array and its Stamp. While all three match and the root has no Kids, the cached key
 * sets are reused; otherwise they are reloaded from the tree. Add drops keys already present or
 * repeated within the batch, then Insert splices the survivors into the cached sorted leaf, or,
 * when there is none, merges them with the tree's entries and rewrites the tree.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

// Append-only bookkeeping over a document's flat name tree (a leaf node's /Names array,
// in key-sorted pairs). Appending at the sort point keeps the array consistent without
// rebuilding the tree; when the names tree is missing or not a single sorted leaf, the
// entries are merged and written through the name-tree helper, and the registration that
// found no existing names tree creates one.
internal sealed class FlatNameTree
{
    private readonly Func<PdfDictionary?> locate;
    /// <summary>
    /// Called only when no names tree was located at insertion time.
    /// </summary>
    private readonly Func<PdfDictionary> create;
    private readonly HashSet<PdfString> _keys;
    /// <summary>
    /// The decoded-text view of _keys; Remember adds to both sets together so the string and
    /// PdfString overloads of Contains agree.
    /// </summary>
    private readonly HashSet<string> _texts;

    private PdfDictionary? _root;
    private PdfArray? _leaf;
    /// <summary>
    /// The leaf's Stamp after this class's own edits; any other value seen in Sync forces a reload.
    /// </summary>
    private long _stamp;

    public FlatNameTree(Func<PdfDictionary?> locate, Func<PdfDictionary> create)
    {
        this.locate = locate;
        this.create = create;
        _keys = new HashSet<PdfString>();
        _texts = new HashSet<string>(StringComparer.Ordinal);
    }

    public bool Contains(string key)
    {
        Sync();
        return _texts.Contains(key);
    }

    public bool Contains(PdfString key)
    {
        Sync();
        return _keys.Contains(key);
    }

    /// <summary>
    /// The first occurrence of a key wins. With "a" already stored, ("b",x), ("a",y), ("b",z) keeps
    /// only ("b",x).
    /// </summary>
    public void Add(IReadOnlyCollection<(string Key, PdfObject Value)> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        Sync();
        var kept = new List<(PdfString Key, PdfObject Value)>(entries.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach ((string text, PdfObject value) in entries)
        {
            if (!_texts.Contains(text) && seen.Add(text))
            {
                kept.Add((new PdfString(text), value));
            }
        }

        Insert(kept);
    }

    public void Add(IReadOnlyCollection<(PdfString Key, PdfObject Value)> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        Sync();
        var kept = new List<(PdfString Key, PdfObject Value)>(entries.Count);
        var seen = new HashSet<PdfString>();
        foreach (var entry in entries)
        {
            if (!_keys.Contains(entry.Key) && seen.Add(entry.Key))
            {
                kept.Add(entry);
            }
        }

        Insert(kept);
    }

    private void Insert(List<(PdfString, PdfObject)> entries)
    {
        if (entries.Count == 0)
        {
            return;
        }

        PdfDictionary destination = _root ?? create();
        // The slow path runs when there is no usable sorted leaf, or when destination was just
        // created and so differs from _root.
        if (_leaf is null || !ReferenceEquals(destination, _root))
        {
            List<(PdfString, PdfObject)> merged = PdfNameTree.ReadEntries(destination);
            foreach ((PdfString key, PdfObject value) in entries)
            {
                if (Remember(key))
                {
                    merged.Add((key, value));
                }
            }

            PdfNameTree.WriteEntries(destination, merged);
            _root = destination;
            // The rewritten tree is cached as the fast-path leaf only if WriteEntries left a Names
            // array on the root.
            _leaf = destination[DocumentNames.Names] as PdfArray;
            _stamp = _leaf?.Stamp ?? 0;
            return;
        }

        foreach ((PdfString key, PdfObject value) in entries)
        {
            if (!Remember(key))
            {
                continue;
            }

            int at = InsertionPoint(_leaf, key.Bytes);
            // Inserting the value first and then the key at the same index leaves the key directly
            // before its value.
            _leaf.Insert(at, value);
            _leaf.Insert(at, key);
        }

        // Recording the stamp here stops the next Sync from treating this method's own inserts as
        // a foreign change.
        _stamp = _leaf.Stamp;
    }

    private bool Remember(PdfString key)
    {
        if (!_keys.Add(key))
        {
            return false;
        }
        _texts.Add(key.ToText());
        return true;
    }

    private void Sync()
    {
        PdfDictionary? root = locate();
        // Kids is checked as well, because a root that gained children is no longer a single leaf.
        if (root is not null && ReferenceEquals(root, _root) && _leaf is not null
            && ReferenceEquals(root[DocumentNames.Names], _leaf) && _leaf.Stamp == _stamp
            && !root.ContainsKey(PdfName.Kids))
        {
            return;
        }

        _keys.Clear();
        _texts.Clear();
        _root = root;
        _leaf = null;
        if (root is null)
        {
            return;
        }

        foreach ((PdfString key, _) in PdfNameTree.ReadEntries(root))
        {
            Remember(key);
        }

        if (!root.ContainsKey(PdfName.Kids) && root[DocumentNames.Names] is PdfArray leaf && IsSortedLeaf(leaf))
        {
            _leaf = leaf;
            _stamp = leaf.Stamp;
        }
    }

    private static bool IsSortedLeaf(PdfArray leaf)
    {
        if (leaf.Count % 2 != 0)
        {
            return false;
        }

        ReadOnlySpan<byte> previous = default;
        for (int i = 0; i < leaf.Count; i += 2)
        {
            // Keys must rise strictly by bytes, so a repeated key also rejects the leaf.
            if (leaf[i] is not PdfString key || i > 0 && previous.SequenceCompareTo(key.Bytes) >= 0)
            {
                return false;
            }

            previous = key.Bytes;
        }

        return true;
    }

    /// <summary>
    /// This binary search runs over pair numbers and returns an array index. For [a,1,c,3] and key
    /// b, middle 1 ("c" &gt; b) sets high to 1, then middle 0 ("a" ≤ b) sets low to 1, so the
    /// result is 2.
    /// </summary>
    private static int InsertionPoint(PdfArray leaf, ReadOnlySpan<byte> key)
    {
        int low = 0;
        int high = leaf.Count / 2;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (((PdfString)leaf[middle * 2]!).Bytes.SequenceCompareTo(key) <= 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }
        return low * 2;
    }
}

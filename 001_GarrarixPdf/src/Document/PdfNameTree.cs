using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>Reads name and number trees.</summary>
internal static class PdfNameTree
{
    // PDF 32000-2:2020, 7.9.6: a name tree is a balanced tree of at most a few
    // levels in any real file. The cap is far above that, and keeps a malformed
    // tree whose kids loop back on themselves from diverging.
    private const int MaxDepth = 32;

    /// <summary>
    /// The value stored under the specified key, compared by raw bytes so a name
    /// written in a form we do not decode still matches its own key.
    /// </summary>
    public static PdfObject? Find(PdfDictionary? root, ReadOnlySpan<byte> key)
    {
        if (root == null)
        {
            return null;
        }
        // A depth-first scan of every node; Limits are ignored. Kids are pushed in array order, so
        // the last kid is searched first. That order only matters when a key appears more than
        // once.
        var pending = new Stack<(PdfDictionary Node, int Depth)>();
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            var (node, depth) = pending.Pop();
            // The visited set is keyed by reference, so a node reachable twice is read once.
            if (!visited.Add(node))
            {
                continue;
            }
            if (node.GetArray(DocumentNames.Names) is { } names)
            {
                // A trailing key without a value is ignored, as are keys that are not strings.
                for (var i = 0; i + 1 < names.Count; i += 2)
                {
                    if (names.Get(i) is PdfString k && k.Bytes.SequenceEqual(key))
                    {
                        return names[i + 1];
                    }
                }
            }
            // A node at depth 32 still has its own entries read, but its kids are not, so anything
            // below them is skipped.
            if (depth < MaxDepth
                && node.GetArray(PdfName.Kids) is { } kids)
            {
                foreach (var kid in kids)
                {
                    // Kids that do not resolve to a dictionary are skipped.
                    if (kid.Resolve() is PdfDictionary child)
                    {
                        pending.Push((child, depth + 1));
                    }
                }
            }
        }
        return null;
    }

    /// <summary>A number tree, in key order.</summary>
    public static SortedDictionary<long, PdfObject> ReadNumbers(PdfDictionary? root)
    {
        // The sorted dictionary gives key order whatever order the traversal takes.
        SortedDictionary<long, PdfObject> entries = [];
        if (root == null)
        {
            return entries;
        }
        var pending = new Stack<(PdfDictionary Node, int Depth)>();
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            var (node, depth) = pending.Pop();
            if (!visited.Add(node))
            {
                continue;
            }
            if (node.GetArray(DocumentNames.Nums) is { } nums)
            {
                for (var i = 0; i + 1 < nums.Count; i += 2)
                {
                    if (nums.Get(i) is PdfInteger key)
                    {
                        // The first value seen for a key wins, in traversal order; keys that are
                        // not integers are skipped.
                        entries.TryAdd(key.Value, nums[i + 1]);
                    }
                }
            }
            if (depth < MaxDepth && node.GetArray(PdfName.Kids) is { } kids)
            {
                foreach (var kid in kids)
                {
                    if (kid.Resolve() is PdfDictionary child)
                    {
                        pending.Push((child, depth + 1));
                    }
                }
            }
        }
        return entries;
    }

    /// <summary>
    /// Every name and value, in key order.
    /// </summary>
    /// <remarks>
    /// Duplicates collapse to the first occurrence rendered to text, and the keys
    /// come back decoded so callers can set and remove names by their text.
    /// </remarks>
    public static List<(string Name, PdfObject Value)> ReadAll(PdfDictionary? root)
    {
        List<(string Name, PdfObject Value)> list = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var (key, value) in ReadEntries(root))
        {
            // Different byte keys that decode to the same text collapse into one entry, and the
            // first wins.
            var name = key.ToText();
            if (seen.Add(name))
            {
                list.Add((name, value));
            }
        }
        return list;
    }

    /// <summary>Every key and value node, in key order, key objects intact.</summary>
    /// <remarks>
    /// <see cref="ReadAll"/> decodes every key and discards the original bytes,
    /// which is right for queries but wrong for copying: names' bytes in a
    /// source document with non-canonical UTF-16 representations must stay
    /// exactly as written, so rebuilding object graphs uses this variant.
    /// Duplicate keys are dropped, first occurrence in key order wins.
    /// </remarks>
    public static List<(PdfString Key, PdfObject Value)> ReadEntries(PdfDictionary? root)
    {
        List<(PdfString, PdfObject)> list = [];
        if (root == null)
        {
            return list;
        }
        HashSet<PdfString> seen = [];
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        Stack<(PdfDictionary Node, int Depth)> pending = [];
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            var (node, depth) = pending.Pop();
            if (!visited.Add(node))
            {
                continue;
            }
            if (node.GetArray(DocumentNames.Names) is { } names)
            {
                for (var i = 0; i + 1 < names.Count; i += 2)
                {
                    if (names.Get(i) is PdfString key && seen.Add(key))
                    {
                        list.Add((key, names[i + 1]));
                    }
                }
            }
            if (depth < MaxDepth && node.GetArray(PdfName.Kids) is { } kids)
            {
                // Kids are pushed in reverse so they pop in array order. Leftmost entries
                // therefore come first, which is key order for a tree whose kids are written
                // sorted.
                for (var i = kids.Count - 1; i >= 0; i--)
                {
                    if (kids[i].Resolve() is PdfDictionary child)
                    {
                        pending.Push((child, depth + 1));
                    }
                }
            }
        }
        return list;
    }

    /// <summary>Replaces the catalog's tree with a flat one, emptying it when no entries remain.</summary>
    public static void WriteFlat(PdfDictionary catalog, PdfName tree,
        IEnumerable<(string Name, PdfObject Value)> entries)
    {
        List<(PdfString Key, PdfObject Value)> sorted = [.. entries.Select(static e => (new PdfString(e.Name), e.Value))];
        // Name trees order keys by their encoded bytes, not by text, so "B" (0x42) sorts before
        // "a" (0x61).
        sorted.Sort(static (a, b) => a.Key.Bytes.SequenceCompareTo(b.Key.Bytes));
        var names = catalog.GetDictionary(DocumentNames.Names);
        if (sorted.Count == 0)
        {
            // Only this tree goes; the Names dictionary stays while other trees use it.
            if (names != null)
            {
                names.Remove(tree);
                if (names.Count == 0)
                {
                    catalog.Remove(DocumentNames.Names);
                }
            }
            return;
        }
        if (names == null)
        {
            // The catalog's Names dictionary and the tree root are created only when there are
            // entries to store.
            names = [];
            catalog[DocumentNames.Names] = names;
        }
        // An existing root dictionary is reused in place, so any other keys on it survive.
        if (names.GetDictionary(tree) is not { } root)
        {
            root = [];
            names[tree] = root;
        }
        WriteSorted(root, sorted);
    }

    /// <summary>Replaces a tree rooted at <paramref name="root"/> with a flat one holding the entries.</summary>
    public static void WriteEntries(PdfDictionary root,
        IEnumerable<(PdfString Key, PdfObject Value)> entries)
    {
        // The keys are kept byte for byte; only their order changes.
        List<(PdfString Key, PdfObject Value)> sorted = [.. entries];
        sorted.Sort(static (a, b) => a.Key.Bytes.SequenceCompareTo(b.Key.Bytes));
        WriteSorted(root, sorted);
    }

    /// <summary>Replaces a number tree rooted at <paramref name="root"/> with a flat one.</summary>
    public static void WriteNumbers(PdfDictionary root, SortedDictionary<long, PdfObject> entries)
    {
        PdfArray nums = [];
        foreach (var (key, value) in entries)
        {
            nums.Add(PdfInteger.Of(key));
            nums.Add(value);
        }
        // A flat root holds Nums alone. Dropping Kids detaches the old subtrees, and any stale
        // Limits goes with them.
        root.Remove(PdfName.Kids);
        root.Remove(DocumentNames.Limits);
        root[DocumentNames.Nums] = nums;
    }

    private static void WriteSorted(PdfDictionary root, List<(PdfString Key, PdfObject Value)> sorted)
    {
        PdfArray names = [];
        foreach (var (key, value) in sorted)
        {
            names.Add(key);
            names.Add(value);
        }
        // A flat root holds Names alone. Dropping Kids detaches the old subtrees, and any stale
        // Limits goes with them.
        root.Remove(PdfName.Kids);
        root.Remove(DocumentNames.Limits);
        root[DocumentNames.Names] = names;
    }
}

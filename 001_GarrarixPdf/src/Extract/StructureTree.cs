/*
 * Maps marked-content identifiers on a page or content stream to the structure elements that own
 * them, starting from the catalog's StructTreeRoot. It builds two indexes lazily, each once per
 * instance: the ParentTree number tree, keyed by StructParents index, and a depth-first walk of
 * the K kids. The walk records, for each page or stream and each MCID, the owning element and its
 * visit order, and notes whether any heading type occurs. Resolve checks the parent tree first and
 * falls back to the walk. Element hands out one wrapper per dictionary. NewestStamp finds the
 * latest edit stamp in the tree for edit tracking.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract;

internal sealed class StructureTree
{
    private static readonly PdfName StructTreeRootKey = PdfName.Of("StructTreeRoot"), RoleMapKey = PdfName.Of("RoleMap"), ParentTreeKey = PdfName.Of("ParentTree"), StructParentsKey = PdfName.Of("StructParents"),
        NumsKey = PdfName.Of("Nums"), KidsKey = PdfName.Of("Kids"), KKey = PdfName.Of("K"), SKey = PdfName.Of("S"), PgKey = PdfName.Of("Pg"), StmKey = PdfName.Of("Stm"), McidKey = PdfName.Of("MCID");
    /// <summary>
    /// Bounds on hostile or cyclic input: depth limits nesting, MaxNodes caps how many stack
    /// entries one walk pops, and MaxRoleSteps stops RoleMap chains that loop.
    /// </summary>
    internal const int MaxDepth = 256;
    private const int MaxNodes = 2_000_000, MaxRoleSteps = 8;
    private readonly PdfDictionary _root, _roleMap;
    /// <summary>
    /// Both indexes are built on first use; ExecutionAndPublication makes concurrent first callers
    /// wait for a single build.
    /// </summary>
    private readonly Lazy<Dictionary<long, PdfObject?>> _parentTree;
    private readonly Lazy<Walked> _walked;
    /// <summary>
    /// Counts NewestStamp calls separately per thread, since the field is thread-static.
    /// </summary>
    [ThreadStatic] internal static int WalksOnThisThread;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by reference, so two dictionaries with equal content still get separate wrappers;
    /// reads and writes go through _gate.
    /// </summary>
    private readonly Dictionary<PdfDictionary, PdfStructureElement> _elements = new(ReferenceEqualityComparer.Instance);
    public bool HasHeadings => _walked.Value.HasHeadings;
    public long ReadAt { get; }
    private StructureTree(PdfDictionary root, bool trackEdits)
    {
        // With edit tracking on, the whole tree is stamp-walked before ReadAt captures the current
        // stamp and registers it with PdfEditStamp.Watch.
        if (trackEdits) { NewestStamp(root); ReadAt = PdfEditStamp.Current; PdfEditStamp.Watch(ReadAt); }
        _root = root; _roleMap = root.GetDictionary(RoleMapKey); _parentTree = new(ReadParentTree, LazyThreadSafetyMode.ExecutionAndPublication); _walked = new(Walk, LazyThreadSafetyMode.ExecutionAndPublication);
    }
    public static StructureTree? Read(PdfDictionary catalog, bool trackEdits = false) =>
        catalog.GetDictionary(StructTreeRootKey) is { } root ? new StructureTree(root, trackEdits) : null;
    public (PdfStructureElement? Element, int MarkedDepth) Resolve(PdfDictionary page, PdfStream? stream, int mcid)
    {
        var owner = (object?)stream ?? page;
        // A missing entry yields the default tuple, whose Element is null.
        var walked = _walked.Value.Items.TryGetValue(owner, out var byMcid) && byMcid.TryGetValue(mcid, out var node) ? node : default;
        // Parent-tree path: the StructParents integer on the stream dictionary, or the page if
        // there is no stream, selects an array; the MCID then indexes that array. For example,
        // StructParents 3 mapping to [e0, e1] with mcid 1 gives e1, but only if e1 has an S key.
        var parents = (stream?.Dictionary ?? page).Get(StructParentsKey) is PdfInteger index && _parentTree.Value.TryGetValue(index.Value, out var parent)
            && parent is PdfArray array && mcid < array.Count && array.Get(mcid) is PdfDictionary item && item.ContainsKey(SKey) ? item : null;
        var dictionary = parents ?? walked.Element;
        // MarkedDepth is the walk's visit order for this MCID, or -1 when the walk never recorded
        // it, even if the parent tree found an element.
        return (dictionary is null ? null : Element(dictionary), walked.Element is null ? -1 : walked.MarkedDepth);
    }
    public PdfStructureElement? Element(PdfDictionary dictionary)
    {
        using var _ = _gate.EnterScope();
        if (!_elements.TryGetValue(dictionary, out var element))
            _elements[dictionary] = element = new PdfStructureElement(this, dictionary);
        return element;
    }
    public string StandardType(string type)
    {
        // Follows RoleMap links until there is no mapping, a mapping to itself, or 8 steps. For
        // example, Title→Heading→H1 returns "H1". Without a RoleMap the type comes back unchanged.
        for (var step = 0; step < MaxRoleSteps && _roleMap?.Get(PdfName.Of(type)) is PdfName next && next.ToString() != type; step++)
            type = next.ToString();
        return type;
    }
    private Dictionary<long, PdfObject?> ReadParentTree()
    {
        var result = new Dictionary<long, PdfObject?>();
        if (_root.GetDictionary(ParentTreeKey) is not { } root)
            return result;
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfDictionary Node, int Depth)>(); stack.Push((root, 0));
        // The Nums array holds key/value pairs, and an odd trailing entry is ignored. Kids are
        // pushed in reverse so the leftmost is popped first, and TryAdd keeps the first value seen
        // for a duplicate key.
        for (var visited = 0; stack.Count > 0 && visited++ < MaxNodes;)
        {
            var (node, depth) = stack.Pop();
            if (depth > MaxDepth || !seen.Add(node)) continue;
            if (node.GetArray(NumsKey) is { } numbers)
                for (var i = 0; i + 1 < numbers.Count; i += 2)
                    if (numbers.Get(i) is PdfInteger key) result.TryAdd(key.Value, numbers.Get(i + 1));
            if (node.GetArray(KidsKey) is { } kids)
                for (var i = kids.Count - 1; i >= 0; i--)
                    if (kids.Get(i) is PdfDictionary kid) stack.Push((kid, depth + 1));
        }
        return result;
    }
    private Walked Walk()
    {
        var result = new Walked();
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        // Each entry carries the structure element that owns the value and the page it inherits,
        // so MCIDs found below are attributed to the nearest enclosing element.
        var stack = new Stack<(PdfObject? Value, PdfDictionary? Owner, PdfDictionary? Page, int Depth)>();
        stack.Push((_root.Get(KKey), null, null, 0));
        var order = 0;
        for (var visited = 0; stack.Count > 0 && visited++ < MaxNodes;)
        {
            var (value, owner, page, depth) = stack.Pop();
            if (depth > MaxDepth) continue;
            // Integers are matched before Resolve because a bare integer inside K is an MCID, not
            // a reference.
            switch (value is PdfInteger ? value : value?.Resolve())
            {
                case PdfInteger number:
                    // A bare MCID counts only inside an element that has a page; order increments
                    // across all recorded MCIDs, giving document order.
                    if (owner is not null && page is not null && number.Value is >= 0 and <= int.MaxValue)
                        result.Add(page, (int)number.Value, owner, order++);
                    break;
                case PdfArray array when seen.Add(array):
                    // Pushing in reverse keeps array items popping in their original order.
                    for (var i = array.Count - 1; i >= 0; i--) stack.Push((array[i], owner, page, depth + 1));
                    break;
                case PdfDictionary dictionary when owner is not null && PdfValueName(dictionary.Get(PdfName.Type)) == "MCR":
                    // PDF 32000-1:2008 (ISO 32000-1) §14.7.4.3: an MCR identifies either
                    // a stream by Stm or all its page content by Pg; without Pg the
                    // enclosing structure element's page applies.
                    if (dictionary.Get(McidKey) is PdfInteger mcidValue && mcidValue.Value is >= 0 and <= int.MaxValue &&
                        (dictionary.Get(StmKey) is PdfStream referencedStream ? (object?)referencedStream : dictionary.GetDictionary(PgKey) ?? page) is { } referencedPage)
                        result.Add(referencedPage, (int)mcidValue.Value, owner, order++);
                    break;
                // Dictionaries with neither an S key nor an MCR type under an element, such as
                // object references, are skipped.
                case PdfDictionary dictionary when dictionary.ContainsKey(SKey) && seen.Add(dictionary):
                    // PDF 32000-1:2008 (ISO 32000-1) §14.7.2: a structure element's S value is its
                    // role (structure element type). Headings are standard types H/H1–H6, possibly
                    // through RoleMap chains (§14.7.3).
                    var type = PdfValueName(dictionary.Get(SKey));
                    if (type is not null && StandardType(type) is "H" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6")
                        result.HasHeadings = true;
                    // The element becomes owner of its kids, and its own Pg overrides the
                    // inherited page.
                    stack.Push((dictionary.Get(KKey), dictionary, dictionary.GetDictionary(PgKey) ?? page, depth + 1));
                    break;
            }
        }
        return result;
    }
    private static string? PdfValueName(PdfObject? value) => (value as PdfName)?.ToString();
    /// <summary>
    /// Results of Walk: the heading flag plus owner→MCID→(element, order), where the owner is a
    /// page dictionary or a stream, compared by reference.
    /// </summary>
    private sealed class Walked
    {
        public bool HasHeadings { get; set; }
        public Dictionary<object, Dictionary<int, (PdfDictionary Element, int MarkedDepth)>> Items { get; } = new(ReferenceEqualityComparer.Instance);
        public void Add(object owner, int mcid, PdfDictionary element, int order)
        {
            if (!Items.TryGetValue(owner, out var byMcid)) Items[owner] = byMcid = [];
            // TryAdd keeps the first, lowest-order element when one MCID is claimed twice.
            byMcid.TryAdd(mcid, (element, order));
        }
    }

    /// <summary>Newest edit stamp among the dictionaries and arrays reachable from <paramref name="root"/>, not following link-out keys;
    /// <see cref="long.MaxValue"/> when the tree is too large to walk.</summary>
    internal static long NewestStamp(PdfDictionary root)
    {
        WalksOnThisThread++;
        var newest = 0L;
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            // The check comes before each pop, so a tree with more than MaxNodes distinct
            // containers reports long.MaxValue rather than a partial maximum.
            if (seen.Count > MaxNodes) return long.MaxValue;
            switch (stack.Pop())
            {
                case PdfDictionary dictionary:
                    if (!seen.Add(dictionary)) continue;
                    newest = Math.Max(newest, dictionary.Stamp);
                    foreach (var (key, item) in dictionary)
                        if (!IsLinkOut(key) && item.Resolve() is PdfDictionary or PdfArray or PdfStream)
                            stack.Push(item.Resolve()!);
                    break;
                // A stream contributes through its dictionary; the stream object itself is not
                // added to seen.
                case PdfStream content:
                    stack.Push(content.Dictionary);
                    break;
                case PdfArray array when seen.Add(array):
                    newest = Math.Max(newest, array.Stamp);
                    foreach (var item in array)
                        if (item.Resolve() is PdfDictionary or PdfArray or PdfStream)
                            stack.Push(item.Resolve()!);
                    break;
            }
        }
        return newest;
    }
    // Keys whose targets lie outside the tree's own container graph:
    // P points to the parent, Pg to a page, Stm to a content stream,
    // StmOwn to a stream's owner and Obj to an arbitrary object.
    // Their stamps must not stand in for the tree's own edits.
    private static bool IsLinkOut(PdfName key) => key.Equals(PKey) || key.Equals(PgKey) || key.Equals(StmKey) || key.Equals(StmOwnKey) || key.Equals(ObjKey);
    private static readonly PdfName PKey = PdfName.Of("P"), StmOwnKey = PdfName.Of("StmOwn"), ObjKey = PdfName.Of("Obj");
}

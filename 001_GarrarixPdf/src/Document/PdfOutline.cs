namespace Garrarix.Pdf.Document
{
    using Garrarix.Pdf.Objects;

    /// <summary>
    /// The catalog outline tree. Structural edits relink First/Last/Next/Prev
    /// of the nodes involved.
    /// </summary>
    public sealed class PdfOutline : PdfOutlineNode
    {
        /// <summary>The deepest nesting the outline is walked to.</summary>
        internal const int MaxDepth = 256;

        /// <summary>The root <see cref="PdfDictionary.Stamp"/> counts were last settled at.</summary>
        private PdfDictionary? _countedRoot;

        /// <summary>The stamp paired with <see cref="_countedRoot"/>.</summary>
        private long _countedStamp;

        /// <summary>
        /// The child-less items which are to be expanded. A Count records
        /// openness only while the item has children, so an empty item which
        /// is open is recorded here instead.
        /// </summary>
        private readonly HashSet<PdfDictionary> _openLeaves = new(ReferenceEqualityComparer.Instance);

        internal PdfOutline(PdfDocument document) : base(null) => Document = document;

        public PdfDocument Document { get; }

        private protected override PdfDictionary? NodeDictionary => Document.File.Catalog.GetDictionary(AnnotationNames.Outlines);

        /// <summary>The number of items at any depth.</summary>
        public int TotalCount => All().Count();

        /// <summary>Every item, depth first, parents before their children.</summary>
        public IEnumerable<PdfOutlineItem> All() => Walk().Select(static entry => entry.Item);

        /// <summary>The first item, at any depth, whose title is exactly <paramref name="title"/>.</summary>
        public PdfOutlineItem? Find(string title) => All().FirstOrDefault(i => i.Title == title);

        internal IEnumerable<(PdfOutlineItem Item, int Depth)> Walk()
        {
            // One set is shared by the whole walk, so a dictionary reachable from two places is
            // listed once, under its first parent. A second enumeration of the same returned
            // sequence finds everything visited and yields nothing.
            var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            return Walk(NodeDictionary, 0);

            IEnumerable<(PdfOutlineItem, int)> Walk(PdfDictionary? node, int depth)
            {
                // Items are listed down to depth MaxDepth - 1 only; deeper items are skipped.
                if (node is null || depth >= MaxDepth)
                {
                    yield break;
                }

                foreach (var (reference, dictionary) in Children(node))
                {
                    if (visited.Add(dictionary))
                    {
                        yield return (new PdfOutlineItem(this, dictionary, reference), depth);
                        foreach (var found in Walk(dictionary, depth + 1))
                        {
                            yield return found;
                        }
                    }
                }
            }
        }

        // ------------------------------------------------------ relinking

        /// <summary>One copied outline item and the copied items beneath it, as a tree of its own.</summary>
        internal sealed record OutlineCopy(PdfDictionary Dictionary, List<OutlineCopy> Children)
        {
            /// <summary>Set once the copy holds an object number of its own.</summary>
            public PdfReference? Reference { get; set; }
        }

        /// <summary>
        /// Adds already-prepared copies at the end of the root
        /// (<paramref name="items"/>) and of the given nodes
        /// (<paramref name="under"/>), then brings the visible counts up to date.
        /// </summary>
        internal void AppendCopies(
            IReadOnlyList<OutlineCopy> items,
            IReadOnlyList<(PdfDictionary Node, PdfReference? NodeReference, List<OutlineCopy> Copies)>? under = null)
        {
            // Nothing to add: no root is created and the counts stay as they are.
            if (items.Count == 0 && (under is null || under.Count == 0))
            {
                return;
            }

            // Read before EnsureNode and the appends below edit the root. The per-level update
            // further down is used only when this same root dictionary still has the Stamp it had
            // when counts were last settled; a missing root always takes the full recount.
            var stamped = NodeDictionary is { } counted
                          && ReferenceEquals(counted, _countedRoot)
                          && counted.Stamp == _countedStamp;
            var (outlines, reference) = EnsureNode();
            // Node entries in insertion order, each carrying its copies: the
            // visible counts are refreshed from those known positions instead
            // of from a walk of the whole tree.
            var nodes = new List<(PdfDictionary Node, PdfReference? Reference, IReadOnlyList<OutlineCopy> Copies)>();
            if (items.Count > 0)
            {
                nodes.Add((outlines, reference, items));
            }

            foreach (var (node, nodeReference, copies) in under ?? Array.Empty<(PdfDictionary, PdfReference?, List<OutlineCopy>)>())
            {
                // An empty list is skipped, because AppendChildren reads copies[0].
                if (copies.Count > 0)
                {
                    nodes.Add((node, nodeReference, copies));
                }
            }

            foreach (var (node, nodeReference, copies) in nodes)
            {
                // This gives every top copy its object, which the loop below needs as the Parent
                // of that copy's children.
                AppendChildren(node, nodeReference, copies);
            }

            // The children of every copy are numbered and linked beneath it,
            // level by level.
            var pending = new Stack<OutlineCopy>();
            foreach (var level in nodes)
            {
                foreach (var top in level.Copies)
                {
                    pending.Push(top);
                }
            }

            while (pending.Count > 0)
            {
                var copy = pending.Pop();
                if (copy.Children.Count == 0)
                {
                    // Nothing beneath a childless copy to link.
                    continue;
                }

                var numbered = new List<(PdfReference, PdfDictionary)>(copy.Children.Count);
                foreach (var child in copy.Children)
                {
                    // Children are numbered here, top copies in AppendChildren; each number exists
                    // before Relink points Prev and Next at it.
                    child.Reference = Document.File.Objects.Add(child.Dictionary);
                    numbered.Add((child.Reference, child.Dictionary));
                    pending.Push(child);
                }

                Relink(copy.Dictionary, copy.Reference, numbered);
            }

            if (!stamped)
            {
                // The counts were not settled by this outline: recompute them all.
                UpdateCounts();
            }
            else
            {
                foreach (var level in nodes)
                {
                    var copies = level.Copies;
                    var added = 0;
                    foreach (var top in copies)
                    {
                        var count = CountCopy(top);
                        // After CountCopy the sign of a copy's Count still tells its openness. An
                        // open copy with 3 visible items beneath adds 4, a closed one adds 1, and
                        // a childless one adds 1.
                        added += 1 + (count > 0 && top.Dictionary.GetInt(PdfName.Count, 0) > 0 ? count : 0);
                    }

                    AddVisible(level.Node, added, outlines);
                }

                // The recorded leaves have been placed into the counts.
                Remember(outlines);
            }
        }

        /// <summary>Links copies at the end of a node's children.</summary>
        private void AppendChildren(PdfDictionary node, PdfReference? nodeReference, IReadOnlyList<OutlineCopy> copies)
        {
            // Every copy has a number before its siblings are linked to it.
            foreach (var copy in copies)
            {
                copy.Reference = Document.File.Objects.Add(copy.Dictionary);
            }

            var first = node[PdfName.First];
            var last = node[AnnotationNames.Last] as PdfReference;
            var lastDictionary = last?.Resolve() as PdfDictionary;
            var singleton = first is null && node[AnnotationNames.Last] is null;

            // Only when the node is empty, or Last closes a chain of this
            // node's own members, are the copies attached at its end.
            // Otherwise the whole chain is rebuilt.
            var silent = singleton
                         || (first is PdfReference
                             && lastDictionary is not null
                             && !lastDictionary.ContainsKey(AnnotationNames.Next)
                             && ReferenceEquals(lastDictionary.GetDictionary(PdfName.Parent), node));
            // Without a node object the copies could not get a Parent, so the chain is rebuilt
            // instead.
            if (silent && nodeReference is not null)
            {
                // Only the copies are linked in; existing members other than
                // the last one are left untouched.
                for (var index = 0; index < copies.Count; index++)
                {
                    var dictionary = copies[index].Dictionary;
                    dictionary[PdfName.Parent] = nodeReference;
                    // The first copy follows the old last member, or has no Prev when the node was
                    // empty.
                    var previous = index > 0 ? copies[index - 1].Reference : last;
                    if (previous is null)
                    {
                        dictionary.Remove(AnnotationNames.Prev);
                    }
                    else
                    {
                        dictionary[AnnotationNames.Prev] = previous;
                    }

                    if (index + 1 < copies.Count)
                    {
                        dictionary[AnnotationNames.Next] = copies[index + 1].Reference;
                    }
                    else
                    {
                        dictionary.Remove(AnnotationNames.Next);
                    }
                }

                if (singleton)
                {
                    node[PdfName.First] = copies[0].Reference;
                }
                else
                {
                    // Not null here: when the node was not empty, silent held only with
                    // lastDictionary set.
                    lastDictionary![AnnotationNames.Next] = copies[0].Reference;
                }

                node[AnnotationNames.Last] = copies[^1].Reference;
                return;
            }

            // The rebuilt chain holds only what Children reaches, so entries past a non-dictionary
            // or repeated link are no longer in it.
            var numbered = Children(node);
            foreach (var copy in copies)
            {
                numbered.Add((copy.Reference!, copy.Dictionary));
            }

            Relink(node, nodeReference, numbered);
        }

        /// <summary>
        /// Sets the Count of every copy beneath and including
        /// <paramref name="top"/> and returns the number of visible items
        /// under it. Iterative with a two phase stack, so the copied depth is
        /// not limited by the call stack.
        /// </summary>
        private static int CountCopy(OutlineCopy top)
        {
            var counted = new Dictionary<OutlineCopy, int>(ReferenceEqualityComparer.Instance);
            var stack = new Stack<(OutlineCopy Item, bool Done)>();
            stack.Push((top, false));
            while (stack.Count > 0)
            {
                // Each copy is popped twice. Its children are pushed above its second visit, so
                // their counts are in counted before its own is worked out.
                var (copy, done) = stack.Pop();
                if (!done)
                {
                    stack.Push((copy, true));
                    foreach (var child in copy.Children)
                    {
                        stack.Push((child, false));
                    }

                    continue;
                }

                var visible = 0;
                foreach (var child in copy.Children)
                {
                    var under = counted[child];
                    // Example: an open child with 2 visible items beneath gives 3, and a leaf
                    // child gives 1, so the total is 4.
                    visible += 1 + (under > 0 && child.Dictionary.GetInt(PdfName.Count, 0) > 0 ? under : 0);
                }

                if (visible == 0)
                {
                    copy.Dictionary.Remove(PdfName.Count);
                }
                else
                {
                    // The old sign is kept. A copy with children but no Count becomes collapsed.
                    copy.Dictionary[PdfName.Count] = PdfInteger.Of(copy.Dictionary.GetInt(PdfName.Count, 0) > 0 ? visible : -visible);
                }

                counted[copy] = visible;
            }

            return counted[top];
        }

        /// <summary>
        /// Carries <paramref name="added"/> visible descendants into the counts
        /// up to, and including, <paramref name="root"/>, stopping at the first
        /// closed node. Bounded: a parent link which never reaches the root
        /// stops after <see cref="MaxDepth"/> steps.
        /// </summary>
        private void AddVisible(PdfDictionary? node, int added, PdfDictionary root)
        {
            var current = node;
            // The limit allows at most MaxDepth + 1 steps, so a parent chain that never reaches
            // the root still ends.
            for (var depth = 0; current is not null && added > 0 && depth <= MaxDepth; current = current.GetDictionary(PdfName.Parent), depth++)
            {
                if (ReferenceEquals(current, root))
                {
                    // A negative root Count is taken as 0 before the new items are added.
                    root[PdfName.Count] = PdfInteger.Of(Math.Max(0, root.GetInt(PdfName.Count, 0)) + added);
                    return;
                }

                var count = current.GetInt(PdfName.Count, 0);
                if (count > 0)
                {
                    // An open node shows the new items, so they are carried on to its parent.
                    current[PdfName.Count] = PdfInteger.Of(count + added);
                    continue;
                }

                if (count < 0)
                {
                    // Collapsed: the copies are hidden beneath it.
                    current[PdfName.Count] = PdfInteger.Of(count - added);
                    return;
                }

                // A node without Count had no counted children. Its openness comes from the leaf
                // record, which the new Count replaces. A closed leaf given 3 items becomes -3 and
                // its ancestors stay unchanged.
                var open = _openLeaves.Remove(current);
                current[PdfName.Count] = PdfInteger.Of(open ? added : -added);
                if (!open)
                {
                    // A closed leaf hides its copies.
                    return;
                }
            }
        }

        private void Remember(PdfDictionary root)
        {
            _countedRoot = root;
            _countedStamp = root.Stamp;
        }

        /// <summary>
        /// Points First, Last and every child's Prev, Next and Parent at
        /// <paramref name="children"/>, giving an object to every child which
        /// has none; an empty list removes First, Last and the Count.
        /// </summary>
        internal void Relink(PdfDictionary node, PdfReference? nodeReference, List<(PdfReference? Reference, PdfDictionary Dictionary)> children)
        {
            for (var index = 0; index < children.Count; index++)
            {
                // Inline children get objects first, so that Prev, Next, First and Last can point
                // at them.
                if (children[index].Reference is null)
                {
                    children[index] = (Document.File.Objects.Add(children[index].Dictionary), children[index].Dictionary);
                }
            }

            if (children.Count == 0)
            {
                node.Remove(PdfName.First);
                node.Remove(AnnotationNames.Last);
                node.Remove(PdfName.Count);
                return;
            }

            node[PdfName.First] = children[0].Reference;
            node[AnnotationNames.Last] = children[^1].Reference;
            for (var index = 0; index < children.Count; index++)
            {
                var dictionary = children[index].Dictionary;
                // A node without an object cannot be named as Parent, so the children's old Parent
                // entries stay.
                if (nodeReference is not null)
                {
                    dictionary[PdfName.Parent] = nodeReference;
                }

                Set(dictionary, AnnotationNames.Prev, index > 0 ? children[index - 1].Reference : null);
                Set(dictionary, AnnotationNames.Next, index + 1 < children.Count ? children[index + 1].Reference : null);
            }
        }

        /// <summary>
        /// The children from First along Next, stopping at a link which is no
        /// dictionary or which repeats an entry already seen.
        /// </summary>
        internal static List<(PdfReference? Reference, PdfDictionary Dictionary)> Children(PdfDictionary? node)
        {
            var result = new List<(PdfReference?, PdfDictionary)>();
            if (node is null)
            {
                return result;
            }

            // The node itself is seeded, so a child linking back to its parent ends the walk.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { node };
            for (var current = node[PdfName.First]; current is not null; current = ((PdfDictionary?)current.Resolve())?[AnnotationNames.Next])
            {
                if (current.Resolve() is not PdfDictionary dictionary || !seen.Add(dictionary))
                {
                    break;
                }

                // The reference is null for a child stored inline.
                result.Add((current as PdfReference, dictionary));
            }

            return result;
        }

        /// <summary>
        /// A negative or absent Count without a leaf record means closed.
        /// </summary>
        internal bool IsOpen(PdfDictionary item) => item.GetInt(PdfName.Count, 0) > 0 || _openLeaves.Contains(item);

        /// <summary>
        /// Expands or collapses. A positive Count counts the children when
        /// open; a child-less item records the expansion itself. The counts of
        /// the whole tree are settled afterwards.
        /// </summary>
        internal void SetOpen(PdfDictionary item, bool open)
        {
            if (open)
            {
                // Recorded even for an item with children. UpdateCounts then moves that openness
                // into the Count and drops the record.
                _openLeaves.Add(item);
            }
            else
            {
                _openLeaves.Remove(item);
            }

            var count = item.GetInt(PdfName.Count, 0);
            // A Count of 0 is left alone; the leaf record alone holds that item's state.
            if (count != 0)
            {
                item[PdfName.Count] = PdfInteger.Of(open ? Math.Abs(count) : -Math.Abs(count));
            }

            // The new value changes every count on the path to the root, so
            // the tree is settled right away.
            UpdateCounts();
        }

        internal void UpdateCounts()
        {
            if (NodeDictionary is not { } root)
            {
                return;
            }

            var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);

            int Visible(PdfDictionary node, int depth)
            {
                // A repeated node counts nothing beneath it, so its parent treats it as a single
                // leaf and removes its Count.
                if (!visited.Add(node) || depth >= MaxDepth)
                {
                    return 0;
                }

                var children = Children(node);
                if (children.Exists(c => c.Reference is null))
                {
                    // Inline children are given objects of their own.
                    Relink(node, ReferenceOf(node), children);
                }

                var total = 0;
                foreach (var (_, child) in children)
                {
                    var below = Visible(child, depth + 1);
                    if (below == 0)
                    {
                        // The leaf record is kept, so an empty item remembers that it was
                        // expanded.
                        child.Remove(PdfName.Count);
                        total++;
                        continue;
                    }

                    var open = IsOpen(child);
                    _openLeaves.Remove(child);
                    // The magnitude is always the visible count as if the child were open. For
                    // example, 2 children, one open with 1 grandchild, give 3. An open child then
                    // adds 4 to its parent and a closed one adds 1.
                    child[PdfName.Count] = PdfInteger.Of(open ? below : -below);
                    total += 1 + (open ? below : 0);
                }

                return total;
            }

            var visible = Visible(root, 0);
            if (visible > 0)
            {
                // The root has no closed state, so its Count is the plain sum, or absent when 0.
                root[PdfName.Count] = PdfInteger.Of(visible);
            }
            else
            {
                root.Remove(PdfName.Count);
            }

            Remember(root);
        }

        /// <summary>
        /// The object of a dictionary which the tree stores indirectly, found
        /// through its neighbours or its parent; null when none points at it.
        /// </summary>
        internal PdfReference? ReferenceOf(PdfDictionary node)
        {
            if (ReferenceEquals(node, NodeDictionary))
            {
                return Document.File.Catalog[AnnotationNames.Outlines] as PdfReference;
            }

            // This relies on a neighbour's back link pointing at the node. With neither neighbour,
            // the node is taken as its parent's only child, so the parent's First is used.
            return node.GetDictionary(AnnotationNames.Next)?[AnnotationNames.Prev] as PdfReference
                   ?? node.GetDictionary(AnnotationNames.Prev)?[AnnotationNames.Next] as PdfReference
                   ?? node.GetDictionary(PdfName.Parent)?[PdfName.First] as PdfReference;
        }

        /// <summary>
        /// Removes the objects of the item and of its whole brood, found by
        /// following the links rather than the counts.
        /// </summary>
        internal void Delete(PdfDictionary item, PdfReference? reference)
        {
            var objects = new Stack<(PdfDictionary Dictionary, PdfReference? Reference, int Depth)>();
            var removed = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            objects.Push((item, reference, 0));
            while (objects.Count > 0)
            {
                var (dictionary, entryReference, depth) = objects.Pop();
                // The set ends cycles and keeps a shared entry from being removed twice.
                if (!removed.Add(dictionary))
                {
                    continue;
                }

                _openLeaves.Remove(dictionary);
                // Past MaxDepth the entry itself is still removed, but its children are not
                // followed.
                if (depth < MaxDepth)
                {
                    foreach (var (childReference, child) in Children(dictionary))
                    {
                        // Only entries with a title or whose parent is this
                        // node are followed.
                        if (child.ContainsKey(AnnotationNames.Title) || ReferenceEquals(child.GetDictionary(PdfName.Parent), dictionary))
                        {
                            objects.Push((child, childReference, depth + 1));
                        }
                    }
                }

                // An inline entry has no object of its own to remove. Only objects go; the
                // neighbours' Next and Prev, the parent's First and Last, and the counts stay as
                // they are.
                if (entryReference is not null)
                {
                    Document.File.Objects.Remove(entryReference.Id.Number);
                }
            }
        }

        private protected override (PdfDictionary Dictionary, PdfReference Reference) EnsureNode()
        {
            var catalog = Document.File.Catalog;
            switch (catalog[AnnotationNames.Outlines])
            {
                case PdfReference reference when reference.Resolve() is PdfDictionary node:
                    return (node, reference);
                // An inline root is given its own object so that children can name it as Parent.
                case PdfDictionary inline:
                    var reference2 = Document.File.Objects.Add(inline);
                    catalog[AnnotationNames.Outlines] = reference2;
                    return (inline, reference2);
                // This also covers a reference that does not resolve to a dictionary, which is
                // replaced by a new empty root.
                default:
                    var created = new PdfDictionary { [PdfName.Type] = AnnotationNames.Outlines };
                    var reference3 = Document.File.Objects.Add(created);
                    catalog[AnnotationNames.Outlines] = reference3;
                    return (created, reference3);
            }
        }

        internal static void Set(PdfDictionary dictionary, PdfName key, PdfReference? value)
        {
            // A null value removes the key rather than storing null.
            if (value is null)
            {
                dictionary.Remove(key);
                return;
            }

            dictionary[key] = value;
        }
    }
}

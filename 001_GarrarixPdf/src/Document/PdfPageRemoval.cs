using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Removes pages without leaving the document carrying references to them.
/// </summary>
internal static class PdfPageRemoval
{
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName StructElem = PdfName.Of("StructElem");
    private static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    private static readonly PdfName IdTree = PdfName.Of("IDTree");
    private static readonly PdfName AA = PdfName.Of("AA");
    private static readonly PdfName K = PdfName.Of("K");
    private static readonly PdfName Pg = PdfName.Of("Pg");
    private static readonly PdfName Obj = PdfName.Of("Obj");
    // 14.7.5.4 distinguishes marked content references by BOTH names. They look interchangeable but are not: OBJR carries an /Obj reference, MCR carries an /MCID number.
    private static readonly PdfName Mcr = PdfName.Of("MCR");
    private static readonly PdfName Objr = PdfName.Of("OBJR");
    private static readonly PdfName XObject = PdfName.Of("XObject");
    private static readonly PdfName Pattern = PdfName.Of("Pattern");
    private static readonly PdfName Form = PdfName.Of("Form");
    private static readonly PdfName ExtGState = PdfName.Of("ExtGState");
    private static readonly PdfName SMask = PdfName.Of("SMask");
    private static readonly PdfName G = PdfName.Of("G");
    private static readonly PdfName Font = PdfName.Of("Font");
    private static readonly PdfName Type3 = PdfName.Of("Type3");
    private static readonly PdfName[] AppearanceKeys = [PdfName.Of("N"), PdfName.Of("R"), PdfName.Of("D")];

    // Attacker-controlled lists. Each of these walks has to be bounded, otherwise a crafted file can make saving it loop or exhaust memory.
    private const int MaxActions = 1024;
    private const int MaxDepth = 256;
    private const int MaxResourceNodes = 65536;

    /// <param name="removed">Numbers of the removed page objects.</param>
    public static void CleanUp(PdfDocument document, HashSet<int> removed)
    {
        // An empty set leaves the document untouched.
        if (removed.Count == 0)
        {
            return;
        }
        PdfDictionary catalog = document.File.Catalog;
        // Runs before anything asks whether a destination dangles. Once a named destination is
        // gone from the trees, PageOf can no longer resolve its name, so the returned key set is
        // the only way to recognise links that still use that name.
        HashSet<string> names = RemoveNames(catalog, removed);
        // Which objects the removed pages still list as annotations. A tree entry pointing at one of them dangles, because the annotation is gone even though its page is not.
        HashSet<int> removedAnnotations = new HashSet<int>();
        foreach (int number in removed)
        {
            if (document.File.Objects[number] is PdfDictionary page)
            {
                if (page.GetArray(DocumentNames.Annots) is { } annotations)
                {
                    foreach (PdfObject item in annotations)
                    {
                        if (item is PdfReference reference)
                        {
                            removedAnnotations.Add(reference.Id.Number);
                        }
                    }
                }
            }
        }
        // A destination that resolves to a page is judged by that page alone. One that resolves to
        // nothing counts as dangling only when it is a name or string whose entry RemoveNames just
        // dropped. A null destination never dangles.
        bool Dangles(PdfObject? destination) => PageOf(catalog, destination) is { } page
            ? removed.Contains(page)
            : destination != null && names.Contains(NameOf(destination));
        foreach (PdfPage page in document.Pages)
        {
            CleanActions(page.Dictionary, Dangles);
            if (page.Dictionary.GetArray(DocumentNames.Annots) is not { } annots)
            {
                continue;
            }
            // Remove after the walk. Touching the array while it is being enumerated is undefined.
            HashSet<PdfDictionary> dropped = new(ReferenceEqualityComparer.Instance);
            foreach (PdfObject item in annots)
            {
                if (item.Resolve() is not PdfDictionary annotation)
                {
                    continue;
                }
                // Only link annotations are dropped outright. Any other annotation stays and just
                // loses the actions that go to removed pages.
                if (DocumentNames.Link.Equals(annotation.GetName(PdfName.Subtype)) && Dangles(Target(annotation)))
                {
                    dropped.Add(annotation);
                    if (item is PdfReference reference)
                    {
                        // The dropped link is recorded with the annotations of removed pages, so
                        // its structure references and parent tree entry go too.
                        removedAnnotations.Add(reference.Id.Number);
                    }
                    continue;
                }
                // Keeping the annotation, so keep what it does too. Leaving a dangling destination or action here would trade a broken link for a broken PDF.
                CleanActions(annotation, Dangles);
            }
            if (dropped.Count > 0)
            {
                page.Annotations.RemoveAll(dropped);
            }
        }
        CleanFields(catalog, Dangles);
        RemoveBookmarks(document, Dangles);
        foreach (PdfOutlineItem item in document.Outline.All())
        {
            CleanActions(item.Dictionary, Dangles);
        }
        PdfObject? openAction = catalog[ViewerNames.OpenAction];
        if (openAction != null)
        {
            // An /OpenAction may be an action dictionary, which is cleaned like any action chain,
            // or a destination, which is removed whole when it dangles.
            if (openAction.Resolve() is PdfDictionary)
            {
                Replace(catalog, ViewerNames.OpenAction, openAction, Dangles);
            }
            else if (Dangles(openAction))
            {
                catalog.Remove(ViewerNames.OpenAction);
            }
        }
        // The catalog's own actions. A document-open action that navigates to the removed page is still live and normally runs before the reader shows anything.
        CleanActions(catalog, Dangles);
        // Runs last, after the loop over the pages has added the dropped links to
        // removedAnnotations.
        RemoveStructure(document, removed, removedAnnotations);
    }

    /// <summary>Where an action or destination at 12.3.2 sends the reader, or null.</summary>
    private static PdfObject? Target(PdfDictionary dictionary)
        => dictionary.Get(DocumentNames.Dest) ?? (dictionary.GetDictionary(DocumentNames.A) is { } action ? GoToTarget(action) : null);

    /// <summary>The destination a GoTo action jumps to, or null for any other kind of action.</summary>
    private static PdfObject? GoToTarget(PdfDictionary action)
        => DocumentNames.GoTo.Equals(action.GetName(DocumentNames.S)) ? action.Get(DocumentNames.D) : null;

    /// <summary>The key a named destination is filed under, or null when it is neither a name nor a string.</summary>
    private static string? NameOf(PdfObject destination)
        => destination.Resolve() is { } resolved ? resolved switch
        {
            PdfName name => name.ToString(),
            PdfString text => text.ToText(),
            _ => null
        } : null;

    /// <summary>The number of the page a destination jumps to, or null. 12.3.2.3.</summary>
    private static int? PageOf(PdfDictionary catalog, PdfObject? destination)
    {
        // Names are looked up in the older /Dests dictionary first, and only names go there.
        // Strings are looked up in the /Names tree only.
        destination = destination?.Resolve();
        if (destination is PdfString or PdfName)
        {
            ReadOnlySpan<byte> key = destination is PdfName name ? name.Bytes : ((PdfString)destination).Bytes;
            destination = (destination is PdfName ? catalog.GetDictionary(DocumentNames.Dests)?.Get(PdfName.Of(key)) : null)
                    ?? PdfNameTree.Find(catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(DocumentNames.Dests), key)?.Resolve();
        }
        // A name maps to an explicit destination array, or to the dictionary form that wraps one.
        if (destination is PdfDictionary wrapper)
        {
            destination = wrapper.Get(DocumentNames.D);
        }
        // Only the page-object form counts. For [12 0 R /Fit] this returns 12. A destination whose
        // first element is a page index or anything else gives null, so it never resolves to a
        // removed page.
        return destination is PdfArray { Count: > 0 } array && array[0] is PdfReference reference ? reference.Id.Number : null;
    }

    /// <summary>Drops the go-to actions whose target is going away, from /A and from every /AA trigger.</summary>
    private static void CleanActions(PdfDictionary holder, Func<PdfObject?, bool> dangles)
    {
        if (holder[DocumentNames.A] is { } action)
        {
            Replace(holder, DocumentNames.A, action, dangles);
        }
        if (holder.GetDictionary(AA) is { } additional)
        {
            // Snapshot, since Replace removes or rewrites entries of this same dictionary.
            foreach ((PdfName trigger, PdfObject value) in additional.ToList())
            {
                Replace(additional, trigger, value, dangles);
            }
            // An /AA left without triggers is removed rather than kept empty.
            if (additional.Count == 0)
            {
                holder.Remove(AA);
            }
        }
    }

    /// <summary>Cleans an action, or chain of actions. Removes the key if the whole thing went rather than leaving a shell.</summary>
    private static void Replace(PdfDictionary holder, PdfName key, PdfObject value, Func<PdfObject?, bool> dangles)
    {
        // A fresh visited set per key, so the action bound applies to each chain on its own.
        PdfObject? cleaned = Clean(value, dangles, new HashSet<PdfObject>(ReferenceEqualityComparer.Instance));
        if (cleaned == null)
        {
            holder.Remove(key);
        }
        else if (!ReferenceEquals(cleaned, value))
        {
            // A single action comes back as itself. Rewriting the key there would only dirty the document for nothing.
            holder[key] = cleaned;
        }
    }

    /// <summary>Returns the part of an action, or action chain, that still works after pages are removed, or null if none of it does.</summary>
    private static PdfObject? Clean(PdfObject value, Func<PdfObject?, bool> dangles, HashSet<PdfObject> visited)
    {
        // The chain is walked front to back, and the actions that are kept are linked together again through /Next.
        PdfObject? head = null;
        PdfDictionary? tail = null;
        // Attaches rest after the last kept action, or makes it the head when none has been kept
        // yet. /Next is written only when it differs, so an untouched chain leaves its
        // dictionaries as they were.
        PdfObject? Link(PdfObject? rest)
        {
            if (tail == null)
            {
                head = rest;
            }
            else if (rest == null)
            {
                tail.Remove(AnnotationNames.Next);
            }
            else if (!ReferenceEquals(tail[AnnotationNames.Next], rest))
            {
                tail[AnnotationNames.Next] = rest;
            }
            return head;
        }
        // Example: for A → B → C where A and C go to removed pages, A is skipped and B becomes the
        // head. C is then cut by removing B's /Next, so B alone is returned.
        PdfObject step = value;
        while (true)
        {
            PdfObject? current = step.Resolve();
            if (current is PdfArray array)
            {
                // Arrays share this visited set with the actions inside them, so the bound counts
                // every action in nested arrays too. An array reached a second time is left as it
                // is.
                if (!visited.Add(array) || visited.Count > MaxActions)
                {
                    break;
                }
                // Backwards, so RemoveAt does not shift the elements still to be visited.
                for (int i = array.Count - 1; i >= 0; i--)
                {
                    PdfObject item = array[i];
                    PdfObject? cleaned = Clean(item, dangles, visited);
                    if (cleaned == null)
                    {
                        array.RemoveAt(i);
                    }
                    else if (!ReferenceEquals(cleaned, item))
                    {
                        array[i] = cleaned;
                    }
                }
                // An array that still holds actions stays in the chain as it was reached. An
                // emptied one drops out, like a single dangling action.
                return Link(array.Count == 0 ? null : step);
            }
            if (current is not PdfDictionary action)
            {
                break;
            }
            // A chain that loops back on itself, or runs past the bound, is cut there.
            if (!visited.Add(action) || visited.Count > MaxActions)
            {
                break;
            }
            // Only GoTo actions are judged. Every other kind of action is kept as it is.
            if (GoToTarget(action) is { } destination && dangles(destination))
            {
                // Only the link on the end that is going is removed. The /Next may still have a response worth doing.
                if (action[AnnotationNames.Next] is { } rest)
                {
                    step = rest;
                    continue;
                }
                // Ends the chain at the last kept action. When none was kept, this returns null so
                // the caller removes the key.
                return Link(null);
            }
            // This action stays, linked after the last one kept.
            Link(step);
            tail = action;
            if (action[AnnotationNames.Next] is not { } next)
            {
                return head;
            }
            step = next;
        }
        // Reached when the chain loops, runs past the bound, or meets something that is not an
        // action. From there on, the rest is reattached unchanged after the last kept action.
        return Link(step);
    }

    /// <summary>Cleans the actions of every form field.</summary>
    /// <remarks>
    /// AcroForm keeps its fields in one document-wide tree, and walking it also reaches fields that are on no page's /Annots (12.7.3.1).
    /// </remarks>
    private static void CleanFields(PdfDictionary catalog, Func<PdfObject?, bool> dangles)
    {
        if (catalog.GetDictionary(DocumentNames.AcroForm)?.GetArray(DocumentNames.Fields) is not { } fields)
        {
            return;
        }
        // A field reached twice, through shared kids or a cycle, is cleaned only once. Fields
        // deeper than MaxDepth are not reached and keep their actions.
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        Stack<(PdfObject Item, int Depth)> stack = new();
        foreach (PdfObject item in fields)
        {
            stack.Push((item, 0));
        }
        while (stack.Count > 0)
        {
            var (item, depth) = stack.Pop();
            if (item.Resolve() is not PdfDictionary field || !visited.Add(field))
            {
                continue;
            }
            CleanActions(field, dangles);
            if (depth < MaxDepth && field.GetArray(PdfName.Kids) is { } kids)
            {
                foreach (PdfObject child in kids)
                {
                    stack.Push((child, depth + 1));
                }
            }
        }
    }

    /// <returns>The document ids of the destinations that pointed at a removed page.</returns>
    private static HashSet<string> RemoveNames(PdfDictionary catalog, HashSet<int> removed)
    {
        HashSet<string> removedIds = new(StringComparer.Ordinal);
        // Named destinations live in the /Names tree and in the older /Dests dictionary; both are cleaned.
        if (catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(DocumentNames.Dests) is { } named)
        {
            List<(string Key, PdfObject Value)> entries = PdfNameTree.ReadAll(named);
            // An entry whose page cannot be determined is kept.
            List<(string Key, PdfObject Value)> kept = entries.Where(entry => PageOf(catalog, entry.Value) is not { } page || !removed.Contains(page)).ToList();
            if (kept.Count != entries.Count)
            {
                foreach ((string key, _) in entries.Except(kept))
                {
                    removedIds.Add(key);
                }
                // Rewritten only when something was dropped, and then as a single flat tree.
                PdfNameTree.WriteFlat(catalog, DocumentNames.Dests, kept);
            }
        }
        if (catalog.GetDictionary(DocumentNames.Dests) is { } legacy)
        {
            foreach ((PdfName key, PdfObject value) in legacy.ToList())
            {
                if (PageOf(catalog, value) is { } page && removed.Contains(page))
                {
                    legacy.Remove(key);
                    // The same text NameOf produces for a name, so a link naming this entry
                    // matches it in Dangles.
                    removedIds.Add(key.ToString());
                }
            }
            if (legacy.Count == 0)
            {
                catalog.Remove(DocumentNames.Dests);
            }
        }
        return removedIds;
    }

    private static void RemoveBookmarks(PdfDocument document, Func<PdfObject?, bool> dangles)
    {
        // Listed before any removal and taken deepest first, so a bookmark's children have been
        // dealt with before its own Count is read.
        foreach (PdfOutlineItem item in document.Outline.All().Where(item => dangles(Target(item.Dictionary))).ToList().OrderByDescending(item => item.Level))
        {
            item.Dictionary.Remove(DocumentNames.Dest);
            item.Dictionary.Remove(DocumentNames.A);
            // A bookmark whose Count is not zero stays, without a target.
            if (item.Count == 0)
            {
                ((PdfOutlineNode?)item.Parent ?? document.Outline).Remove(item);
            }
        }
    }

    // Drops the tagged structure that belonged to the removed pages: their parent tree entries, marked content on them, object references to what is gone, and then every element left empty by that.
    private static void RemoveStructure(PdfDocument document, HashSet<int> removed, HashSet<int> removedAnnotations)
    {
        if (document.File.Catalog.GetDictionary(StructTreeRoot) is not { } root)
        {
            return;
        }
        RemoveParentTreeEntries(document, root, removed, removedAnnotations);
        // Walked as an explicit stack, since the tree comes from the file and can be made as deep as wanted.
        List<(PdfDictionary Node, PdfDictionary Parent)> order = new();
        HashSet<PdfDictionary> emptied = new(ReferenceEqualityComparer.Instance);
        // A node reachable through two paths is collected once, under the first parent that reaches it.
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance) { root };
        Stack<(PdfDictionary Node, PdfDictionary Parent, int? Page, int Depth)> stack = new();
        foreach (PdfObject item in Kids(root))
        {
            if (item.Resolve() is PdfDictionary element && IsElement(element) && seen.Add(element))
            {
                stack.Push((element, root, null, 0));
            }
        }
        while (stack.Count > 0)
        {
            var (node, parent, inheritedPage, depth) = stack.Pop();
            order.Add((node, parent));
            int? page = inheritedPage;
            // A /Pg on an element sets the page for its whole subtree. The number is still tracked
            // after /Pg is removed, so the content under it is dropped.
            if (node[Pg] is PdfReference pageReference)
            {
                page = pageReference.Id.Number;
                if (removed.Contains(pageReference.Id.Number))
                {
                    node.Remove(Pg);
                }
            }
            List<PdfObject> all = Kids(node);
            List<PdfObject> kept = new(all.Count);
            foreach (PdfObject item in all)
            {
                PdfObject? resolved = item.Resolve();
                // An integer kid is a marked content id on the inherited page. When no page is
                // known, it is kept.
                if (resolved is PdfInteger)
                {
                    if (page is { } onPage && removed.Contains(onPage))
                    {
                        continue;
                    }
                }
                else if (resolved is PdfDictionary reference)
                {
                    if (Mcr.Equals(reference.GetName(PdfName.Type)))
                    {
                        // An MCR's own /Pg overrides the page inherited from its element.
                        int? containing = reference[Pg] is PdfReference r ? r.Id.Number : page;
                        if (containing is { } containingPage && removed.Contains(containingPage))
                        {
                            continue;
                        }
                    }
                    else if (Objr.Equals(reference.GetName(PdfName.Type)))
                    {
                        if (Dangles(document, reference, page, removed, removedAnnotations))
                        {
                            continue;
                        }
                    }
                    else if (IsElement(reference) && depth < MaxDepth && seen.Add(reference))
                    {
                        stack.Push((reference, node, page, depth + 1));
                    }
                }
                kept.Add(item);
            }
            if (kept.Count != all.Count)
            {
                SetKids(node, kept);
                // Only an element that lost kids in this pass counts as emptied. One that had none
                // to begin with is left.
                if (kept.Count == 0)
                {
                    emptied.Add(node);
                }
            }
        }
        // Deepest first, so a parent that drops out of another parent still has its own children settled by then.
        HashSet<PdfDictionary> pruned = new(ReferenceEqualityComparer.Instance);
        // The pruned children of each parent, so that each parent's /K is rewritten only once.
        Dictionary<PdfDictionary, HashSet<PdfDictionary>> prunedKids = new(ReferenceEqualityComparer.Instance);
        // Each node is added to order before any of its children is pushed, so every child comes
        // after its parent. Walking order backwards therefore settles children before their
        // parent.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            var (node, parent) = order[i];
            // Settle may mark this node emptied once its last pruned child is dropped, so it has
            // to run before the emptied check.
            Settle(node);
            if (emptied.Contains(node))
            {
                pruned.Add(node);
                if (!prunedKids.TryGetValue(parent, out HashSet<PdfDictionary>? children))
                {
                    prunedKids[parent] = children = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                }
                children.Add(node);
            }
        }
        // The root is settled last, after every top-level element. It is never marked emptied
        // itself.
        Settle(root);
        // The /IDTree is read only when some element was pruned.
        if (pruned.Count > 0 && root.GetDictionary(IdTree) is { } ids)
        {
            // An /IDTree can point at an element that is gone now, and a dangling entry has to go the way a dangling named destination does.
            List<(PdfString Key, PdfObject Value)> all = PdfNameTree.ReadEntries(ids);
            List<(PdfString Key, PdfObject Value)> kept = all.Where(entry => entry.Value.Resolve() is not PdfDictionary element || !pruned.Contains(element)).ToList();
            if (kept.Count != all.Count)
            {
                PdfNameTree.WriteEntries(ids, kept);
            }
        }
        // Drops the pruned children from a node's /K, and marks the node emptied when nothing is left under it. The root itself is never pruned.
        void Settle(PdfDictionary node)
        {
            if (!prunedKids.Remove(node, out HashSet<PdfDictionary>? gone))
            {
                return;
            }
            List<PdfObject> kept = Kids(node).Where(kid => kid.Resolve() is not PdfDictionary child || !gone.Contains(child)).ToList();
            SetKids(node, kept);
            if (kept.Count == 0 && node != root)
            {
                emptied.Add(node);
            }
        }
    }

    /// <summary>Whether an object reference lands on a page that is going away, or on an annotation that is gone or sits on such a page.</summary>
    private static bool Dangles(PdfDocument document, PdfDictionary reference, int? page, HashSet<int> removed, HashSet<int> removedAnnotations)
    {
        // The reference's own /Pg takes precedence over the page inherited from its element.
        if ((reference[Pg] is PdfReference onPage ? onPage.Id.Number : page) is { } number && removed.Contains(number))
        {
            return true;
        }
        if (reference[Obj] is not PdfReference target)
        {
            return false;
        }
        // An annotation that went with its page, or an object no longer in the file, leaves the reference pointing at nothing.
        if (removedAnnotations.Contains(target.Id.Number) || !document.File.Objects.Contains(target.Id.Number))
        {
            return true;
        }
        // An annotation whose /P names a removed page also dangles, even when that page did not
        // list it.
        return target.Resolve() is PdfDictionary annotation && annotation[DocumentNames.P] is PdfReference parent && removed.Contains(parent.Id.Number);
    }

    /// <summary>Drops the /ParentTree entries of the removed pages, of the removed annotations, and of the forms only those drew with.</summary>
    private static void RemoveParentTreeEntries(PdfDocument document, PdfDictionary root, HashSet<int> removed, HashSet<int> removedAnnotations)
    {
        if (root.GetDictionary(ParentTree) is not { } parentTree)
        {
            return;
        }
        // The removed pages' own entries.
        HashSet<long> keys = new();
        foreach (int number in removed)
        {
            if (document.File.Objects[number] is PdfDictionary page && page.Get(DocumentNames.StructParents) is PdfInteger key)
            {
                keys.Add(key.Value);
            }
        }
        // Annotations that are gone drop their entries the same way a page does.
        foreach (int number in removedAnnotations)
        {
            // A removed annotation's number need not be in the file any more, so it is checked
            // before the lookup.
            if (document.File.Objects.Contains(number) && document.File.Objects[number] is PdfDictionary annotation && annotation.Get(DocumentNames.StructParent) is PdfInteger key)
            {
                keys.Add(key.Value);
            }
        }
        // Forms whose only reason for being in the tree was a page or annotation that is going.
        foreach (PdfStream form in FormsOnlyOnRemovedPages(document, removed, removedAnnotations))
        {
            foreach (PdfName key in new[] { DocumentNames.StructParents, DocumentNames.StructParent })
            {
                if (form.Dictionary.Get(key) is PdfInteger number)
                {
                    keys.Add(number.Value);
                }
            }
        }
        if (keys.Count == 0)
        {
            return;
        }
        SortedDictionary<long, PdfObject> entries = PdfNameTree.ReadNumbers(parentTree);
        bool removedAny = false;
        foreach (long key in keys)
        {
            // Keys absent from the tree are ignored. The tree is written back only when one of
            // them was present.
            removedAny |= entries.Remove(key);
        }
        if (removedAny)
        {
            PdfNameTree.WriteNumbers(parentTree, entries);
        }
    }

    /// <summary>
    /// The form XObjects carrying a structure parent entry that a removed page or annotation drew with and no kept page draws with, recursing into the forms a form draws with (13.2.4.5).
    /// </summary>
    /// <remarks>
    /// If nothing removed draws with such a form, the kept pages are not walked at all. If the walk over the kept pages is cut short by its bound while candidates are left, none is returned.
    /// </remarks>
    private static List<PdfStream> FormsOnlyOnRemovedPages(PdfDocument document, HashSet<int> removed, HashSet<int> removedAnnotations)
    {
        List<PdfObject> gone = new();
        foreach (int number in removed)
        {
            if (document.File.Objects[number] is PdfDictionary page)
            {
                Collect(page, gone, keep: false, removedAnnotations);
            }
        }
        // Removed annotations draw through their own appearance streams (13.2.1).
        foreach (int number in removedAnnotations)
        {
            if (document.File.Objects.Contains(number) && document.File.Objects[number] is PdfDictionary annotation)
            {
                AddAppearances(annotation, gone);
            }
        }
        HashSet<PdfStream> candidates = new(ReferenceEqualityComparer.Instance);
        // The callback always continues here, so every form reachable from removed content is
        // considered. A walk cut short by the bound only yields fewer candidates, and so fewer
        // entries are removed.
        Walk(gone, form =>
        {
            if (form.Dictionary.Get(DocumentNames.StructParents) is PdfInteger || form.Dictionary.Get(DocumentNames.StructParent) is PdfInteger)
            {
                candidates.Add(form);
            }
            return true;
        });
        // When nothing removed draws with a form in the structure tree, the kept pages need no
        // walk.
        if (candidates.Count == 0)
        {
            return new List<PdfStream>();
        }
        List<PdfObject> kept = new();
        foreach (PdfPage page in document.Pages)
        {
            Collect(page.Dictionary, kept, keep: true, removedAnnotations);
        }
        // Stops once every candidate has turned up on a page that is staying.
        if (!Walk(kept, form => !candidates.Remove(form) || candidates.Count > 0) && candidates.Count != 0)
        {
            return new List<PdfStream>();
        }
        return candidates.ToList();
    }

    /// <summary>Adds a page's resources, inherited ones included, and its annotations' appearance streams. A kept page skips the annotations that are being removed.</summary>
    private static void Collect(PdfDictionary page, List<PdfObject> into, bool keep, HashSet<int> removedAnnotations)
    {
        if (Cos.Inherited(page, PdfName.Resources) is { } inherited)
        {
            into.Add(inherited);
        }
        if (page.GetArray(DocumentNames.Annots) is not { } annotations)
        {
            return;
        }
        foreach (PdfObject item in annotations)
        {
            // On a kept page, an annotation that is being removed must not count as keeping its
            // forms in use.
            if (keep && item is PdfReference reference && removedAnnotations.Contains(reference.Id.Number))
            {
                continue;
            }
            if (item.Resolve() is PdfDictionary annotation)
            {
                AddAppearances(annotation, into);
            }
        }
    }

    /// <summary>
    /// Adds an annotation's appearance streams: a stream per appearance, or a stream per state where the appearance is a map of states (13.2.4.1).
    /// </summary>
    private static void AddAppearances(PdfDictionary annotation, List<PdfObject> into)
    {
        if (annotation.GetDictionary(AnnotationNames.AP) is not { } appearance)
        {
            return;
        }
        foreach (PdfName key in AppearanceKeys)
        {
            switch (appearance[key]?.Resolve())
            {
                case PdfStream stream:
                    into.Add(stream);
                    break;
                case PdfDictionary states:
                    foreach ((PdfName _, PdfObject item) in states)
                    {
                        if (item.Resolve() is PdfStream state)
                        {
                            into.Add(state);
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Walks the resources reachable from the starts, each at most once, through /XObject, /Pattern, the soft mask groups in /ExtGState and the resources of Type 3 fonts, and calls <paramref name="onForm"/> for each form XObject.
    /// Returns true when done or stopped by <paramref name="onForm"/>, false when the node bound was hit. Works through an explicit stack, since these chains are attacker-controlled and can be made as deep as wanted.
    /// </summary>
    private static bool Walk(List<PdfObject> starts, Func<PdfStream, bool> onForm)
    {
        HashSet<PdfObject> visited = new(ReferenceEqualityComparer.Instance);
        Stack<PdfObject> stack = new(starts);
        while (stack.Count > 0)
        {
            if (stack.Pop().Resolve() is not { } current || visited.Contains(current))
            {
                continue;
            }
            // Checked before the node is recorded, so at most MaxResourceNodes distinct nodes are
            // visited.
            if (visited.Count >= MaxResourceNodes)
            {
                // Not a correctness problem: an entry kept costs a number nobody looks up again. Refusing to prune any more is what keeps an adversarial file from turning the save into an unbounded walk.
                return false;
            }
            visited.Add(current);
            switch (current)
            {
                case PdfStream stream:
                    // When onForm returns false, the whole walk stops, and that still counts as
                    // finished.
                    if (Form.Equals(stream.Dictionary.GetName(PdfName.Subtype)) && !onForm(stream))
                    {
                        return true;
                    }
                    if (stream.Dictionary[PdfName.Resources] is { } streamResources)
                    {
                        stack.Push(streamResources);
                    }
                    break;
                case PdfDictionary resources:
                    foreach (PdfName category in new[] { XObject, Pattern })
                    {
                        if (resources.GetDictionary(category) is { } entries)
                        {
                            foreach ((PdfName _, PdfObject entry) in entries)
                            {
                                stack.Push(entry);
                            }
                        }
                    }
                    // A soft mask draws its /G group XObject, so that is reached as well.
                    if (resources.GetDictionary(ExtGState) is { } states)
                    {
                        foreach ((PdfName _, PdfObject entry) in states)
                        {
                            if (entry.Resolve() is PdfDictionary state && state[SMask]?.Resolve() is PdfDictionary smask && smask[G] is { } group)
                            {
                                stack.Push(group);
                            }
                        }
                    }
                    // A Type 3 font's /Resources is what its glyph streams paint with (9.6.5), so drawing the glyph is drawing those resources.
                    if (resources.GetDictionary(Font) is { } fonts)
                    {
                        foreach ((PdfName _, PdfObject entry) in fonts)
                        {
                            if (entry.Resolve() is PdfDictionary { } dictionary && Type3.Equals(dictionary.GetName(PdfName.Subtype)) && dictionary[PdfName.Resources] is { } fontResources)
                            {
                                stack.Push(fontResources);
                            }
                        }
                    }
                    break;
            }
        }
        return true;
    }

    private static bool IsElement(PdfDictionary dictionary)
    {
        // A dictionary with /Type is an element only when that type is StructElem, which rules out
        // MCR and OBJR dictionaries. Without /Type, a name in /S is enough.
        return dictionary.GetName(PdfName.Type) is { } type ? type.Equals(StructElem) : dictionary.Get(DocumentNames.S) is PdfName;
    }

    /// <summary>Always returns something to iterate, even when the parent leaves /K off entirely (14.7.2.2 says should, not shall).</summary>
    private static List<PdfObject> Kids(PdfDictionary node)
    {
        // A /K that is not an array is a single kid.
        return node[K] switch
        {
            null => new List<PdfObject>(),
            { } kids => kids.Resolve() is PdfArray list ? list.ToList() : new List<PdfObject> { kids }
        };
    }

    /// <summary>
    /// Puts the kids back, or drops /K when there are none. Writes into the element's own array when there was one, so a shared one stays shared instead of being replaced by a private copy.
    /// </summary>
    private static void SetKids(PdfDictionary node, List<PdfObject> kids)
    {
        if (kids.Count == 0)
        {
            node.Remove(K);
            return;
        }
        // Every element holding this same array sees the new kids.
        if (node[K]?.Resolve() is PdfArray array)
        {
            array.Clear();
            foreach (PdfObject kid in kids)
            {
                array.Add(kid);
            }
        }
        else
        {
            // A single kid is stored bare, in the non-array /K form that Kids accepts.
            node[K] = kids.Count == 1 ? kids[0] : new PdfArray(kids);
        }
    }
}

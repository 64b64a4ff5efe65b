/*
 * Provides list access and editing for the direct children of an outline node, whether that node
 * is the outline itself or an item. Every read goes back to the node's dictionary through
 * PdfOutline.Children and wraps each entry in a new PdfOutlineItem. Each edit goes through the
 * root outline: the sibling list is changed, Relink rewrites the chain, and UpdateCounts refreshes
 * the totals. Subclasses supply the dictionary, and EnsureNode gives a dictionary and reference to
 * write into.
 */
using System.Collections;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

using Garrarix.Pdf.Objects;

/// <summary>
/// A node that holds outline items: the outline itself, and each item that has children. The
/// children are direct children here; flatten the list for a deep walk.
/// </summary>
public abstract class PdfOutlineNode : IReadOnlyList<PdfOutlineItem>
{
    // The outline a node belongs to; null only for the outline itself.
    private readonly PdfOutline? _outline;

    // Null only when the node is the outline and the document has none yet.
    private protected abstract PdfDictionary? NodeDictionary { get; }

    private protected abstract (PdfDictionary Dictionary, PdfReference Reference) EnsureNode();

    private protected PdfOutlineNode(PdfOutline? outline) => _outline = outline;

    /// <summary>
    /// Count, the indexer and the enumerator read the children again on each call, so they reflect
    /// edits made through any node.
    /// </summary>
    public int Count => PdfOutline.Children(NodeDictionary).Count;

    public PdfOutlineItem this[int index] => Wrap(PdfOutline.Children(NodeDictionary)[index]);

    /// <summary>
    /// The outline itself is created with a null outline, so it serves as its own root.
    /// </summary>
    private protected PdfOutline OutlineRoot => _outline ?? (PdfOutline)this;

    /// <summary>
    /// Inserting at Count appends after the last child.
    /// </summary>
    public PdfOutlineItem Add(string title, PdfDestination? destination = null, Action<PdfOutlineItem>? children = null)
        => Insert(Count, title, destination, children);

    public PdfOutlineItem Add(string title, PdfPage page, PdfFit fit = PdfFit.Page, Action<PdfOutlineItem>? children = null)
        => Insert(Count, title, PdfDestination.ToPage(page, fit), children);

    public PdfOutlineItem AddUri(string title, string uri)
    {
        ArgumentException.ThrowIfNullOrEmpty(uri);
        // The item is linked first, with no destination; the URI is set on it afterwards.
        PdfOutlineItem item = Insert(Count, title);
        item.Uri = uri;
        return item;
    }

    public PdfOutlineItem Insert(int index, string title, PdfDestination? destination = null, Action<PdfOutlineItem>? children = null)
    {
        ArgumentNullException.ThrowIfNull(title);
        PdfDocument document = OutlineRoot.Document;
        // The destination is converted before EnsureNode runs, so a failure here happens before
        // EnsureNode is called.
        PdfObject? target = destination?.ToPdfObject(document);
        (PdfDictionary parent, PdfReference parentReference) = EnsureNode();
        List<(PdfReference Reference, PdfDictionary Dictionary)> siblings = PdfOutline.Children(parent);
        ArgumentOutOfRangeException.ThrowIfNegative(index, nameof(index));
        // Valid indexes run from 0 to the child count inclusive. With 3 children, index 3 appends
        // and index 4 throws.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, siblings.Count, nameof(index));
        PdfDictionary item = new()
        {
            [AnnotationNames.Title] = new PdfString(title)
        };
        if (target != null)
        {
            item[DocumentNames.Dest] = target;
        }
        PdfReference reference = document.File.Objects.Add(item);
        siblings.Insert(index, (reference, item));
        // Relinking comes before UpdateCounts so that the counts are computed over the new chain.
        OutlineRoot.Relink(parent, parentReference, siblings);
        OutlineRoot.UpdateCounts();
        PdfOutlineItem added = new(OutlineRoot, item, reference);
        // The children callback runs only after the item is linked in, so Add calls made on it
        // build a subtree that already hangs from this node.
        children?.Invoke(added);
        return added;
    }

    /// <summary>Removes the item and everything it holds; false when it is not one of these children.</summary>
    public bool Remove(PdfOutlineItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        PdfDictionary? parent = NodeDictionary;
        if (parent == null)
        {
            return false;
        }
        List<(PdfReference Reference, PdfDictionary Dictionary)> siblings = PdfOutline.Children(parent);
        // Items are matched by dictionary identity, so an item whose dictionary belongs to another
        // parent is not found.
        int index = siblings.FindIndex(s => ReferenceEquals(s.Dictionary, item.Dictionary));
        if (index < 0)
        {
            return false;
        }
        siblings.RemoveAt(index);
        // The item is unlinked from its siblings before Delete removes it and its subtree. The
        // parent already exists here, so EnsureNode only provides its reference.
        OutlineRoot.Relink(parent, EnsureNode().Reference, siblings);
        OutlineRoot.Delete(item.Dictionary, item.Reference);
        OutlineRoot.UpdateCounts();
        return true;
    }

    /// <summary>Removes every top-level item and, with them, everything beneath them.</summary>
    public void Clear()
    {
        PdfDictionary? parent = NodeDictionary;
        if (parent == null)
        {
            return;
        }
        // Each child is deleted with its subtree, and then the node is relinked with no children
        // at all.
        foreach ((PdfReference reference, PdfDictionary dictionary) in PdfOutline.Children(parent))
        {
            OutlineRoot.Delete(dictionary, reference);
        }
        OutlineRoot.Relink(parent, EnsureNode().Reference, []);
        OutlineRoot.UpdateCounts();
    }

    public IEnumerator<PdfOutlineItem> GetEnumerator()
        => PdfOutline.Children(NodeDictionary).Select(Wrap).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private PdfOutlineItem Wrap((PdfReference Reference, PdfDictionary Dictionary) entry)
        => new(OutlineRoot, entry.Dictionary, entry.Reference);
}

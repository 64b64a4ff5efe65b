using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Page access shared by the existing-PDF path: pages can live anywhere in the page tree, and
/// MediaBox/CropBox/Rotate/Resources are inherited down it (PDF 32000-1 §7.7.3.4).
/// </summary>
internal static class PdfImport
{
    /// <summary>
    /// Bounds both the recursive Walk and the /Parent climb in Inherited, so a deep or looping tree
    /// ends instead of overflowing the stack.
    /// </summary>
    private const int MaxTreeDepth = 64;

    /// Leaf pages in reading order, found by a depth-first walk. The cycle guard is shared
    /// across the whole walk: a `Kids` loop revisits the root and would count its pages again.
    public static List<PdfDictionary> Pages(PdfFile file, ImportSource source)
    {
        List<PdfDictionary> pages = [];
        PdfDictionary root = file.Catalog.GetDictionary(PdfName.Pages)
            ?? throw new InvalidOperationException($"{source.Name} has no page tree.");
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
        Walk(root, pages, seen, 0, source);
        return pages;
    }

    private static void Walk(
        PdfDictionary node, List<PdfDictionary> pages, HashSet<PdfDictionary> seen,
        int depth, ImportSource source)
    {
        // Too deep is an error rather than a silent cut-off, because stopping here would quietly
        // leave pages out of the list.
        if (depth > MaxTreeDepth)
        {
            throw new InvalidOperationException(
                $"The page tree of {source.Name} nests deeper than {MaxTreeDepth} levels, so some of its pages cannot be read. The file is probably damaged; repair or re-save it first.");
        }
        // The comparer is on references, not values: dictionaries with equal content are still
        // distinct page-tree nodes.
        if (!seen.Add(node))
        {
            return;                                                  // a malformed Kids cycle, not a page
        }
        if (node.GetArray(PdfName.Kids) is { } kids)
        {
            for (int index = 0; index < kids.Count; index++)
            {
                // Kids entries that Get does not return as a dictionary are skipped and add no
                // pages.
                if (kids.Get(index) is PdfDictionary child)
                {
                    Walk(child, pages, seen, depth + 1, source);
                }
            }
        }
        else
        {
            // Any node without /Kids counts as a leaf page, whatever its /Type says.
            pages.Add(node);
        }
    }

    /// The 1-based inclusive page range an option selects, checked against <paramref name="count"/>.
    public static (int First, int Last) Resolve(Range? range, int count, ImportSource source)
    {
        if (count == 0)
        {
            throw new InvalidOperationException($"{source.Name} has no pages to import.");
        }
        if (range is not { } chosen)
        {
            return (1, count);
        }
        // Start is 1-based, and an explicit 0 is raised to 1, so 0..3 and 1..3 select the same
        // pages. From the end, ^3 in a 10-page file gives 10 - 3 + 1 = 8.
        int first = chosen.Start.IsFromEnd ? count - chosen.Start.Value + 1 : Math.Max(1, chosen.Start.Value);
        // End is inclusive, unlike a C# range, so 1..3 means pages 1 to 3. Both ^0 and ^1 resolve
        // to the last page, and with 10 pages ^2 gives 9.
        int last = chosen.End.IsFromEnd
            ? chosen.End.Value == 0 ? count : count - chosen.End.Value + 1
            : chosen.End.Value;
        // With 10 pages, 2..12 and 5..3 both throw, and so does a start of ^0, which resolves to
        // 11.
        if (first < 1 || last > count || first > last)
        {
            throw new ArgumentOutOfRangeException(
                nameof(range),
                $"Pages {chosen} do not exist in {source.Name}, which has {count} page(s). Page numbers start at 1 and both ends are included, as in 1..3; ^1 is the last page.");
        }
        return (first, last);
    }

    /// Attribute lookup that climbs the page tree through /Parent.
    public static PdfObject? Inherited(PdfDictionary page, PdfName key)
    {
        PdfDictionary? node = page;
        // At most MaxTreeDepth + 1 nodes are checked, so a /Parent cycle ends with null instead of
        // looping.
        for (int steps = 0; node is not null && steps <= MaxTreeDepth; steps++)
        {
            if (node.Get(key) is { } value)
            {
                return value;
            }
            node = node.GetDictionary(PdfName.Parent);
        }
        return null;
    }

    /// <summary>
    /// Without a usable MediaBox anywhere up the tree, the page falls back to 612 by 792 points,
    /// which is 8.5 by 11 inches at 72 points per inch.
    /// </summary>
    public static PdfRectangle MediaBox(PdfDictionary page)
        => Box(Inherited(page, PdfName.MediaBox)) ?? new PdfRectangle(0, 0, 612, 792);

    /// The rectangle a viewer actually shows: MediaBox clipped by the inherited CropBox
    /// (PDF 32000-1 §7.7.3.3). The MediaBox when CropBox is absent or the clip collapses.
    public static PdfRectangle VisibleBox(PdfDictionary page)
    {
        PdfRectangle media = MediaBox(page);
        PdfRectangle? crop = Box(Inherited(page, CropBoxName));
        if (crop is not { } chosen)
        {
            return media;
        }
        PdfRectangle clipped = new(
            Math.Max(chosen.Left, media.Left), Math.Max(chosen.Bottom, media.Bottom),
            Math.Min(chosen.Right, media.Right), Math.Min(chosen.Top, media.Top));
        // With a MediaBox of 0 0 612 792 and a CropBox of 700 0 800 100, the clip has negative
        // width, so the full MediaBox is used.
        return clipped.Width > 0 && clipped.Height > 0 ? clipped : media;
    }

    /// The size a page looks like once its inherited /Rotate is applied (PDF 32000-1 §7.11):
    /// 90/270 turn the visible box on its side.
    public static (double Width, double Height) ShownSize(PdfDictionary page)
    {
        PdfRectangle visible = VisibleBox(page);
        int rotation = Rotation(page);
        // Rotation is already normalised, so -90 or 450 also swap the sides here.
        return rotation is 90 or 270
            ? (visible.Height, visible.Width)
            : (visible.Width, visible.Height);
    }

    private static PdfRectangle? Box(PdfObject? value)
    {
        if (value is not PdfArray { Count: 4 } array)
        {
            return null;
        }
        double left = array.Get(0).AsNumber(), bottom = array.Get(1).AsNumber(),
            right = array.Get(2).AsNumber(), top = array.Get(3).AsNumber();
        // Corners may come in either order, so [612 792 0 0] becomes 0 0 612 792. A zero-area box
        // counts as absent, so callers fall back.
        PdfRectangle rectangle = new(Math.Min(left, right), Math.Min(bottom, top), Math.Max(left, right), Math.Max(bottom, top));
        return rectangle.Width > 0 && rectangle.Height > 0 ? rectangle : null;
    }

    private static readonly PdfName CropBoxName = PdfName.Of("CropBox"), RotateName = PdfName.Of("Rotate");
    private static readonly PdfName PieceInfo = PdfName.Of("PieceInfo");

    /// Clockwise degrees in {0, 90, 180, 270}. Any other value is corrupt and treated as 0.
    public static int Rotation(PdfDictionary page)
    {
        // Only an integer is read. A real such as 90.0, or a missing key, gives 0.
        long raw = Inherited(page, RotateName) is PdfInteger integer ? integer.Value : 0;
        // The double modulo keeps negatives in range: -90 gives ((-90 % 360) + 360) % 360 = 270,
        // and 450 gives 90.
        int degrees = (int)(((raw % 360) + 360) % 360);
        // A value that is not a quarter turn, such as 45, becomes 0.
        return degrees % 90 == 0 ? degrees : 0;
    }

    /// A page's /Contents as one decoded content stream. Missing contents are an empty page,
    /// not an error — the spec makes /Contents optional.
    public static byte[] Content(PdfDictionary page)
    {
        switch (page.Get(PdfName.Contents))
        {
            case PdfStream stream:
                return stream.ReadDecoded();
            case PdfArray array:
                using (MemoryStream joined = new())
                {
                    for (int index = 0; index < array.Count; index++)
                    {
                        // Array entries that are not streams are skipped.
                        if (array.Get(index) is PdfStream part)
                        {
                            joined.Write(part.ReadDecoded());
                            joined.WriteByte((byte)'\n');        // operands of adjacent streams must not fuse
                        }
                    }
                    return joined.ToArray();
                }
            default:
                // Absent /Contents, or /Contents of any other type, yields an empty page.
                return [];
        }
    }

    /// A detached copy of a source page dictionary for splicing into another document.
    /// Inherited attributes are written down explicitly, because the copy keeps no link to the
    /// source document's page tree. With <paramref name="copyContents"/> false, /Contents and
    /// /PieceInfo are left out.
    public static PdfDictionary CopyPage(PdfDictionary source, ObjectCopier copier, bool copyContents = true)
    {
        // /Type is set first so the copy carries it even when the source omits it.
        PdfDictionary copy = new() { [PdfName.Type] = PdfName.Page };
        foreach ((PdfName key, PdfObject value) in source)
        {
            // The copy goes under a new parent, so the source's /Parent is never carried over.
            if (key.Equals(PdfName.Parent) || IsDropped(key))
            {
                continue;
            }
            if (!copyContents && (key.Equals(PdfName.Contents) || key.Equals(PieceInfo)))
            {
                continue;
            }
            copy[key] = copier.Copy(value);
        }
        // The MediaBox is always written explicitly. The normalised, inherited or default
        // rectangle replaces any MediaBox copied from the page.
        PdfRectangle visible = MediaBox(source);
        copy[PdfName.MediaBox] = visible.ToPdfArray();
        // Only keys missing from the page itself are filled from ancestors, so the page's own
        // value wins. /Rotate is copied raw, not normalised.
        foreach (PdfName key in new[] { PdfName.Resources, CropBoxName, RotateName })
        {
            if (!copy.ContainsKey(key) && Inherited(source, key) is { } value)
            {
                copy[key] = copier.Copy(value);
            }
        }
        // /Resources is required on a page, so an empty dictionary stands in when none is found up
        // the tree.
        if (!copy.ContainsKey(PdfName.Resources))
        {
            copy[PdfName.Resources] = new PdfDictionary();
        }
        return copy;
    }

    /// Entries a copied page must not carry into the rebuilt document.
    private static bool IsDropped(PdfName key) =>
        key.Equals(PdfName.Of("Annots"))
        || key.Equals(PdfName.Of("StructParents"))     // would point at a source structure-tree entry
        || key.Equals(PdfName.Of("B"))
        || key.Equals(PdfName.Of("Tabs"))
        || key.Equals(PdfName.Of("Thumb"))
        || key.Equals(ObjectCopier.AdditionalActions); // /AA actions run automatically
}

using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>Flattens the document page tree into leaf pages with inherited attributes.</summary>
internal static class PageTree
{
    /// <summary>
    /// Nodes deeper than this are skipped without a warning, which bounds the recursion on hostile
    /// or malformed trees.
    /// </summary>
    private const int MaxDepth = 64;

    private static readonly PdfName CropBoxKey = PdfName.Of("CropBox");
    private static readonly PdfName RotateKey = PdfName.Of("Rotate");

    // The fallback when a page declares no MediaBox anywhere — US Letter.
    private static readonly PdfRectangle Letter = new(0, 0, 612, 792);

    public static List<PageInfo> Collect(PdfDictionary catalog)
    {
        var pages = new List<PageInfo>();
        var root = PdfValue.Dictionary(catalog.Get(PdfName.Pages));

        if (root is not null)
        {
            var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // The root starts with nothing inherited, so a missing MediaBox falls through to
            // Letter.
            Walk(root, new Inherited(null, null, null, null), visited, pages, 0);
        }

        return pages;
    }

    private static void Walk(
        PdfDictionary node,
        Inherited inherited,
        HashSet<PdfDictionary> visited,
        List<PageInfo> pages,
        int depth)
    {
        // A node reached a second time is ignored, which breaks cycles and also lists a page
        // repeated in Kids only once.
        if (depth > MaxDepth || !visited.Add(node))
        {
            return;
        }

        PdfDictionary? resources = PdfValue.Dictionary(node.Get(PdfName.Resources)) ?? inherited.Resources;

        PdfRectangle? media = PdfValue.Rectangle(node.Get(PdfName.MediaBox)) ?? inherited.MediaBox;
        PdfRectangle? crop = PdfValue.Rectangle(node.Get(CropBoxKey)) ?? inherited.CropBox;
        int? rotation = PdfValue.IsNumber(node.Get(RotateKey))
            ? (int)PdfValue.Number(node.Get(RotateKey))
            : inherited.Rotation;

        Inherited child = new(resources, media, crop, rotation);
        PdfArray? kids = node.Get(PdfName.Kids) as PdfArray;
        string? type = PdfValue.Name(node.Get(PdfName.Type));

        // A node with neither a Type nor Kids is taken as a leaf page, while a Pages node without
        // Kids yields nothing.
        if (type == "Page" || (type != "Pages" && kids is null))
        {
            PdfRectangle mediaBox = child.MediaBox ?? Letter;

            // A CropBox that intersects nothing is malformed — fall back to the MediaBox.
            PdfRectangle cropBox = child.CropBox is { } declared ? Intersect(declared, mediaBox) : mediaBox;

            // Normalize to a whole multiple of 90°.
            int quarterTurns = ((child.Rotation ?? 0) % 360 + 360) % 360 / 90 * 90;
            // For example, a Rotate of -90 becomes 270, and 135 rounds down to 90.
            pages.Add(new PageInfo(node, resources, mediaBox, cropBox, quarterTurns));
            return;
        }

        if (kids is null)
        {
            return;
        }

        for (int i = 0; i < kids.Count; i++)
        {
            // Kids entries that are not dictionaries are skipped.
            if (PdfValue.Dictionary(kids.Get(i)) is { } kid)
            {
                Walk(kid, child, visited, pages, depth + 1);
            }
        }
    }

    private static PdfRectangle Intersect(PdfRectangle a, PdfRectangle b)
    {
        // For example, a crop of (0,0,100,100) over a media box of (50,50,612,792) gives
        // (50,50,100,100).
        PdfRectangle result = new(
            Math.Max(a.Left, b.Left),
            Math.Max(a.Bottom, b.Bottom),
            Math.Min(a.Right, b.Right),
            Math.Min(a.Top, b.Top));

        // A CropBox that merely touches the MediaBox has no area — treat the page as uncropped instead.
        return result.Width > 0 && result.Height > 0 ? result : b;
    }

    // Each attribute inherits independently; an absent one resolves through the ancestors to the root.
    private sealed record Inherited(
        PdfDictionary? Resources,
        PdfRectangle? MediaBox,
        PdfRectangle? CropBox,
        int? Rotation);
}

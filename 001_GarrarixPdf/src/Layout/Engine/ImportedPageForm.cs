using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Builds the form XObject an imported source page travels as.</summary>
internal static class ImportedPageForm
{
    /// <summary>A form carrying the page's content stream and resources, in PDF space.</summary>
    public static PdfStream Create(PdfDictionary page, ObjectCopier copier,
        PdfResourceWriter writer, bool untag = false)
    {
        // The visible box becomes the form's BBox and also anchors the placement matrix below.
        var box = PdfImport.VisibleBox(page);
        // Resources is inheritable: a source page may take resource
        // dictionaries from its ancestors, so an absent entry is resolved up
        // the page tree rather than assumed empty.
        var inherited = PdfImport.Inherited(page, PdfName.Resources);
        // The copy belongs to the output document; a page with no Resources anywhere up its tree
        // gets an empty dictionary, so the form always has one.
        var resources = inherited is not null ? copier.Copy(inherited) : new PdfDictionary();
        var content = PdfImport.Content(page);
        if (untag)
        {
            // Stripping reads the source page's own resources, not the copy.
            content = MarkedContentStripper.Strip(content,
                inherited?.Resolve() as PdfDictionary, false);
        }
        var form = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XObject,
            [PdfName.Subtype] = PdfName.Of("Form"),
            [PdfName.Of("BBox")] = box.ToPdfArray(),
            [PdfName.Of("Matrix")] = Placement(box, PdfImport.Rotation(page)).ToPdfArray(),
            [PdfName.Resources] = resources
        };
        return writer.CreateStream(form, content);
    }

    /// <summary>
    /// The matrix that turns a page's own content coordinates so that its visible box,
    /// turned by /Rotate, has its lower-left corner at the origin —
    /// the visible box need not anchor at the origin. Each quarter turn rotates around
    /// the origin and then translates the box's corner there.
    /// </summary>
    internal static PdfMatrix Placement(PdfRectangle box, int rotation)
    {
        var left = box.Left;
        var bottom = box.Bottom;
        var width = box.Width;
        var height = box.Height;
        // Any rotation other than 90, 180 or 270 is treated as unrotated. For 90 with a box at
        // (10, 20), 100 x 200: the corner (110, 20) maps to the origin and the turned box spans
        // 200 x 100.
        return rotation switch
        {
            90 => new PdfMatrix(0, -1, 1, 0, -bottom, left + width),
            180 => new PdfMatrix(-1, 0, 0, -1, left + width, bottom + height),
            270 => new PdfMatrix(0, 1, -1, 0, bottom + height, -left),
            _ => new PdfMatrix(1, 0, 0, 1, -left, -bottom)
        };
    }
}

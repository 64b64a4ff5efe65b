/*
 * Each field is a static readonly PdfName made once by PdfName.Of when the class is first
 * initialized, and the same instance is then shared by every reader.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

// Cached PdfName values for the keys of annotations, outline items and URI actions.
internal static class AnnotationNames
{
    public static readonly PdfName AP = PdfName.Of("AP");
    public static readonly PdfName AS = PdfName.Of("AS");
    public static readonly PdfName Border = PdfName.Of("Border");
    public static readonly PdfName C = PdfName.Of("C");
    public static readonly PdfName Contents = PdfName.Of("Contents");
    public static readonly PdfName CreationDate = PdfName.Of("CreationDate");
    public static readonly PdfName Last = PdfName.Of("Last");
    public static readonly PdfName M = PdfName.Of("M");
    public static readonly PdfName NM = PdfName.Of("NM");
    /// <summary>
    /// In PDF outlines, Next and Prev key an item's neighbouring siblings, while Last, above, keys
    /// the last child of an item or of the outline root.
    /// </summary>
    public static readonly PdfName Next = PdfName.Of("Next");
    public static readonly PdfName Outlines = PdfName.Of("Outlines");
    public static readonly PdfName Prev = PdfName.Of("Prev");
    public static readonly PdfName Rect = PdfName.Of("Rect");
    public static readonly PdfName Title = PdfName.Of("Title");
    public static readonly PdfName URI = PdfName.Of("URI");
}

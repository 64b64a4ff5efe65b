/*
 * Gives each PDF key and value name used by the document code one shared static field, so call
 * sites compare and write names without calling PdfName.Of each time. ConvertTags, for example,
 * writes StructParents on each page it marks, and FlatNameTree reads a leaf's entries through
 * Names. A few fields hold the same name text under two field names, and the Inheritable array
 * groups the page keys that Cos.Inherited-style lookups walk up the page tree for.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

// Cached PdfName values for dictionary keys and enum-like PDF values.
internal static class DocumentNames
{
    /// <summary>
    /// This holds the same text as StyleLettersUpper further down, so a name written through either
    /// field is the same name in the file.
    /// </summary>
    public static readonly PdfName A = PdfName.Of("A");
    public static readonly PdfName AcroForm = PdfName.Of("AcroForm");
    public static readonly PdfName Annot = PdfName.Of("Annot");
    public static readonly PdfName Annots = PdfName.Of("Annots");
    public static readonly PdfName ArtBox = PdfName.Of("ArtBox");
    public static readonly PdfName B = PdfName.Of("B");
    public static readonly PdfName BaseState = PdfName.Of("BaseState");
    public static readonly PdfName BBox = PdfName.Of("BBox");
    public static readonly PdfName BleedBox = PdfName.Of("BleedBox");
    public static readonly PdfName CropBox = PdfName.Of("CropBox");
    /// <summary>
    /// Same text as StyleDecimal; the style fields exist so page-label code reads by meaning rather
    /// than by letter.
    /// </summary>
    public static readonly PdfName D = PdfName.Of("D");
    public static readonly PdfName DA = PdfName.Of("DA");
    public static readonly PdfName Dest = PdfName.Of("Dest");
    public static readonly PdfName Dests = PdfName.Of("Dests");
    public static readonly PdfName DR = PdfName.Of("DR");
    public static readonly PdfName Fields = PdfName.Of("Fields");
    public static readonly PdfName Form = PdfName.Of("Form");
    public static readonly PdfName GoTo = PdfName.Of("GoTo");
    public static readonly PdfName Height = PdfName.Of("Height");
    public static readonly PdfName Image = PdfName.Of("Image");
    public static readonly PdfName IRT = PdfName.Of("IRT");
    public static readonly PdfName Limits = PdfName.Of("Limits");
    public static readonly PdfName Link = PdfName.Of("Link");
    public static readonly PdfName Matrix = PdfName.Of("Matrix");
    public static readonly PdfName Name = PdfName.Of("Name");
    /// <summary>
    /// FlatNameTree treats the array under this key as its sorted leaf of key and value pairs.
    /// </summary>
    public static readonly PdfName Names = PdfName.Of("Names");
    public static readonly PdfName NeedAppearances = PdfName.Of("NeedAppearances");
    public static readonly PdfName Nums = PdfName.Of("Nums");
    public static readonly PdfName OC = PdfName.Of("OC");
    public static readonly PdfName OCG = PdfName.Of("OCG");
    public static readonly PdfName OCGs = PdfName.Of("OCGs");
    public static readonly PdfName OCProperties = PdfName.Of("OCProperties");
    public static readonly PdfName OFF = PdfName.Of("OFF");
    public static readonly PdfName ON = PdfName.Of("ON");
    public static readonly PdfName Order = PdfName.Of("Order");
    public static readonly PdfName P = PdfName.Of("P");
    public static readonly PdfName PageLabel = PdfName.Of("PageLabel");
    public static readonly PdfName PageLabels = PdfName.Of("PageLabels");
    public static readonly PdfName Properties = PdfName.Of("Properties");
    public static readonly PdfName Popup = PdfName.Of("Popup");
    public static readonly PdfName Rotate = PdfName.Of("Rotate");
    public static readonly PdfName S = PdfName.Of("S");
    public static readonly PdfName SMask = PdfName.Of("SMask");
    public static readonly PdfName St = PdfName.Of("St");
    /// <summary>
    /// Differs from StructParents by one letter; keep the two apart, since ConvertTags writes only
    /// the plural form onto pages.
    /// </summary>
    public static readonly PdfName StructParent = PdfName.Of("StructParent");
    /// <summary>
    /// ConvertTags.Mark sets this on each page to that page's index into the parent tree's Nums
    /// array.
    /// </summary>
    public static readonly PdfName StructParents = PdfName.Of("StructParents");
    public static readonly PdfName T = PdfName.Of("T");
    public static readonly PdfName TrimBox = PdfName.Of("TrimBox");
    public static readonly PdfName Widget = PdfName.Of("Widget");
    public static readonly PdfName Width = PdfName.Of("Width");

    /// <summary>
    /// The five numbering-style names are single letters, and the upper-case letter and decimal
    /// forms repeat the text of the A and D key fields above.
    /// </summary>
    public static readonly PdfName StyleDecimal = PdfName.Of("D");
    public static readonly PdfName StyleRomanUpper = PdfName.Of("R");
    public static readonly PdfName StyleRomanLower = PdfName.Of("r");
    public static readonly PdfName StyleLettersUpper = PdfName.Of("A");
    public static readonly PdfName StyleLettersLower = PdfName.Of("a");

    // Inheritable page attributes per PDF spec 7.7.3.3, Table 30.
    public static readonly PdfName[] Inheritable = [PdfName.Resources, PdfName.MediaBox, CropBox, Rotate];
}

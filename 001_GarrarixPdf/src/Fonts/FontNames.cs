/*
 * Holds the PDF names used as keys and values in font, descendant-font and descriptor
 * dictionaries. Each is built once by PdfName.Of into a static readonly field, so font writers
 * such as PdfGlyphlessFont share these instances rather than building names for each use.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Fonts;

/// <summary>The shared font dictionary and descriptor key names, owned once here and read everywhere.</summary>
internal static class FontNames
{
    public static readonly PdfName Ascent = PdfName.Of("Ascent");
    public static readonly PdfName BaseFont = PdfName.Of("BaseFont");
    public static readonly PdfName CapHeight = PdfName.Of("CapHeight");
    /// <summary>
    /// These three are /Subtype values for descendant CID fonts, not keys; the glyphless font
    /// writes CIDFontType2.
    /// </summary>
    public static readonly PdfName CIDFontType0 = PdfName.Of("CIDFontType0");
    public static readonly PdfName CIDFontType0C = PdfName.Of("CIDFontType0C");
    public static readonly PdfName CIDFontType2 = PdfName.Of("CIDFontType2");
    public static readonly PdfName CIDSystemInfo = PdfName.Of("CIDSystemInfo");
    public static readonly PdfName CIDToGIDMap = PdfName.Of("CIDToGIDMap");
    public static readonly PdfName Descent = PdfName.Of("Descent");
    public static readonly PdfName DescendantFonts = PdfName.Of("DescendantFonts");
    /// <summary>
    /// The default CID width; the glyphless font sets it to its 500-unit advance and writes no /W
    /// array.
    /// </summary>
    public static readonly PdfName DW = PdfName.Of("DW");
    public static readonly PdfName Encoding = PdfName.Of("Encoding");
    public static readonly PdfName Flags = PdfName.Of("Flags");
    public static readonly PdfName FontBBox = PdfName.Of("FontBBox");
    public static readonly PdfName FontDescriptor = PdfName.Of("FontDescriptor");
    public static readonly PdfName FontFile2 = PdfName.Of("FontFile2");
    public static readonly PdfName FontFile3 = PdfName.Of("FontFile3");
    public static readonly PdfName FontName = PdfName.Of("FontName");
    public static readonly PdfName Identity = PdfName.Of("Identity");
    /// <summary>
    /// The name's text has a hyphen, so it differs from the field name; it is the Type0 /Encoding
    /// for two-byte codes.
    /// </summary>
    public static readonly PdfName IdentityH = PdfName.Of("Identity-H");
    public static readonly PdfName IdentityV = PdfName.Of("Identity-V");
    public static readonly PdfName ItalicAngle = PdfName.Of("ItalicAngle");
    /// <summary>
    /// The byte length of the embedded TrueType program, set from program.Length.
    /// </summary>
    public static readonly PdfName Length1 = PdfName.Of("Length1");
    public static readonly PdfName Ordering = PdfName.Of("Ordering");
    public static readonly PdfName Registry = PdfName.Of("Registry");
    public static readonly PdfName StemV = PdfName.Of("StemV");
    public static readonly PdfName Supplement = PdfName.Of("Supplement");
    public static readonly PdfName ToUnicode = PdfName.Of("ToUnicode");
    public static readonly PdfName W2 = PdfName.Of("W2");
    public static readonly PdfName Type0 = PdfName.Of("Type0");
    public static readonly PdfName XHeight = PdfName.Of("XHeight");
}

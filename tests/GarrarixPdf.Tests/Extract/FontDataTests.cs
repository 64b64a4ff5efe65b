/*
 * Checks the lookup tables behind text extraction. Glyph names map to Unicode, and codes in the
 * single-byte base encodings map to text. Predefined CMaps turn character codes into CIDs, and
 * those CIDs become text through the ordering of their character collection.
 */
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Extract.FontDecoding;

namespace GarrarixPdf.Tests.Extract;

/// <summary>The tables text extraction reads fonts by: the glyph list, the predefined CMaps and the CID-to-Unicode maps.</summary>
public sealed class FontDataTests
{
    [Fact]
    public void GlyphNames_ReadByTheGlyphList_AndItsConventions()
    {
        Assert.Equal("Á", GlyphList.ToUnicode("Aacute"));
        Assert.Equal("€", GlyphList.ToUnicode("uni20AC"));
        // An underscore joins component names into a ligature, and a suffix after a period is
        // dropped before the lookup.
        Assert.Equal("fi", GlyphList.ToUnicode("f_i"));
        Assert.Equal("a", GlyphList.ToUnicode("a.sc"));
        Assert.Equal("\U0001F600", GlyphList.ToUnicode("u1F600"));
        // The uni form is read only with uppercase hex digits, so a lowercase spelling gives null,
        // like an unknown name.
        Assert.Null(GlyphList.ToUnicode("uni00e9"));
        Assert.Null(GlyphList.ToUnicode("nosuchglyph"));
        Assert.True(GlyphList.IsAdobeGlyphName("Aacute"));
    }

    [Fact]
    public void BaseEncodings_MapCodesToText()
    {
        Assert.Equal("€", GlyphList.Decode(BaseEncoding.WinAnsi, 0x80));
        Assert.Equal("\u2019", GlyphList.Decode(BaseEncoding.Standard, 0x27));
        Assert.Equal("Ä", GlyphList.Decode(BaseEncoding.MacRoman, 0x80));
        Assert.Equal("α", GlyphList.Decode(BaseEncoding.Symbol, 0x61));
        Assert.Equal("\u2701", GlyphList.Decode(BaseEncoding.ZapfDingbats, 0x21));
        Assert.Null(GlyphList.Decode(BaseEncoding.Standard, 0x01));
        // A code beyond the single-byte range gives null, not an exception.
        Assert.Null(GlyphList.Decode(BaseEncoding.WinAnsi, 256));
    }

    [Fact]
    public void PredefinedCMaps_AndCollections_GiveCidsAndText()
    {
        CMap sjis = CMap.Predefined("90ms-RKSJ-H")!;
        CMap unicode = CMap.Predefined("UniJIS-UCS2-H")!;

        Assert.Equal(633, sjis.ToCid(0x8140));
        Assert.Equal(842, unicode.ToCid(0x3041));
        Assert.Equal("Japan1", PredefinedCMaps.Current!.OrderingOf("UniJIS-UCS2-H"));
        // A CID becomes text only through a known collection ordering. A negative CID, or the
        // Identity ordering, gives no text.
        Assert.Equal("\u3041", CidToUnicode.Current.GetText("Japan1", 842));
        Assert.Null(CidToUnicode.Current.GetText("Japan1", -1));
        Assert.Null(CidToUnicode.Current.GetText("Identity", 842));
    }
}

using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.Tests.Document;

/// <summary>
/// The rules text extraction rests on where a font has no ToUnicode map: the codes of a Unicode CMap read as
/// text, and the glyph names and widths of a bare CFF program (Nimbus Sans, from Debian's fonts-urw-base35).
/// </summary>
public sealed class TextExtractionRulesTests
{
    [Theory]
    [InlineData(0x0041, "Utf16", 2, "A")]
    [InlineData(unchecked((int)0xD83DDE00), "Utf16", 4, "\U0001F600")]
    [InlineData(0xD800, "Utf16", 2, null)]                 // a lone surrogate
    [InlineData(0x0001F600, "Utf32", 4, "\U0001F600")]
    [InlineData(0xE282AC, "Utf8", 3, "€")]
    [InlineData(0xE282, "Utf8", 2, null)]                  // a sequence cut short
    [InlineData(0x41, "Utf16", 1, null)]                   // no UTF-16 code is one byte
    public void UnicodeCMapCodes_ReadAsTheTextTheyEncode(int code, string form, int length, string? text)
    {
        Assert.Equal(text, TextFont.UnicodeText(code, Enum.Parse<TextFont.UnicodeForm>(form), length));
    }

    [Fact]
    public void CffProgram_NamesItsGlyphsAndGivesTheirWidths()
    {
        var font = OpenTypeFont.Load("/usr/share/fonts/opentype/urw-base35/NimbusSans-Regular.otf");
        Assert.True(font.TryGetTableData("CFF ", out var table));

        var program = CffFontProgram.TryLoad(table.ToArray())!;

        // Glyph 34 is named by the standard string "A", glyph 244 by the font's first own string.
        Assert.Equal(34, program.GlyphForName("A"));
        Assert.Equal("IJ", program.Names[244]);
        Assert.Equal(34, program.GlyphForText("A"));
        // The Standard encoding the program uses maps code 65 to A; an unmapped code gives -1.
        Assert.Equal(34, program.BuiltInGlyph('A'));
        Assert.Equal(-1, program.BuiltInGlyph(0));
        Assert.Equal(667, program.Width(34));
        Assert.False(program.IsCidKeyed);
        Assert.Null(CffFontProgram.TryLoad([1, 0, 4, 1]));
    }
}

using System.Text;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.OpenType.Brotli;
using Garrarix.Pdf.Graphics;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>The font data the library ships: the metrics of the 14 standard fonts and the Brotli dictionary.</summary>
public class FontDataTests
{
    [Fact]
    public void StandardFontsMeasureText()
    {
        // Helvetica: H 722, e 556, l 222, l 222, o 556 thousandths of the size.
        Assert.Equal(2278 * 12 / 1000.0, PdfStandardFont.Helvetica.MeasureText("Hello", 12), 6);
        var courier = PdfStandardFontMetrics.For("Courier");
        Assert.True(courier.IsFixedPitch);
        Assert.Equal(600, courier.GetWidth('W'));
        // Kerning pairs come with the proportional faces: A before V moves closer.
        Assert.True(PdfStandardFontMetrics.For("Times-Roman").GetKerning('A', 'V') < 0);
        // Symbol is keyed by its own codes: 0x61 is alpha.
        Assert.True(PdfStandardFontMetrics.For("Symbol").IsSymbolic);
        Assert.True(PdfStandardFontMetrics.For("Symbol").GetWidth((char)0x61) > 0);
        Assert.Throws<ArgumentException>(() => PdfStandardFontMetrics.For("Arial"));
    }

    [Fact]
    public void BrotliDictionaryHoldsTheRfc7932Words()
    {
        // The dictionary's first word of four letters, and its size.
        Assert.Equal("time", Encoding.ASCII.GetString(BrotliDictionary.Word(4, 0)));
        Assert.Equal(122784, BrotliDictionary.Size);
    }
}

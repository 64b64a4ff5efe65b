/*
 * Checks writing, parsing and refusing ISO 15434 messages. As the expected string shows, a message
 * is "[)>" and a record separator, then each format as its two-digit header followed by
 * group-separated elements and a closing record separator, and finally an end-of-transmission.
 * Format 06 carries data identifiers and 05 carries GS1 element strings, and asking a 05 format
 * for data elements throws. Barcodes refuse text outside Latin-1 instead of writing substitute
 * characters.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Barcodes;

namespace GarrarixPdf.Tests.Core;

public class Iso15434Tests
{
    [Fact]
    public void WritesAndReadsBackDataIdentifierAndGs1Formats()
    {
        var message = Iso15434Message.Of(
            Iso15434Format.DataIdentifiers(("1P", "ABC-123"), ("Q", "10"), ("14D", "20251231")),
            Iso15434Format.Gs1(Gs1ElementString.Of(("01", "09506000134352"), ("10", "LOT7"))));

        var text = message.ToString();
        Assert.Equal("[)>\u001E06\u001D1PABC-123\u001DQ10\u001D14D20251231\u001E05\u001D0109506000134352\u001D10LOT7\u001E\u0004", text);
        var parsed = Iso15434Message.Parse(text);
        Assert.Equal([("1P", "ABC-123"), ("Q", "10"), ("14D", "20251231")], parsed.Formats[0].DataElements());
        Assert.Equal("LOT7", parsed.Formats[1].ToGs1()["10"]);
    }

    [Fact]
    public void RefusesValuesTheCatalogueRulesOutAndMalformedMessages()
    {
        Assert.Throws<ArgumentException>(() => Iso15434Format.DataIdentifiers(("Q", "ten")));
        Assert.Throws<ArgumentException>(() => Iso15434Format.DataIdentifiers(("14D", "20250231")));
        Assert.Throws<ArgumentException>(() => Iso15434Format.DataIdentifiers(("1234P", "x")));
        // This message stops after its first element with no closing separator or
        // end-of-transmission, so parsing fails.
        Assert.Throws<FormatException>(() => Iso15434Message.Parse("[)>\u001E06\u001D1PX"));
        Assert.Throws<InvalidOperationException>(() => Iso15434Message.Parse("[)>\u001E05\u001D0109506000134352\u001E\u0004").Formats[0].DataElements());
    }

    [Fact]
    public void BarcodesRefuseAMessageOutsideLatin1RatherThanWriteQuestionMarks()
    {
        var single = Iso15434Message.Of(new Iso15434Format("06", "1PΩ-1"));
        var two = Iso15434Message.Of(new Iso15434Format("06", "1PΩ-1"), new Iso15434Format("06", "Q10"));
        Assert.Throws<ArgumentException>(() => Barcode.DataMatrix(single));
        Assert.Throws<ArgumentException>(() => Barcode.DataMatrix(two));
        Assert.Throws<ArgumentException>(() => Barcode.Pdf417(two));
    }
}

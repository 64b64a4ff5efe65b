using System.Text;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace GarrarixPdf.Tests.Core;

public class StreamFilterTests
{
    private static byte[] Decode(string filter, byte[] data, PdfDictionary? parameters = null)
    {
        var dictionary = new PdfDictionary { [PdfName.Filter] = PdfName.Of(filter) };
        if (parameters is not null)
            dictionary[PdfName.DecodeParms] = parameters;
        return new PdfStream(dictionary, data).ReadDecoded();
    }

    [Fact]
    public void DecodesEveryBuiltInFilter()
    {
        // Two rows of three bytes: the second row is coded with the PNG Up predictor.
        byte[] flate = [120, 156, 99, 96, 100, 98, 102, 98, 100, 100, 4, 0, 0, 56, 0, 12];
        Assert.Equal([1, 2, 3, 2, 3, 4], Decode("FlateDecode", flate,
            new PdfDictionary { [PdfName.Predictor] = PdfInteger.Of(12), [PdfName.Columns] = PdfInteger.Of(3) }));
        // The example of ISO 32000-1, 7.4.4.2.
        Assert.Equal([0x2D, 0x2D, 0x2D, 0x2D, 0x2D, 0x41, 0x2D, 0x2D, 0x2D, 0x42],
            Decode("LZWDecode", [0x80, 0x0B, 0x60, 0x50, 0x22, 0x0C, 0x0C, 0x85, 0x01]));
        Assert.Equal("Hello"u8.ToArray(), Decode("ASCIIHexDecode", Encoding.ASCII.GetBytes("48 65 6C\n6C 6F>")));
        Assert.Equal("Man \0\0\0\0"u8.ToArray(), Decode("ASCII85Decode", Encoding.ASCII.GetBytes("9jqo^z~>")));
        Assert.Equal("abczzz"u8.ToArray(), Decode("RunLengthDecode", [2, (byte)'a', (byte)'b', (byte)'c', 254, (byte)'z', 128]));
    }

    [Fact]
    public void PngPredictorLooksBackAWholePixelOfTwelveBits()
    {
        // Three colours of four bits: a pixel of one and a half bytes, so Sub looks two bytes back.
        var packed = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write([1, 0x12, 0x34, 0x44]);
        Assert.Equal([0x12, 0x34, 0x56], Decode("FlateDecode", packed.ToArray(), new PdfDictionary
        {
            [PdfName.Predictor] = PdfInteger.Of(11), [PdfName.Colors] = PdfInteger.Of(3),
            [PdfName.BitsPerComponent] = PdfInteger.Of(4), [PdfName.Columns] = PdfInteger.Of(2),
        }));
    }

    [Fact]
    public void DecodesCcittFaxInOneAndTwoDimensions()
    {
        // One row of eight pixels, white 2, black 4, white 2; black is 0 unless /BlackIs1.
        var group3 = new PdfDictionary { [PdfName.Columns] = PdfInteger.Of(8), [PdfName.Rows] = PdfInteger.Of(1) };
        Assert.Equal([0xC3], Decode("CCITTFaxDecode", [0x76, 0xE0], group3));
        group3[PdfName.BlackIs1] = PdfBoolean.True;
        Assert.Equal([0x3C], Decode("CCITTFaxDecode", [0x76, 0xE0], group3));

        // Group 4: the same row in horizontal mode, then again by vertical modes, then EOFB.
        var group4 = new PdfDictionary { [PdfName.K] = PdfInteger.Of(-1), [PdfName.Columns] = PdfInteger.Of(8) };
        Assert.Equal([0xC3, 0xC3], Decode("CCITTFaxDecode", [0x2E, 0xFC, 0x00, 0x40, 0x04], group4));
    }

    [Fact]
    public void MalformedDataAndUnknownFiltersAreRefused()
    {
        Assert.Throws<PdfParseException>(() => Decode("ASCIIHexDecode", "4G>"u8.ToArray()));
        var error = Assert.Throws<PdfParseException>(() => Decode("JBIG2Decode", [1, 2, 3]));
        Assert.Equal(PdfErrorCode.UnsupportedFilter, error.Code);
    }
}

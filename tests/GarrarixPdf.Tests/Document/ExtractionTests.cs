using System.Text;
using Garrarix.Pdf.Extract;

namespace Garrarix.Pdf.Tests.Document;

/// <summary>Text and images read back from small hand-written PDF files.</summary>
public sealed class ExtractionTests
{
    /// <summary>A PDF of the given objects (numbered from 1, the first the catalog), with a correct xref table.</summary>
    private static byte[] Pdf(params string[] objects)
    {
        // Latin-1 maps each char to one byte, so char counts are byte offsets.
        var output = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each object's byte offset is recorded for its xref entry.
            offsets.Add(Encoding.Latin1.GetByteCount(output.ToString()));
            output.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // startxref must give the byte offset of the xref keyword.
        var xref = Encoding.Latin1.GetByteCount(output.ToString());
        // Entry 0 is the head of the free list, with generation 65535.
        output.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a ten-digit offset, a five-digit generation, the type,
        // and a space and newline.
        foreach (var offset in offsets) output.Append($"{offset:D10} 00000 n \n");
        output.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(output.ToString());
    }

    private static string Stream(string dictionary, string data) =>
        $"<< {dictionary} /Length {Encoding.Latin1.GetByteCount(data)} >>\nstream\n{data}\nendstream";

    [Fact]
    public void ExtractText_ReadsThePagesInOrder()
    {
        const string font = "/Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> >> >>";
        var pdf = Pdf(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] {font} /Contents 4 0 R >>",
            Stream("", "BT /F1 12 Tf 20 250 Td (Invoice 1001) Tj 0 -20 Td (Total due) Tj ET"),
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] {font} /Contents 6 0 R >>",
            Stream("", "BT /F1 12 Tf 20 250 Td (Thank you) Tj ET"));

        using var file = PdfFile.Open(pdf);

        // Carriage returns are removed so the check holds on any line ending. The two pages are
        // separated by a blank line.
        Assert.Equal("Invoice 1001\nTotal due\n\nThank you", PdfExtractor.ExtractText(file).Replace("\r", ""));
    }

    [Fact]
    public void ImageWithASoftMask_ComesOutAsAPngWithItsAlpha()
    {
        // A 2×1 RGB image, red then blue, whose soft mask makes the blue pixel transparent.
        var pdf = Pdf(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 100] /Resources << /XObject << /Im1 5 0 R >> >> /Contents 4 0 R >>",
            Stream("", "q 80 0 0 40 10 10 cm /Im1 Do Q"),
            Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask 6 0 R",
                "\u00FF\0\0\0\0\u00FF"),
            Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8",
                "\u00FF\0"));

        using var file = PdfFile.Open(pdf);
        var image = Assert.Single(new PdfExtractor(file).GetPage(0).Images);
        var png = image.ToImageFile();

        Assert.Equal("png", image.SuggestedExtension);
        Assert.True(image.HasSoftMask);
        // IHDR: 2×1, 8 bits, colour type 6 (RGBA).
        Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 0, 0, 1, 8, 6 }, png.AsSpan(16, 10).ToArray());
        var pixels = Inflate(png);
        // Filter byte 0 (none), then red with alpha 255 and blue with alpha 0.
        Assert.Equal(new byte[] { 0, 255, 0, 0, 255, 0, 0, 255, 0 }, pixels);
    }

    /// <summary>The filtered rows of a PNG's image data.</summary>
    private static byte[] Inflate(byte[] png)
    {
        using var data = new MemoryStream();
        // Chunks start after the 8-byte signature. Each holds a length, a type, the data and a
        // 4-byte CRC, so the next chunk starts 12 + length further on.
        for (var at = 8; at < png.Length;)
        {
            var length = (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            // Only IDAT data is kept, and several IDAT chunks are joined into one stream.
            if (Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") data.Write(png, at + 8, length);
            at += 12 + length;
        }
        data.Position = 0;
        // IDAT data is zlib-wrapped deflate, hence ZLibStream rather than DeflateStream.
        using var inflate = new System.IO.Compression.ZLibStream(data, System.IO.Compression.CompressionMode.Decompress);
        using var rows = new MemoryStream();
        inflate.CopyTo(rows);
        return rows.ToArray();
    }
}

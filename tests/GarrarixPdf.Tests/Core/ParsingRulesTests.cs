/*
 * Checks reading rules on hand-made files: name and text-string escapes, a wrong stream length, a
 * reference loop, nesting and decompression limits, and freeing an object in an incremental save.
 * OpenWithCatalog always puts an empty page tree at object 2, so the extra objects start at number
 * 3.
 */
using System.IO.Compression;
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace GarrarixPdf.Tests.Core;

public class ParsingRulesTests
{
    private static PdfFile OpenWithCatalog(string catalog, params string[] more) =>
        PdfFile.Open(SamplePdf.Build([catalog, "<< /Type /Pages /Kids [] /Count 0 >>", .. more]));

    [Fact]
    public void NamesAndTextStringsRoundTrip()
    {
        // #20 is the hex escape for a space in a name, \351 is an octal escape for é, and the FEFF
        // prefix marks a UTF-16BE text string.
        var file = OpenWithCatalog("<< /Type /Catalog /Pages 2 0 R /A#20B (caf\\351) /T <FEFF043F04400438043204350442> >>");

        var key = Assert.Single(file.Catalog.Keys, name => name.Value.StartsWith('A'));
        Assert.Same(PdfName.Of("A B"), key);
        Assert.Equal("/A#20B", Encoding.ASCII.GetString(PdfObjectWriter.ToBytes(key)));
        Assert.Equal("café", file.Catalog.GetString(PdfName.Of("A B"))!.ToText());
        Assert.Equal("привет", file.Catalog.GetString(PdfName.Of("T"))!.ToText());
        // Text that PDFDocEncoding cannot hold survives a round trip through its raw bytes.
        Assert.Equal("привет", new PdfString(new PdfString("привет").Bytes).ToText());
        // In PDFDocEncoding the euro sign is the single byte 0xA0.
        Assert.Equal([0xA0], new PdfString("€").Bytes.ToArray());
    }

    [Fact]
    public void AWrongStreamLengthIsMeasuredAndALoopOfReferencesIsNull()
    {
        var file = OpenWithCatalog("<< /Type /Catalog /Pages 2 0 R /S 3 0 R /Loop 4 0 R >>",
            "<< /Length 99 >>\nstream\nabc\nendstream", "5 0 R", "4 0 R");

        // /Length claims 99 bytes but only "abc" comes before endstream, so the reader measures
        // the data and records a diagnostic.
        Assert.Equal("abc"u8.ToArray(), file.Catalog.GetStream(PdfName.Of("S"))!.ReadDecoded());
        Assert.Contains(file.Diagnostics, diagnostic => diagnostic.Code == PdfErrorCode.StreamLengthMismatch);
        Assert.Null(file.Catalog.Get(PdfName.Of("Loop")));
    }

    [Fact]
    public void NestingAndDecompressionBeyondTheLimitsAreRefused()
    {
        var deep = new string('[', 40) + new string(']', 40);
        // Forty nested arrays exceed the depth limit of 32. The error is raised when /Deep is
        // resolved, not when the file opens.
        var limits = PdfLimits.Default with { MaxNestingDepth = 32 };
        var bytes = SamplePdf.Build("<< /Type /Catalog /Pages 2 0 R /Deep 3 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>", deep);
        Assert.Throws<PdfLimitExceededException>(() => PdfFile.Open(bytes, new PdfOpenOptions { Limits = limits }).Catalog.Get(PdfName.Of("Deep")));

        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.SmallestSize, true))
            zlib.Write(new byte[4 << 20]);
        var bomb = new PdfStream(new PdfDictionary { [PdfName.Filter] = PdfName.FlateDecode }, packed.ToArray());
        Assert.Throws<PdfLimitExceededException>(() => bomb.ReadDecoded());
    }

    [Fact]
    public void ARemovedObjectIsFreedByAnIncrementalSave()
    {
        var file = OpenWithCatalog("<< /Type /Catalog /Pages 2 0 R /Extra 3 0 R >>", "<< /Kind /Extra >>");
        file.Objects.Remove(3);
        file.Catalog.Remove(PdfName.Of("Extra"));

        var reread = PdfFile.Open(file.ToArray(new PdfSaveOptions { Incremental = true }));

        Assert.False(reread.Objects.Contains(3));
        // Freeing object 3 raises its cross-reference generation from 0 to 1, so the old reference
        // no longer matches.
        Assert.Equal(1, reread.CrossReference.TryGetEntry(3, out var entry) ? entry.Generation : -1);
        Assert.False(reread.Catalog.ContainsKey(PdfName.Of("Extra")));
    }
}

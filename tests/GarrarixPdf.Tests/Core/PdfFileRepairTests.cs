/*
 * Checks that a damaged file is rebuilt by scanning for its objects, first when every xref offset
 * is wrong and then when the table and startxref are cut off. A rebuilt file reports WasRepaired,
 * and the first test also expects an InvalidXref diagnostic. ParseMode.Strict throws a
 * PdfParseException instead of rebuilding.
 */
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace GarrarixPdf.Tests.Core;

public class PdfFileRepairTests
{
    [Fact]
    public void ABrokenCrossReferenceTableIsRebuiltFromTheObjects()
    {
        // Every offset in the table is shifted by 7 bytes, so none points at its object.
        var text = Encoding.Latin1.GetString(SamplePdf.OnePage());
        var broken = System.Text.RegularExpressions.Regex.Replace(text, @"(\d{10}) 00000 n",
            match => $"{long.Parse(match.Groups[1].Value) + 7:D10} 00000 n");

        var file = PdfFile.Open(Encoding.Latin1.GetBytes(broken));

        Assert.True(file.WasRepaired);
        Assert.Contains(file.Diagnostics, diagnostic => diagnostic.Code == PdfErrorCode.InvalidXref);
        var page = (PdfDictionary)file.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!;
        Assert.Equal("BT /F1 12 Tf 72 720 Td (Hello) Tj ET"u8.ToArray(), page.GetStream(PdfName.Contents)!.ReadDecoded());
    }

    [Fact]
    public void AFileWithoutStartxrefIsRebuiltButStrictModeRefusesIt()
    {
        var text = Encoding.Latin1.GetString(SamplePdf.OnePage());
        var truncated = Encoding.Latin1.GetBytes(text[..text.IndexOf("xref", StringComparison.Ordinal)]);

        Assert.Equal(1, PdfFile.Open(truncated).Catalog.GetDictionary(PdfName.Pages)!.GetInt(PdfName.Count));
        Assert.ThrowsAny<PdfParseException>(() => PdfFile.Open(truncated, new PdfOpenOptions { Mode = ParseMode.Strict }));
    }
}

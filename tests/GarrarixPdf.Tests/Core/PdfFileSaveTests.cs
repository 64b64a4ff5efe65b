/*
 * Checks the save modes of PdfFile (incremental, full, object streams with a cross-reference
 * stream, and linearized), each read back without repair. An incremental save keeps the original
 * bytes as a prefix and appends changes after them, so with no changes it returns the file
 * unchanged. Two option pairs are refused: linearized with incremental throws
 * NotSupportedException, and a classic xref table with generated object streams throws
 * InvalidOperationException, because a table has no entry type for compressed objects.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace GarrarixPdf.Tests.Core;

public class PdfFileSaveTests
{
    private static PdfDictionary FirstPage(PdfFile file) =>
        (PdfDictionary)file.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!;

    [Fact]
    public void AnUnchangedIncrementalSaveKeepsTheBytesAndAFullSaveReadsBack()
    {
        var original = SamplePdf.OnePage();
        var file = PdfFile.Open(original);

        Assert.Equal(original, file.ToArray(new PdfSaveOptions { Incremental = true }));
        var full = PdfFile.Open(file.ToArray());
        Assert.False(full.WasRepaired);
        Assert.Equal(FirstPage(file).GetStream(PdfName.Contents)!.ReadDecoded(), FirstPage(full).GetStream(PdfName.Contents)!.ReadDecoded());
    }

    [Fact]
    public void AChangeIsAppendedByAnIncrementalSaveAndWrittenByAFullOne()
    {
        var original = SamplePdf.OnePage();
        var file = PdfFile.Open(original);
        FirstPage(file)[PdfName.Of("Rotate")] = PdfInteger.Of(90);
        // The new object is reachable only through the catalog entry set on the next line.
        var added = file.Objects.Add(new PdfDictionary { [PdfName.Type] = PdfName.Of("Note") });
        file.Catalog[PdfName.Of("Note")] = added;

        var incremental = file.ToArray(new PdfSaveOptions { Incremental = true });
        // The first original.Length bytes must be identical, which shows the change was appended
        // rather than rewritten.
        Assert.Equal(original, incremental[..original.Length]);
        // The appended save and the full save must both carry the rotation and the new object.
        foreach (var saved in new[] { incremental, file.ToArray() })
        {
            var reread = PdfFile.Open(saved);
            Assert.False(reread.WasRepaired);
            Assert.Equal(90, FirstPage(reread).GetInt(PdfName.Of("Rotate")));
            Assert.Equal(PdfName.Of("Note"), reread.Catalog.GetDictionary(PdfName.Of("Note"))!.GetName(PdfName.Type));
        }
    }

    [Fact]
    public void ObjectStreamsAndACrossReferenceStreamReadBack()
    {
        var file = PdfFile.Open(SamplePdf.OnePage());

        var saved = file.ToArray(new PdfSaveOptions { XrefFormat = PdfXrefFormat.Stream, ObjectStreams = PdfObjectStreamMode.Generate });
        var reread = PdfFile.Open(saved);

        Assert.False(reread.WasRepaired);
        Assert.True(reread.XrefSections[0].IsStream);
        // At least one object must be stored compressed, meaning it sits inside an object stream
        // rather than at a byte offset.
        Assert.Contains(reread.CrossReference.ObjectNumbers, number =>
            reread.CrossReference.TryGetEntry(number, out var entry) && entry.Type == PdfXrefEntryType.Compressed);
        Assert.Equal("BT /F1 12 Tf 72 720 Td (Hello) Tj ET"u8.ToArray(), FirstPage(reread).GetStream(PdfName.Contents)!.ReadDecoded());
    }

    [Fact]
    public void ALinearizedSaveReadsBackAndCannotBeIncremental()
    {
        var file = PdfFile.Open(SamplePdf.OnePage());

        var reread = PdfFile.Open(file.ToArray(new PdfSaveOptions { Linearize = true, ObjectStreams = PdfObjectStreamMode.Generate }));

        Assert.False(reread.WasRepaired);
        Assert.Equal("BT /F1 12 Tf 72 720 Td (Hello) Tj ET"u8.ToArray(), FirstPage(reread).GetStream(PdfName.Contents)!.ReadDecoded());
        // Linearizing alone succeeded above, so this refusal is for combining it with an
        // incremental save.
        Assert.Throws<NotSupportedException>(() => file.ToArray(new PdfSaveOptions { Linearize = true, Incremental = true }));
    }

    [Fact]
    public void ATableCannotDescribeObjectStreams()
    {
        var file = PdfFile.Open(SamplePdf.OnePage());

        Assert.Throws<InvalidOperationException>(() =>
            file.ToArray(new PdfSaveOptions { XrefFormat = PdfXrefFormat.Table, ObjectStreams = PdfObjectStreamMode.Generate }));
    }
}

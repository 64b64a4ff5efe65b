/*
 * Tests the page tools on A4 documents made by the Pages helper, which can stamp every page with a
 * numbered text. Merge, extract and split are checked by page counts and first pages, and Bates
 * numbering by numbers that run across two documents. Imposing, blank detection and splitting at
 * blanks are checked on a document with one inserted blank page. The remaining tests cover blank
 * detection after a colour-space change, the CSV table, the text comparison and the analyzer
 * report.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Tools;

namespace Garrarix.Pdf.Tests.Document;

public sealed class ToolsTests
{
    /// <summary>
    /// The caller owns and disposes the returned document. Stamps read the text plus a 1-based page
    /// number, such as "A 1" and "A 2"; with null text the pages stay blank.
    /// </summary>
    private static PdfDocument Pages(int count, string? text = null)
    {
        var document = PdfDocument.Create();
        for (var i = 0; i < count; i++)
        {
            var page = document.Pages.Add(PdfPageSize.A4);
            if (text is not null)
                page.Stamp(new PdfTextStamp($"{text} {i + 1}"));
        }
        return document;
    }

    [Fact]
    public void MergeExtractAndSplit_KeepThePagesInOrder()
    {
        using var a = Pages(2, "A");
        using var b = Pages(3, "B");

        using var merged = PdfDocument.Merge([a, b]);
        // 1..3 is a C# range with an exclusive end, so it takes the pages at index 1 and 2.
        using var extracted = merged.ExtractPages(1..3);
        // Split(2) over five pages gives parts of 2, 2 and 1 pages starting at index 0, 2 and 4.
        var parts = merged.Split(2).ToList();

        Assert.Equal(5, merged.Pages.Count);
        Assert.Equal(2, extracted.Pages.Count);
        Assert.Equal([2, 2, 1], parts.Select(p => p.PageCount).ToArray());
        Assert.Equal([0, 2, 4], parts.Select(p => p.FirstPage).ToArray());   // 0-based, as PdfSplitPart.Index
        // Each part holds its own document, which the test has to dispose.
        foreach (var part in parts) part.Document.Dispose();
    }

    [Fact]
    public void Bates_NumbersEveryPageAcrossTheDocuments()
    {
        using var a = Pages(2);
        using var b = Pages(1);

        // Start 7 with 4 digits: the first document's two pages get 0007 and 0008, the second
        // document's page gets 0009, and NextNumber is 10, the number after the last one used.
        var result = PdfBates.Stamp([a, b], new PdfBatesOptions { Prefix = "ACME", Digits = 4, Start = 7 });

        Assert.Equal(["ACME0007", "ACME0009"], result.Entries.Select(e => e.First).ToArray());
        Assert.Equal("ACME0008", result.Entries[0].Last);
        Assert.Equal(10, result.NextNumber);
    }

    [Fact]
    public void ImposeAndBlankPages_PlaceFourPagesOnASheetAndFindTheBlankOne()
    {
        using var source = Pages(5, "Page");
        // Inserting at index 2 gives six pages with the third one blank; four per sheet needs two
        // sheets, and splitting at the blank gives parts of 2 and 3 pages, with the blank page in
        // neither.
        source.Pages.InsertBlank(2, PdfPageSize.A4);

        using var sheets = PdfImpose.NUp(source, new PdfNUpOptions { PagesPerSheet = 4 });
        var blank = PdfBlankPages.Find(source);
        var parts = source.SplitAtBlankPages().ToList();

        Assert.Equal(2, sheets.Pages.Count);
        Assert.Equal([2], blank.ToArray());
        Assert.Equal([2, 3], parts.Select(p => p.PageCount).ToArray());
        foreach (var part in parts) part.Document.Dispose();
    }

    [Fact]
    public void BlankPages_CountABlueFillWhoseColourIsSetByScAfterRg()
    {
        using var document = PdfDocument.Create();
        // rg makes the space DeviceRGB again, so "0 0 1 sc" is blue, not the white of a gray 1.
        document.Pages.Add(PdfPageSize.A4).Overlay(canvas => canvas.Raw("/DeviceGray cs 0 0 1 rg 0 0 1 sc 0 0 100 100 re f"u8));

        // IsBlank has to follow the colour space through every operator to count this fill.
        Assert.False(PdfBlankPages.IsBlank(document.Pages[0]));
    }

    [Fact]
    public void Csv_BecomesATableAcrossPages()
    {
        // 200 rows under a header, separated by semicolons, must continue onto further pages.
        var csv = "id;name\n" + string.Join("\n", Enumerable.Range(1, 200).Select(i => $"{i};Item {i}"));

        using var document = PdfCsv.ToPdf(csv, new PdfCsvOptions { Title = "Items" });

        Assert.True(document.Pages.Count > 1);
        // DetectDelimiter works out the separator from the whole text, and Parse returns rows of
        // fields.
        Assert.Equal(["1", "Item 1"], PdfCsv.Parse("1;Item 1", PdfCsv.DetectDelimiter(csv))[0]);
    }

    [Fact]
    public void TextComparison_ReportsTheChangedWords()
    {
        using var before = Pages(1, "Total due");
        using var after = Pages(1, "Total paid");

        // Only the differing word is reported; the shared "Total" and the page number stamped
        // after it produce no change.
        var change = Assert.Single(PdfTextComparison.Compare(before, after));

        Assert.Equal(PdfTextChangeKind.Changed, change.Kind);
        Assert.Equal("due", change.Before);
        Assert.Equal("paid", change.After);
        // Page is 1-based here, while the split parts above use 0-based indexes.
        Assert.Equal(1, change.Page);
    }

    [Fact]
    public void Inspect_CountsThePagesFontsAndWords()
    {
        using var document = Pages(2, "Hello world");

        var report = PdfAnalyzer.Inspect(document);

        Assert.Equal(2, report.Pages.Count);
        Assert.Contains(report.Fonts, f => f.Name.Contains("Helvetica"));
        // Two pages each stamped "Hello world N" give three words a page, six in all.
        Assert.Equal(6, report.Text.Words);
        Assert.Contains("\"pages\"", report.ToJson());
    }
}

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Review;
using Garrarix.Pdf.Search;

namespace Garrarix.Pdf.Tests.Document;

public sealed class ExtractSearchAndCommentsTests
{
    /// <summary>
    /// One A4 page per line, each with its line stamped on it. The caller disposes the document.
    /// </summary>
    private static PdfDocument Stamped(params string[] lines)
    {
        var document = PdfDocument.Create();
        foreach (var line in lines)
            document.Pages.Add(PdfPageSize.A4).Stamp(new PdfTextStamp(line));
        return document;
    }

    [Fact]
    public void ExtractText_ReadsEachPageInOrder()
    {
        using var document = Stamped("Invoice 1001", "Total due 42");

        using var file = PdfFile.Open(document.ToArray());
        var text = PdfExtractor.ExtractText(file);

        // Order is judged by where each line falls in the extracted text, not by exact layout.
        Assert.True(text.IndexOf("Invoice 1001", StringComparison.Ordinal) < text.IndexOf("Total due 42", StringComparison.Ordinal));
    }

    [Fact]
    public void Search_FindsATermOnItsPageWithASnippet()
    {
        using var document = Stamped("Nothing here", "The quarterly report is late");

        var hit = Assert.Single(document.Search("report"));

        // Page indexes are zero-based, so 1 is the second page.
        Assert.Equal(1, hit.PageIndex);
        // The snippet marks the matched term with double asterisks.
        Assert.Contains("**report**", hit.Snippet());
    }

    [Fact]
    public void Comments_TravelThroughXfdfIntoAnotherCopy()
    {
        using var source = Stamped("Draft");
        source.Pages[0].Comments.AddNote(100, 700, "Please check the figures", "Ann");
        var xfdf = source.Comments.ExportXfdf();

        using var target = Stamped("Draft");
        var result = target.Comments.ImportXfdf(xfdf);

        // The target starts with no comments, so only the imported note is counted.
        Assert.Equal(1, result.Added);
        var note = Assert.Single(target.Pages[0].Comments);
        Assert.Equal("Please check the figures", note.Text);
        Assert.Equal("Ann", note.Author);
    }

    [Fact]
    public void FileAttachmentComment_CarriesItsFileThroughXfdf()
    {
        using var source = Stamped("Draft");
        source.Pages[0].Comments.AddFileAttachment(new Graphics.PdfRectangle(100, 700, 120, 720),
            new Attachment { Name = "notes.txt", Content = AttachmentContent.FromBytes("hello"u8.ToArray()) });
        var xfdf = source.Comments.ExportXfdf();

        using var target = Stamped("Draft");
        var result = target.Comments.ImportXfdf(xfdf);

        // Nothing is skipped, so the embedded file came through with its comment.
        Assert.Empty(result.Skipped);
        var attached = Assert.Single(target.Pages[0].Comments).Attachment;
        Assert.Equal("notes.txt", attached!.Name);
        Assert.Equal("hello"u8.ToArray(), attached.ReadAllBytes());
    }

    [Fact]
    public void FreeTextComment_DrawsItsFirstLineInsideItsBox()
    {
        using var document = PdfDocument.Create();
        document.Pages.Add(PdfPageSize.A4).Comments.AddFreeText(new Graphics.PdfRectangle(100, 100, 300, 130), "Hello");
        // Flattening draws the comment into the page content, which lets the extractor see its
        // glyphs.
        document.Comments.Flatten();

        using var file = PdfFile.Open(document.ToArray());
        var bounds = new PdfExtractor(file).GetPage(0).Glyphs[0].Bounds;
        // The box spans y 100 to 130, and both edges of the first glyph must fall inside it.
        Assert.InRange(bounds.Bottom, 100, 130);
        Assert.InRange(bounds.Top, 100, 130);
    }
}

/*
 * Covers redaction marks, applying them, sanitizing and text replacement on small PDFs built from
 * literal objects. Marks are added freely, while the licensed entry points ApplyRedactions and
 * Sanitize are checked only for refusing without a licence. The other tests call PdfRedactor and
 * PdfSanitizer directly to reach the work behind that check. TwoWords and Marked supply the shared
 * page with "Secret" and "Public".
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Redaction;
using Garrarix.Pdf.Review;
using Garrarix.Pdf.Search;
using GarrarixPdf.Tests.Core;
using GarrarixPdf.Tests.Licensing;

namespace GarrarixPdf.Tests.Redaction;

/// <summary>
/// Shares the licence collection so that no licence test changes the licence in effect while these
/// run.
/// </summary>
[Collection(nameof(LicenceCollection))]
public sealed class RedactionTests
{
    /// <summary>One page showing "Secret" at (10, 100) and "Public" at (10, 50) in Helvetica.</summary>
    private static byte[] TwoWords()
    {
        const string content = "BT /F1 12 Tf 10 100 Td (Secret) Tj 0 -50 Td (Public) Tj ET";
        // The objects refer to each other as 2 0 R through 5 0 R by their position in this list,
        // and the stream length is the content's character count, which equals its byte count
        // because the content is ASCII.
        return SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
    }

    /// <summary>
    /// The mark spans y from 95 to 115, covering "Secret" on the baseline at 100 but not "Public"
    /// at 50.
    /// </summary>
    private static PdfDocument Marked()
    {
        var document = PdfDocument.Open(TwoWords());
        // Marking is free; only applying the marks is licensed.
        document.Pages[0].Comments.AddRedactionMark([new PdfRectangle(5, 95, 80, 115)], overlayText: "X");
        return document;
    }

    [Fact]
    public void ApplyRedactions_RefusesWithoutLicence()
    {
        using var document = Marked();

        Assert.Throws<LicenseRequiredException>(() => document.ApplyRedactions());
        Assert.Throws<LicenseRequiredException>(() => document.Sanitize());
    }

    [Fact]
    public void Marks_BehindTheLicence_RemoveTheTextUnderThemAndThemselves()
    {
        using var document = Marked();
        var marks = document.GetRedactionMarks();
        var warnings = new List<string>();
        // FromMarks turns each mark into a redaction spec and appends any problems to warnings
        // instead of throwing.
        var specs = PdfRedactor.FromMarks(marks, PdfRedactionOptions.Default, warnings);

        // Passing the marks' dictionaries lets Apply remove the mark annotations once their areas
        // are redacted.
        var result = PdfRedactor.Apply(document, specs, PdfRedactionOptions.Default,
            [.. marks.Select(m => m.Dictionary)], [], warnings);

        Assert.Empty(warnings);
        // Six glyphs, one for each letter of "Secret".
        Assert.Equal(6, result.GlyphsRemoved);
        Assert.Equal(PdfRedactionVerification.NoTextRemains, result.Verification);
        Assert.Contains("Secret", result.RemovedText);
        Assert.Empty(document.GetRedactionMarks());
        Assert.Single(document.Search("Public"));
        Assert.Empty(document.Search("Secret"));
    }

    [Fact]
    public void FromMarks_TakesEachMarksFillAndLabel()
    {
        using var document = PdfDocument.Open(TwoWords());
        document.Pages[0].Comments.AddRedactionMark([new PdfRectangle(5, 95, 80, 115)], "Label", DeviceRgb.Of(1, 0, 0));
        document.Pages[0].Comments.AddRedactionMark([new PdfRectangle(5, 45, 80, 65)]);
        var marks = document.GetRedactionMarks();
        // An empty /IC asks for no fill at all.
        marks[1].Dictionary[PdfName.Of("IC")] = new PdfArray();
        var warnings = new List<string>();

        var specs = PdfRedactor.FromMarks(marks, PdfRedactionOptions.Default, warnings);

        Assert.Equal(2, specs.Count);
        Assert.Equal("Label", specs[0].OverlayText);
        Assert.Equal(DeviceRgb.Of(1, 0, 0), specs[0].Fill);
        Assert.False(specs[1].HasFill);
        Assert.Equal(new PdfRectangle(5, 45, 80, 65), specs[1].Rectangle);
        Assert.Empty(warnings);
    }

    [Fact]
    public void Sanitize_BehindTheLicence_RemovesAttachments()
    {
        using var document = PdfDocument.Open(TwoWords());
        document.Attachments.Add(new Attachment { Name = "a.txt", Content = AttachmentContent.FromBytes("a"u8.ToArray()) });

        // Called directly, the sanitizer does the work of Sanitize without the licence check.
        var result = PdfSanitizer.Sanitize(document, PdfSanitizeParts.All);

        Assert.True(result.AttachmentsRemoved > 0);
        Assert.Empty(document.Attachments);
    }

    [Fact]
    public void ReplaceText_SetsTheReplacementInPlace()
    {
        using var document = PdfDocument.Open(TwoWords());

        // Replacement runs here with no licence registered and changes the one occurrence.
        var result = document.ReplaceText("Public", "Open");

        Assert.Equal(1, result.ChangedCount);
        Assert.Empty(document.Search("Public"));
        Assert.Single(document.Search("Open"));
    }

    [Fact]
    public void Sanitize_Actions_RemovesAWebLink()
    {
        using var document = PdfDocument.Open(SamplePdf.Build(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [4 0 R] >>",
            "<< /Type /Annot /Subtype /Link /Rect [10 10 50 30] /A << /S /URI /URI (https://example.com/) >> >>"));

        // Only the Actions part is requested; the link annotation stays and loses just its /A
        // entry.
        var result = PdfSanitizer.Sanitize(document, PdfSanitizeParts.Actions);

        Assert.Equal(1, result.ActionsRemoved);
        var link = (PdfDictionary)document.Pages[0].Dictionary.GetArray(PdfName.Of("Annots"))![0].Resolve();
        Assert.Null(link.Get(PdfName.Of("A")));
    }
}

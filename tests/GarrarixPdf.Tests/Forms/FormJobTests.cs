using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Graphics;

namespace GarrarixPdf.Tests.Forms;

/// <summary>Filling a form and flattening it into the page.</summary>
public sealed class FormJobTests
{
    [Fact]
    public void FillAndFlatten_LeavesTheValuesOnThePageAndNoField()
    {
        using PdfDocument created = PdfDocument.Create();
        PdfPage page = created.Pages.Add();
        PdfForm form = PdfForm.Of(created);
        form.AddTextField("customer.name", page, new PdfRectangle(50, 700, 300, 720));
        form.AddCheckBox("customer.member", page, new PdfRectangle(50, 670, 64, 684));

        PdfFormFillResult result = form.Fill([new("customer.name", "Ada Lovelace"), new("customer.member", "Yes"), new("unknown", "x")]);
        Assert.Contains("customer.name", result.Filled);
        Assert.Equal("unknown", Assert.Single(result.Unknown));

        // Flattening draws each field's appearance into the page and removes the field.
        Assert.Equal(2, form.Flatten());
        byte[] pdf = created.ToArray();
        using PdfDocument flattened = PdfDocument.Open(pdf);
        Assert.Empty(PdfForm.Of(flattened).Fields);
        Assert.Contains("Ada Lovelace", PdfExtractor.ExtractText(flattened.File));
    }

    [Fact]
    public void SetValue_RefusesTextNoFieldFontCanShow()
    {
        using PdfDocument document = PdfDocument.Create();
        PdfForm form = PdfForm.Of(document);
        PdfTextField field = form.AddTextField("name", document.Pages.Add(), new PdfRectangle(50, 700, 300, 720));

        // Helvetica is in WinAnsi: a Cyrillic name needs an appearance font.
        ArgumentException error = Assert.Throws<ArgumentException>(() => field.SetValue("Жанна"));
        Assert.Contains("U+0416", error.Message);
    }
}

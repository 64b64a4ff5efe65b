using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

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

    [Fact]
    public void Calculate_RunsTheScriptsInCalculationOrder()
    {
        using PdfDocument document = PdfDocument.Create();
        PdfPage page = document.Pages.Add();
        PdfForm form = PdfForm.Of(document);
        form.AddTextField("a", page, new PdfRectangle(50, 700, 150, 720));
        form.AddTextField("b", page, new PdfRectangle(50, 670, 150, 690));
        PdfTextField sum = form.AddTextField("sum", page, new PdfRectangle(50, 640, 150, 660));
        PdfTextField doubled = form.AddTextField("doubled", page, new PdfRectangle(50, 610, 150, 630));
        Calculation(sum, "AFSimple_Calculate(\"SUM\", new Array (\"a\", \"b\"));");
        // Simplified field notation, read after the sum it uses.
        Calculation(doubled, "/** BVCALC (sum + a) * 2 EVCALC **/ event.value = 2 * (this.getField(\"sum\").value + this.getField(\"a\").value);");
        form.AcroForm![FormNames.CO] = new PdfArray { sum.Dictionary, doubled.Dictionary };
        form.Fill([new("a", "2"), new("b", "3")]);

        PdfFormCalculationResult result = form.Calculate();

        Assert.Equal("5", sum.Value);
        Assert.Equal("14", doubled.Value);
        Assert.Empty(result.ScriptIssues);
    }

    private static void Calculation(PdfFormField field, string script)
        => field.Dictionary[FormNames.AA] = new PdfDictionary
        {
            [FormNames.C] = new PdfDictionary { [FormNames.S] = FormNames.JavaScript, [FormNames.JS] = new PdfString(script) },
        };
}

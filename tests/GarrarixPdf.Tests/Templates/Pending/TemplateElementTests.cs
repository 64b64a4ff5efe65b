using Garrarix.Pdf;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Templates;

namespace GarrarixPdf.Tests.Templates;

public class TemplateElementTests
{
    private static Template Parse(string body, string root = "")
        => new TemplateEngine().Parse($"""
            <document xmlns="urn:garrarix:pdf:template:1" {root}>
            {body}
            </document>
            """);

    private static byte[] Render(Template template, string json = "{}")
    {
        Assert.False(template.HasErrors, string.Join("\n", template.Diagnostics));
        return template.Render(TemplateData.FromJson(json), "en-GB").ToArray();
    }

    private static string TextOf(byte[] pdf) => PdfExtractor.ExtractText(PdfFile.Open(pdf));

    [Theory]
    [InlineData("A5 landscape", 595.28, 419.53)]
    [InlineData("letter", 612, 792)]
    [InlineData("100mm 50mm", 283.46, 141.73)]
    public void AMasterTakesANamedOrMeasuredPageSize(string size, double width, double height)
    {
        var pdf = Render(Parse($"""<master size="{size}" margin="5mm"/><flow><text>Page</text></flow>"""));

        using var document = PdfDocument.Open(pdf);
        Assert.Equal(width, document.Pages[0].Width, 1);
        Assert.Equal(height, document.Pages[0].Height, 1);
    }

    [Fact]
    public void AnUnknownPageSizeIsReportedWithTheNamesThatAreKnown()
    {
        var template = Parse("""<master size="A9"/><flow><text>Page</text></flow>""");

        var error = Assert.Single(template.Diagnostics, d => d.Severity == TemplateSeverity.Error);
        Assert.Contains("is not a page size", error.Message);
    }

    [Fact]
    public void ALetterMasterPutsTheRecipientInTheWindowOfItsStandard()
    {
        var pdf = Render(Parse("""
            <master letter="din5008-b"/>
            <flow>
              <address-window sender="Sender GmbH, Weg 1, 12345 Stadt" recipient="Erika Mustermann"/>
              <text>Sehr geehrte Frau Mustermann,</text>
            </flow>
            """));

        var text = TextOf(pdf);
        Assert.Contains("Erika Mustermann", text);
        Assert.Contains("Sehr geehrte Frau Mustermann,", text);
    }

    [Fact]
    public void AnUnknownLetterStandardNamesTheBuiltInOnes()
    {
        var template = Parse("""<master letter="din-9999"/><flow><text>x</text></flow>""");

        var error = Assert.Single(template.Diagnostics, d => d.Severity == TemplateSeverity.Error);
        Assert.Contains("din5008-a", error.Message);
        Assert.Contains("din5008-b", error.Message);
    }

    [Fact]
    public void RunningValuesAddUpAColumnAndAValuePerRow()
    {
        var pdf = Render(Parse("""
            <flow>
              <table columns="1fr 1fr">
                <running name="amount" column="2"/>
                <running name="hours" value="l.hours"/>
                <for each="l in lines">
                  <row><cell>{l.name}</cell><cell>{l.amount}</cell></row>
                </for>
                <foot><cell>Sum {running.sum('hours')} h</cell><cell>Total {running.sum('amount')}</cell></foot>
              </table>
            </flow>
            """), """{ "lines": [ { "name": "a", "amount": 10, "hours": 1.5 }, { "name": "b", "amount": 20, "hours": 2 } ] }""");

        var text = TextOf(pdf);
        Assert.Contains("Total 30", text);
        Assert.Contains("Sum 3.5 h", text);
    }

    [Fact]
    public void ALabelSheetPlacesOneLabelPerItem()
    {
        var pdf = Render(Parse("""
            <label-sheet format="avery-l7163" each="a in addresses"><text>{a}</text></label-sheet>
            """), """{ "addresses": [ "First label", "Second label", "Third label" ] }""");

        var text = TextOf(pdf);
        Assert.Contains("Second label", text);
        using var document = PdfDocument.Open(pdf);
        Assert.Equal(595.3, document.Pages[0].Width, 0);
    }

    [Fact]
    public void AGs1BarcodeTakesItsElementsFromAiChildrenAndNamesABadOne()
    {
        Render(Parse("""
            <flow>
              <barcode kind="gs1-128"><ai code="01" value="09506000134352"/><ai code="10" value="ABC123"/></barcode>
            </flow>
            """));

        var bad = Parse("""
            <flow>
              <barcode kind="gs1-128"><ai code="01" value="{gtin}"/></barcode>
            </flow>
            """);
        var failure = Assert.Throws<TemplateException>(() => bad.Render(TemplateData.FromJson("""{ "gtin": "12AB" }""")));
        Assert.Contains(failure.Diagnostics, d => d.Code == "AXT0310" && d.Line == 3);
    }
}

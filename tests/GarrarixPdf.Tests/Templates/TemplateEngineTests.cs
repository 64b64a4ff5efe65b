using Garrarix.Pdf;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Templates;

namespace GarrarixPdf.Tests.Templates;

public class TemplateEngineTests
{
    private const string Letter = """
        <document xmlns="urn:garrarix:pdf:template:1" title="Order {order.number}">
          <master size="A4" margin="20mm"/>
          <flow>
            <text>Dear {customer.name},</text>
            <for each="line in lines">
              <text>{loop.number}. {line.item}: {line.price | number:'0.00'}</text>
            </for>
            <if test="lines.count > 1"><text>Several lines</text></if>
            <else><text>One line</text></else>
          </flow>
        </document>
        """;

    private static string TextOf(byte[] pdf) => PdfExtractor.ExtractText(PdfFile.Open(pdf));

    [Fact]
    public void RendersAnAxtTemplateWithJsonDataToAPdf()
    {
        var template = new TemplateEngine().Parse(Letter);
        Assert.False(template.HasErrors, string.Join("\n", template.Diagnostics));

        var data = TemplateData.FromJson("""
            { "order": { "number": "A-17" }, "customer": { "name": "Ada Lovelace" },
              "lines": [ { "item": "Gears", "price": 12.5 }, { "item": "Cards", "price": 3 } ] }
            """);
        var text = TextOf(template.Render(data, "en-GB").ToArray());

        Assert.Contains("Dear Ada Lovelace,", text);
        Assert.Contains("2. Cards: 3.00", text);
        Assert.Contains("Several lines", text);
    }

    [Fact]
    public void ABadExpressionIsReportedWithItsPosition()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <flow>
                <text>{total +}</text>
              </flow>
            </document>
            """);

        Assert.True(template.HasErrors);
        var error = Assert.Single(template.Diagnostics, d => d.Severity == TemplateSeverity.Error);
        Assert.Equal(3, error.Line);
        Assert.Throws<TemplateException>(() => template.Render(TemplateData.FromJson("{}")));
    }

    [Fact]
    public async Task TheFileResolverReadsUnderItsRootOnly()
    {
        var root = Directory.CreateTempSubdirectory();
        try
        {
            File.WriteAllText(Path.Combine(root.FullName, "part.axt"), "<fragment/>");
            File.WriteAllText(Path.Combine(root.Parent!.FullName, root.Name + "-outside.axt"), "<fragment/>");
            var resolver = new FileTemplateResolver(root.FullName);

            Assert.Equal("<fragment/>", await resolver.GetTemplateAsync("part", null, CancellationToken.None));
            Assert.Null(await resolver.GetTemplateAsync("../" + root.Name + "-outside", null, CancellationToken.None));
        }
        finally
        {
            File.Delete(Path.Combine(root.Parent!.FullName, root.Name + "-outside.axt"));
            root.Delete(true);
        }
    }

    [Fact]
    public void TheSchemaDeclaresTheTemplateElements()
    {
        var xsd = TemplateSchema.GenerateXsd();

        Assert.Contains(TemplateSchema.Namespace, xsd);
        Assert.Contains("name=\"document\"", xsd);
        Assert.Contains("name=\"barcode\"", xsd);
    }

    [Fact]
    public void AnEInvoiceTargetRefusesWithoutALicence()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1" einvoice="zugferd:en16931">
              <flow><text>Invoice</text></flow>
            </document>
            """);

        Assert.Throws<LicenseRequiredException>(() => template.Render(TemplateData.FromJson("{}")));
    }

    [Fact]
    public void AStyleSheetSetsThePageAndHidesWhatItSelects()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <style>
                @page { size: A5 landscape; margin: 10mm }
                .draft { display: none }
              </style>
              <flow>
                <text>Kept</text>
                <text class="draft">Dropped</text>
              </flow>
            </document>
            """);
        Assert.False(template.HasErrors, string.Join("\n", template.Diagnostics));

        var pdf = template.Render(TemplateData.FromJson("{}")).ToArray();
        var text = TextOf(pdf);

        Assert.Contains("Kept", text);
        Assert.DoesNotContain("Dropped", text);
        using var document = Garrarix.Pdf.Document.PdfDocument.Open(pdf);
        Assert.Equal(595.3, document.Pages[0].Width, 0);
    }

    [Fact]
    public void AnInvoiceViewRefusesWithoutALicence()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1"><flow><text>View</text></flow></document>
            """);

        Assert.Throws<LicenseRequiredException>(() => InvoiceViewTemplates.Compose(
            "<Invoice/>"u8.ToArray(), template, new Garrarix.Pdf.EInvoice.InvoiceViewOptions()));
    }

    [Fact]
    public void AnInvoiceViewTemplateWithoutAUaTargetIsTaggedForItsView()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1" title="Invoice"><flow><text>View</text></flow></document>
            """);
        var options = GarrarixPdf.Tests.EInvoice.InvoiceSample.View;
        var model = Garrarix.Pdf.EInvoice.InvoiceView.Describe(GarrarixPdf.Tests.EInvoice.InvoiceSample.Create(), options);

        Assert.Contains("View", TextOf(InvoiceViewTemplates.Render(template, model, options).ToArray()));
    }

    [Theory]
    [InlineData("PDF/A-2b", "pdfaid:part")]
    [InlineData("PDF/UA-1", "pdfuaid:part")]
    public void AConformanceTargetConvertsTheOutput(string target, string marker)
    {
        // The text needs an embedded font to conform (fonts-dejavu-core).
        var options = new TemplateOptions { Fonts = f => f.Add("DejaVu Sans", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf") };
        var template = new TemplateEngine(options).Parse($"""
            <document xmlns="urn:garrarix:pdf:template:1" conformance="{target}" title="Report" lang="en">
              <styles><base font="DejaVu Sans"/></styles>
              <flow><text>Hello</text></flow>
            </document>
            """);
        Assert.False(template.HasErrors, string.Join("\n", template.Diagnostics));

        var pdf = template.Render(TemplateData.FromJson("{}")).ToArray();

        Assert.Contains(marker, System.Text.Encoding.Latin1.GetString(pdf));
        Assert.Contains("Hello", TextOf(pdf));
    }

    [Fact]
    public void SmallerAndLargerFontSizesStepFromTheParentSize()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <style>.parent { font-size: 24pt } .smaller { font-size: smaller } .larger { font-size: larger }</style>
              <flow><box class="parent"><text class="smaller">S</text><text class="larger">L</text></box></flow>
            </document>
            """);
        Assert.False(template.HasErrors, string.Join("\n", template.Diagnostics));

        var page = new PdfExtractor(PdfFile.Open(template.Render(TemplateData.FromJson("{}")).ToArray())).GetPage(0);

        Assert.Equal(20, page.Glyphs.Single(g => g.Text == "S").FontSize, 2);
        Assert.Equal(28.8, page.Glyphs.Single(g => g.Text == "L").FontSize, 2);
    }

    [Fact]
    public void ValuesGivenFromCodeKeepTheirKind()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <flow>
                <text>At {at | date}</text>
                <if test="zero"><text>Zero is true</text></if>
                <if test="none"><text>An empty list is true</text></if>
              </flow>
            </document>
            """);
        var data = new Dictionary<string, object?>
        {
            ["at"] = new TimeOnly(14, 30),
            ["zero"] = System.Text.Json.Nodes.JsonValue.Create(0),
            ["none"] = new System.Text.Json.Nodes.JsonArray(),
        };

        var text = TextOf(template.Render(data, "en-GB").ToArray());

        Assert.Contains("At 14:30", text);
        Assert.DoesNotContain("true", text);
    }
}

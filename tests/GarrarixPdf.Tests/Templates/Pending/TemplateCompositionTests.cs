using Garrarix.Pdf;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Templates;

namespace GarrarixPdf.Tests.Templates;

public class TemplateCompositionTests
{
    private static string Render(Template template, string json = "{}")
    {
        Assert.False(template.HasErrors, string.Join("\n", template.Diagnostics));
        return PdfExtractor.ExtractText(PdfFile.Open(template.Render(TemplateData.FromJson(json), "en-GB").ToArray()));
    }

    [Fact]
    public void IncludeDefineSlotAndExtendsComposeOneDocument()
    {
        var resolver = new InMemoryTemplateResolver()
            .AddTemplate("signature", """<fragment xmlns="urn:garrarix:pdf:template:1"><text>Kind regards, {sender}</text></fragment>""")
            .AddTemplate("base", """
                <document xmlns="urn:garrarix:pdf:template:1">
                  <flow><text>Letterhead</text><slot name="body"><text>No body</text></slot></flow>
                </document>
                """);
        var engine = new TemplateEngine(new TemplateOptions().WithResolver(resolver));

        var template = engine.Parse("""
            <document xmlns="urn:garrarix:pdf:template:1" extends="base">
              <define name="amount" params="label, value"><text>{label}: {value | number:'0.00'}</text></define>
              <slot name="body">
                <amount label="Due" value="{total}"/>
                <include src="signature"/>
              </slot>
            </document>
            """);
        var text = Render(template, """{ "total": 42, "sender": "Ada" }""");

        Assert.Contains("Letterhead", text);
        Assert.Contains("Due: 42.00", text);
        Assert.Contains("Kind regards, Ada", text);
        Assert.DoesNotContain("No body", text);
    }

    [Fact]
    public void SwitchAndGenderSwitchPickTheirBranch()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <flow>
                <switch value="status"><case when="'paid'"><text>Paid</text></case><default><text>Open</text></default></switch>
                <gender-switch value="person"><when gender="female"><text>Dear Ms {person.name}</text></when><otherwise><text>Dear {person.name}</text></otherwise></gender-switch>
              </flow>
            </document>
            """);

        var text = Render(template, """{ "status": "paid", "person": { "name": "Lovelace", "gender": "Frau" } }""");

        Assert.Contains("Paid", text);
        Assert.Contains("Dear Ms Lovelace", text);
        Assert.DoesNotContain("Open", text);
    }

    [Fact]
    public void FiltersFormatInTheRenderCulture()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <flow>
                <text>[{amount | number:'0.00'}] [{missing | default:'none'}] [{tags | join:', '}]</text>
              </flow>
            </document>
            """);

        var text = Render(template, """{ "amount": 1234.5, "tags": [ "a", "b" ] }""");

        Assert.Contains("[1234.50] [none] [a, b]", text);
    }

    [Fact]
    public void MarkdownAQrCodeAndAChartDraw()
    {
        var template = new TemplateEngine().Parse("""
            <document xmlns="urn:garrarix:pdf:template:1">
              <flow>
                <markdown text="# Title&#10;&#10;Some *text* here."/>
                <qr-code data="https://example.org"/>
                <chart kind="bar" labels="{labels}" series="{series}" title="Sales"/>
              </flow>
            </document>
            """);

        var text = Render(template, """{ "labels": [ "Q1", "Q2" ], "series": [ { "name": "2024", "values": [ 1, 2 ] } ] }""");

        Assert.Contains("Title", text);
        Assert.Contains("Some text here.", text);
        Assert.Contains("Sales", text);
    }
}

using System.Text.Json;
using System.Xml.Linq;
using Garrarix.Pdf;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Conversion;

namespace GarrarixPdf.Tests.Templates;

public class RdlConverterTests
{
    private const string Rdl = """
        <?xml version="1.0" encoding="utf-8"?>
        <Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2016/01/reportdefinition">
          <DataSources><DataSource Name="Shop"><ConnectionProperties><DataProvider>SQL</DataProvider><ConnectString>x</ConnectString></ConnectionProperties></DataSource></DataSources>
          <DataSets>
            <DataSet Name="Orders">
              <Query><DataSourceName>Shop</DataSourceName><CommandText>SELECT * FROM Orders</CommandText></Query>
              <Fields>
                <Field Name="Customer"><DataField>Customer</DataField></Field>
                <Field Name="Amount"><DataField>Amount</DataField></Field>
              </Fields>
            </DataSet>
          </DataSets>
          <ReportSections><ReportSection>
            <Body>
              <ReportItems>
                <Textbox Name="Title">
                  <Paragraphs><Paragraph><TextRuns><TextRun><Value>Order report</Value></TextRun></TextRuns></Paragraph></Paragraphs>
                  <Top>0in</Top><Left>0in</Left><Height>0.3in</Height><Width>3in</Width>
                </Textbox>
                <Tablix Name="Lines">
                  <TablixBody>
                    <TablixColumns><TablixColumn><Width>2in</Width></TablixColumn><TablixColumn><Width>1in</Width></TablixColumn></TablixColumns>
                    <TablixRows>
                      <TablixRow><Height>0.25in</Height><TablixCells>
                        <TablixCell><CellContents><Textbox Name="Customer"><Paragraphs><Paragraph><TextRuns><TextRun><Value>=Fields!Customer.Value</Value></TextRun></TextRuns></Paragraph></Paragraphs></Textbox></CellContents></TablixCell>
                        <TablixCell><CellContents><Textbox Name="Amount"><Paragraphs><Paragraph><TextRuns><TextRun><Value>=Fields!Amount.Value</Value></TextRun></TextRuns></Paragraph></Paragraphs></Textbox></CellContents></TablixCell>
                      </TablixCells></TablixRow>
                    </TablixRows>
                  </TablixBody>
                  <TablixColumnHierarchy><TablixMembers><TablixMember /><TablixMember /></TablixMembers></TablixColumnHierarchy>
                  <TablixRowHierarchy><TablixMembers><TablixMember><Group Name="Details" /></TablixMember></TablixMembers></TablixRowHierarchy>
                  <DataSetName>Orders</DataSetName>
                  <Top>0.5in</Top><Left>0in</Left><Height>0.25in</Height><Width>3in</Width>
                </Tablix>
              </ReportItems>
              <Height>2in</Height>
            </Body>
            <Width>6.5in</Width>
            <Page><PageHeight>11in</PageHeight><PageWidth>8.5in</PageWidth></Page>
          </ReportSection></ReportSections>
        </Report>
        """;

    [Fact]
    public void ConvertsAReportIntoATemplateWithSampleDataAndNotes()
    {
        var result = RdlConverter.Convert(Rdl);

        var template = XDocument.Parse(result.Template).Root!;
        Assert.Equal("document", template.Name.LocalName);
        Assert.Equal("urn:garrarix:pdf:template:1", template.Name.NamespaceName);
        Assert.Contains("Order report", result.Template);
        // The detail rows repeat over the data set's rows, binding its fields.
        Assert.Contains(template.Descendants(), e => e.Name.LocalName == "for");
        Assert.Contains("customer", result.Template, StringComparison.OrdinalIgnoreCase);

        using var sample = JsonDocument.Parse(result.SampleData!);
        Assert.Equal(JsonValueKind.Object, sample.RootElement.ValueKind);

        // The query and the data source are not converted, and say so.
        Assert.Contains(result.Notes, n => n.Kind == RdlConversionNoteKind.NotConverted && n.Message.Contains("query", StringComparison.OrdinalIgnoreCase));
        Assert.Contains("not converted", result.ToMarkdown());
    }

    [Fact]
    public void AReportOnA4RendersWithTheGridOfItsPage()
    {
        // 8.27in is 595.44 pt, which the template's A4 (595.28 pt) stands for.
        var result = RdlConverter.Convert(Rdl.Replace("<PageHeight>11in</PageHeight><PageWidth>8.5in</PageWidth>",
            "<PageHeight>11.69in</PageHeight><PageWidth>8.27in</PageWidth>"));

        byte[] pdf = new TemplateEngine().Parse(result.Template).Render(TemplateData.FromJson(result.SampleData!)).ToArray();
        Assert.Contains("Order report", PdfExtractor.ExtractText(PdfFile.Open(pdf)));
    }

    [Fact]
    public void ADocumentTypeDeclarationIsRefused()
    {
        var rdl = "<?xml version=\"1.0\"?><!DOCTYPE r [<!ENTITY x SYSTEM \"file:///etc/passwd\">]><Report>&x;</Report>";
        Assert.Throws<FormatException>(() => RdlConverter.Convert(rdl));
    }
}

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Merge;

namespace Garrarix.Pdf.Tests.Document;

public sealed class MailMergeTests
{
    private static byte[] Letterhead()
    {
        using var document = PdfDocument.Create();
        document.Pages.Add(PdfPageSize.A4);
        return document.ToArray();
    }

    [Fact]
    public void Run_RendersOneDocumentPerRecordFromCsvWithAPasswordEach()
    {
        var template = MergeTemplate.FromStamps(Letterhead(), [new MergeStamp("Dear {name},", 72, 72)]);
        // The third record has an empty name. With name required and SkipIncomplete, it is skipped
        // and the run goes on.
        var records = MergeData.FromCsv("id,name,pin\n1,Ada,1111\n2,Bob,2222\n3,,3333");
        var written = new List<MergeDocument>();

        var report = PdfMerge.Run(template, records, MergeOutput.PerRecord(written.Add), new MergeOptions
        {
            RequiredFields = ["name"],
            SkipIncomplete = true,
            Password = MergePassword.FromFields("pin"),
            FileName = "{name}.pdf",
        });

        // File names come from the name field of each record that was kept.
        Assert.Equal(["Ada.pdf", "Bob.pdf"], written.Select(d => d.FileName).ToArray());
        Assert.Equal(2, report.Records);
        // Record numbers start at 1, so the skipped record is number 3.
        Assert.Equal(3, Assert.Single(report.Skipped).Number);
        // Without the record's pin as password, the file does not open.
        Assert.ThrowsAny<Exception>(() => PdfDocument.Open(written[0].Pdf).Dispose());
        using var opened = PdfDocument.Open(written[0].Pdf, new PdfOpenOptions { Password = "1111" });
        Assert.Single(opened.Pages);
    }

    [Fact]
    public void Records_FromJsonAndObjectsAgree()
    {
        var fromJson = MergeData.FromJson("""[{"name":"Ada","amount":12.5}]""").Single();
        // A decimal here and a JSON number must give the same text.
        var fromDictionaries = MergeData.FromDictionaries([new Dictionary<string, object?> { ["name"] = "Ada", ["amount"] = 12.5m }]).Single();

        Assert.Equal(fromJson.Text("name"), fromDictionaries.Text("name"));
        Assert.Equal(fromJson.Text("amount"), fromDictionaries.Text("amount"));
    }
}

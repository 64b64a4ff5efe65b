using System.Globalization;
using System.IO.Compression;
using System.Text;
using Garrarix.Pdf.Merge;

namespace Garrarix.Pdf.Tests.Document;

public sealed class MergeRecordTests
{
    [Fact]
    public void Xlsx_RowsBecomeRecordsWithDatesReadAsDates()
    {
        using var xlsx = Workbook(
            """<row r="1"><c r="A1" t="s"><v>0</v></c><c r="B1" t="s"><v>1</v></c></row>""" +
            """<row r="2"><c r="A2" t="s"><v>2</v></c><c r="B2" s="1"><v>45292</v></c></row>""" +
            """<row r="3"/>""" +
            """<row r="4"><c r="A4" t="inlineStr"><is><t>Bob</t></is></c><c r="C4"><v>7</v></c></row>""",
            ["name", "due", "Ada"]);

        var records = XlsxRecordReader.Read(xlsx, MergeXlsxOptions.Default).ToList();

        Assert.Equal(2, records.Count);
        Assert.Equal("Ada", records[0].Text("name"));
        Assert.Equal("2024-01-01", records[0].Text("due"));
        Assert.Equal("Bob", records[1].Text("name"));
        Assert.Equal("7", records[1].Text("column3"));
        // Number counts records, not sheet rows: Bob is on row 4 but is record 2.
        Assert.Equal(2, records[1].Number);
    }

    [Fact]
    public void Password_IsTakenFromEachRecordAndAnEmptyOneFailsTheRecord()
    {
        var password = MergePassword.FromFields("pin", "owner");
        var ada = new MergeRecord([new("pin", "1234"), new("owner", "boss")], 1);
        // An empty user password makes Encryption throw for this record.
        var bob = new MergeRecord([new("pin", ""), new("owner", "boss")], 2);

        var encryption = password.Encryption(ada, CultureInfo.InvariantCulture);

        Assert.Equal("1234", encryption.UserPassword.ToString());
        Assert.Equal("boss", encryption.OwnerPassword.ToString());
        Assert.ThrowsAny<Exception>(() => password.Encryption(bob, CultureInfo.InvariantCulture));
        Assert.NotNull(password.Problem(combined: true));
    }

    private static MemoryStream Workbook(string rows, string[] strings)
    {
        var stream = new MemoryStream();
        // Disposing the archive writes the zip's central directory. leaveOpen keeps the stream
        // usable afterwards, and it is rewound for reading.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Part(string name, string xml)
            {
                // UTF8Encoding(false) writes no byte-order mark.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            Part("xl/workbook.xml", $"""<workbook xmlns="{Main}" xmlns:r="{Rel}"><sheets><sheet name="Data" sheetId="1" r:id="rId1"/></sheets></workbook>""");
            // rId1 leads to the sheet, and the styles part carries the date format.
            Part("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>""");
            Part("xl/styles.xml", $"""<styleSheet xmlns="{Main}"><cellXfs count="2"><xf numFmtId="0"/><xf numFmtId="14"/></cellXfs></styleSheet>""");
            Part("xl/sharedStrings.xml", $"""<sst xmlns="{Main}">{string.Concat(strings.Select(s => $"<si><t>{s}</t></si>"))}</sst>""");
            Part("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{Main}"><sheetData>{rows}</sheetData></worksheet>""");
        }
        stream.Position = 0;
        return stream;
    }
}

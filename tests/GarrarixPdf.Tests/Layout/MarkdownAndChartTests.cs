/*
 * Renders Markdown and a chart into a one-page PDF and checks the result two ways: through the
 * document's Inspect view of placed text, and through the raw content stream of the first page.
 * Content reopens the written bytes and returns that stream as text, so tests can look for the
 * literal strings the page shows.
 */
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Markdown;
using Garrarix.Pdf.Objects;

namespace GarrarixPdf.Tests.Layout;

public class MarkdownAndChartTests
{
    private static string Content(byte[] pdf)
    {
        var file = PdfFile.Open(pdf);
        // Takes the first entry of the catalog's Kids array as the page itself, which holds for
        // these single-page outputs where Kids points straight at the page.
        var page = (PdfDictionary)file.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!;
        // Latin1 maps each byte to one character, so operators and literal strings such as "(2.)"
        // can be searched for as plain text.
        return Encoding.Latin1.GetString(page.GetStream(PdfName.Contents)!.ReadDecoded());
    }

    [Fact]
    public void MarkdownBecomesHeadingsListsAndTables()
    {
        var document = Pdf.Compose(d => d.Flow(f => f.Markdown("""
            # Release notes

            Fixed **two** bugs:

            1. The first
            2. The second

            | Area | Count |
            |------|------:|
            | Core | 2 |
            """)));

        var texts = document.Inspect().Pages[0].Items.Where(i => i.Text is not null).ToList();
        var heading = Assert.Single(texts, i => i.Text == "Release notes");
        var second = Assert.Single(texts, i => i.Text == "The second");
        var cell = Assert.Single(texts, i => i.Text == "Core");
        // Y grows in reading order in the inspected bounds, so heading, then list item, then table
        // cell proves the blocks were laid out in source order.
        Assert.True(heading.Bounds.Y < second.Bounds.Y && second.Bounds.Y < cell.Bounds.Y);
        // The list keeps its numbers as markers beside the items.
        Assert.Contains("(2.)", Content(document.ToArray()));
    }

    [Fact]
    public void AChartWithItsDataTableDrawsBarsAndListsTheValues()
    {
        var data = new Dictionary<string, double> { ["North"] = 12, ["South"] = 30 };
        string content = Content(Pdf.Compose(d => d.Flow(f =>
            f.Chart(c => c.Column(data, p => p.Key, p => p.Value, name: "Units").Title("Sales").Height(150).DataTable()))).ToArray());

        // Text drawn in the content stream appears as PDF literal strings in parentheses. The
        // title, a category and a value from the data table are checked this way, and " re" is the
        // rectangle operator used for the bars.
        Assert.Contains("(Sales)", content);
        Assert.Contains("(North)", content);
        Assert.Contains("(30)", content);
        Assert.Contains(" re", content);
    }
}

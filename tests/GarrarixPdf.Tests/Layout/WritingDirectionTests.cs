/*
 * Composes documents using DejaVu Sans and checks how text is placed in each writing direction.
 * The first test compares inspected text bounds with the page's content area, and gets the
 * vertical block's bounds from the layout by element id. The second writes the PDF, reopens it and
 * searches the first page's decoded content stream for the blue stroke colour.
 */
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Objects;

namespace GarrarixPdf.Tests.Layout;

/// <remarks>Needs Debian's fonts-dejavu-core package.</remarks>
public class WritingDirectionTests
{
    /// <summary>
    /// An absolute path, the one the package named above installs.
    /// </summary>
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void RightToLeftTextStartsAtTheRightEdgeAndVerticalTextRunsDown()
    {
        var document = Pdf.Compose(d => d
            .Fonts(f => f.Add("DejaVu", DejaVuSans))
            .Styles(s => s
                .Base(b => b.Font("DejaVu"))
                .Class("rtl", r => r.Direction(Direction.RightToLeft))
                .Class("vertical", v => v.WritingMode(WritingMode.VerticalRightToLeft)))
            .Flow(f =>
            {
                f.Text("Left to right");
                f.Text("שלום עולם", cls: "rtl");
                // The id lets the layout lookup below find this block's box.
                f.Text("Vertical text", cls: "vertical").Id("vertical");
            }));

        var inspection = document.Inspect();
        var page = inspection.Pages[0];
        var texts = page.Items.Where(i => i.Text is not null).ToList();
        var ltr = Assert.Single(texts, i => i.Text == "Left to right");
        var rtl = Assert.Single(texts, i => i.Text!.Contains("שלום"));
        // The third argument is a precision: the edges need only agree to one decimal place.
        Assert.Equal(page.ContentArea.X, ltr.Bounds.X, 1);
        Assert.Equal(page.ContentArea.Right, rtl.Bounds.Right, 1);
        // A short right-to-left line aligned right starts past the middle, so a box merely
        // stretched from the left edge fails here.
        Assert.True(rtl.Bounds.X > page.ContentArea.X + page.ContentArea.Width / 2);
        LayoutBox vertical = Assert.Single(document.Layout()[ElementRef.Named("vertical")]).Bounds;
        // The line runs down the page: its block is several horizontal lines tall.
        Assert.True(vertical.Height > 3 * ltr.Bounds.Height);
        Assert.NotEmpty(document.ToArray());
    }

    [Fact]
    public void EachSyntheticBoldRunInAVerticalLineIsStrokedInItsOwnColour()
    {
        var document = Pdf.Compose(d => d
            .Fonts(f => f.Add("DejaVu", DejaVuSans))
            .Styles(s => s
                .Base(b => b.Font("DejaVu").WritingMode(WritingMode.VerticalRightToLeft))
                .Class("red", r => r.Bold().Color(Color.Rgb(1, 0, 0)))
                .Class("blue", b => b.Bold().Color(Color.Rgb(0, 0, 1))))
            .Flow(f => f.Text($"{Rich.Styled("Red", "red")}{Rich.Styled("Blue", "blue")}")));

        var file = PdfFile.Open(document.ToArray());
        // The first Kids entry of the page tree root is taken as the page, so the one page must
        // sit directly under the root.
        var page = (PdfDictionary)file.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!;
        // Latin-1 maps each byte to one character, so operators can be searched as text.
        var content = Encoding.Latin1.GetString(page.GetStream(PdfName.Contents)!.ReadDecoded());
        // The blue run's outline is stroked blue, not in the red run's colour.
        Assert.Contains("0 0 1 RG", content);
    }
}

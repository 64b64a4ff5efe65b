using Garrarix.Pdf;
using Garrarix.Pdf.Layout;

namespace GarrarixPdf.Tests.Layout;

/// <remarks>Needs Debian's fonts-dejavu-core package.</remarks>
public class WritingDirectionTests
{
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
                f.Text("Vertical text", cls: "vertical").Id("vertical");
            }));

        var inspection = document.Inspect();
        var page = inspection.Pages[0];
        var texts = page.Items.Where(i => i.Text is not null).ToList();
        var ltr = Assert.Single(texts, i => i.Text == "Left to right");
        var rtl = Assert.Single(texts, i => i.Text!.Contains("שלום"));
        // Positions are compared to one decimal place.
        Assert.Equal(page.ContentArea.X, ltr.Bounds.X, 1);
        Assert.Equal(page.ContentArea.Right, rtl.Bounds.Right, 1);
        // The right-to-left line must also start in the right half, so a full-width line that
        // merely touches both edges fails.
        Assert.True(rtl.Bounds.X > page.ContentArea.X + page.ContentArea.Width / 2);
        // The vertical block is looked up by its Id in the layout rather than among the inspected
        // text items.
        LayoutBox vertical = Assert.Single(document.Layout()[ElementRef.Named("vertical")]).Bounds;
        // The line runs down the page: its block is several horizontal lines tall.
        Assert.True(vertical.Height > 3 * ltr.Bounds.Height);
        // Writing the file must also succeed with both directions and the vertical mode in it.
        Assert.NotEmpty(document.ToArray());
    }
}

using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Tests.Document;

public sealed class ImagesAndLayersTests
{
    /// <summary>
    /// An 8-bit gray image filled with zero bytes. Only its size matters to these tests.
    /// </summary>
    private static PdfImageXObject Gray(int width, int height) =>
        PdfImages.ToXObject(new ImageFrame(width, height, ImagePixelFormat.Gray, 8, new byte[width * height]));

    [Fact]
    public void FindAndReplaceImage_PutsTheNewPicturesInThePlaceOfTheOld()
    {
        using var document = PdfDocument.Create();
        document.Pages.Add(PdfPageSize.A4).Overlay(canvas => canvas.DrawImage(Gray(2, 2), 100, 100, 50, 50));

        var found = Assert.Single(document.FindImages());
        // The replacement has a different size from the original, so the check below can tell them
        // apart.
        document.ReplaceImage(found, Gray(8, 4));

        using var reopened = PdfDocument.Open(document.ToArray());
        var replaced = Assert.Single(reopened.FindImages());
        // Read from the reopened file, so the replacement is in the saved bytes.
        Assert.Equal((8, 4), (replaced.Width, replaced.Height));
    }

    [Fact]
    public void Convert_MakesAPagePerImageAndPagesOfText()
    {
        // Width 6 and height 3, with three bytes for each of the 18 pixels: 54 bytes in all.
        var png = Imaging.Codecs.PngWriter.Encode(new byte[6 * 3 * 3], 6, 3, 3);

        using var pictures = PdfConvert.FromImages([png, png]);
        using var text = PdfConvert.FromText("Dear reader,\nthank you.");

        Assert.Equal(2, pictures.Pages.Count);
        Assert.All(pictures.FindImages(), image => Assert.Equal((6, 3), (image.Width, image.Height)));
        // Assert.All passes on an empty list, so this checks that images were found at all.
        Assert.NotEmpty(pictures.FindImages());
        using var file = PdfFile.Open(text.ToArray());
        Assert.Contains("thank you.", PdfExtractor.ExtractText(file));
    }

    [Fact]
    public void Layer_RemovedFromAboveItsChildren_LiftsThemToItsLevel()
    {
        using var document = PdfDocument.Create();
        document.Pages.Add();
        var parent = document.Layers.Add("Parent");
        document.Layers.Add("First", parent: parent);
        document.Layers.Add("Second", parent: parent);
        document.Layers.Add("Other");

        // Remove returns true only when the layer was there.
        Assert.True(document.Layers.Remove(parent));

        using var reopened = PdfDocument.Open(document.ToArray());
        // The children take the removed parent's level, which here is the top.
        Assert.Null(reopened.Layers.Find("First")!.Parent);
        Assert.Null(reopened.Layers.Find("Second")!.Parent);
    }

    [Fact]
    public void Layer_RemovedWithItsContent_LeavesTheRestOfThePage()
    {
        using var document = PdfDocument.Create();
        var notes = document.Layers.Add("Notes");
        var page = document.Pages.Add(PdfPageSize.A4);
        page.Overlay(canvas => canvas.Rectangle(10, 10, 20, 20).Fill());
        page.Overlay(notes, canvas => canvas.Rectangle(300, 300, 40, 40).Fill());

        // removeContent also strips the layer's drawing from the page, not just the layer entry.
        Assert.True(document.Layers.Remove(notes, removeContent: true));

        using var reopened = PdfDocument.Open(document.ToArray());
        Assert.Empty(reopened.Layers);
        // Contents may be one stream or an array of streams. The parts are joined in order.
        var content = Encoding.ASCII.GetString(reopened.Pages[0].Dictionary.Get(Objects.PdfName.Contents)?.Resolve() switch
        {
            Objects.PdfStream stream => stream.ReadDecoded(),
            Objects.PdfArray array => [.. array.SelectMany(part => ((Objects.PdfStream)part.Resolve()!).ReadDecoded())],
            _ => [],
        });
        // The rectangle outside the layer must stay.
        Assert.Contains("10 10 20 20 re", content);
        Assert.DoesNotContain("300 300 40 40 re", content);
    }
}

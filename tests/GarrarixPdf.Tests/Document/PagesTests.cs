/*
 * Checks that page creation and editing survive saving and reopening. Pages of three sizes are
 * saved and reopened, then inserted, removed, moved, reordered, rotated, cropped and drawn on
 * before a second save. The reopened copy is checked for its page sizes, rotation, crop box and
 * the order of the drawing in the page content. ContentOf reads that content whether Contents
 * holds one stream or an array of streams.
 */
using System.Text;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Tests.Document;

public sealed class PagesTests
{
    [Fact]
    public void CreateAndEdit_PagesSurviveASaveAndAReopen()
    {
        byte[] saved;
        using (var created = PdfDocument.Create())
        {
            created.Pages.Add(PdfPageSize.A4);
            created.Pages.Add(PdfPageSize.Letter);
            created.Pages.Add(PdfPageSize.A5);
            saved = created.ToArray();
        }

        using var document = PdfDocument.Open(saved);
        Assert.Equal(3, document.Pages.Count);
        // The trailing comments trace the page order after each step.
        document.Pages.InsertBlank(0, PdfPageSize.Legal);            // Legal, A4, Letter, A5
        document.Pages.RemoveAt(2);                                  // Legal, A4, A5
        document.Pages.Move(2, 0);                                   // A5, Legal, A4
        document.Pages.Reorder([2, 0, 1]);                           // A4, A5, Legal
        document.Pages[0].Rotate(90);
        document.Pages[1].CropBox = new Graphics.PdfRectangle(10, 10, 300, 400);
        document.Pages[2].Overlay(canvas => canvas.Rectangle(100, 100, 50, 50).Fill());
        document.Pages[2].Underlay(canvas => canvas.Rectangle(0, 0, 20, 20).Fill());

        using var reopened = PdfDocument.Open(document.ToArray());
        // Sizes are in points, rounded to whole numbers before comparing: A4 595×842, A5 420×595,
        // Legal 612×1008.
        Assert.Equal(
            [(595, 842), (420, 595), (612, 1008)],
            reopened.Pages.Select(p => ((int)Math.Round(p.MediaBox.Width), (int)Math.Round(p.MediaBox.Height))).ToArray());
        Assert.Equal(90, reopened.Pages[0].Rotation);
        Assert.Equal(new Graphics.PdfRectangle(10, 10, 300, 400), reopened.Pages[1].CropBox);
        var content = Encoding.ASCII.GetString(ContentOf(reopened.Pages[2]));
        // Underlay ran after Overlay in code, yet its rectangle must come first in the content so
        // that it paints beneath.
        Assert.True(content.IndexOf("0 0 20 20 re", StringComparison.Ordinal) < content.IndexOf("100 100 50 50 re", StringComparison.Ordinal));
    }

    /// <summary>
    /// A newline after each array part keeps the last operator of one stream from running into the
    /// first of the next; any other Contents value yields no bytes.
    /// </summary>
    private static byte[] ContentOf(PdfPage page) =>
        page.Dictionary.Get(Objects.PdfName.Contents)?.Resolve() switch
        {
            Objects.PdfStream stream => stream.ReadDecoded(),
            Objects.PdfArray array => [.. array.SelectMany(part => ((Objects.PdfStream)part.Resolve()!).ReadDecoded().Append((byte)'\n'))],
            _ => [],
        };
}

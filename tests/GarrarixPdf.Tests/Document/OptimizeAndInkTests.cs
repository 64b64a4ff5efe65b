/*
 * Exercises the optimizer and the ink measurement on documents built in memory. The optimizer
 * tests save a document, reopen it and run PdfOptimize, either with default options, with JPEG
 * recoding off, or through ToSize with a byte target and lists of scales and JPEG qualities to
 * try. Each of these checks the counts in the result, and some also check that the output still
 * opens. The ink tests paint CMYK fills and a grey image, then read coverage per separation at a
 * low resolution, once through PdfInk directly and once through a PDF/X-4 preflight profile with a
 * total coverage limit.
 */
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Tools;

namespace Garrarix.Pdf.Tests.Document;

public sealed class OptimizeAndInkTests
{
    [Fact]
    public void Optimize_DropsRepeatedStreams_AndToSizeMeetsAReachableTarget()
    {
        byte[] saved;
        using (var created = PdfDocument.Create())
        {
            // Three pages drawing the very same content stream, each stored on its own.
            for (var i = 0; i < 3; i++)
                created.Pages.Add(PdfPageSize.A4).Overlay(canvas => canvas.Rectangle(50, 50, 200, 200).Fill());
            saved = created.ToArray();
        }
        using var document = PdfDocument.Open(saved);

        var result = PdfOptimize.Optimize(document);
        // The target sits 1000 bytes above the size Optimize already reached, so ToSize must
        // report it as reached.
        var shrunk = PdfOptimize.ToSize(document, result.Size + 1000);

        // Three identical streams leave one kept and two removed as duplicates.
        Assert.Equal(2, result.DuplicatesRemoved);
        Assert.True(result.Size < result.OriginalSize);
        using var reopened = PdfDocument.Open(result.Data);
        Assert.Equal(3, reopened.Pages.Count);
        Assert.True(shrunk.TargetReached);
    }

    [Fact]
    public void Optimize_ResamplesAnImageShownFarDenserThanItsTarget()
    {
        // 600 × 600 pixels of noise shown one inch wide: 600 dpi.
        var noise = new byte[600 * 600];
        // A fixed seed keeps the noise, and with it every size, the same on each run.
        new Random(7).NextBytes(noise);
        byte[] saved;
        using (var created = PdfDocument.Create())
        {
            var picture = PdfImages.ToXObject(new ImageFrame(600, 600, ImagePixelFormat.Gray, 8, noise));
            // Drawn 72 points wide, which is one inch, so its 600 pixels come out at 600 per inch.
            created.Pages.Add(PdfPageSize.A4).Overlay(canvas => canvas.DrawImage(picture, 100, 100, 72, 72));
            saved = created.ToArray();
        }
        using var document = PdfDocument.Open(saved);

        // With JpegImages off, the size drop has to come from resampling rather than from recoding
        // to JPEG.
        var result = PdfOptimize.Optimize(document, new PdfOptimizeOptions { JpegImages = false });

        Assert.Equal(1, result.ImagesResampled);
        using var reopened = PdfDocument.Open(result.Data);
        var image = Assert.Single(reopened.FindImages());
        Assert.True(image.Width < 600 && image.Width == image.Height);
        Assert.True(result.Size < result.OriginalSize / 4);
    }

    [Fact]
    public void ToSize_TriesALowerJpegQuality_WhenTheHighestShrinksNothing()
    {
        // A JPEG of noise at quality 20: at quality 100 even a smaller copy comes out larger.
        var noise = new byte[400 * 400];
        new Random(7).NextBytes(noise);
        byte[] saved;
        using (var created = PdfDocument.Create())
        {
            var picture = JpegEncoder.ToXObject(new ImageFrame(400, 400, ImagePixelFormat.Gray, 8, noise), 20);
            created.Pages.Add(PdfPageSize.A4).Overlay(canvas => canvas.DrawImage(picture, 100, 100, 200, 200));
            saved = created.ToArray();
        }
        using var document = PdfDocument.Open(saved);

        // With a single scale of 0.9 and the qualities 100 and then 20, a JpegQuality of 20 in the
        // result shows ToSize moved past 100 after it failed to shrink the image.
        var result = PdfOptimize.ToSize(document, 1000, new PdfShrinkOptions { Scales = [0.9], JpegQualities = [100, 20] });

        Assert.Equal(1, result.ImagesResampled);
        Assert.Equal(20, result.JpegQuality);
    }

    [Fact]
    public void Ink_MeasuresTheBlackOfAFillAndOfAnImage()
    {
        using var document = PdfDocument.Create();
        var page = document.Pages.Add(PdfPageSize.A4);
        double width = page.MediaBox.Width, height = page.MediaBox.Height;
        // Left half: solid process black. Right half: a two-pixel grey image, black and white.
        var image = PdfImages.ToXObject(new ImageFrame(2, 1, ImagePixelFormat.Gray, 8, new byte[] { 0, 255 }));
        page.Overlay(canvas => canvas
            .SetFillColor(DeviceCmyk.Of(0, 0, 0, 1)).Rectangle(0, 0, width / 2, height).Fill()
            .DrawImage(image, width / 2, 0, width / 2, height));

        // At 36 per inch the raster stays small, and both image pixels still cover a quarter of
        // the page each.
        var ink = PdfInk.Measure(document, new PdfInkOptions { Resolution = 36 });

        var black = Assert.Single(ink.Pages).Separations.Single(s => s.Name == "Black");
        // Half the page from the fill, a quarter from the image's black pixel.
        Assert.InRange(black.AverageCoverage, 70, 80);
        // Precision 0 compares after rounding to whole numbers.
        Assert.Equal(100, black.MaximumCoverage, 0);
    }

    [Fact]
    public void Preflight_OfADocumentBuiltInMemory_FindsTheInkOverTheLimit()
    {
        using var document = PdfDocument.Create();
        var page = document.Pages.Add(PdfPageSize.A4);
        page.Overlay(canvas => canvas
            .SetFillColor(DeviceCmyk.Of(1, 1, 1, 1)).Rectangle(0, 0, page.MediaBox.Width, page.MediaBox.Height).Fill());

        // A fill of 100 percent in all four inks totals 400 percent, over the limit of 300, so the
        // TotalInk rule must fail.
        var report = PdfValidator.Validate(document,
            PdfPreflightRules.Profile(PdfX.X4, new PdfPreflightLimits { MaximumTotalAreaCoverage = 300, InkResolution = 36 }));

        Assert.Contains(report.Failures, f => f.Rule == PdfPreflightRules.TotalInk);
    }
}

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Tools;

/// <summary>What counts as ink on a page being examined for emptiness.</summary>
/// <remarks>Record with init-only members: copy and override with a record expression.</remarks>
public sealed record PdfBlankPageOptions
{
    /// <summary>Gets the default options.</summary>
    public static PdfBlankPageOptions Default { get; } = new();

    /// <summary>Gets the share of the page's area the images' ink may cover and still count as
    /// blank; 0.005 by default.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The value is not between 0 and 1.</exception>
    public double InkThreshold
    {
        get;
        init
        {
            // Both bounds are allowed, and 0 makes any image ink count.
            if (value is < 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The ink threshold is a share between 0 and 1.");
            }
            field = value;
        }
    } = 0.005;

    /// <summary>Gets whether invisible text counts as ink; default off.</summary>
    public bool CountInvisibleText
    {
        get;
        init;
    }

    /// <summary>Gets whether vector graphics are ignored; default off, so they count as ink.</summary>
    public bool IgnoreVectorGraphics
    {
        get;
        init;
    }

    /// <summary>Gets whether annotations are ignored; default off, so visible ones count as ink.</summary>
    public bool IgnoreAnnotations
    {
        get;
        init;
    }
}

/// <summary>Finds the pages that carry no real content, reading the page model instead
/// of rendering: visible text counts as ink, visible annotations and vector graphics count unless
/// ignored (see PdfBlankPageOptions), and an image adds its ink over its covered share of the
/// page's area.</summary>
public static class PdfBlankPages
{
    /// <summary>
    /// Images are sampled at about this many points along their longer side.
    /// </summary>
    private const int SampleGrid = 512;

    /// <summary>The indexes of the blank pages, ascending — each page is measured as by
    /// <see cref="IsBlank(PdfPage, PdfBlankPageOptions?)"/>. Commits the document.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<int> Find(PdfDocument document, PdfBlankPageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        options ??= PdfBlankPageOptions.Default;

        document.Commit();
        // One extractor serves every page of the document.
        var extractor = new PdfExtractor(document.File);
        var indexes = new List<int>();
        for (var index = 0; index < document.Pages.Count; index++)
        {
            if (IsBlank(document.Pages[index], extractor.GetPage(index), options))
            {
                indexes.Add(index);
            }
        }
        return indexes;
    }

    /// <summary>Whether the page carries no ink by the options; commits the document.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="page"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The page is no longer part of its document.</exception>
    public static bool IsBlank(PdfPage page, PdfBlankPageOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (page.Index < 0)
        {
            throw new ArgumentException("The page is no longer part of its document.", nameof(page));
        }

        page.Document.Commit();
        return IsBlank(page, new PdfExtractor(page.Document.File).GetPage(page.Index), options ?? PdfBlankPageOptions.Default);
    }

    private static bool IsBlank(PdfPage page, ExtractedPage content, PdfBlankPageOptions options)
    {
        foreach (var glyph in content.Glyphs)
        {
            // A glyph counts only when its text is not whitespace, so visible spaces alone still
            // leave a page blank.
            if ((options.CountInvisibleText || glyph.RenderingMode is not PdfTextRenderingMode.Invisible)
                && !string.IsNullOrWhiteSpace(glyph.Text))
            {
                return false;
            }
        }

        if (!options.IgnoreAnnotations && HasVisibleAnnotation(page))
        {
            return false;
        }

        if (!options.IgnoreVectorGraphics && VectorInkScanner.PaintsInk(page.Dictionary))
        {
            return false;
        }

        // Area and overlap are taken against the crop box, so content outside it is ignored.
        var size = page.CropBox;
        var pageArea = size.Width * size.Height;
        var inkArea = 0.0;
        foreach (var image in content.Images)
        {
            var covered = Intersect(image.Bounds, size);
            // An image lying entirely outside the crop box is skipped without being decoded.
            if (covered <= 0)
            {
                continue;
            }
            if (!TryCoverage(image, out var coverage))
            {
                // An image that cannot be decoded counts as ink.
                return false;
            }
            // Each image adds its ink share weighted by its covered share of the page. For
            // example, coverage 0.01 over a quarter of the page adds 0.0025.
            inkArea += coverage * covered / pageArea;
            // The comparison is strictly greater, so ink exactly at the threshold still counts as
            // blank. With the default 0.005, two images adding 0.0025 each still pass.
            if (inkArea > options.InkThreshold)
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasVisibleAnnotation(PdfPage page)
    {
        var size = page.CropBox;
        foreach (var annotation in page.Annotations)
        {
            // Popup and Link annotations never count, and neither does one flagged Hidden or
            // NoView.
            if (annotation.Subtype is "Popup" or "Link"
                || (annotation.Flags & (PdfAnnotationFlags.Hidden | PdfAnnotationFlags.NoView)) != 0)
            {
                continue;
            }
            var box = annotation.Rectangle;
            // The corners are normalized so that a rectangle stored with reversed corners still
            // overlaps.
            var annotationArea = new PdfRectangle(
                Math.Min(box.Left, box.Right), Math.Min(box.Bottom, box.Top),
                Math.Max(box.Left, box.Right), Math.Max(box.Bottom, box.Top));
            if (Intersect(annotationArea, size) > 0)
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryCoverage(ExtractedImage image, out double coverage)
    {
        coverage = default;
        try
        {
            var file = image.ToImageFile();
            // Only the first decoded frame is measured.
            var frame = PdfImages.Decode(file, false, null)[0];
            // Integer division sets the sampling step. A 3000-pixel side gives a step of 5, and
            // any side below 1024 gives a step of 1.
            var step = Math.Max(1, Math.Max(frame.Width, frame.Height) / SampleGrid);
            coverage = ImageInk.Coverage(frame, step);
            return true;
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidDataException
                                                     or ArgumentException or FormatException)
        {
            return false;
        }
    }

    private static double Intersect(PdfRectangle a, PdfRectangle b)
    {
        var width = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        var height = Math.Min(a.Top, b.Top) - Math.Max(a.Bottom, b.Bottom);
        // Rectangles that only touch along an edge overlap by 0.
        return width <= 0 || height <= 0 ? 0 : width * height;
    }
}

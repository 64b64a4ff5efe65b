using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Layout;

/// <summary>Builds a <see cref="TextLayout.Float">text float</see>'s outline out of an image, from where its
/// pixels are.</summary>
/// <remarks>The outline's corners are fractions of the image's width and height.</remarks>
public static class FloatOutline
{
    /// <summary>The most bands the image is split into, and so the most pairs of corners either side of the
    /// outline carries.</summary>
    private const int MaxBands = 60;

    /// <summary>An outline <b>tracing the image's alpha</b>, so the text wraps to the figure as drawn, not just
    /// around its box.</summary>
    /// <remarks>The image is split into bands down it; for each, the narrowest and widest opaque columns among
    /// the rows it covers give its left and right edges, joined into one outline down one side and up the other,
    /// turned the way the image is drawn. <paramref name="offset"/> widens each band by that many rows above and
    /// below, and its edges by that many columns.</remarks>
    /// <param name="image">An image with an 8-bit soft mask, its own alpha, which is what is traced.</param>
    /// <param name="threshold">How much alpha, between 0 and 1, a pixel has before it counts as opaque.</param>
    /// <param name="offset">How many rows and columns each band reaches past what it covers.</param>
    public static IReadOnlyList<(double X, double Y)> FromAlpha(ImageFrame image,
        double threshold = 0.5, int offset = 0)
    {
        ArgumentNullException.ThrowIfNull(image);

        // The mask is taken from the converted xobject, so the traced corners are read against the
        // stored image.
        PdfImageXObject xobject = PdfImages.ToXObject(image);
        IReadOnlyList<(double X, double Y)> stored = FromAlpha(xobject, threshold, offset);

        // Corners come out read against the stored image, so they are turned through the matrix the image is
        // drawn with unless it is stored upright.
        return image.Orientation is ImageOrientation.Normal
            ? stored
            : Upright(stored, image.Orientation);
    }

    /// <summary>The corners a stored image's rows read as from upright, through the matrix it is drawn at.</summary>
    /// <remarks>A corner's Y is its distance from the top, so it is flipped around the transform.</remarks>
    private static (double X, double Y)[] Upright(IReadOnlyList<(double X, double Y)> stored, ImageOrientation orientation)
    {
        PdfMatrix matrix = orientation.ToUnitMatrix();
        (double X, double Y)[] corners = new (double X, double Y)[stored.Count];

        for (int i = 0; i < corners.Length; i++)
        {
            (double x, double y) = matrix.Transform(stored[i].X, 1 - stored[i].Y);
            // Y counts from the top, so the flip before the transform is undone after it.
            corners[i] = (x, 1 - y);
        }

        return corners;
    }

    /// <summary>An outline <b>tracing an image xobject's 8-bit soft-mask alpha</b>.</summary>
    /// <exception cref="ArgumentException">It has no soft mask, the mask is not 8 bits a sample, the samples
    /// run short of the mask's extent, or nothing is opaque at <paramref name="threshold"/>.</exception>
    public static IReadOnlyList<(double X, double Y)> FromAlpha(
        PdfImageXObject image, double threshold = 0.5, int offset = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The range is negated so that NaN, which fails both comparisons, is refused too.
        if (!(threshold >= 0 && threshold <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(threshold), threshold, "The threshold is between 0 and 1.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        PdfImageXObject? mask = image.SoftMask;
        // The condition holds when there is no mask or its samples are not 8 bits. The long
        // product keeps width times height from overflowing int.
        if (mask is not (not null and { BitsPerComponent: 8 })
            || !mask.TryGetSamples(out ReadOnlyMemory<byte> alpha) || alpha.Length < (long)mask.Width * mask.Height)
        {
            throw new ArgumentException(
                "The image has no 8-bit alpha channel (soft mask) to take an outline from. "
                + "Use a PNG with transparency, or give the corners of the outline yourself.", nameof(image));
        }

        int width = mask.Width;
        int height = mask.Height;

        // The threshold as an 8-bit alpha value, never below 1 so a fully transparent pixel never counts.
        double cutoff = Math.Max(1, threshold * 255);
        ReadOnlySpan<byte> pixels = alpha.Span;

        // Each row, the first and last opaque columns.
        int[] firstOf = new int[height];
        int[] lastOf = new int[height];

        for (int y = 0; y < height; y++)
        {
            // The length check above keeps every row's slice within the samples.
            ReadOnlySpan<byte> row = pixels.Slice(y * width, width);
            // -1 marks a row with no opaque pixel.
            firstOf[y] = -1;
            lastOf[y] = -1;

            for (int x = 0; x < width; x++)
            {
                if (row[x] >= cutoff)
                {
                    // Only the first hit sets firstOf, while lastOf keeps moving right.
                    firstOf[y] = firstOf[y] < 0 ? x : firstOf[y];
                    lastOf[y] = x;
                }
            }
        }

        // An image shorter than MaxBands gets one band per row.
        int bands = Math.Min(height, MaxBands);

        // the left side runs down the figure, the right side back up it
        List<(double X, double Y)> left = new(bands * 2);
        List<(double X, double Y)> right = new(bands * 2);

        for (int band = 0; band < bands; band++)
        {
            // Integer division splits the rows into bands that never overlap and differ by at most
            // one row. Example: with 100 rows in 60 bands, band 0 covers row 0 and band 1 covers
            // rows 1 and 2.
            int from = band * height / bands;
            int to = (band + 1) * height / bands;

            // A band with no opaque pixel in any row it covers is left out.
            int narrowest = int.MaxValue;
            int widest = -1;
            // The offset reaches into neighbouring rows, clamped to the image.
            for (int y = Math.Max(0, from - offset); y < Math.Min(height, to + offset); y++)
            {
                if (firstOf[y] >= 0)
                {
                    narrowest = Math.Min(narrowest, firstOf[y]);
                    widest = Math.Max(widest, lastOf[y]);
                }
            }

            if (widest < 0)
            {
                continue;
            }

            double leftEdge = Math.Clamp((double)(narrowest - offset) / width, 0, 1);
            // The +1 puts the edge at the far side of the last opaque pixel. Example: width 200
            // and widest 149 give 0.75.
            double rightEdge = Math.Clamp((double)(widest + 1 + offset) / width, 0, 1);

            double edgeFrom = (double)from / height;
            double edgeTo = (double)to / height;

            // Two corners per side give each band a straight edge. Consecutive bands meet in a
            // horizontal step.
            left.Add((leftEdge, edgeFrom));
            left.Add((leftEdge, edgeTo));
            right.Add((rightEdge, edgeFrom));
            right.Add((rightEdge, edgeTo));
        }

        // This can happen only when every band was skipped.
        if (left.Count is 0)
        {
            // nothing is opaque at this threshold, so there is no outline to read off
            throw new ArgumentException(
                "The image is fully transparent at this threshold, so it has no outline. Use a lower threshold.", nameof(threshold));
        }

        // Reversing the right side makes the outline run down the left and back up the right as
        // one path.
        right.Reverse();
        List<(double X, double Y)> corners = left;
        corners.AddRange(right);

        return [.. corners];
    }
}

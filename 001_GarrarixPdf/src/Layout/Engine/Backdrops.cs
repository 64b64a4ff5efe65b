using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Picks the effect drawn behind a block's text, measured against the pictures the page prints beneath it.
///
/// <para>The ground is sampled on a grid, and each sample is compared with the text by the WCAG 2.0
/// contrast ratio. If every sample contrasts at least 3:1 and the ground's lightness is nearly flat, a
/// shadow is enough. If at most a quarter of the samples contrast poorly, an outline is used. Otherwise,
/// or when too little of the ground could be read, a plate is drawn behind the text.</para>
/// </summary>
internal static class Backdrops
{
    /// <summary>The contrast ratio below which a ground sample counts as poorly contrasting with the text: 3:1.</summary>
    public const double PoorContrast = 3;

    /// <summary>The largest share of poorly contrasting samples for which an outline still suffices.</summary>
    public const double OutlineShare = 0.25;

    /// <summary>
    /// The largest standard deviation of the ground's CIE 1976 L* lightness, on a 0–1 scale, for the ground
    /// to count as flat enough for a shadow.
    /// </summary>
    public const double CalmSpread = 0.12;

    /// <summary>The share of samples that must be readable for the measurement to be trusted.</summary>
    public const double MinimumCoverage = 0.5;

    /// <summary>The most grid columns sampled over an area.</summary>
    private const int MaxColumns = 24;

    /// <summary>The most grid rows sampled over an area.</summary>
    private const int MaxRows = 12;

    /// <summary>The kind to draw for the ground <paramref name="samples"/> behind text of luminance <paramref name="text"/>.</summary>
    public static TextBackdrop Choose(IReadOnlyList<double?> samples, double text)
    {
        var checked_ = 0;
        var poor = 0;
        var lightness = 0d;
        var lightness2 = 0d;
        foreach (var ground in samples)
        {
            // An unread sample still counts toward samples.Count, so it lowers the coverage below.
            if (ground is not { } luminance)
            {
                continue;
            }
            checked_++;
            // The ratio runs from 1 to 21. Black against white gives 1.05 / 0.05 = 21.
            if (Contrast(luminance, text) < PoorContrast)
            {
                poor++;
            }
            // For example, luminance 0.18 gives L* about 49.5, which is 0.495 here.
            var light = Lightness(luminance);
            lightness += light;
            lightness2 += light * light;
        }
        // An empty list also lands here. With 48 samples, at least 24 must be readable.
        if (checked_ is 0 || checked_ < samples.Count * MinimumCoverage)
        {
            return TextBackdrop.Box;
        }
        var mean = lightness / checked_;
        // Variance is E[x²] − mean². Rounding can make that slightly negative, so it is held at
        // zero before the root.
        var spread = Math.Sqrt(Math.Max(0, (lightness2 / checked_) - (mean * mean)));
        var busy = (double)poor / checked_;
        // A shadow needs no poor sample at all, not merely few.
        return busy is 0 && spread <= CalmSpread ? TextBackdrop.Shadow
            : busy <= OutlineShare ? TextBackdrop.Outline
            : TextBackdrop.Box;
    }

    /// <summary>
    /// The luminance the pictures paint at each cell centre of a grid over <paramref name="area"/>. The
    /// pictures are searched from the last painted to the first. A point no readable picture covers is null.
    /// </summary>
    public static List<double?> Sample(RenderContext context, Rect area)
    {
        var grounds = new List<double?>();
        // No painted pictures gives an empty list, which Choose turns into a plate.
        if (context.Canvas.PaintedImages is not { } painted || area.Width <= 0 || area.Height <= 0)
        {
            return grounds;
        }
        // There is about one sample per 6 units, between 2 and the maximum. For example, 100 × 20
        // gives 17 columns and 4 rows.
        var columns = (int)Math.Clamp(Math.Ceiling(area.Width / 6), 2, MaxColumns);
        var rows = (int)Math.Clamp(Math.Ceiling(area.Height / 6), 2, MaxRows);
        // Picture matrices are in page space, so the cell centres are taken through the current
        // transform.
        var ctm = context.Canvas.CurrentTransform;
        var inverses = new (PdfMatrix Inverse, bool Ok)[painted.Count];
        for (var i = 0; i < painted.Count; i++)
        {
            // A singular matrix cannot map a point back, so that picture is never hit.
            inverses[i] = painted[i].Matrix.TryInvert(out var inverse) ? (inverse, true) : default;
        }
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Each cell's centre, in page space.
                var page = ctm.Transform(new PdfPoint(area.X + ((column + 0.5) * area.Width / columns), context.Y(area.Y + ((row + 0.5) * area.Height / rows))));
                grounds.Add(At(context, painted, inverses, page));
            }
        }
        return grounds;
    }

    /// <summary>The luminance the top-most picture whose unit square covers a page point paints there, or null.</summary>
    private static double? At(RenderContext context, List<PdfCanvas.PaintedImage> painted, (PdfMatrix Inverse, bool Ok)[] inverses, PdfPoint page)
    {
        // The last picture painted lies on top, so it is checked first.
        for (var i = painted.Count - 1; i >= 0; i--)
        {
            if (!inverses[i].Ok)
            {
                continue;
            }
            var local = inverses[i].Inverse.Transform(page);
            if (local.X is < 0 or > 1 || local.Y is < 0 or > 1)
            {
                continue;
            }
            // A null result is cached too, so an unreadable picture is read only once.
            var cache = context.Renderer.PixelCache;
            if (!cache.TryGetValue(painted[i].Image, out var pixels))
            {
                pixels = BackdropPixels.Read(painted[i].Image);
                cache[painted[i].Image] = pixels;
            }
            // A picture that cannot be read hides the ground, so nothing is known there.
            if (pixels is null)
            {
                return null;
            }
            var column = Math.Clamp((int)(local.X * pixels.Width), 0, pixels.Width - 1);
            // Image rows run top down while local y runs up. The clamp keeps an edge point at 1
            // inside the picture.
            var row = Math.Clamp((int)((1 - local.Y) * pixels.Height), 0, pixels.Height - 1);
            if (pixels.Luminance(column, row) is { } luminance)
            {
                return luminance;
            }
            // A pixel without a luminance lets the pictures beneath answer.
        }
        return null;
    }

    /// <summary>Pure black or pure white, whichever contrasts more with text of luminance <paramref name="text"/>.</summary>
    public static PdfColor Against(double text) => Contrast(0, text) >= Contrast(1, text) ? DeviceGray.Black : DeviceGray.White;

    /// <summary>WCAG 2.0 contrast ratio between two luminances: <c>(Lmax + 0.05) / (Lmin + 0.05)</c>.</summary>
    public static double Contrast(double a, double b) => (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);

    /// <summary>
    /// WCAG 2.0 relative luminance of gray, RGB or CMYK components: the linearized components weighted by
    /// <c>0.2126 R + 0.7152 G + 0.0722 B</c>. CMYK is first turned into RGB naively.
    /// </summary>
    public static double Luminance(ReadOnlySpan<double> c)
    {
        // CMYK is taken without any profile as (1 − C)(1 − K) and so on.
        double r, g, b;
        (r, g, b) = c.Length switch
        {
            1 => (c[0], c[0], c[0]),
            3 => (c[0], c[1], c[2]),
            _ => ((1 - c[0]) * (1 - c[3]), (1 - c[1]) * (1 - c[3]), (1 - c[2]) * (1 - c[3])),
        };
        // This is the sRGB transfer curve undone. At or below 0.04045 it is linear.
        static double Linear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        return (0.2126 * Linear(r)) + (0.7152 * Linear(g)) + (0.0722 * Linear(b));
    }

    /// <summary>The CIE 1976 L* lightness of a luminance, scaled to 0–1.</summary>
    private static double Lightness(double luminance) => (luminance > 216d / 24389 ? (116 * Math.Cbrt(luminance)) - 16 : luminance * 24389 / 27) / 100;
}

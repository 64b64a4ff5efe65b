namespace Garrarix.Pdf.Charts;

using System;
using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

/// <summary>Derives accessible multi-series palettes from one brand colour.</summary>
public static class ChartPalette
{
    /// <summary>Generates <paramref name="count"/> series colours from a brand colour.</summary>
    /// <remarks>
    /// Each series shifts the hue by one turn of the golden ratio, so colours stay apart
    /// however many series there are.
    /// </remarks>
    /// <param name="brand">The brand colour.</param>
    /// <param name="count">How many colours to generate, at least 1.</param>
    /// <returns>The colours, the first being the brand colour itself.</returns>
    public static IReadOnlyList<PdfColor> Generate(PdfColor brand, int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        var (hue, saturation, lightness) = ToHsl(ToRgb(brand));
        var colours = new PdfColor[count];
        // The brand colour goes through HSL and 3-decimal rounding. The result is always
        // DeviceRgb, even for a grey or CMYK brand.
        colours[0] = Rgb(FromHsl(hue, saturation, lightness));

        // Only derived colours use the clamped saturation. A grey brand (s = 0) still yields hued
        // series at 0.45.
        double sat = Math.Clamp(saturation, 0.45, 0.85);
        for (int i = 1; i < count; i++)
        {
            // The step is 137.508 degrees. With hue 200, series 1 sits at 337.508 and series 2 at
            // 475.016 % 360 = 115.016. The hue from ToHsl is never negative, so the result stays
            // in 0..360.
            double shifted = (hue + i * 137.508) % 360;
            // (i % 3) - 1 cycles 0, +1, -1 for i = 1, 2, 3, shifting lightness by 0, +0.12 and
            // -0.12 within 0.30..0.70.
            double light = Math.Clamp(lightness + ((i % 3) - 1) * 0.12, 0.30, 0.70);
            colours[i] = Rgb(FromHsl(shifted, sat, light));
        }
        return colours;
    }

    /// <summary>Lightens a colour towards white.</summary>
    /// <param name="color">The colour.</param>
    /// <param name="amount">How far to move it, from 0 to 1.</param>
    /// <returns>The lightened colour.</returns>
    public static PdfColor Lighten(PdfColor color, double amount) => Mix(color, DeviceRgb.Of(1, 1, 1), amount);

    /// <summary>Darkens a colour towards black.</summary>
    /// <param name="color">The colour.</param>
    /// <param name="amount">How far to move it, from 0 to 1.</param>
    /// <returns>The darkened colour.</returns>
    public static PdfColor Darken(PdfColor color, double amount) => Mix(color, DeviceRgb.Of(0, 0, 0), amount);

    /// <summary>Mixes two colours.</summary>
    /// <param name="from">The starting colour.</param>
    /// <param name="to">The colour mixed in.</param>
    /// <param name="amount">The share of <paramref name="to"/>, from 0 to 1.</param>
    /// <returns>The mixed colour.</returns>
    public static PdfColor Mix(PdfColor from, PdfColor to, double amount)
    {
        // A NaN or infinite amount mixes nothing and returns from as rounded RGB.
        double a = double.IsFinite(amount) ? Math.Clamp(amount, 0, 1) : 0;
        var (r1, g1, b1) = ToRgb(from);
        var (r2, g2, b2) = ToRgb(to);
        return Rgb((r1 + ((r2 - r1) * a), g1 + ((g2 - g1) * a), b1 + ((b2 - b1) * a)));
    }

    /// <summary>The relative luminance of a colour, from 0 to 1, by the WCAG formula.</summary>
    /// <param name="color">The colour.</param>
    /// <returns>The luminance.</returns>
    public static double Luminance(PdfColor color)
    {
        double Linear(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

        var (r, g, b) = ToRgb(color);
        return (0.2126 * Linear(r)) + (0.7152 * Linear(g)) + (0.0722 * Linear(b));
    }

    /// <summary>The contrast ratio of two colours, from 1 to 21.</summary>
    /// <param name="a">The first colour.</param>
    /// <param name="b">The second colour.</param>
    /// <returns>The ratio, ordered so the result is symmetric.</returns>
    public static double ContrastRatio(PdfColor a, PdfColor b)
    {
        double la = Luminance(a);
        double lb = Luminance(b);
        // The 0.05 offset keeps the divisor above zero. Black on white gives (1 + 0.05) / (0 +
        // 0.05) = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>Adjusts <paramref name="color"/> until it contrasts with <paramref name="background"/>.</summary>
    /// <param name="color">The colour.</param>
    /// <param name="background">The background it is drawn on.</param>
    /// <param name="minimumRatio">The ratio to reach, 3 for graphics and 4.5 for text.</param>
    /// <returns>The colour unchanged, or a darker or lighter version.</returns>
    public static PdfColor EnsureContrast(PdfColor color, PdfColor background, double minimumRatio)
    {
        if (ContrastRatio(color, background) >= minimumRatio)
        {
            return color;
        }

        // Move towards whichever pole reads best on this background.
        bool darken = ContrastRatio(DeviceGray.Black, background) >= ContrastRatio(DeviceGray.White, background);
        for (int step = 1; step <= 20; step++)
        {
            double amount = step * 0.05;
            PdfColor candidate = darken ? Darken(color, amount) : Lighten(color, amount);
            if (ContrastRatio(candidate, background) >= minimumRatio)
            {
                return candidate;
            }
        }
        return darken ? DeviceRgb.Of(0, 0, 0) : DeviceRgb.Of(1, 1, 1);
    }

    /// <summary>Chooses black or white axis text for a background.</summary>
    /// <param name="background">The background behind the text.</param>
    /// <returns>Black or white, whichever reads best.</returns>
    public static PdfColor TextOn(PdfColor background)
    {
        double onBlack = ContrastRatio(DeviceGray.Black, background);
        double onWhite = ContrastRatio(DeviceGray.White, background);
        // The strict comparison makes ties choose black.
        return onWhite > onBlack ? DeviceGray.White : DeviceGray.Black;
    }

    /// <summary>Converts a device colour to RGB in 0..1, whatever its colour space.</summary>
    internal static (double R, double G, double B) ToRgb(PdfColor color)
    {
        // Spaces are matched by instance against the shared device spaces.
        if (ReferenceEquals(color.ColorSpace, DeviceColorSpace.Rgb))
        {
            return (color[0], color[1], color[2]);
        }
        if (ReferenceEquals(color.ColorSpace, DeviceColorSpace.Gray))
        {
            return (color[0], color[0], color[0]);
        }
        if (ReferenceEquals(color.ColorSpace, DeviceColorSpace.Cmyk))
        {
            // This is the uncalibrated formula: C = 0.2 with K = 0.5 gives R = 0.8 × 0.5 = 0.4.
            double k = color[3];
            return ((1 - color[0]) * (1 - k), (1 - color[1]) * (1 - k), (1 - color[2]) * (1 - k));
        }
        // Any other colour space reads as black.
        return (0, 0, 0);
    }

    /// <summary>Wraps an RGB triple in a colour, clamped to the unit interval.</summary>
    private static PdfColor Rgb((double R, double G, double B) c) => DeviceRgb.Of(Round(c.R), Round(c.G), Round(c.B));

    /// <summary>
    /// The value is clamped before rounding, so 1.0004 becomes 1 and 0.12345 becomes 0.123.
    /// </summary>
    private static double Round(double v) => Math.Round(Math.Clamp(v, 0, 1), 3);

    /// <summary>Converts RGB to HSL; hue in degrees, the other two in 0..1.</summary>
    private static (double H, double S, double L) ToHsl((double R, double G, double B) c)
    {
        double max = Math.Max(c.R, Math.Max(c.G, c.B));
        double min = Math.Min(c.R, Math.Min(c.G, c.B));
        double l = (max + min) / 2;
        // Greys have no hue, so hue and saturation are 0.
        if (max - min < 1e-9)
        {
            return (0, 0, l);
        }
        double d = max - min;
        double s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        double h;
        if (max == c.R)
        {
            // Adding 6 when blue exceeds green keeps the hue nonnegative, in 0..360.
            h = ((c.G - c.B) / d) + (c.G < c.B ? 6 : 0);
        }
        else if (max == c.G)
        {
            h = ((c.B - c.R) / d) + 2;
        }
        else
        {
            h = ((c.R - c.G) / d) + 4;
        }
        return (h * 60, s, l);
    }

    private static (double, double, double) FromHsl(double h, double s, double l)
    {
        static double Channel(double p, double q, double t)
        {
            // A single wrap is enough because hk lies in 0..1 and the offsets are ±1/3.
            t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
            return t < 1.0 / 6 ? p + ((q - p) * 6 * t)
                : t < 0.5 ? q
                : t < 2.0 / 3 ? p + ((q - p) * ((2.0 / 3) - t) * 6)
                : p;
        }
        if (s <= 0)
        {
            return (l, l, l);
        }
        double q = l < 0.5 ? l * (1 + s) : l + s - (l * s);
        double p = (2 * l) - q;
        double hk = h / 360;
        return (Channel(p, q, hk + (1.0 / 3)), Channel(p, q, hk), Channel(p, q, hk - (1.0 / 3)));
    }
}

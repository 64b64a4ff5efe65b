using System;
using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Extract.TextLayout;

/// <summary>
/// A glyph mapped into the page's reading space: a display-oriented baseline
/// frame that describes the position and size of its glyph regardless of how
/// the text has been rotated.
/// </summary>
internal class LayoutGlyph
{
    private const double CoreAscent = 0.75; // rising to just above the top of the capitals
    private const double CoreDescent = 0.25; // falling to the bottom of the descenders

    private LayoutGlyph(TextGlyph glyph, int direction, int slant, double u0, double baseline, double top, double bottom)
    {
        Glyph = glyph;
        Direction = direction;
        Slant = slant;
        U0 = u0;
        Baseline = baseline;
        Top = top;
        Bottom = bottom;
    }

    public TextGlyph Glyph { get; }

    /// <summary>The direction of the glyph's baseline, 0 to 3, in 90-degree steps:
    /// left-to-right, top-to-bottom, right-to-left and bottom-to-top.</summary>
    public int Direction { get; }

    /// <summary>The angle by which the glyph is slanted away from <see cref="Direction"/>, in degrees.</summary>
    public int Slant { get; }

    /// <summary>
    /// The sort key: <see cref="Baseline"/> for a straight glyph, and for a slanted
    /// one the position of its origin across the direction it is placed in.
    /// </summary>
    public double SortKey
        => this is SlantedLayoutGlyph slanted ? slanted.Key : Baseline;

    /// <summary>The position of the glyph's origin along its baseline.</summary>
    public double U0 { get; }

    /// <summary>
    /// The advance is taken to run along the baseline, in the same units as U0.
    /// </summary>
    public double U1 => U0 + Glyph.Advance;

    /// <summary>The position of the glyph's baseline along the axis perpendicular to it.</summary>
    public double Baseline { get; }

    public double Top { get; }

    public double Bottom { get; }

    public double Height => Bottom - Top;

    /// <summary>The top of the glyph's core: the part of it that is neither a rising nor a falling accent.</summary>
    public double CoreTop => CoreExtent().Item1;

    /// <summary>The bottom of the glyph's core.</summary>
    public double CoreBottom => CoreExtent().Item2;

    public double Size => Glyph.FontSize;

    /// <summary>The middle of the glyph along its baseline.</summary>
    public double CenterU => (U0 + U1) / 2;

    /// <summary>
    /// Null text counts as whitespace too.
    /// </summary>
    public bool IsWhitespace => string.IsNullOrWhiteSpace(Glyph.Text);

    /// <summary>
    /// Maps each glyph onto a display-oriented baseline frame. A glyph is placed
    /// by its own baseline angle, corrected by the page rotation. A slanted glyph
    /// is kept with its own axes.
    /// </summary>
    public static List<LayoutGlyph> Map(IReadOnlyList<TextGlyph> glyphs, PdfRectangle box, int rotation)
    {
        List<LayoutGlyph> mapped = new(glyphs.Count);

        // Projects one corner of the glyph's box onto the across axis (nx, ny) and widens top and
        // bottom to hold it.
        void Extend(double cx, double cy, ref double top, ref double bottom, double nx, double ny)
        {
            (double x, double y) = ToDisplay(cx, cy, box, rotation);
            double v = (x * nx) + (y * ny);
            top = Math.Min(top, v);
            bottom = Math.Max(bottom, v);
        }

        foreach (TextGlyph glyph in glyphs)
        {
            double angle = glyph.Angle * Math.PI / 180;
            (double x, double y) = ToDisplay(glyph.X, glyph.Y, box, rotation);
            (double tx, double ty) = ToDisplay(glyph.X + Math.Cos(angle), glyph.Y + Math.Sin(angle), box, rotation);

            // The display's y axis points downwards, so it is negated to have the
            // degrees the way they are normally understood.
            double rotated = Math.Round(Math.Atan2(-(ty - y), tx - x) * 180 / Math.PI, 6);
            // C#'s % keeps the sign, so adding 4 and repeating brings the quarter turn into 0 to
            // 3: -90 degrees gives -1, then 3. Math.Round sends halves to even, so 45 degrees
            // falls to 0 and 135 to 2.
            int direction = ((int)Math.Round(rotated / 90.0) % 4 + 4) % 4;

            (double i, double j) = direction switch
            {
                0 => (1.0, 0.0),
                1 => (0.0, -1.0),
                2 => (-1.0, 0.0),
                _ => (0.0, 1.0),
            };

            // Taken from the unslanted axes, so it must stay before the slant step below replaces
            // i and j.
            double originHoriz = (x * -j) + (y * i);

            // The slant is what is left of the angle once the direction is taken off.
            double slant = Math.IEEERemainder(rotated - (direction * 90), 360);
            int slantDeg = 0;
            // Only more than 3 degrees counts as slanted; a NaN remainder leaves the glyph
            // straight.
            if (Math.Abs(slant) > LayoutGlyph.SlantThreshold && !double.IsNaN(slant))
            {
                // A remainder just over 3 rounds to 3, never to 0, so the slanted type is always
                // chosen below.
                slantDeg = (int)Math.Round(slant);
                // The whole angle, not just the slant, so the axes follow the baseline exactly.
                double slantRad = rotated * Math.PI / 180;

                // The baseline's axes are the ones it was placed with.
                i = Math.Cos(slantRad);
                // Negated like the angle above, because the display's y grows downwards.
                j = -Math.Sin(slantRad);
            }

            // The across axis is the baseline axis turned a quarter: for direction 0, (1, 0) gives
            // (0, 1), so the baseline is the display y and Top lies above Bottom.
            double ux = -j;
            double uy = i;

            // Positions along the baseline grow in its reading direction: for direction 2, u0 is
            // -x.
            double u0 = (x * i) + (y * j);
            double baseline = (x * ux) + (y * uy);

            // Seeded at the extremes so the first corner sets both ends.
            double top = double.MaxValue;
            double bottom = double.MinValue;
            PdfRectangle bounds = glyph.Bounds;
            // All four corners, since under rotation or slant any of them can be the outermost.
            Extend(bounds.Left, bounds.Bottom, ref top, ref bottom, ux, uy);
            Extend(bounds.Right, bounds.Bottom, ref top, ref bottom, ux, uy);
            Extend(bounds.Right, bounds.Top, ref top, ref bottom, ux, uy);
            Extend(bounds.Left, bounds.Top, ref top, ref bottom, ux, uy);

            // A slanted glyph keeps its origin's position across its unslanted
            // direction as its sort key.
            mapped.Add(slantDeg is 0
                ? new LayoutGlyph(glyph, direction, slantDeg, u0, baseline, top, bottom)
                : new SlantedLayoutGlyph(glyph, direction, slantDeg, u0, baseline, top, bottom, originHoriz));
        }

        return mapped;
    }

    /// <summary>The two ends of the glyph's core. The core reaches from just above the
    /// top of its capitals to the bottom of its descenders, measured from the
    /// baseline by the font size; everything above it is a rising accent, and
    /// everything below it a falling one.</summary>
    private (double Top, double Bottom) CoreExtent()
    {
        // The core is clipped to the glyph's own extent: baseline 100, size 10, Top 90 and Bottom
        // 104 give 92.5 to 102.5.
        double top = Math.Max(Top, Baseline - (CoreAscent * Size));
        double bottom = Math.Min(Bottom, Baseline + (CoreDescent * Size));

        // Where no core is left, the glyph's whole height is its core.
        if (!(top < bottom))
        {
            // A glyph wholly above it, Top 80 and Bottom 88 with that baseline and size, gets 92.5
            // over 88 and so keeps 80 to 88. The negated test also catches NaN.
            return (Top, Bottom);
        }

        return (top, bottom);
    }

    /// <summary>
    /// Turns a point of the raw PDF text space into the display-oriented one the
    /// whole layout works in, taking the page box and its rotation into account.
    /// </summary>
    private static (double X, double Y) ToDisplay(double x, double y, PdfRectangle box, int rotation)
        => rotation switch
        {
            90 => (y - box.Bottom, x - box.Left),
            180 => (box.Right - x, y - box.Bottom),
            270 => (box.Top - y, box.Right - x),
            _ => (x - box.Left, box.Top - y),
        };

    /// <summary>The number of degrees beyond which a glyph counts as slanted away from
    /// its direction.</summary>
    internal const double SlantThreshold = 3;

    /// <summary>A glyph slanted away from the direction it is placed in, carrying its
    /// own sort key.</summary>
    private sealed class SlantedLayoutGlyph : LayoutGlyph
    {
        public SlantedLayoutGlyph(
            TextGlyph glyph, int direction, int slant,
            double u0, double baseline, double top, double bottom, double key)
            : base(glyph, direction, slant, u0, baseline, top, bottom)
            => Key = key;

        /// <summary>
        /// The origin's position across the unslanted direction, returned by SortKey in place of
        /// Baseline.
        /// </summary>
        public double Key { get; }
    }
}

using Garrarix.Pdf.Graphics;
namespace Garrarix.Pdf.Layout.Letters;
/// <summary>A rectangular zone of a letter sheet.</summary>
/// <remarks>
/// The zone is given in points, measured from the top-left corner of the page;
/// <see cref="Rectangle" /> returns it in the bottom-up orientation of the page's
/// own coordinates, for which the zone keeps the height of the page it lies on.
/// </remarks>
public sealed record LetterZone {
    /// <summary>Initialises a new instance of the <see cref="LetterZone" /> type.</summary>
    /// <param name="name">A short name, used for the anchors.</param>
    /// <param name="left">The left-hand edge, in points, measured from the page's left edge.</param>
    /// <param name="top">The upper edge, in points, measured from the page's upper edge.</param>
    /// <param name="width">The width, in points.</param>
    /// <param name="height">The height, in points.</param>
    /// <param name="pageHeight">The height of the page the zone is given in.</param>
    /// <param name="source">Where the numbers come from.</param>
    /// <exception cref="ArgumentNullException">A parameter is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException">A parameter is empty.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A length is negative or not finite, or the zone reaches below the page.</exception>
    public LetterZone(string name, double left, double top, double width, double height, double pageHeight, string source) {
        // A blank or whitespace name is rejected, while Source below is only checked for null, so
        // an empty source passes.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(source);
        Name = name;
        // NonNegative runs in parameter order, so the first bad length is the one reported.
        Left = NonNegative(left, nameof(left));
        Top = NonNegative(top, nameof(top));
        Width = NonNegative(width, nameof(width));
        Height = NonNegative(height, nameof(height));
        PageHeight = NonNegative(pageHeight, nameof(pageHeight));
        // The allowance of a millionth of a point lets a zone that ends flush with the lower edge
        // pass when converted millimetres overshoot it by a rounding error. Only the vertical
        // extent can be checked, as the zone knows no page width.
        if (top + height > pageHeight + 1e-06) {
            throw new ArgumentOutOfRangeException(nameof(height), height,
                $"The zone '{name}' reaches below the sheet ({top + height:0.##} pt of {pageHeight:0.##} pt).");
        }
        Source = source;
    }

    /// <summary>Gets the name.</summary>
    public string Name { get; }

    /// <summary>Gets the left-hand edge, in points, measured from the page's left edge.</summary>
    public double Left { get; }

    /// <summary>Gets the upper edge, in points, measured from the page's upper edge.</summary>
    public double Top { get; }

    /// <summary>Gets the width, in points.</summary>
    public double Width { get; }

    /// <summary>Gets the height, in points.</summary>
    public double Height { get; }

    /// <summary>Gets the right-hand edge, in points, measured from the page's left edge.</summary>
    public double Right => Left + Width;

    /// <summary>Gets the lower edge, in points, measured from the page's upper edge.</summary>
    public double Bottom => Top + Height;

    /// <summary>Gets the height of the page the zone is given in.</summary>
    public double PageHeight { get; }

    /// <summary>Gets where the numbers come from.</summary>
    public string Source { get; }

    /// <summary>Gets the left-hand edge, in millimetres, from the top-left of the sheet.</summary>
    public double LeftMm => ToMm(Left);

    /// <summary>Gets the upper edge, in millimetres, from the top-left of the sheet.</summary>
    public double TopMm => ToMm(Top);

    /// <summary>Gets the width, in millimetres.</summary>
    public double WidthMm => ToMm(Width);

    /// <summary>Gets the height, in millimetres.</summary>
    public double HeightMm => ToMm(Height);

    /// <summary>Gets the rectangle in the page's bottom-up orientation.</summary>
    public PdfRectangle Rectangle => new(Left, PageHeight - Bottom, Right, PageHeight - Top);

    /// <summary>Converts a zone to its rectangle in the page's bottom-up orientation.</summary>
    public static implicit operator PdfRectangle(LetterZone zone) {
        ArgumentNullException.ThrowIfNull(zone);
        // With a page height of 800, a top of 100 and a height of 50, the rectangle runs from y
        // 650 up to y 700.
        return zone.Rectangle;
    }

    /// <summary>Initialises a new instance of the <see cref="LetterZone" /> type, in millimetres.</summary>
    /// <param name="name">A short name, used for the anchors.</param>
    /// <param name="left">The left-hand edge, in millimetres, measured from the page's left edge.</param>
    /// <param name="top">The upper edge, in millimetres, measured from the page's upper edge.</param>
    /// <param name="width">The width, in millimetres.</param>
    /// <param name="height">The height, in millimetres.</param>
    /// <param name="page">The page the zone is given on.</param>
    /// <param name="source">Where the numbers come from.</param>
    public static LetterZone FromMillimetres(string name, double left, double top, double width, double height,
            PageSize page, string source) {
        // Each length is converted before the constructor runs, so its range and lower-edge checks
        // apply to the converted values.
        return new(name, Units.Mm(left), Units.Mm(top), Units.Mm(width), Units.Mm(height), page.Height, source);
    }

    /// <summary>Returns the rectangle in the page's bottom-up orientation.</summary>
    /// <returns>The rectangle in the page's bottom-up orientation.</returns>
    public PdfRectangle ToPdfRectangle() {
        return Rectangle;
    }

    /// <summary>Gets a value indicating whether this zone contains <paramref name="other" />.</summary>
    /// <param name="other">Another zone of the same sheet.</param>
    /// <param name="tolerance">How far outside it may still count, in points -- a rounding allowance, not a license to draw outside.</param>
    /// <returns><see langword="true" /> if this zone contains <paramref name="other" />; otherwise, <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="other" /> is <see langword="null" />.</exception>
    public bool Contains(LetterZone other, double tolerance = 0) {
        ArgumentNullException.ThrowIfNull(other);
        // The comparisons are inclusive, so a zone that shares an edge with this one, or equals
        // it, counts as contained. A negative tolerance demands a margin instead, and a NaN
        // tolerance makes the result false.
        return other.Left >= Left - tolerance && other.Top >= Top - tolerance
            && other.Right <= Right + tolerance && other.Bottom <= Bottom + tolerance;
    }

    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString() {
        // The invariant culture keeps the decimal separator a dot whatever the thread's culture.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Name}: {LeftMm:0.##} mm from the left, {TopMm:0.##} mm from the top, {WidthMm:0.##} × {HeightMm:0.##} mm");
    }

    internal static double ToMm(double points) {
        // The divisor is 72 / 25.4, the points in a millimetre. Rounding to six places drops
        // binary noise, so 28.34645669291339 pt gives exactly 10 mm.
        return Math.Round(points / Units.PointsPerMillimetre, 6);
    }

    private static double NonNegative(double value, string name) {
        // IsFinite comes first because NaN < 0 is false, so a NaN would pass the comparison alone.
        if (!double.IsFinite(value) || value < 0) {
            throw new ArgumentOutOfRangeException(name, value, "A zone length must be a finite number of points, zero or more.");
        }
        return value;
    }
}

namespace Garrarix.Pdf.Layout;

/// <summary>A page size, in points: 1/72 of an inch.</summary>
public readonly record struct PageSize
{
    /// <summary>Creates a size from its width and height, in points.</summary>
    public PageSize(double width, double height)
    {
        // Every constructed size passes the check; default(PageSize) does not run this constructor
        // and has both sides 0.
        Width = Check(width, nameof(width));
        Height = Check(height, nameof(height));
    }

    /// <summary>The width, in points.</summary>
    public double Width { get; }

    /// <summary>The height, in points.</summary>
    public double Height { get; }

    /// <summary>Whether the page is wider than it is high.</summary>
    public bool IsLandscape => Width > Height;

    /// <summary>This size, as a landscape page.</summary>
    public PageSize Landscape() => Width >= Height ? this : new PageSize(Height, Width);

    /// <summary>This size, as a portrait page.</summary>
    public PageSize Portrait() => Height >= Width ? this : new PageSize(Height, Width);

    /// <summary>
    /// A positive, finite side of at most 14 400 points – 200 inches,
    /// the largest media box the PDF specification allows.
    /// </summary>
    private static double Check(double value, string name)
    {
        // NaN and infinities fail IsFinite; 0 and negatives are refused, while exactly 14 400 is
        // accepted.
        if (!double.IsFinite(value) || value is <= 0 or > 14400)
        {
            throw new ArgumentOutOfRangeException(
                name, value, "A page side must be more than 0 and at most 14 400 pt (200 inches).");
        }

        return value;
    }
}

namespace Garrarix.Pdf.Fonts.TrueType;

/// <summary>A point on a glyph outline, in font design units.</summary>
internal record struct GlyphPoint(double X, double Y, bool OnCurve);

/// <summary>A glyph described by its own contours.</summary>
internal sealed class SimpleGlyph
{
    public SimpleGlyph(int[] contourEnds, GlyphPoint[] points, byte[] instructions)
    {
        // Ends of [3, 7] describe two contours, points 0 to 3 and points 4 to 7.
        ContourEnds = contourEnds;
        Points = points;
        Instructions = instructions;
    }

    /// <summary>The index of the last point of each contour.</summary>
    public int[] ContourEnds { get; }

    /// <summary>All the points of the glyph, in the order the font stores them.</summary>
    public GlyphPoint[] Points { get; }

    /// <summary>The glyph's own hinting program; empty when it has none.</summary>
    public byte[] Instructions { get; }
}

/// <summary>
/// One component of a composite glyph: a reference to another glyph, moved, scaled and rotated into place.
/// </summary>
internal record struct GlyphComponent(
    int Flags,
    int GlyphId,
    int Arg1,
    int Arg2,
    double Xx,
    double Xy,
    double Yx,
    double Yy)
{
    /// <summary>
    /// These are the bit values of the TrueType composite glyph flags as they appear in Flags.
    /// </summary>
    public const int ArgsAreWords = 0x0001;
    public const int ArgsAreXY = 0x0002;
    public const int RoundXYToGrid = 0x0004;
    /// <summary>
    /// This sets one uniform scale; HaveXYScale gives separate X and Y scales, and HaveTwoByTwo a
    /// full 2×2 matrix.
    /// </summary>
    public const int HaveScale = 0x0008;
    public const int MoreComponents = 0x0020;
    public const int HaveXYScale = 0x0040;
    public const int HaveTwoByTwo = 0x0080;
    public const int HaveInstructions = 0x0100;
    public const int UseMyMetrics = 0x0200;
    /// <summary>
    /// The component offset is passed through the component's transform.
    /// </summary>
    public const int ScaledComponentOffset = 0x0800;

    /// <summary>
    /// When this is unset, the two arguments are point numbers to match rather than an offset.
    /// </summary>
    public readonly bool IsXY => (Flags & ArgsAreXY) != 0;
}

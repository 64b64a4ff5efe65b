namespace Garrarix.Pdf.Graphics;

/// <summary>Draw strokes with a brush, at a chosen width and with chosen caps, joins and dashes.</summary>
public sealed class PdfPen
{
    private readonly double[]? _dash;

    public PdfPen(PdfBrush brush, double width = 1)
    {
        ArgumentNullException.ThrowIfNull(brush);
        Brush = brush;
        // Zero width is accepted; NaN is caught only by IsFinite, as width < 0 is false for it.
        if (width < 0 || !double.IsFinite(width))
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                width, "The line width must not be negative.");
        }

        Width = width;
    }

    /// <summary>Gets the brush.</summary>
    public PdfBrush Brush { get; }
    /// <summary>Gets the width.</summary>
    public double Width { get; }
    /// <summary>Gets the line Cap.</summary>
    public PdfLineCap LineCap { get; init; }
    /// <summary>Gets the line Join.</summary>
    public PdfLineJoin LineJoin { get; init; }

    /// <summary>Gets the miter Limit.</summary>
    public double MiterLimit
    {
        get;
        init => field = value >= 1 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(MiterLimit),
                value, "The miter limit must be at least 1.");
    } = 10.0;

    /// <summary>Gets the dash Style.</summary>
    public PdfDashStyle DashStyle { get; init; }

    /// <summary>
    /// Gets the explicit dash lengths; they override <see cref="DashStyle"/> when present.
    /// </summary>
    public IReadOnlyList<double>? DashPattern
    {
        get => _dash;
        init
        {
            if (value != null)
            {
                // An empty list is accepted, and the Count check is there because All is true on
                // an empty list. Null leaves DashStyle in charge.
                if (value.Any(v => v < 0 || !double.IsFinite(v)) ||
                    (value.Count > 0 && value.All(v => v == 0)))
                {
                    throw new ArgumentException(
                        "Dash lengths must be finite, not negative and not all zero.", nameof(value));
                }
            }
            // Copied, so later changes to the caller's list don't reach the pen.
            _dash = value?.ToArray();
        }
    }

    /// <summary>
    /// Gets the dash Phase the dash pattern starts through.
    /// </summary>
    public double DashPhase
    {
        get;
        init => field = PdfValues.Finite(value, nameof(DashPhase));
    }

    /// <summary>Gets the pen Alignment.</summary>
    public PdfPenAlignment Alignment { get; init; }

    /// <summary>Gets the start Marker.</summary>
    public PdfLineMarker? StartMarker { get; init; }

    /// <summary>Gets the end Marker.</summary>
    public PdfLineMarker? EndMarker { get; init; }

    /// <summary>
    /// The dash pattern actually applied.
    /// </summary>
    /// <returns>The returned <see cref="double" /> array.</returns>
    public double[] GetEffectiveDashPattern()
    {
        if (_dash != null)
        {
            // A copy, so the caller can't alter the stored pattern.
            return _dash.ToArray();
        }

        // A zero-width pen still gets dashes sized as if the width were 1, rather than an all-zero
        // pattern.
        double unit = Width > 0 ? Width : 1;
        // Round and square caps give a zero-length dash a dot one width long, and they take half a
        // width of gap at each end. With width 2 and round caps, the pattern 0, 4 shows 2 painted
        // and 2 clear, as butt caps do with 2, 2.
        double dot = LineCap == PdfLineCap.Butt ? unit : 0;
        double gap = LineCap == PdfLineCap.Butt ? unit : 2 * unit;

        return DashStyle switch
        {
            PdfDashStyle.Dashed => [3 * unit, 2 * unit],
            PdfDashStyle.Dotted => [dot, gap],
            PdfDashStyle.DashDot => [3 * unit, 2 * unit, dot, gap],
            PdfDashStyle.DashDotDot => [3 * unit, 2 * unit, dot, gap, dot, gap],
            _ => []
        };
    }
}

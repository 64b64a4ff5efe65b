namespace Garrarix.Pdf.Graphics;

/// <summary>Draws a colour spread along a line, constant across it.</summary>
public sealed class PdfLinearGradientBrush : PdfGradientBrush
{
    /// <summary>Creates a brush from the start and end of its line and its colour stops.</summary>
    public PdfLinearGradientBrush(double x0, double y0, double x1, double y1, IReadOnlyList<PdfColorStop> stops)
        : base(stops)
    {
        X0 = PdfValues.Finite(x0, nameof(x0));
        Y0 = PdfValues.Finite(y0, nameof(y0));
        X1 = PdfValues.Finite(x1, nameof(x1));
        Y1 = PdfValues.Finite(y1, nameof(y1));
        if (X0 == X1 && Y0 == Y1)
        {
            throw new ArgumentException("The start and end of a linear gradient must differ.");
        }
    }

    /// <summary>Horizontal start of the line.</summary>
    public double X0 { get; }

    /// <summary>Vertical start of the line.</summary>
    public double Y0 { get; }

    /// <summary>Horizontal end of the line.</summary>
    public double X1 { get; }

    /// <summary>Vertical end of the line.</summary>
    public double Y1 { get; }

    /// <summary>
    /// A gradient across the bounding box at <paramref name="degrees"/> anticlockwise from the x
    /// axis, through the box's centre and long enough that its ends touch the far corners.
    /// </summary>
    public static PdfLinearGradientBrush AtAngle(double degrees, params PdfColorStop[] stops)
    {
        var (sin, cos) = PdfMatrix.SinCos(PdfValues.Finite(degrees, nameof(degrees)));
        var half = (Math.Abs(cos) + Math.Abs(sin)) / 2;
        return new PdfLinearGradientBrush(0.5 - cos * half, 0.5 - sin * half, 0.5 + cos * half, 0.5 + sin * half, stops)
        {
            Units = PdfGradientUnits.BoundingBox,
        };
    }

    private protected override PdfShading CreateShading(PdfColorSpace space, PdfFunction function, bool opacity)
        => new PdfAxialShading(space, X0, Y0, X1, Y1, function) { ExtendStart = true, ExtendEnd = true };

    private protected override bool TryParameterRange(ReadOnlySpan<PdfPoint> corners, out double start, out double end)
    {
        var dx = X1 - X0;
        var dy = Y1 - Y0;
        var length = dx * dx + dy * dy;
        start = double.PositiveInfinity;
        end = double.NegativeInfinity;
        foreach (var point in corners)
        {
            var t = ((point.X - X0) * dx + (point.Y - Y0) * dy) / length;
            start = Math.Min(start, t);
            end = Math.Max(end, t);
        }
        return double.IsFinite(start) && double.IsFinite(end);
    }

    private protected override PdfShading CreateSpreadShading(PdfColorSpace space, PdfFunction function, double start, double end)
    {
        var dx = X1 - X0;
        var dy = Y1 - Y0;
        return new PdfAxialShading(space, X0 + start * dx, Y0 + start * dy, X0 + end * dx, Y0 + end * dy, function)
        {
            ExtendStart = AtRepetitionLimit(start, end),
            ExtendEnd = AtRepetitionLimit(start, end),
        };
    }
}

using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Graphics;

/// <summary>Draws a colour spread along a line, from its start point to its end point.</summary>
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
        // A line of no length gives the gradient no direction.
        if (X0 == X1 && Y0 == Y1)
            throw new ArgumentException("The start and end points of a linear gradient must differ.", nameof(x1));
    }

    /// <summary>Horizontal start.</summary>
    public double X0 { get; }

    /// <summary>Vertical start.</summary>
    public double Y0 { get; }

    /// <summary>Horizontal end.</summary>
    public double X1 { get; }

    /// <summary>Vertical end.</summary>
    public double Y1 { get; }

    /// <summary>
    /// A gradient across the shape in bounding-box units, at <paramref name="degrees"/> counter-clockwise from east,
    /// through the centre of the box and just long enough that its ends touch the box's farthest corners.
    /// </summary>
    public static PdfLinearGradientBrush AtAngle(double degrees, params PdfColorStop[] stops)
    {
        var (sine, cosine) = Math.SinCos(PdfValues.Finite(degrees, nameof(degrees)) * Math.PI / 180);
        // The line through the centre reaches the corners when it is |cos| + |sin| long, the diagonal at 45 degrees.
        var half = (Math.Abs(cosine) + Math.Abs(sine)) / 2;
        return new PdfLinearGradientBrush(0.5 - cosine * half, 0.5 - sine * half, 0.5 + cosine * half, 0.5 + sine * half, stops)
        {
            Units = PdfGradientUnits.BoundingBox,
        };
    }

    /// <summary>
    /// Both ends are extended so the area before the start and beyond the end keeps the end colours.
    /// </summary>
    private protected override PdfShading CreateShading(PdfColorSpace space, PdfFunction function, bool opacity)
        => new PdfAxialShading(space, X0, Y0, X1, Y1, function)
        {
            ExtendStart = true,
            ExtendEnd = true,
        };

    private protected override bool TryParameterRange(ReadOnlySpan<PdfPoint> corners, out double start, out double end)
    {
        var dx = X1 - X0;
        var dy = Y1 - Y0;
        var length = (dx * dx) + (dy * dy);
        start = 0;
        end = 1;
        if (!(length > 0))
        {
            return false;
        }

        // Each corner projects onto the line; the range runs from the lowest projection to the highest, rounded out to
        // whole repetitions so the cycles line up with the stops.
        start = double.PositiveInfinity;
        end = double.NegativeInfinity;
        foreach (var point in corners)
        {
            var t = (((point.X - X0) * dx) + ((point.Y - Y0) * dy)) / length;
            start = Math.Min(start, t);
            end = Math.Max(end, t);
        }

        start = Math.Floor(start);
        end = Math.Max(Math.Ceiling(end), start + 1);
        return double.IsFinite(start) && double.IsFinite(end);
    }

    private protected override PdfShading CreateSpreadShading(PdfColorSpace space, PdfFunction function, double start, double end)
    {
        var dx = X1 - X0;
        var dy = Y1 - Y0;
        return new PdfAxialShading(space, X0 + (start * dx), Y0 + (start * dy), X0 + (end * dx), Y0 + (end * dy), function)
        {
            ExtendStart = AtRepetitionLimit(start, end),
            ExtendEnd = AtRepetitionLimit(start, end),
        };
    }
}

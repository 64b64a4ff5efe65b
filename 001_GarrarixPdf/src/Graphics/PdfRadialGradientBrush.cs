using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Graphics;

/// <summary>Draws a colour spread between two circles — centre and focus may differ.</summary>
public sealed class PdfRadialGradientBrush : PdfGradientBrush
{
    readonly double focusX;
    readonly double focusY;
    readonly double focusRadius;

    /// <summary>Creates a brush from its centre, radius and colour stops.</summary>
    public PdfRadialGradientBrush(double centerX, double centerY, double radius, IReadOnlyList<PdfColorStop> stops)
        : base(stops)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(radius);
        var cx = PdfValues.Finite(centerX, nameof(centerX));
        var cy = PdfValues.Finite(centerY, nameof(centerY));
        var r = PdfValues.Finite(radius, nameof(radius));

        CenterX = cx;
        CenterY = cy;
        Radius = r;

        // The focus defaults to the centre, and FocusRadius defaults to 0, so the gradient spreads
        // out from a single point.
        FocusX = CenterX;
        FocusY = CenterY;
    }

    /// <summary>Horizontal centre.</summary>
    public double CenterX { get; }

    /// <summary>Vertical centre.</summary>
    public double CenterY { get; }

    /// <summary>Final circle radius.</summary>
    public double Radius { get; }

    /// <summary>Horizontal centre of the inner circle (focus).</summary>
    public double FocusX { get => focusX; init => focusX = PdfValues.Finite(value, nameof(FocusX)); }

    /// <summary>Vertical centre of the inner circle.</summary>
    public double FocusY { get => focusY; init => focusY = PdfValues.Finite(value, nameof(FocusY)); }

    /// <summary>Radius of the inner circle.</summary>
    public double FocusRadius
    {
        get => focusRadius;
        init => focusRadius = value >= 0 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(FocusRadius), value, "The focus radius must not be negative.");
    }

    /// <summary>Radial gradient centred in the shape with radius 0.5 in bounding-box units.</summary>
    public static PdfRadialGradientBrush Centered(params PdfColorStop[] stops) => new(0.5, 0.5, 0.5, stops) { Units = PdfGradientUnits.BoundingBox };

    /// <summary>
    /// Both ends are extended so the area inside the focus circle and beyond the outer circle keeps
    /// the end colours.
    /// </summary>
    private protected override PdfShading CreateShading(PdfColorSpace space, PdfFunction function, bool opacity)
        => new PdfRadialShading(space, FocusX, FocusY, FocusRadius, CenterX, CenterY, Radius, function)
        {
            ExtendStart = true,
            ExtendEnd = true,
        };

    private protected override bool TryParameterRange(ReadOnlySpan<PdfPoint> corners, out double start, out double end)
    {
        var extent = Radius - FocusRadius;
        start = 0;
        end = 1;
        // A zero, negative or NaN extent means the circles do not grow outward; the caller gets
        // false with the default range 0 to 1.
        if (!(extent > 0))
        {
            return false;
        }
        var dx = CenterX - FocusX;
        var dy = CenterY - FocusY;
        // Start is where the moving circle's radius shrinks to zero; for FocusRadius 1 and Radius
        // 3, extent is 2 and start is −0.5.
        start = FocusRadius > 0 ? -FocusRadius / extent : 0;
        end = double.NegativeInfinity;
        foreach (var point in corners)
        {
            end = Math.Max(end, Parameter(point.X - FocusX, point.Y - FocusY, dx, dy, extent, start));
        }
        // End is rounded up to a whole number and kept at least one past start, so the range
        // always spans at least one cycle.
        end = Math.Max(Math.Ceiling(end), start + 1);
        return double.IsFinite(end);
    }

    private protected override PdfShading CreateSpreadShading(PdfColorSpace space, PdfFunction function, double start, double end)
    {
        var dx = CenterX - FocusX;
        var dy = CenterY - FocusY;
        var dr = Radius - FocusRadius;
        // Clamped at zero because start times dr can land slightly below −FocusRadius through
        // rounding.
        var innerRadius = Math.Max(0, FocusRadius + (start * dr));
        return new PdfRadialShading(
            space,
            FocusX + (start * dx),
            FocusY + (start * dy),
            innerRadius,
            FocusX + (end * dx),
            FocusY + (end * dy),
            FocusRadius + (end * dr),
            function)
        {
            ExtendEnd = AtRepetitionLimit(start, end),
        };
    }

    /// <summary>Largest parameter where the point (qx, qy) lies on the moving circle.</summary>
    double Parameter(double qx, double qy, double dx, double dy, double dr, double minimum)
    {
        // Quadratic in t for |q − t·d|² = (r₀ + t·dr)², where q is relative to the focus and the
        // moving circle has centre focus + t·d and radius FocusRadius + t·dr.
        var a = (dx * dx) + (dy * dy) - (dr * dr);
        var b = -2 * ((qx * dx) + (qy * dy) + (FocusRadius * dr));
        var c = (qx * qx) + (qy * qy) - (FocusRadius * FocusRadius);
        // When a is near zero the equation becomes linear, b·t + c = 0; if b is also zero, no t
        // qualifies and the minimum is returned.
        if (Math.Abs(a) < 1e-12)
        {
            return b == 0 ? minimum : Math.Max(minimum, -c / b);
        }
        var discriminant = (b * b) - (4 * a * c);
        // A negative discriminant means no circle of the family passes through the point, so the
        // point adds nothing beyond the minimum.
        if (discriminant < 0)
        {
            return minimum;
        }
        var root = Math.Sqrt(discriminant);
        return Math.Max(minimum, Math.Max((-b + root) / (2 * a), (-b - root) / (2 * a)));
    }
}

/// <summary>Draws a colour sweep around a point. PDF has no conic shading, so the sweep is polygonised into two-degree slices.</summary>
public sealed class PdfConicGradientBrush : PdfGradientBrush
{
    /// <summary>Number of slices in one full turn (2 degrees per slice).</summary>
    internal const int Slices = 180;

    readonly double startAngle;

    /// <summary>Creates a brush from its centre and colour stops.</summary>
    public PdfConicGradientBrush(double centerX, double centerY, IReadOnlyList<PdfColorStop> stops)
        : base(stops)
    {
        var cx = PdfValues.Finite(centerX, nameof(centerX));
        var cy = PdfValues.Finite(centerY, nameof(centerY));

        CenterX = cx;
        CenterY = cy;
    }

    /// <summary>Horizontal centre.</summary>
    public double CenterX { get; }

    /// <summary>Vertical centre.</summary>
    public double CenterY { get; }

    /// <summary>Angle in radians measured counter-clockwise from east at which the sweep begins.</summary>
    public double StartAngle { get => startAngle; init => startAngle = PdfValues.Finite(value, nameof(StartAngle)); }

    /// <summary>Conic gradient centred in the shape, starting at 0 radians.</summary>
    public static PdfConicGradientBrush Centered(params PdfColorStop[] stops) => new(0.5, 0.5, stops) { Units = PdfGradientUnits.BoundingBox };

    internal override PdfMatrix ShadingMatrix(PdfRectangle geometry, PdfRectangle coverage)
    {
        // Radius covering the farthest corner of the pattern, so the sweep fills the whole area.
        var units = UnitsMatrix(geometry);
        // The radius never drops below 1, and it stays 1 when the units matrix cannot be inverted.
        var radius = 1d;
        if (units.TryInvert(out var inverse))
        {
            ReadOnlySpan<PdfPoint> corners =
            [
                new(coverage.Left, coverage.Bottom),
                new(coverage.Right, coverage.Bottom),
                new(coverage.Right, coverage.Top),
                new(coverage.Left, coverage.Top),
            ];
            var centre = new PdfPoint(CenterX, CenterY);
            foreach (var corner in corners)
            {
                var local = inverse.Transform(corner);
                radius = Math.Max(radius, PdfPoint.Distance(local, centre));
            }
        }
        // The slices form a polygon inside the unit circle; a two-degree chord sits at cos 1° ≈
        // 0.99985 of the radius, and the 1% margin keeps corners between vertices covered.
        radius *= 1.01;
        return PdfMatrix.Rotation(StartAngle)
            * new PdfMatrix(radius, 0, 0, radius, CenterX, CenterY)
            * units;
    }

    private protected override PdfShading CreateShading(PdfColorSpace space, PdfFunction function, bool opacity)
    {
        var stops = SpreadStops(opacity ? OpacityStops() : ColorStops(), space);

        // Every stop that falls between slices is included so the colour transitions are exact, not interpolated across a slice.
        var parameters = new SortedSet<double>();
        for (var index = 0; index <= Slices; index++)
        {
            // 181 evenly spaced parameters from 0 to 1 inclusive give 180 slices; the set drops
            // stop offsets that repeat one of them.
            parameters.Add(index / (double)Slices);
        }
        foreach (var stop in stops)
        {
            parameters.Add(stop.Offset);
        }
        var all = new double[parameters.Count];
        parameters.CopyTo(all);

        // Each slice is a triangle from the centre to the unit circle; the centre takes the colour midway along the slice.
        var vertices = new List<PdfMeshVertex>(all.Length * 3);
        for (var index = 0; index + 1 < all.Length; index++)
        {
            var first = all[index];
            var second = all[index + 1];
            // Offsets that nearly coincide would give zero-width triangles, so those gaps are
            // skipped.
            if (second - first < 1e-12)
            {
                continue;
            }

            var (sineFirst, cosineFirst) = Math.SinCos(first * 2 * Math.PI);
            var (sineSecond, cosineSecond) = Math.SinCos(second * 2 * Math.PI);
            vertices.Add(new PdfMeshVertex(0, 0, ColorAt(stops, space, (first + second) / 2, true)));
            vertices.Add(new PdfMeshVertex(cosineFirst, sineFirst, ColorAt(stops, space, first, true)));
            vertices.Add(new PdfMeshVertex(cosineSecond, sineSecond, ColorAt(stops, space, second, false)));
        }
        return new PdfFreeFormShading(space, vertices);
    }

    /// <summary>Applies the declared spread: extra cycles either side of the outermost stops when it is not pad.</summary>
    private PdfGradientStop[] SpreadStops(PdfGradientStop[] stops, PdfColorSpace space)
    {
        // Stops must not be empty; indexing the first and last entries throws otherwise.
        var first = stops[0].Offset;
        var last = stops[^1].Offset;
        var span = last - first;
        // Pad, a near-zero stop range, or stops that already span 0 to 1 need no repetition.
        if (Spread == PdfGradientSpread.Pad || span <= 1e-9 || (first <= 0 && last >= 1))
        {
            return stops;
        }
        var cycles = new List<PdfGradientStop>();
        // With stops at 0.25 and 0.5, the span is 0.25 and cycles run from −1 to 3, covering
        // offsets 0 to 1.25.
        var lower = (int)Math.Floor((0 - first) / span);
        var upper = (int)Math.Ceiling((1 - first) / span);
        // The count check stops adding cycles near 4096 stops when the span is tiny; it is tested
        // per cycle, so the last cycle may go past it.
        for (var cycle = lower; cycle <= upper && cycles.Count < 4096; cycle++)
        {
            // Under Reflect, odd cycles run the stops backwards, mirrored within the cycle.
            var reflect = Spread == PdfGradientSpread.Reflect && (cycle & 1) != 0;
            for (var index = 0; index < stops.Length; index++)
            {
                var stop = reflect ? stops[^(index + 1)] : stops[index];
                var offset = first + (cycle * span) + (reflect ? last - stop.Offset : stop.Offset - first);
                cycles.Add(stop with { Offset = offset });
            }
        }
        // Only stops strictly inside 0 to 1 are kept; colours are sampled exactly at 0 and 1 so
        // the sweep starts and ends on the repeated stops.
        var spread = new List<PdfGradientStop> { new(0, ColorAt(cycles.ToArray(), space, 0, true)) };
        spread.AddRange(cycles.Where(static stop => stop.Offset > 0 && stop.Offset < 1));
        spread.Add(new PdfGradientStop(1, ColorAt(cycles.ToArray(), space, 1, true)));
        return [.. spread];
    }
}

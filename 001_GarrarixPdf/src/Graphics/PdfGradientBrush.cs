namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A brush whose colour changes continuously along a geometry of its own, built on a PDF shading.
/// Stops that are not fully opaque are painted through a soft mask made from the same gradient.
/// </summary>
public abstract class PdfGradientBrush : PdfBrush
{
    /// <summary>The most repetitions of the stops a repeating or reflecting gradient is unrolled to.</summary>
    private protected const int MaxRepetitions = 256;

    private readonly PdfColorStop[] _stops;

    private protected PdfGradientBrush(IReadOnlyList<PdfColorStop> stops)
    {
        ArgumentNullException.ThrowIfNull(stops);
        if (stops.Count == 0)
        {
            throw new ArgumentException("A gradient needs at least one stop.", nameof(stops));
        }
        var previous = double.NegativeInfinity;
        foreach (var stop in stops)
        {
            stop.Color.RequireSpace(nameof(stops));
            if (!(stop.Offset >= previous) || stop.Offset is < 0 or > 1)
            {
                throw new ArgumentException("Stop offsets must not decrease and must lie between 0 and 1.", nameof(stops));
            }
            if (stop.Opacity is not (>= 0 and <= 1))
            {
                throw new ArgumentException("Stop opacities must lie between 0 and 1.", nameof(stops));
            }
            previous = stop.Offset;
        }
        _stops = [.. stops];
    }

    /// <summary>The colour stops, in order of offset.</summary>
    public IReadOnlyList<PdfColorStop> Stops => _stops;

    /// <summary>The space the geometry of the gradient is given in; user space by default.</summary>
    public PdfGradientUnits Units { get; init; }

    /// <summary>What is painted beyond the first and last stop; the end colours by default.</summary>
    public PdfGradientSpread Spread { get; init; }

    /// <summary>Whether any stop is less than fully opaque, so a soft mask is needed.</summary>
    public bool HasStopOpacity => _stops.Any(static stop => stop.Opacity < 1);

    /// <summary>
    /// The matrix from the gradient's own space to the user space of the painted shape, for the
    /// shape's bounds <paramref name="geometry"/> and the area <paramref name="coverage"/> that
    /// has to be painted.
    /// </summary>
    internal virtual PdfMatrix ShadingMatrix(PdfRectangle geometry, PdfRectangle coverage) => UnitsMatrix(geometry);

    /// <summary>The matrix <see cref="Units"/> gives: the identity, or the unit square onto the bounds.</summary>
    private protected PdfMatrix UnitsMatrix(PdfRectangle geometry) => Units == PdfGradientUnits.BoundingBox
        ? new PdfMatrix(geometry.Width, 0, 0, geometry.Height, geometry.Left, geometry.Bottom)
        : PdfMatrix.Identity;

    /// <summary>
    /// The shading of the gradient in its own space, painted under <paramref name="matrix"/> over
    /// <paramref name="coverage"/>: its colours, or with <paramref name="luminosity"/> the
    /// opacities of its stops as grey levels for a soft mask.
    /// </summary>
    internal PdfShading ShadingFor(PdfMatrix matrix, PdfRectangle coverage, bool luminosity)
    {
        var stops = luminosity ? OpacityStops() : ColorStops();
        var space = stops[0].Color.ColorSpace!;
        if (Spread != PdfGradientSpread.Pad && matrix.TryInvert(out var inverse))
        {
            ReadOnlySpan<PdfPoint> corners =
            [
                inverse.Transform(new PdfPoint(coverage.Left, coverage.Bottom)),
                inverse.Transform(new PdfPoint(coverage.Right, coverage.Bottom)),
                inverse.Transform(new PdfPoint(coverage.Right, coverage.Top)),
                inverse.Transform(new PdfPoint(coverage.Left, coverage.Top)),
            ];
            if (TryParameterRange(corners, out var start, out var end))
            {
                start = Math.Floor(start);
                end = Math.Min(Math.Ceiling(end), start + MaxRepetitions);
                if (end > start)
                {
                    return CreateSpreadShading(space, Function(Unroll(stops, start, end)), start, end);
                }
            }
        }
        return CreateShading(space, Function(stops), luminosity);
    }

    /// <summary>The shading of the gradient with its stops once over the parameter range 0 to 1.</summary>
    private protected abstract PdfShading CreateShading(PdfColorSpace space, PdfFunction function, bool opacity);

    /// <summary>
    /// The range of the gradient's parameter over the corners of the painted area, in the
    /// gradient's own space; <see langword="false"/> where it has none.
    /// </summary>
    private protected virtual bool TryParameterRange(ReadOnlySpan<PdfPoint> corners, out double start, out double end)
    {
        start = 0;
        end = 1;
        return false;
    }

    /// <summary>The shading over the parameter range <paramref name="start"/> to <paramref name="end"/>, the function running over that range.</summary>
    private protected virtual PdfShading CreateSpreadShading(PdfColorSpace space, PdfFunction function, double start, double end) =>
        CreateShading(space, function, false);

    /// <summary>Whether the range was cut at the most repetitions, so its last colour has to go on.</summary>
    private protected static bool AtRepetitionLimit(double start, double end) => end - start >= MaxRepetitions;

    /// <summary>The stops as plain colours.</summary>
    private protected PdfGradientStop[] ColorStops() =>
        [.. _stops.Select(static stop => new PdfGradientStop(stop.Offset, stop.Color))];

    /// <summary>The stops' opacities as grey levels.</summary>
    private protected PdfGradientStop[] OpacityStops() =>
        [.. _stops.Select(static stop => new PdfGradientStop(stop.Offset, DeviceGray.Of(stop.Opacity)))];

    /// <summary>
    /// The colour at <paramref name="offset"/>, interpolated between its neighbouring stops; where
    /// stops share the offset, the first of them with <paramref name="fromLeft"/>, else the last.
    /// </summary>
    private protected static PdfColor ColorAt(PdfGradientStop[] stops, PdfColorSpace space, double offset, bool fromLeft)
    {
        if (offset < stops[0].Offset || (fromLeft && offset == stops[0].Offset))
        {
            return stops[0].Color;
        }
        for (var i = 0; i < stops.Length; i++)
        {
            if (stops[i].Offset == offset && fromLeft)
            {
                return stops[i].Color;
            }
            if (stops[i].Offset > offset)
            {
                var before = stops[i - 1];
                var after = stops[i];
                var t = (offset - before.Offset) / (after.Offset - before.Offset);
                Span<double> a = stackalloc double[before.Color.ComponentCount];
                Span<double> b = stackalloc double[after.Color.ComponentCount];
                before.Color.CopyTo(a);
                after.Color.CopyTo(b);
                for (var k = 0; k < a.Length && k < b.Length; k++)
                {
                    a[k] += (b[k] - a[k]) * t;
                }
                return space.Color(a);
            }
        }
        return stops[^1].Color;
    }

    /// <summary>A function over the stops; a single stop, or stops at one offset, paint the last colour flat.</summary>
    private static PdfFunction Function(PdfGradientStop[] stops)
    {
        if (stops.Length < 2 || stops[^1].Offset - stops[0].Offset <= 0)
        {
            stops = [new PdfGradientStop(0, stops[^1].Color), new PdfGradientStop(1, stops[^1].Color)];
        }
        return PdfAxialShading.GradientFunction(stops, out _);
    }

    /// <summary>The stops repeated, or reflected, over the cycles <paramref name="start"/> to <paramref name="end"/>, rescaled onto 0 to 1.</summary>
    private PdfGradientStop[] Unroll(PdfGradientStop[] stops, double start, double end)
    {
        var span = end - start;
        var result = new List<PdfGradientStop>();
        for (var cycle = (int)start; cycle < (int)end; cycle++)
        {
            var reflect = Spread == PdfGradientSpread.Reflect && (cycle & 1) != 0;
            // Each cycle starts with the colour at its own start, so every cycle is complete even
            // where the stops leave a gap at either end.
            var first = reflect ? ColorAt(stops, stops[0].Color.ColorSpace!, 1, false) : ColorAt(stops, stops[0].Color.ColorSpace!, 0, true);
            result.Add(new PdfGradientStop((cycle - start) / span, first));
            for (var i = 0; i < stops.Length; i++)
            {
                var stop = reflect ? stops[^(i + 1)] : stops[i];
                var local = reflect ? 1 - stop.Offset : stop.Offset;
                result.Add(new PdfGradientStop((cycle - start + local) / span, stop.Color));
            }
            var last = reflect ? ColorAt(stops, stops[0].Color.ColorSpace!, 0, true) : ColorAt(stops, stops[0].Color.ColorSpace!, 1, false);
            result.Add(new PdfGradientStop((cycle + 1 - start) / span, last));
        }
        return [.. result];
    }
}

using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>One colour stop of a gradient.</summary>
public readonly record struct PdfGradientStop(double Offset, PdfColor Color);

/// <summary>
/// A PDF shading resource: a continuous change of colour over area.
/// Shading patterns paint with a shading; <c>sh</c> paints one directly into
/// the current clipping area.
/// </summary>
public abstract class PdfShading : PdfResource
{
    private readonly PdfColor? _background;

    private protected PdfShading(PdfColorSpace colorSpace) : base(PdfResourceKind.Shading)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        // A shading's colours must be plain components, so pattern spaces are refused before
        // anything else is checked.
        if (colorSpace is PatternColorSpace)
            throw new ArgumentException("A shading cannot use a pattern colour space.", nameof(colorSpace));
        ColorSpace = colorSpace;
    }

    /// <summary><c>ShadingType</c> of the underlying PDF dictionary.</summary>
    public abstract int ShadingType { get; }

    public PdfColorSpace ColorSpace { get; }

    public PdfColor? Background
    {
        get => _background;
        init
        {
            // Init accessors run after the constructor, so ColorSpace is already set when this
            // comparison runs.
            if (value is { } colour && colour.ColorSpace != ColorSpace)
                throw new ArgumentException("The background must be in the shading's colour space.", nameof(value));
            _background = value;
        }
    }

    public PdfRectangle? BoundingBox { get; init; }

    public bool AntiAlias { get; init; }

    private protected PdfDictionary CommonEntries(PdfResourceWriter writer)
    {
        var dictionary = new PdfDictionary
        {
            { GraphicsNames.ShadingType, PdfInteger.Of(ShadingType) },
            { GraphicsNames.ColorSpace, writer.WriteColorSpace(ColorSpace) }
        };

        if (Background is { } background)
        {
            var components = new double[background.ComponentCount];
            background.CopyTo(components);
            dictionary.Add(GraphicsNames.Background, PdfValues.Numbers(components));
        }
        if (BoundingBox is { } box)
            dictionary.Add(GraphicsNames.BBox, box.ToPdfArray());
        if (AntiAlias)
            dictionary.Add(GraphicsNames.AntiAlias, PdfBoolean.True);
        return dictionary;
    }

    /// <summary>
    /// Combines colour stops into the function a shading needs.
    /// </summary>
    /// <remarks>
    /// Two stops give a plain exponential function. More stops are stitched
    /// together, one segment between each pair of adjacent stops; stops at the
    /// same offset get no segment, which draws a hard edge rather than a gradient.
    /// </remarks>
    public static PdfFunction GradientFunction(IReadOnlyList<PdfGradientStop> stops, out PdfColorSpace colorSpace)
    {
        ArgumentNullException.ThrowIfNull(stops);
        if (stops.Count < 2)
            throw new ArgumentException("A gradient needs at least two stops.", nameof(stops));

        colorSpace = stops[0].Color.RequireSpace(nameof(stops));
        var previous = 0d;
        foreach (var stop in stops)
        {
            // Pattern colours and pattern spaces are refused so that every stop reduces to plain
            // components.
            if (stop.Color.ColorSpace != colorSpace || stop.Color.Pattern is not null || colorSpace is PatternColorSpace)
                throw new ArgumentException("All stops must be plain colours in the same colour space.", nameof(stops));
            // Previous starts at zero, so the first offset must also be at least 0.
            if (stop.Offset < previous || stop.Offset is < 0 or > 1)
                throw new ArgumentException("Stop offsets must not decrease and must lie between 0 and 1.", nameof(stops));
            previous = stop.Offset;
        }

        // The running parameter runs from 0 to 1, so the ends have to be given
        // their own colours when the first or last stop leaves a gap.
        var ramp = new List<PdfGradientStop>(stops.Count + 2);
        // Stops at 0.2 and 0.8 become a ramp at 0, 0.2, 0.8 and 1, giving three segments and the
        // bounds 0.2 and 0.8.
        if (stops[0].Offset > 0)
            ramp.Add(stops[0] with { Offset = 0 });
        ramp.AddRange(stops);
        if (stops[^1].Offset < 1)
            ramp.Add(stops[^1] with { Offset = 1 });

        var segments = new List<PdfFunction>();
        var bounds = new List<double>();
        // The ramp always reaches from 0 to 1, so at least one pair differs in offset and segments
        // is never empty.
        for (var i = 0; i + 1 < ramp.Count; i++)
        {
            // Two stops at the same offset are a hard transition, not a blend,
            // and need no segment of its own.
            if (ramp[i + 1].Offset == ramp[i].Offset)
                continue;
            // Bounds holds one entry fewer than segments: the start offset of every segment after
            // the first.
            if (segments.Count > 0)
                bounds.Add(ramp[i].Offset);
            // An exponent of 1 blends the two stop colours linearly across the segment.
            segments.Add(new PdfExponentialFunction(Components(ramp[i].Color), Components(ramp[i + 1].Color), 1));
        }

        return segments.Count == 1 ? segments[0] : new PdfStitchingFunction(segments, bounds);
    }

    private static double[] Components(PdfColor color)
    {
        var components = new double[color.ComponentCount];
        color.CopyTo(components);
        return components;
    }

    /// <summary>
    /// Checks that a colour function produces the shading's colour space. A
    /// mismatch does not fail anywhere — the viewer reads what it is given —
    /// so it has to be caught while the document is being built.
    /// </summary>
    private protected void CheckFunction(PdfFunction function, int inputs)
    {
        ArgumentNullException.ThrowIfNull(function);
        // The inputs are the shading's parameters, one for axial and radial shadings. The outputs
        // must match the colour components.
        if (function.InputCount != inputs || function.OutputCount != ColorSpace.ComponentCount)
            throw new ArgumentException(
                $"The colour function must map {inputs} input(s) to the {ColorSpace.ComponentCount} component(s) of {ColorSpace.Family}.",
                nameof(function));
    }
}

/// <summary>A shading that paints colour along an infinite line.</summary>
public sealed class PdfAxialShading : PdfShading
{
    public PdfAxialShading(PdfColorSpace colorSpace, double x0, double y0, double x1, double y1, PdfFunction function)
        : base(colorSpace)
    {
        CheckFunction(function, 1);
        // Equal end points leave the gradient without a direction.
        if (x0 == x1 && y0 == y1)
            throw new ArgumentException("The start and end points of an axial shading must differ.", nameof(x1));
        Coordinates = (PdfValues.Finite(x0, nameof(x0)), PdfValues.Finite(y0, nameof(y0)),
            PdfValues.Finite(x1, nameof(x1)), PdfValues.Finite(y1, nameof(y1)));
        Function = function;
    }

    public (double X0, double Y0, double X1, double Y1) Coordinates { get; }

    public PdfFunction Function { get; }

    public bool ExtendStart { get; init; }

    public bool ExtendEnd { get; init; }

    public override int ShadingType => 2;

    /// <summary>A gradient between two points, extended beyond both ends.</summary>
    public static PdfAxialShading Linear(double x0, double y0, double x1, double y1, IReadOnlyList<PdfGradientStop> stops)
    {
        var function = GradientFunction(stops, out var colorSpace);
        return new PdfAxialShading(colorSpace, x0, y0, x1, y1, function)
        {
            ExtendStart = true,
            ExtendEnd = true
        };
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var dictionary = CommonEntries(writer);
        dictionary.Add(GraphicsNames.Coords, PdfValues.Numbers(Coordinates.X0, Coordinates.Y0, Coordinates.X1, Coordinates.Y1));
        dictionary.Add(GraphicsNames.Function, writer.Write(Function));
        // Extend is left out when both ends are false, which matches the PDF default.
        if (ExtendStart || ExtendEnd)
            dictionary.Add(GraphicsNames.Extend, new PdfArray([PdfBoolean.Of(ExtendStart), PdfBoolean.Of(ExtendEnd)]));
        return dictionary;
    }
}

/// <summary>
/// A shading between two circles.
/// </summary>
public sealed class PdfRadialShading : PdfShading
{
    public PdfRadialShading(
        PdfColorSpace colorSpace,
        double x0, double y0, double r0,
        double x1, double y1, double r1,
        PdfFunction function) : base(colorSpace)
    {
        CheckFunction(function, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(r0);
        ArgumentOutOfRangeException.ThrowIfNegative(r1);
        // Two zero radii describe no circle at all.
        if (r0 == 0 && r1 == 0)
            throw new ArgumentException("At least one radius of a radial shading must be positive.", nameof(r1));
        Coordinates = (PdfValues.Finite(x0, nameof(x0)), PdfValues.Finite(y0, nameof(y0)), PdfValues.Finite(r0, nameof(r0)),
            PdfValues.Finite(x1, nameof(x1)), PdfValues.Finite(y1, nameof(y1)), PdfValues.Finite(r1, nameof(r1)));
        Function = function;
    }

    public (double X0, double Y0, double R0, double X1, double Y1, double R1) Coordinates { get; }

    public PdfFunction Function { get; }

    public bool ExtendStart { get; init; }

    public bool ExtendEnd { get; init; }

    public override int ShadingType => 3;

    /// <summary>A gradient from the centre out to a circle, extended beyond both ends.</summary>
    public static PdfRadialShading Circular(double centerX, double centerY, double radius, IReadOnlyList<PdfGradientStop> stops)
    {
        var function = GradientFunction(stops, out var colorSpace);
        // The start circle has radius 0 at the centre, so the first stop sits at the centre point.
        return new PdfRadialShading(colorSpace, centerX, centerY, 0, centerX, centerY, radius, function)
        {
            ExtendStart = true,
            ExtendEnd = true
        };
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var dictionary = CommonEntries(writer);
        var (x0, y0, r0, x1, y1, r1) = Coordinates;
        dictionary.Add(GraphicsNames.Coords, PdfValues.Numbers(x0, y0, r0, x1, y1, r1));
        dictionary.Add(GraphicsNames.Function, writer.Write(Function));
        if (ExtendStart || ExtendEnd)
            dictionary.Add(GraphicsNames.Extend, new PdfArray([PdfBoolean.Of(ExtendStart), PdfBoolean.Of(ExtendEnd)]));
        return dictionary;
    }
}

/// <summary>A vertex of a free-form mesh.</summary>
public readonly record struct PdfMeshVertex(double X, double Y, PdfColor Color);

/// <summary>
/// A free-form Gouraud triangle mesh, ShadingType 4. The vertex data is
/// written as a binary stream.
/// </summary>
public sealed class PdfFreeFormShading : PdfShading
{
    private readonly PdfMeshVertex[] _vertices;

    /// <param name="triangles">Flat list of vertices; every three make a triangle.</param>
    public PdfFreeFormShading(PdfColorSpace colorSpace, IReadOnlyList<PdfMeshVertex> triangles) : base(colorSpace)
    {
        ArgumentNullException.ThrowIfNull(triangles);
        // A count that is not a multiple of three would leave a partial triangle.
        if (triangles.Count == 0 || triangles.Count % 3 != 0)
            throw new ArgumentException("A triangle mesh needs three vertices per triangle.", nameof(triangles));
        foreach (var vertex in triangles)
        {
            // Pattern colour spaces are already refused by the base constructor, so only the
            // vertex colours need checking here.
            if (vertex.Color.ColorSpace != colorSpace || vertex.Color.Pattern is not null)
                throw new ArgumentException("Every vertex colour must be a plain colour in the shading's colour space.", nameof(triangles));
            PdfValues.Finite(vertex.X, nameof(triangles));
            PdfValues.Finite(vertex.Y, nameof(triangles));
        }
        // The vertices are copied, so later changes to the caller's list do not change the mesh.
        _vertices = triangles.ToArray();
    }

    public IReadOnlyList<PdfMeshVertex> Vertices => _vertices;

    public override int ShadingType => 4;

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var dictionary = CommonEntries(writer);
        var (minX, maxX) = Extent(v => v.X);
        var (minY, maxY) = Extent(v => v.Y);
        var encoding = new MeshColorEncoding(ColorSpace);

        // The first four entries are the x and y ranges. Then come two entries for each of the
        // encoding's colour values.
        var decode = new double[4 + 2 * encoding.Count];
        (decode[0], decode[1], decode[2], decode[3]) = (minX, maxX, minY, maxY);
        encoding.WriteDecode(decode.AsSpan(4));

        // With a 32-bit coordinate and an 8-bit flag, each record is 1 + 4 + 4 = 9 bytes, followed
        // by the colour bytes.
        dictionary.Add(GraphicsNames.BitsPerCoordinate, PdfInteger.Of(32));
        dictionary.Add(PdfName.BitsPerComponent, PdfInteger.Of(encoding.Bits));
        dictionary.Add(GraphicsNames.BitsPerFlag, PdfInteger.Of(8));
        dictionary.Add(GraphicsNames.Decode, PdfValues.Numbers(decode));

        var structureSize = 9 + encoding.Bytes;
        var data = new byte[_vertices.Length * structureSize];
        for (var i = 0; i < _vertices.Length; i++)
        {
            var record = data.AsSpan(i * structureSize, structureSize);
            var vertex = _vertices[i];

            // Flag 0 makes each vertex start a new triangle, so every three vertices form a
            // separate triangle, as the constructor requires.
            record[0] = 0;
            // Coordinates are written big-endian. Quantize32 maps the midpoint of a range to
            // Math.Round(0.5 × 4294967295) = 2147483648.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(record[1..], Quantize32(vertex.X, minX, maxX));
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(record[5..], Quantize32(vertex.Y, minY, maxY));
            encoding.Write(vertex.Color, record[9..]);
        }

        return writer.CreateStream(dictionary, data);
    }

    /// <summary>
    /// Rounds the range of one axis outwards to five decimals; a zero-width
    /// range is widened by one so that the decode range stays valid.
    /// </summary>
    private (double min, double max) Extent(Func<PdfMeshVertex, double> axis)
    {
        // Rounding outwards keeps every vertex inside the decode range, so quantized values never
        // pass 0 or uint.MaxValue. For example, 1.234567 becomes 1.23456 as a minimum and 1.23457
        // as a maximum.
        var min = Math.Floor(_vertices.Min(axis) * 100_000) / 100_000;
        var max = Math.Ceiling(_vertices.Max(axis) * 100_000) / 100_000;
        // Without widening, Quantize32 would divide by zero. If every X is 2, the range is (2, 3)
        // and every X quantizes to 0.
        return min == max ? (min, min + 1) : (min, max);
    }

    /// <summary>Maps a value within the range onto the full 32-bit unsigned range.</summary>
    internal static uint Quantize32(double value, double min, double max) =>
        (uint)Math.Round(((value - min) / (max - min)) * uint.MaxValue);
}

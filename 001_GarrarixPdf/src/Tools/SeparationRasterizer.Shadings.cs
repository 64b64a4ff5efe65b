using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

internal sealed partial class SeparationRasterizer
{
    /// <summary>
    /// Caches the ink of each colour a shading produces, keyed by its first four components.
    /// </summary>
    private sealed partial class ShadingInks
    {
        /// <summary>
        /// A colour whose first four components each round to the same 1/1024 step reuses the
        /// cached ink, so colours closer than that share one ink value.
        /// </summary>
        public InkValue Of(ReadOnlySpan<double> colour)
        {
            if (colour.Length > 4)
                return space.ToInk(colour, owner._raster);   // More than four inks cannot be keyed.
            var key = (Key(colour, 0), Key(colour, 1), Key(colour, 2), Key(colour, 3));
            if (_inks.TryGetValue(key, out var ink)) return ink;
            // Clearing drops every cached ink at once, which caps memory at MaxEntries keys at the
            // cost of recomputing afterwards.
            if (_inks.Count >= MaxEntries) _inks.Clear();    // The cache starts over once it is full.
            ink = space.ToInk(colour, owner._raster);
            _inks[key] = ink;
            return ink;
        }

        /// <summary>
        /// One component quantised to 1/1024 and clamped to ±10^9; <c>long.MinValue</c> when it
        /// is missing or not finite.
        /// </summary>
        private static long Key(ReadOnlySpan<double> colour, int index)
        {
            if (index >= colour.Length || !double.IsFinite(colour[index])) return long.MinValue;
            // Clamping before the multiply keeps the product near ±1.024e12, well inside a long.
            // For example, 0.5 becomes 512 and 0.2 becomes 205.
            return (long)Math.Round(Math.Clamp(colour[index], -1e9, 1e9) * 1024);
        }
    }

    /// <summary>
    /// A type 1 function-based shading: every image pixel inside the shading's Domain, carried
    /// through the inverse of its Matrix and the page transform, evaluated to a colour and
    /// converted to inks. Outside the Domain the paint is left transparent.
    /// </summary>
    private sealed class FunctionShadingPaint
    {
        private readonly PdfMatrix _inverse;
        private readonly double[] _domain;
        private readonly PdfObject _function;
        private readonly SeparationRasterizer _owner;
        private readonly ShadingInks _inks;
        private bool _warned;

        private FunctionShadingPaint(PdfMatrix inverse, double[] domain, PdfObject function, InkColorSpace space, SeparationRasterizer owner)
        {
            _inverse = inverse;
            _domain = domain;
            _function = function;
            _owner = owner;
            _inks = new ShadingInks(space, owner);
        }

        /// <summary>Null when the function is missing, the domain is short or not finite, or the transform cannot be inverted.</summary>
        public static FunctionShadingPaint? Create(SeparationRasterizer owner, PdfDictionary shading, PdfDictionary resources, PdfMatrix toDevice)
        {
            var domain = InkFunctions.Numbers(shading.GetArray(PdfName.Of("Domain")), new[] { 0d, 1d, 0d, 1d });
            var function = shading.Get(PdfName.Of("Function"));
            if (function == null || domain.Length < 4 || domain.Any(d => !double.IsFinite(d))) return null;
            // The inverse takes a device pixel back into the space where Domain is given. Without
            // it, no pixel can be tested against the Domain.
            if (!(SeparationRasterizer.Matrix(shading.GetArray(PdfName.Of("Matrix"))) * toDevice).TryInvert(out var inverse)) return null;
            var space = InkColorSpace.Parse(shading.Get(PdfName.Of("ColorSpace")), resources);
            return new FunctionShadingPaint(inverse, domain, function, space, owner);
        }

        public InkValue? At(int x, int y)
        {
            // The shading is sampled at the pixel centre, so pixel (3, 7) is looked up at (3.5,
            // 7.5).
            var p = _inverse.Transform(new PdfPoint(x + 0.5, y + 0.5));
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                p.X < Math.Min(_domain[0], _domain[1]) || p.X > Math.Max(_domain[0], _domain[1]) ||
                p.Y < Math.Min(_domain[2], _domain[3]) || p.Y > Math.Max(_domain[2], _domain[3]))
                return null;
            // The operation counter is read before and after the call, so the budget is charged
            // for the PostScript work this one evaluation did, plus a flat 2.
            var before = InkPostScript.Operations;
            var colour = InkFunctions.Evaluate(_function, new[] { p.X, p.Y }, _owner.FunctionSamples);
            _owner._raster.Spend(2 + InkPostScript.Operations - before);
            if (colour == null)
            {
                // The warning is given once per paint, however many pixels fail.
                if (!_warned)
                {
                    _warned = true;
                    _owner._warnings.Add("A function-based shading could not be evaluated; the pixels it "
                                       + "colours were not measured.");
                }
                return null;
            }
            return _inks.Of(colour);
        }
    }

    /// <summary>
    /// A type 4 to 7 mesh shading cut into device-space triangles and bucketed in 16-pixel
    /// cells; each pixel takes the colour of the last triangle that covers it.
    /// </summary>
    private sealed class MeshShadingPaint
    {
        private const int Bucket = 16;
        /// <summary>The most bucket entries a mesh may make; triangles past it are left out.</summary>
        public const long MaxBucketEntries = 4_194_304;

        private readonly List<Triangle> _triangles;
        private readonly List<int>[] _buckets;
        private readonly int _columns, _rows;
        private readonly PdfObject? _function;
        private readonly SeparationRasterizer _owner;
        private readonly ShadingInks _inks;
        private readonly double[] _colour;
        private bool _warned;

        private MeshShadingPaint(List<Triangle> triangles, int width, int height, PdfObject? function,
                                 InkColorSpace space, int components, SeparationRasterizer owner)
        {
            _triangles = triangles;
            // This is ceiling division, so a 100-pixel width gives 7 columns and the last one is
            // partly off the raster.
            _columns = (width + Bucket - 1) / Bucket;
            _rows = (height + Bucket - 1) / Bucket;
            _buckets = new List<int>[_columns * _rows];
            _function = function;
            _owner = owner;
            _inks = new ShadingInks(space, owner);
            // This buffer is reused on every At call. Of keeps only the quantised key, never the
            // span.
            _colour = new double[components];
            long bucketed = 0;
            for (var index = 0; index < triangles.Count; index++)
            {
                var t = triangles[index];
                // Cell clamps to -1 and the count, so far-off or huge coordinates cannot overflow
                // the int cast.
                var left = Cell(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)), _columns);
                var right = Cell(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)), _columns);
                var top = Cell(Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)), _rows);
                var bottom = Cell(Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)), _rows);
                // A triangle wholly off the raster is put in no bucket.
                if (right < 0 || bottom < 0 || left >= _columns || top >= _rows) continue;
                var (c0, c1, r0, r1) = (Math.Max(0, left), Math.Min(_columns - 1, right), Math.Max(0, top), Math.Min(_rows - 1, bottom));
                // A triangle whose box spans 3 columns and 2 rows adds 6 entries. The long
                // arithmetic keeps the total from wrapping.
                bucketed += (long)(c1 - c0 + 1) * (r1 - r0 + 1);
                // Triangles already bucketed stay, and every later one is left out.
                if (bucketed > MaxBucketEntries)
                {
                    owner._warnings.Add("A mesh shading covers the page with too many triangles; the rest was not measured.");
                    break;
                }
                for (var row = r0; row <= r1; row++)
                    for (var column = c0; column <= c1; column++)
                        (_buckets[row * _columns + column] ??= new()).Add(index);
            }
            // Bucketing is charged one unit per entry, including those of the triangle that
            // crossed the limit.
            owner._raster.Spend(bucketed);
        }

        /// <summary>
        /// The flat average of all the vertex colours, run through the shading's function when it
        /// has one; null for an empty mesh or when the function fails.
        /// </summary>
        private static InkValue? AverageInk(SeparationRasterizer owner, List<Triangle> triangles,
                                            PdfObject? function, InkColorSpace space, int components)
        {
            if (triangles.Count == 0) return null;
            var sum = new double[components];
            foreach (var t in triangles)
                for (var i = 0; i < components; i++)
                    sum[i] += t.ColourA[i] + t.ColourB[i] + t.ColourC[i];
            for (var i = 0; i < components; i++) sum[i] /= 3.0 * triangles.Count;
            // A shading with a function takes one input, so only the first averaged component is
            // passed.
            var flat = function == null ? sum : InkFunctions.Evaluate(function, sum[0], owner.FunctionSamples);
            return flat == null ? null : space.ToInk(flat, owner._raster);
        }

        /// <summary>
        /// Reads a type 4 to 7 mesh shading into device-space triangles: its paint, or null when its layout
        /// (bits per coordinate, component and flag, the /Decode ranges, vertices per row) is unusable or its
        /// data cannot be read. A mesh past the size cap counts with the average colour of the triangles read
        /// until then.
        /// </summary>
        public static Func<int, int, InkValue>? Create(SeparationRasterizer owner, PdfStream mesh, PdfDictionary? resources, PdfMatrix toDevice)
        {
            var dictionary = mesh.Dictionary;
            var type = dictionary.GetInt(PdfName.Of("ShadingType"), 0);
            var space = InkColorSpace.Parse(dictionary.Get(PdfName.Of("ColorSpace")), resources);
            var function = dictionary.Get(PdfName.Of("Function"));
            // With a function each vertex carries the one parameter it is evaluated at.
            var components = function == null ? Math.Max(1, space.Components) : 1;
            var coordinateBits = dictionary.GetInt(PdfName.Of("BitsPerCoordinate"), 0);
            var componentBits = dictionary.GetInt(PdfName.BitsPerComponent, 0);
            // Lattice meshes carry no flags.
            var flagBits = type == 5 ? 0 : dictionary.GetInt(PdfName.Of("BitsPerFlag"), 0);
            var decode = InkFunctions.Numbers(dictionary.GetArray(PdfName.Of("Decode")), []);
            if (type is < 4 or > 7 || coordinateBits is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32)
                || componentBits is not (1 or 2 or 4 or 8 or 12 or 16) || (type != 5 && flagBits is not (2 or 4 or 8))
                || decode.Length < 4 + 2 * components || decode.Any(d => !double.IsFinite(d)))
                return null;
            if (!toDevice.TryInvert(out _)) return null;

            byte[] data;
            try
            {
                data = mesh.ReadDecoded();
                owner._raster.Spend(data.Length);
            }
            catch (PdfLimitExceededException exception)
            {
                owner._warnings.Add("A mesh shading was skipped because a decode limit was reached: " + exception.Message);
                return null;
            }
            catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                                      or IOException or FormatException)
            {
                owner._warnings.Add("A mesh shading could not be read; it was not measured.");
                return Empty(owner, space, components).At;
            }

            var triangles = new MeshTriangles();
            var reader = new MeshReader(data, coordinateBits, componentBits, flagBits, decode, components, toDevice, triangles);
            var complete = type switch
            {
                4 => FreeForm(reader, triangles),
                5 => Lattice(reader, dictionary.GetInt(PdfName.Of("VerticesPerRow"), 0), triangles),
                _ => Patches(reader, type == 7, toDevice, owner._raster, triangles),
            };
            if (!complete)
            {
                owner._warnings.Add("A mesh shading needs more than 64 MB of triangles and vertex colours; it counts with "
                                  + "the average colour of the triangles read until then.");
                var average = AverageInk(owner, triangles, function, space, components);
                return average == null ? null : (_, _) => average;
            }
            return new MeshShadingPaint(triangles, owner._raster.Width, owner._raster.Height, function, space, components, owner).At;
        }

        /// <summary>The bucket cell of a device coordinate, -1 before the first and <paramref name="count"/> past the last.</summary>
        private static int Cell(double coordinate, int count) =>
            (int)Math.Floor(Math.Clamp(coordinate / Bucket, -1, count));

        /// <summary>A mesh with no triangles, which paints nothing.</summary>
        private static MeshShadingPaint Empty(SeparationRasterizer owner, InkColorSpace space, int components) =>
            new(new List<Triangle>(), owner._raster.Width, owner._raster.Height, null, space, components, owner);

        /// <summary>
        /// The ink at a pixel centre: the colours of the last triangle covering it, weighted by
        /// position and run through the shading's function when it has one. Null off the mesh or
        /// when the function fails.
        /// </summary>
        public InkValue? At(int x, int y)
        {
            // Negative coordinates are ruled out first, so the divisions below never round toward
            // a wrong cell.
            var bucket = y >= 0 && x >= 0 && x / Bucket < _columns && y / Bucket < _rows
                ? _buckets[(y / Bucket) * _columns + (x / Bucket)] : null;
            if (bucket == null) return null;
            var cx = x + 0.5;
            var cy = y + 0.5;
            for (var i = bucket.Count - 1; i >= 0; i--)                   // A later triangle wins a shared edge pixel.
            {
                // Once the budget is spent, the pixel is left unmeasured.
                if (_owner._raster.Exhausted) return null;
                _owner._raster.Spend(1);
                var t = _triangles[bucket[i]];
                if (!t.Weights(cx, cy, out var wa, out var wb, out var wc)) continue;
                for (var k = 0; k < _colour.Length; k++)
                    _colour[k] = wa * t.ColourA[k] + wb * t.ColourB[k] + wc * t.ColourC[k];
                if (_function == null) return _inks.Of(_colour);
                var before = InkPostScript.Operations;
                var c = InkFunctions.Evaluate(_function, _colour[0], _owner.FunctionSamples);
                _owner._raster.Spend(InkPostScript.Operations - before);
                if (c != null) return _inks.Of(c);
                if (!_warned)
                {
                    _warned = true;
                    _owner._warnings.Add("A mesh shading function could not be evaluated; the pixels it "
                                       + "colours were not measured.");
                }
                return null;
            }
            return null;
        }

        /// <summary>A type 4 mesh: each vertex's flag starts a new triangle or extends the previous one.</summary>
        private static bool FreeForm(MeshReader reader, MeshTriangles triangles)
        {
            Vertex? first = null, second = null, third = null;
            // Each type 4 vertex carries its own flag, so room for both is required.
            while (reader.HasVertex(withFlag: true))
            {
                var flag = reader.Flag();
                var vertex = reader.Vertex();
                reader.Align();
                switch (flag)
                {
                    case 0:
                        // A stream that ends before the new triangle's third vertex keeps the
                        // triangles already made.
                        if (!reader.HasVertex(withFlag: true)) return true;
                        // The flags of the second and third vertices of a new triangle are read
                        // and ignored.
                        reader.Flag();
                        var next = reader.Vertex();
                        reader.Align();
                        if (!reader.HasVertex(withFlag: true)) return true;
                        reader.Flag();
                        var last = reader.Vertex();
                        reader.Align();
                        (first, second, third) = (vertex, next, last);
                        break;
                    case 1:
                        // A flag 1 or 2 before any full triangle has nothing to extend and is
                        // skipped.
                        if (second == null || third == null) continue;
                        (first, second, third) = (second, third, vertex);
                        break;
                    case 2:
                        if (first == null || third == null) continue;
                        (second, third) = (third, vertex);
                        break;
                    default:
                        continue;
                }
                // Add fails only at a size cap, which ends the whole mesh.
                if (!Add(triangles, first!.Value, second!.Value, third!.Value)) return false;
            }
            return true;
        }

        /// <summary>A type 5 mesh: vertices laid out <paramref name="perRow"/> at a time.</summary>
        private static bool Lattice(MeshReader reader, int perRow, MeshTriangles triangles)
        {
            // A row too short to make a triangle, or longer than the stream, yields an empty mesh
            // rather than a failure.
            if (perRow < 2 || perRow > reader.Vertices) return true;
            // Each pair of rows makes 2·(perRow−1) triangles. At 524,288 that is 1,048,576, the
            // whole triangle cap, in one pair of rows.
            if (perRow - 1L > 524_288) return false;
            triangles.Bytes += 2L * perRow * VertexBytes;                  // The two rows the walk below keeps in hand.
            Vertex[]? previous = null;
            while (reader.HasVertex(withFlag: false))
            {
                var row = new Vertex[perRow];
                for (var i = 0; i < perRow; i++)
                {
                    // This is checked per vertex because reading a colour adds to Bytes.
                    if (triangles.Full) return false;
                    // A final row cut short is dropped.
                    if (!reader.HasVertex(withFlag: false)) return true;
                    row[i] = reader.Vertex();
                }
                if (previous != null)
                    for (var i = 0; i + 1 < perRow; i++)
                    {
                        // Each lattice quad is split into two triangles along the same diagonal.
                        if (!Add(triangles, previous[i], previous[i + 1], row[i])) return false;
                        if (!Add(triangles, previous[i + 1], row[i + 1], row[i])) return false;
                    }
                previous = row;
            }
            return true;
        }

        /// <summary>A type 6 or 7 mesh: patches walked by their flags, coincident edges reused.</summary>
        private static bool Patches(MeshReader reader, bool tensor, PdfMatrix toDevice, InkRaster raster, MeshTriangles triangles)
        {
            PdfPoint[]? previous = null;
            double[][]? previousColours = null;
            while (reader.HasFlag())
            {
                var flag = reader.Flag();
                var control = new PdfPoint[12];                           // The control points in user space,
                var colours = new double[4][];                           // for the bicubic surface.
                var start = 0;
                if (flag != 0)
                {
                    // A shared edge needs a previous patch and a flag of 1 to 3. Otherwise the
                    // mesh ends, keeping earlier patches.
                    if (previous == null || flag > 3) return true;
                    // Flag f reuses previous points 3f to 3f+3, wrapping at 12. Flag 3 takes
                    // points 9, 10, 11 and 0, with colours 3 and 0.
                    for (var i = 0; i < 4; i++) control[i] = previous[(flag * 3 + i) % 12];
                    colours[0] = previousColours![flag];
                    colours[1] = previousColours![(flag + 1) % 4];
                    start = 4;
                }
                var inner = new PdfPoint[4];
                var need = 12 - start + (tensor ? 4 : 0);
                // A fresh Coons patch needs 12 points and 4 colours. A tensor patch with a shared
                // edge needs 8 + 4 points and 2 colours.
                if (!reader.Has(need, (4 - start / 2))) return true;
                for (var i = start; i < 12; i++) control[i] = reader.Point();
                if (tensor) for (var i = 0; i < 4; i++) inner[i] = reader.Point();   // Type 7 only.
                for (var i = start / 2; i < 4; i++) colours[i] = reader.Colour();
                reader.Align();
                if (!Patch(control, tensor ? inner : null, colours, toDevice, raster, triangles)) return false;
                (previous, previousColours) = (control, colours);
            }
            return true;
        }

        /// <summary>
        /// One patch, its control points taken to the device and cut into up to 64 by 64 cells by
        /// its device extent, or a single cell when it lies off the raster. The colours are
        /// interpolated between the four corners.
        /// </summary>
        private static bool Patch(PdfPoint[] b, PdfPoint[]? inner, double[][] colours, PdfMatrix toDevice, InkRaster raster, MeshTriangles triangles)
        {
            var p = new PdfPoint[4, 4];
            // The twelve boundary points run round the edge of the 4×4 grid, starting at p00 up
            // its first side.
            p[0, 0] = b[0]; p[0, 1] = b[1]; p[0, 2] = b[2]; p[0, 3] = b[3];
            p[1, 3] = b[4]; p[2, 3] = b[5]; p[3, 3] = b[6]; p[3, 2] = b[7];
            p[3, 1] = b[8]; p[3, 0] = b[9]; p[2, 0] = b[10]; p[1, 0] = b[11];
            if (inner != null) { p[1, 1] = inner[0]; p[1, 2] = inner[1]; p[2, 2] = inner[2]; p[2, 1] = inner[3]; }
            else
            {
                p[1, 1] = Inner(p[0, 0], p[0, 1], p[1, 0], p[0, 3], p[3, 0], p[3, 1], p[1, 3], p[3, 3]);   // Coons: the inner points
                p[1, 2] = Inner(p[0, 3], p[0, 2], p[1, 3], p[0, 0], p[3, 3], p[3, 2], p[1, 0], p[3, 0]);   // are derived, not stored.
                p[2, 1] = Inner(p[3, 0], p[3, 1], p[2, 0], p[3, 3], p[0, 0], p[0, 1], p[2, 3], p[0, 3]);
                p[2, 2] = Inner(p[3, 3], p[3, 2], p[2, 3], p[3, 0], p[0, 3], p[0, 2], p[2, 0], p[0, 0]);
            }
            var device = new PdfPoint[4, 4];
            var left = double.MaxValue;
            var bottom = double.MaxValue;
            var right = double.MinValue;
            var top = double.MinValue;
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                {
                    var q = toDevice.Transform(p[i, j]);
                    if (!double.IsFinite(q.X) || !double.IsFinite(q.Y)) return true;   // No cell count can be
                                                                                       // derived from an extent
                                                                                       // of infinity.
                    device[i, j] = q;
                    left = Math.Min(left, q.X); right = Math.Max(right, q.X);
                    bottom = Math.Min(bottom, q.Y); top = Math.Max(top, q.Y);
                }
            var extent = Math.Max(right - left, top - bottom);
            // A patch off the raster still yields triangles, but only two, since its pixels are
            // never looked up.
            var cells = right < 0 || top < 0 || left > raster.Width || bottom > raster.Height
                ? 1
                : (int)Math.Clamp(Math.Ceiling(extent / 2), 1, 64);
            var grid = new Vertex[cells + 1, cells + 1];
            for (var u = 0; u <= cells; u++)
            {
                var fu = (double)u / cells;
                for (var v = 0; v <= cells; v++)
                {
                    var fv = (double)v / cells;
                    // Each grid vertex owns its colour array, and that array is counted against
                    // the mesh's byte cap.
                    var colour = new double[colours[0].Length];
                    triangles.Bytes += ColourBytes(colour.Length);
                    for (var k = 0; k < colour.Length; k++)
                        colour[k] = (1 - fu) * (1 - fv) * colours[0][k] + (1 - fu) * fv * colours[1][k]
                                  + fu * fv * colours[2][k] + fu * (1 - fv) * colours[3][k];   // Bilinear between the
                                                                                               // four corner colours.
                    grid[u, v] = new Vertex(Surface(device, fu, fv), colour);
                }
            }
            // Each surface point weighs all 16 control points.
            raster.Spend((long)(cells + 1) * (cells + 1) * 16);
            for (var u = 0; u < cells; u++)
                for (var v = 0; v < cells; v++)
                {
                    // Each cell becomes two triangles sharing its diagonal, so neighbouring cells
                    // meet without gaps.
                    if (!Add(triangles, grid[u, v], grid[u + 1, v], grid[u + 1, v + 1])) return false;
                    if (!Add(triangles, grid[u, v], grid[u + 1, v + 1], grid[u, v + 1])) return false;
                }
            return true;
        }

        /// <summary>
        /// Coons' interior control point nearest a corner, from the twelve points around it —
        /// p11 = (−4p00 + 6(p01+p10) − 2(p03+p30) + 3(p13+p31) − p33) / 9.
        /// </summary>
        private static PdfPoint Inner(PdfPoint corner, PdfPoint n1, PdfPoint n2, PdfPoint far1, PdfPoint far2,
                                      PdfPoint edge1, PdfPoint edge2, PdfPoint opposite)
        {
            return new PdfPoint(
                (-4 * corner.X + 6 * (n1.X + n2.X) - 2 * (far1.X + far2.X) + 3 * (edge1.X + edge2.X) - opposite.X) / 9,
                (-4 * corner.Y + 6 * (n1.Y + n2.Y) - 2 * (far1.Y + far2.Y) + 3 * (edge1.Y + edge2.Y) - opposite.Y) / 9);
        }

        /// <summary>The bicubic surface at unit square coordinates.</summary>
        private static PdfPoint Surface(PdfPoint[,] p, double u, double v)
        {
            // These are the cubic Bernstein weights. At u = v = 0 only p00 has weight 1, so the
            // surface passes through its corners.
            Span<double> basisU = [(1 - u) * (1 - u) * (1 - u), 3 * u * (1 - u) * (1 - u),
                                   3 * u * u * (1 - u), u * u * u];
            Span<double> basisV = [(1 - v) * (1 - v) * (1 - v), 3 * v * (1 - v) * (1 - v),
                                   3 * v * v * (1 - v), v * v * v];
            double x = 0, y = 0;
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                {
                    var weight = basisU[i] * basisV[j];
                    x += weight * p[i, j].X;
                    y += weight * p[i, j].Y;
                }
            return new PdfPoint(x, y);
        }

        /// <summary>
        /// Appends the triangle unless it is degenerate; false once the mesh holds too many
        /// triangles or bytes.
        /// </summary>
        private static bool Add(MeshTriangles triangles, Vertex a, Vertex b, Vertex c)
        {
            // This is a hard stop at 1,048,576 triangles or MaxMeshBytes.
            if (triangles.Count >= 1_048_576 || triangles.Full) return false;
            var triangle = new Triangle(a.Point, b.Point, c.Point, a.Colour, b.Colour, c.Colour);
            // A degenerate triangle is dropped silently and is neither an error nor counted in
            // Bytes.
            if (triangle.IsValid)
            {
                triangles.Add(triangle);
                triangles.Bytes += TriangleBytes;
            }
            return true;
        }
    }

    /// <summary>
    /// A mesh's triangles with a running count of the bytes its vertices, colours and triangles
    /// take; full once that count passes <c>MaxMeshBytes</c>.
    /// </summary>
    private sealed class MeshTriangles : List<Triangle>
    {
        public long Bytes { get; set; }

        public bool Full => Bytes > MaxMeshBytes;
    }

    /// <summary>A mesh vertex and its colour.</summary>
    private readonly record struct Vertex(PdfPoint Point, double[] Colour);

    /// <summary>
    /// A shading triangle with its vertex colours and the signed twice-area that turns a point
    /// into barycentric weights.
    /// </summary>
    private sealed class Triangle
    {
        private readonly double _det;

        public Triangle(PdfPoint a, PdfPoint b, PdfPoint c, double[] colourA, double[] colourB, double[] colourC)
        {
            A = a; B = b; C = c;
            ColourA = colourA; ColourB = colourB; ColourC = colourC;
            // Here _det is twice the signed area. Its sign follows the vertex order and cancels
            // out in Weights.
            _det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        }

        public PdfPoint A { get; }
        public PdfPoint B { get; }
        public PdfPoint C { get; }
        public double[] ColourA { get; }
        public double[] ColourB { get; }
        public double[] ColourC { get; }

        /// <summary>
        /// Rejecting near-zero and non-finite values keeps Weights from dividing by a vanishing
        /// determinant.
        /// </summary>
        public bool IsValid => Math.Abs(_det) > 1e-12 && double.IsFinite(_det);

        /// <summary>The barycentric weights of <paramref name="x"/>,<paramref name="y"/>; false off the triangle.</summary>
        public bool Weights(double x, double y, out double wa, out double wb, out double wc)
        {
            // At vertex A the weights are 1, 0, 0. At the centroid each is one third.
            wa = ((B.Y - C.Y) * (x - C.X) + (C.X - B.X) * (y - C.Y)) / _det;
            wb = ((C.Y - A.Y) * (x - C.X) + (A.X - C.X) * (y - C.Y)) / _det;
            wc = 1 - wa - wb;
            // The small negative tolerance keeps pixels on a shared edge from falling between both
            // triangles.
            return wa >= -1e-9 && wb >= -1e-9 && wc >= -1e-9;
        }
    }

    /// <summary>
    /// Reads a mesh stream's fields of arbitrary width, high bit first, and scales them by the
    /// decode array.
    /// </summary>
    private sealed class MeshReader(byte[] data, int coordinateBits, int componentBits, int flagBits,
                                    double[] decode, int components, PdfMatrix toDevice, MeshTriangles memory)
    {
        private long _bit;

        private long Remaining => (long)data.Length * 8 - _bit;

        /// <summary>
        /// With 16-bit coordinates and three 8-bit components, a vertex takes 2·16 + 3·8 = 56 bits.
        /// </summary>
        private long VertexBits => 2L * coordinateBits + (long)components * componentBits;

        public bool HasFlag() => Remaining >= flagBits;

        public bool HasVertex(bool withFlag) => Remaining >= VertexBits + (withFlag ? flagBits : 0);

        /// <summary>How many complete flagless vertices the rest of the stream holds.</summary>
        public long Vertices => Remaining / VertexBits;

        public bool Has(int points, int colours) =>
            Remaining >= (long)points * 2 * coordinateBits + (long)colours * components * componentBits;

        public int Flag() => (int)Read(flagBits);

        public Vertex Vertex()
        {
            // Free-form and lattice vertices go to device space here. Patch points stay in user
            // space until Patch transforms them.
            var point = toDevice.Transform(Point());
            return new(point, Colour());
        }

        public PdfPoint Point()
        {
            var x = Scale(Read(coordinateBits), coordinateBits, decode[0], decode[1]);
            var y = Scale(Read(coordinateBits), coordinateBits, decode[2], decode[3]);
            return new(x, y);
        }

        public double[] Colour()
        {
            var colour = new double[components];
            memory.Bytes += ColourBytes(components);
            for (var i = 0; i < components; i++)
                colour[i] = Scale(Read(componentBits), componentBits, decode[4 + 2 * i], decode[5 + 2 * i]);
            return colour;
        }

        /// <summary>Vertices waste the rest of their final byte; nothing else may be read there.</summary>
        public void Align() => _bit = (_bit + 7) / 8 * 8;

        /// <summary>
        /// An n-bit raw value runs from 0 to 2^n−1. With 8 bits, 0 maps to min, 255 to max, and 51
        /// to min + 0.2·(max−min).
        /// </summary>
        private static double Scale(ulong raw, int bits, double min, double max) =>
            min + raw * (max - min) / (bits == MaxPatchSteps ? ulong.MaxValue : (1UL << bits) - 1);   // 2^n−1 is the largest
                                                                                                      // raw value of an n-bit field.

        /// <summary>Only reached after HasFlag, Has or HasVertex has proved the bits are there.</summary>
        private ulong Read(int bits)
        {
            ulong value = 0;
            for (var i = 0; i < bits; i++)
            {
                var at = _bit + i;
                // Bits are taken high bit first, so stream bit 0 is bit 7 of byte 0, and bit 9 is
                // bit 6 of byte 1.
                value = (value << 1) | (uint)(data[at >> 3] >> 7 - (int)(at & 7) & 1);
            }
            _bit += bits;
            return value;
        }
    }
}

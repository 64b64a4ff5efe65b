using System.Runtime.CompilerServices;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

/// <summary>A content-stream processor that paints ink amounts into an <see cref="InkRaster" />.</summary>
internal sealed partial class SeparationRasterizer
{
    /// <summary>
    /// Both names are built once for the type rather than on each lookup.
    /// </summary>
    private static readonly PdfName ResourcesKey = PdfName.Of("Resources");
    private static readonly PdfName XObjectKey = PdfName.Of("XObject");

    /// <summary>
    /// A fixed list of plain-language notes on how the rasterizer models separations, kept as data
    /// alongside the code.
    /// </summary>
    public static IReadOnlyList<string> Notes { get; } =
    [
        "Separations are rendered by point sampling at pixel centres; shapes thinner than a (sub)pixel are widened to one. " +
            "PdfInkOptions.Supersampling averages several samples per pixel.",
        "With a CMYK output profile (PdfInkOptions.OutputProfile, or else the page's own output intent (PDF 2.0) or the document's), " +
            "RGB, Lab and ICCBased colours are converted through it with the rendering intent of each object (ri, /RI, an image's " +
            "/Intent; relative colorimetric by default, with black point compensation; perceptual, saturation and absolute " +
            "colorimetric use their own tables; DeviceRGB counts as sRGB). Components of an ICCBased space are mapped through " +
            "its /Range first. " +
            "Grey ICCBased colours go through the output profile too, so a press profile usually prints them as a rich black " +
            "rather than black only. " +
            "DeviceGray, DeviceCMYK and CMYK ICCBased colours keep their values. Each profile is read once per measurement, so " +
            "pages whose output intents name one profile share it. The lookup tables of all input profiles share a memory " +
            "budget, and those of all output profiles another; a profile beyond its budget is not used, with a warning. " +
            "Without an output profile, RGB, grey and Lab colours are converted with the device formulas (full black generation).",
        "Text is rasterized from the glyph outlines of embedded Type 1, TrueType, OpenType and CFF programs and from Type 3 glyph " +
            "procedures. A font that is not embedded takes the outlines of the font PdfInkOptions.FontResolver gives for it; " +
            "without one it is estimated from glyph boxes at 35 % ink density. Blank glyphs paint nothing. Vertical writing " +
            "follows /W2 and /DW2.",
        "Shadings are rasterized per pixel within their geometry and /BBox: axial and radial ones with /Extend, function-based " +
            "ones within /Domain, and mesh shadings (free-form and lattice triangles, Coons and tensor-product patches) with " +
            "the colours of their corners interpolated across each triangle; patches are split into triangles of about two " +
            "pixels. The triangles and vertex colours of one mesh shading may take 64 MB; a mesh that needs more counts with " +
            "the average colour of the triangles read until then, with a warning. Tiling patterns count with the average ink " +
            "of their cell.",
        "Transparency: constant opacity, image soft masks (with their /Decode and /Matte), soft masks in graphics states " +
            "(luminosity and alpha, with /BC and /TR), blend modes and isolated and knockout groups are composited per plate. " +
            "Separable blend modes work on each plate as subtractive values; hue, saturation, colour and luminosity work on " +
            "the process plates and act like Normal on spot plates. A luminosity mask is taken from the process plates only. " +
            "Knockout groups take each object's shape as the pixels it covers. A non-isolated group nested in an isolated group " +
            "takes the backdrop it starts from as opaque. Ink that a group paints on all separations (/All) does not reach a " +
            "spot plate that is first used after the group. Explicit and colour-key /Mask entries of images leave the masked " +
            "samples unpainted. Overprint and overprint mode 1 are honoured.",
        "Strokes honour line width, dash patterns, caps, joins and the miter limit; a transformation that scales unevenly or " +
            "skews gives an elliptical pen. Dash patterns with a period under a quarter pixel are painted as solid lines.",
        "JPEG 2000 and JBIG2 images are rasterized through a decoder registered in PdfOpenOptions.Filters, with the opacity " +
            "of a JPEG 2000 image's /SMaskInData; without one they are skipped with a warning.",
        "A tiling cell is rendered over one step (XStep by YStep from the corner of its /BBox) without clipping to the /BBox; " +
            "the /Background of shading patterns is not painted.",
    ];

    /// <summary>
    /// Integers come back from ReadArray as doubles, so a whole value is turned back into an
    /// integer: 3.0 gives PdfInteger 3 and 2.5 gives PdfReal 2.5. The 1e15 bound keeps the cast to
    /// long exact, so larger whole values stay reals. Any other kind of value becomes PdfNull.
    /// </summary>
    private static PdfObject ToPdf(object value) => value switch
    {
        double n when n == Math.Floor(n) && Math.Abs(n) < 1e15 => PdfInteger.Of((long)n),
        double n => new PdfReal(n),
        PdfName name => name,
        byte[] bytes => new PdfString(bytes),
        List<object> list => new PdfArray(list.Select(ToPdf)),
        _ => PdfNull.Instance,
    };

    /// <summary>
    /// Reads an image mask as 1-bit grey samples, whatever its dictionary says. The result is
    /// cached per stream even when it is null, so a mask that fails is warned about only once and
    /// later calls get null straight from the cache.
    /// </summary>
    private ImageSamples? StencilMask(PdfStream mask)
    {
        if (_images.TryGetValue(mask, out ImageSamples? cached))
        {
            return cached;
        }

        // A missing or non-positive Width or Height becomes 0, which fails the size test below and
        // gives the 'could not be read' warning.
        int width = (int)Number(mask.Dictionary.Get(PdfName.Of("Width")), 0);
        int height = (int)Number(mask.Dictionary.Get(PdfName.Of("Height")), 0);
        ImageSamples? result = null;
        bool clipped = false;

        // The product is taken in long so that two large ints cannot overflow before the
        // comparison.
        if (width > 0 && height > 0 && (long)width * height <= MaxMeshBytes)
        {
            result = ImageSamples.Load(mask, InkColorSpace.Gray, 1, width, height, _raster, out clipped);
        }

        if (result == null)
        {
            // clipped is only set when Load ran, so a mask rejected by the size test reports that
            // it could not be read rather than that it hit a limit.
            _warnings.Add(clipped
                ? "An image mask was skipped because a decode limit was reached (see PdfLimits); the image counts as unmasked."
                : "An image mask could not be read; the image counts as unmasked.");
        }

        _images[mask] = result;
        return result;
    }

    /// <summary>
    /// Reads a soft mask as grey samples at its own BitsPerComponent, 8 when absent, and caches it
    /// in the same _images table that StencilMask uses, null results included.
    /// </summary>
    private ImageSamples? SoftMask(PdfStream mask)
    {
        if (_images.TryGetValue(mask, out ImageSamples? cached))
        {
            return cached;
        }

        int width = (int)Number(mask.Dictionary.Get(PdfName.Of("Width")), 0);
        int height = (int)Number(mask.Dictionary.Get(PdfName.Of("Height")), 0);
        ImageSamples? result = null;
        bool clipped = false;

        if (width > 0 && height > 0 && (long)width * height <= MaxMeshBytes)
        {
            int bits = (int)Number(mask.Dictionary.Get(PdfName.BitsPerComponent), 8);
            result = ImageSamples.Load(mask, InkColorSpace.Gray, bits, width, height, _raster, out clipped);
        }

        if (result == null)
        {
            _warnings.Add(clipped
                ? "An image soft mask was skipped because a decode limit was reached (see PdfLimits); the image counts as opaque."
                : "An image soft mask could not be read; the image counts as opaque.");
        }

        // Storing null as well means a broken soft mask is not decoded again on every image that
        // refers to it.
        _images[mask] = result;
        return result;
    }

    /// <summary>
    /// Reads the elements after an opening bracket that the caller has already consumed. It stops
    /// at the closing bracket, at end of input, or at an invalid token, returning what it has so
    /// far. Integers are widened to double, names are kept as PdfName and strings as decoded bytes,
    /// and other token kinds are dropped.
    /// </summary>
    private static List<object> ReadArray(ref PdfLexer lexer, int depth)
    {
        List<object> result = [];

        while (true)
        {
            switch (lexer.Next())
            {
                case PdfTokenKind.EndOfInput:
                case PdfTokenKind.ArrayEnd:
                case PdfTokenKind.Invalid:
                    return result;
                case PdfTokenKind.Integer:
                    result.Add((double)lexer.IntegerValue);
                    break;
                case PdfTokenKind.Real:
                    result.Add(lexer.RealValue);
                    break;
                case PdfTokenKind.Name:
                    result.Add(lexer.NameValue!);
                    break;
                case PdfTokenKind.LiteralString:
                case PdfTokenKind.HexString:
                    result.Add(lexer.DecodeString());
                    break;
                case PdfTokenKind.ArrayStart:
                    // A nested array that would reach MaxArrayDepth is skipped whole, so its
                    // tokens do not spill into the outer array and the recursion stays bounded.
                    if (depth + 1 >= MaxArrayDepth)
                    {
                        SkipArray(ref lexer);
                    }
                    else
                    {
                        result.Add(ReadArray(ref lexer, depth + 1));
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Starts at depth 1 because the opening bracket has already been read, and returns after its
    /// matching bracket. It also returns at end of input or an invalid token.
    /// </summary>
    private static void SkipArray(ref PdfLexer lexer)
    {
        int depth = 1;

        while (depth > 0)
        {
            switch (lexer.Next())
            {
                case PdfTokenKind.EndOfInput:
                case PdfTokenKind.Invalid:
                    return;
                case PdfTokenKind.ArrayStart:
                    depth++;
                    break;
                case PdfTokenKind.ArrayEnd:
                    depth--;
                    break;
            }
        }
    }

    /// <summary>
    /// Starts at depth 1 for the opening &lt;&lt; the caller has read, and counts nested
    /// dictionaries until the matching &gt;&gt; or the end of input.
    /// </summary>
    private static void SkipDictionary(ref PdfLexer lexer)
    {
        int depth = 1;

        while (depth > 0)
        {
            switch (lexer.Next())
            {
                case PdfTokenKind.EndOfInput:
                    return;
                case PdfTokenKind.DictionaryStart:
                    depth++;
                    break;
                case PdfTokenKind.DictionaryEnd:
                    depth--;
                    break;
            }
        }
    }

    /// <summary>
    /// Any array that does not yield exactly six numbers gives the identity matrix.
    /// </summary>
    private static PdfMatrix Matrix(PdfArray array)
    {
        double[] values = InkFunctions.Numbers(array, []);
        return values.Length == 6 ? new PdfMatrix(values[0], values[1], values[2], values[3], values[4], values[5]) : PdfMatrix.Identity;
    }

    /// <summary>
    /// Corners are normalised, so [10 20 0 5] gives the rectangle from (0, 5) to (10, 20). Any
    /// count other than four gives the default rectangle.
    /// </summary>
    private static PdfRectangle Rect(PdfArray array)
    {
        double[] values = InkFunctions.Numbers(array, []);
        return values.Length == 4
            ? new PdfRectangle(Math.Min(values[0], values[2]), Math.Min(values[1], values[3]),
                Math.Max(values[0], values[2]), Math.Max(values[1], values[3]))
            : default;
    }

    /// <summary>
    /// The bit depth of a JPEG 2000 image once read per pixel, from its data length and the pixel count.
    /// PDF 2.0 lets the data carry the components' bit depths, in which case the dictionary's is 0.
    /// </summary>
    internal static int JpxBits(long length, long pixels, int colours, bool inData)
    {
        // Tries each component count with 1 and then 2 bytes per sample, and returns 8 or 16 bits
        // at the first exact match. Example: a grey image of 10000 pixels with 20000 bytes matches
        // 2 components × 1 byte when the opacity is in the data (8 bits), but 1 component × 2
        // bytes otherwise (16 bits).
        if (colours > 0)
        {
            // With the opacity in the data, the samples usually carry one component more than the
            // colour space.
            foreach (int extra in inData ? new[] { colours + 1, colours } : new[] { colours, colours + 1 })
            {
                for (int i = 0; i < 2; i++)
                {
                    // Samples of 1 or 2 bytes, that is 8 or 16 bits.
                    int bytes = i + 1;

                    if (length == pixels * extra * bytes)
                    {
                        return 8 * bytes;
                    }
                }
            }
        }

        // Otherwise six, eight or ten bytes per pixel are read as 16-bit samples.
        long per = length / pixels;
        // Example: 60000 bytes over 10000 pixels is 6 bytes a pixel, which gives 16 bits. 12 bytes
        // a pixel, an odd count, or a length not a whole multiple of the pixel count all give 8.
        return length % pixels != 0 || per <= 5 || per % 2 != 0 || per > 10 ? 8 : 16;
    }

    /// <summary>
    /// Returns a per-pixel painter in device coordinates, or null when the shading can't be
    /// painted. ShadingPaint is tried first. If it declines, type 1 goes to the function-based
    /// painter, and types 4 to 7 go to the mesh painter, which needs the shading to resolve to a
    /// stream. Every other type gives null.
    /// </summary>
    private Func<int, int, InkValue>? ShadingPaintAt(PdfObject shading, PdfDictionary? dictionary, PdfDictionary? resources, PdfMatrix toDevice)
    {
        ShadingPaint? picture = ShadingPaint.Create(this, dictionary, resources, toDevice);

        if (picture != null)
        {
            return picture.At;
        }

        // A missing dictionary or ShadingType reads as 0 and so ends in null.
        int type = dictionary?.GetInt(PdfName.Of("ShadingType"), 0) ?? 0;

        if (type is 1 or (4 or 5 or 6 or 7))
        {
            if (type == 1)
            {
                FunctionShadingPaint? function = FunctionShadingPaint.Create(this, dictionary, resources, toDevice);
                return function == null ? null : function.At;
            }

            if (shading.Resolve() is PdfStream mesh)
            {
                return MeshShadingPaint.Create(this, mesh, resources, toDevice);
            }
        }

        return null;
    }

    /// <summary>
    /// Per-vertex cost of a mesh: the fixed vertex size plus 8 bytes, the size of a double, for
    /// each colour component.
    /// </summary>
    private static long ColourBytes(int components) => VertexBytes + 8L * components;

    /// <summary>Shows the glyphs of a string: outlines where the font has them, boxes where it has none.</summary>
    private void ShowGlyphs(byte[] bytes, ref TextRun run)
    {
        int offset = 0;

        while (offset < bytes.Length)
        {
            int code;
            int length;

            if (run.outlines != null)
            {
                code = run.outlines.Decoder.ReadCode(bytes, offset, out length);
            }
            else
            {
                length = run.widths.TwoByte ? 2 : 1;

                // A trailing lone byte of a two-byte font is dropped.
                if (offset + length > bytes.Length)
                {
                    break;
                }

                code = run.widths.TwoByte ? bytes[offset] << 8 | bytes[offset + 1] : bytes[offset];
            }

            offset += length;
            // Only a two-byte font with outlines maps codes to CIDs, and every other font uses the
            // code itself as the width key.
            int cid = run.outlines != null && run.widths.TwoByte ? run.outlines.Decoder.ToCid(code) : code;
            double width = run.widths.Width(cid);
            double advance = 0;
            double originX = 0;
            double originY = 0;

            // In vertical writing the metrics give the advance and the glyph origin, which the
            // translation below moves to the text position.
            if (run.vertical)
            {
                (advance, originX, originY) = run.widths.VerticalMetrics(cid, width);
            }

            // Built from the inside out: shift by the origin, scale by font size (horizontal
            // scaling on x only), lift by the rise, then apply the text matrix and the CTM.
            PdfMatrix glyph = PdfMatrix.Translation(-originX, -originY)
                * new PdfMatrix(run.size * run.scale, 0, 0, run.size, 0, _state.Rise) * run.text.Matrix * _state.Ctm;

            if (run.widths.IsType3)
            {
                // Type 3 glyphs are drawn at once rather than gathered into the run.
                DrawType3Glyph(run.font, code, glyph, run.resources, run.depth);
            }
            else
            {
                // Once the raster budget is spent, no outline is requested, so the glyph falls
                // back to a box. An empty outline adds nothing, and only null gives a box.
                List<List<PdfPoint>>? outline = _raster.Exhausted ? null : run.outlines?.Outline(code, _raster);

                if (outline != null)
                {
                    foreach (List<PdfPoint> contour in outline)
                    {
                        // Each contour is charged to the raster budget by point count before it is
                        // kept, and gathering stops as soon as the budget runs out.
                        _raster.Spend(contour.Count);

                        if (_raster.Exhausted)
                        {
                            break;
                        }

                        run.shapes.Add(contour.Select(glyph.Transform).ToList());
                        run.shapePoints += contour.Count;
                    }

                    // Flushes the run after about a million gathered points, painting what has
                    // been collected and starting fresh, which bounds the memory one long string
                    // can hold.
                    if (run.shapePoints >= 1_048_576)
                    {
                        PaintGlyphs(run.text, run.boxes, run.shapes, run.resources);
                        run.boxes = [];
                        run.shapes = [];
                        run.shapePoints = 0;
                    }
                }
                else
                {
                    double bottom;
                    double top;

                    if (run.vertical)
                    {
                        bottom = originY + 0.85 * advance;
                        top = originY + 0.15 * advance;
                    }
                    else
                    {
                        bottom = 0;
                        top = 0.7;
                    }

                    run.boxes.Add(
                    [
                        glyph.Transform(new PdfPoint(0, bottom)),
                        glyph.Transform(new PdfPoint(width, bottom)),
                        glyph.Transform(new PdfPoint(width, top)),
                        glyph.Transform(new PdfPoint(0, top)),
                    ]);
                }
            }

            // Word spacing applies only to a single-byte code 32. Example: width 0.5, size 10,
            // char spacing 1, scale 1 advances 6 units, plus word spacing for a space.
            double spacing = _state.CharSpacing + (length == 1 && code == 32 ? _state.WordSpacing : 0);
            // Vertical advances are not multiplied by horizontal scaling, while horizontal ones
            // are, spacing included.
            run.text.Matrix = run.vertical
                ? PdfMatrix.Translation(0, advance * run.size + spacing) * run.text.Matrix
                : PdfMatrix.Translation((width * run.size + spacing) * run.scale, 0) * run.text.Matrix;
        }
    }

    /// <summary>The soft mask planes already painted, by mask, transform, box, forced value and rendering intent.</summary>
    private sealed class SoftMaskCache
    {
        /// <summary>
        /// Not changed by this class, so whoever adds planes keeps it up to date.
        /// </summary>
        public long RetainedBytes { get; set; }

        /// <summary>The number of cached planes.</summary>
        public int Count => _planes.Count;

        /// <summary>The plane cached for a mask under a transform and box, if there is one.</summary>
        public bool TryGet(PdfDictionary mask, PdfMatrix ctm, (int X0, int Y0, int X1, int Y1)? box, InkValue force, InkIntent intent, out SoftMaskPlane plane)
        {
            // When nothing is found, plane is null despite its non-nullable type, so callers must
            // check the return value first.
            bool found = _planes.TryGetValue(new Key(mask, ctm, box, force, intent), out SoftMaskPlane? cached);
            plane = cached!;
            return found;
        }

        /// <summary>Remember the plane of a mask under a transform and <paramref name="box"/>, unless the mask already has its share of planes or the table is full.</summary>
        public void Add(PdfDictionary mask, PdfMatrix ctm, (int X0, int Y0, int X1, int Y1)? box, InkValue force, InkIntent intent, SoftMaskPlane plane)
        {
            // A mask not seen before starts from a count of 0.
            _counts.TryGetValue(mask, out int count);

            // A full table, a mask that already has 64 planes, or a key that is already present
            // leaves the cache unchanged. The count only rises when a plane is stored, and the
            // first plane stored for a key is kept.
            if (count < MaxPerMask && _planes.Count < MaxEntries && _planes.TryAdd(new Key(mask, ctm, box, force, intent), plane))
            {
                _counts[mask] = count + 1;
            }
        }

        private readonly Dictionary<Key, SoftMaskPlane> _planes = new();

        // The number of planes cached per mask.
        private readonly Dictionary<PdfDictionary, int> _counts = new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Caps on planes per mask and on planes overall, so a mask drawn under many different
        /// transforms cannot fill the cache on its own.
        /// </summary>
        internal const int MaxPerMask = 64;
        internal const int MaxEntries = 4096;

        /// <summary>A mask with its rounded CTM, its box, its forced value and its rendering intent.</summary>
        private readonly struct Key : IEquatable<Key>
        {
            private readonly PdfDictionary _mask;
            private readonly PdfMatrix _ctm;
            private readonly (int X0, int Y0, int X1, int Y1)? _box;
            private readonly InkValue _force;
            private readonly InkIntent _intent;

            public Key(PdfDictionary mask, PdfMatrix ctm, (int X0, int Y0, int X1, int Y1)? box, InkValue force, InkIntent intent)
            {
                _mask = mask;
                // Rounding the linear terms to 9 digits and the translation to 6 lets transforms
                // that differ only by floating-point noise share one entry.
                _ctm = new PdfMatrix(Round(ctm.A, 9), Round(ctm.B, 9), Round(ctm.C, 9), Round(ctm.D, 9), Round(ctm.E, 6), Round(ctm.F, 6));
                _box = box;
                _force = force;
                _intent = intent;
            }

            /// <summary>
            /// Mask and forced value compare by identity, not by content, matching the
            /// identity-based hashes below. A null forced value hashes as 0.
            /// </summary>
            public bool Equals(Key other) => ReferenceEquals(_mask, other._mask) && _ctm.Equals(other._ctm) && _box == other._box
                && ReferenceEquals(_force, other._force) && _intent == other._intent;

            public override bool Equals(object? obj) => obj is Key other && Equals(other);

            public override int GetHashCode() =>
                HashCode.Combine(RuntimeHelpers.GetHashCode(_mask), _ctm, _box, _force == null ? 0 : RuntimeHelpers.GetHashCode(_force), _intent);

            private static double Round(double value, int digits)
            {
                // Adding zero turns a negative zero into a positive one, so both share a key.
                return double.IsFinite(value) ? Math.Round(value, digits) + 0.0 : value;
            }
        }
    }

    /// <summary>The graphics state, pushed by <c>q</c>.</summary>
    private sealed class GraphicsState
    {
        /// <summary>
        /// The members start at the defaults of a fresh state: black grey fill and stroke, width 1,
        /// miter limit 10, full opacity, Normal blend, relative colorimetric intent, and horizontal
        /// scaling as a factor of 1.
        /// </summary>
        public PdfMatrix Ctm { get; set; }

        public ClipMask? Clip { get; set; }

        /// <summary>
        /// Marks the state that may release Clip. Clones start without that mark even though they
        /// share the same clip.
        /// </summary>
        public bool OwnsClip { get; set; }

        public InkColorSpace FillSpace { get; set; } = InkColorSpace.Gray;

        public InkColorSpace StrokeSpace { get; set; } = InkColorSpace.Gray;

        public double[] FillComponents { get; set; } = [0];

        public double[] StrokeComponents { get; set; } = [0];

        public PdfObject? FillPattern { get; set; }

        public PdfObject? StrokePattern { get; set; }

        public double LineWidth { get; set; } = 1;

        public int LineCap { get; set; }

        public int LineJoin { get; set; }

        public double MiterLimit { get; set; } = 10;

        public double[] Dash { get; set; } = [];

        public double DashPhase { get; set; }

        /// <summary>The transform a tiling pattern's cell is painted from, fixed where the operator that selected it runs.</summary>
        public PdfMatrix PatternBase { get; set; }

        public double FillAlpha { get; set; } = 1;

        public double StrokeAlpha { get; set; } = 1;

        public InkBlendMode Blend { get; set; } = InkBlendMode.Normal;

        /// <summary>The painted soft mask in effect.</summary>
        public SoftMaskPlane? SoftMask { get; set; }

        public bool FillOverprint { get; set; }

        public bool StrokeOverprint { get; set; }

        public int OverprintMode { get; set; }

        public PdfDictionary? Font { get; set; }

        public double FontSize { get; set; }

        public double CharSpacing { get; set; }

        public double WordSpacing { get; set; }

        public double HorizontalScale { get; set; } = 1;

        public double Leading { get; set; }

        public double Rise { get; set; }

        public InkIntent Intent { get; set; } = InkIntent.RelativeColorimetric;

        public int RenderMode { get; set; }

        public GraphicsState Clone()
        {
            // MemberwiseClone copies references, so the clone shares the component and dash arrays
            // and the clip with the original. Those arrays have to be replaced rather than changed
            // in place.
            GraphicsState copy = (GraphicsState)MemberwiseClone();
            copy.OwnsClip = false;
            return copy;
        }
    }

    /// <summary>The text object's matrices.</summary>
    private sealed class TextState
    {
        public PdfMatrix Matrix { get; set; } = PdfMatrix.Identity;

        public PdfMatrix LineMatrix { get; set; } = PdfMatrix.Identity;

        /// <summary>The glyph shapes of the run, painted into the clip when its text ends.</summary>
        public List<List<PdfPoint>>? ClipGlyphs { get; set; }

        /// <summary>The points the clipping glyphs take together.</summary>
        public long ClipPoints { get; set; }

        public void NewLine(double tx, double ty)
        {
            LineMatrix = PdfMatrix.Translation(tx, ty) * LineMatrix;
            Matrix = LineMatrix;
        }
    }

    /// <summary>A path under construction, in device space and flattened.</summary>
    private sealed partial class PathBuilder
    {
        /// <summary>
        /// The list of the open subpath. It is the same list object held in _subpaths, so points
        /// added here appear in the stored subpath.
        /// </summary>
        private List<PdfPoint>? _current;

        /// <summary>
        /// With no open subpath this is the default point.
        /// </summary>
        public PdfPoint Current => _current is { Count: > 0 } ? _current[^1] : default;

        public IReadOnlyList<(List<PdfPoint>, bool Closed)> Subpaths => _subpaths;

        public void MoveTo(PdfPoint point)
        {
            _current = [point];
            _subpaths.Add((_current, false));
        }

        /// <summary>
        /// A LineTo with no open subpath starts one at the point instead.
        /// </summary>
        public void LineTo(PdfPoint point)
        {
            if (_current == null)
            {
                MoveTo(point);
                return;
            }

            _current.Add(point);
        }

        public void CurveTo(PdfPoint c1, PdfPoint c2, PdfPoint end)
        {
            // With no current point, the curve starts from its first control point.
            if (_current == null)
            {
                MoveTo(c1);
            }

            PdfPoint start = _current![^1];
            // The number of segments follows the control polygon's length in device space, about
            // one per 3 units, clamped to 2..64. A polygon of 30 units gives 10 segments, 1 unit
            // gives 2, and 1000 units gives 64.
            int steps = (int)Math.Clamp(Math.Ceiling((Distance(start, c1) + Distance(c1, c2) + Distance(c2, end)) / 3), 2, 64);

            for (int i = 1; i <= steps; i++)
            {
                double t = 1.0 * i / steps;
                double u = 1 - t;
                _current.Add(new PdfPoint(
                    u * u * u * start.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * end.X,
                    u * u * u * start.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * end.Y));
            }
        }

        public void Close()
        {
            if (_current == null || _subpaths.Count == 0)
            {
                return;
            }

            // The closed flag is set on the stored tuple, whose list is the open subpath.
            _subpaths[^1] = (_subpaths[^1].Item1, true);

            // The next subpath starts at this one's first point.
            PdfPoint first = _current[0];
            // A new open subpath begins at the closed one's first point, so a LineTo after closing
            // continues from there.
            _current = [first];
            _subpaths.Add((_current, false));
        }
    }
}

/*
 * Interprets a page's content-stream operators one at a time, keeping geometry in a path builder,
 * per-block text matrices in a TextState and every other parameter in `_state`. A painting
 * operator first rasterises a shape into `_raster` and then paints ink over it with the current
 * alpha, overprint mode and clip. Clipping is deferred: W and W* only set a pending flag, which is
 * consumed after the next painting operator. Colours come from the fill or stroke colour space. A
 * pattern instead yields either a tiling cell measured in a nested rasterizer or a shading that is
 * sampled per pixel or averaged. Cells and sampled function bytes are cached in dictionaries
 * shared with nested rasterizers.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Renders one page's content stream into a separation raster, so that every colour is measured in
/// the ink it will actually run.
/// </summary>
internal sealed partial class SeparationRasterizer
{
    /// <summary>
    /// Dispatches one operator with its already-parsed operands, and operators not listed are
    /// ignored. `clipPending` is carried between calls by the caller: 0 means no clip is pending, 1
    /// means a nonzero-winding clip and 2 means an even-odd clip. `depth` is handed on to
    /// ExtGState, form and text handling.
    /// </summary>
    private void Execute(string op, List<object> args, PdfDictionary? resources,
        PathBuilder path, TextState text, ref int clipPending, int depth)
    {
        switch (op)
        {
            case "q":
                // Past MaxSaveDepth a q is only counted, not pushed, so that the matching Q
                // consumes the count and q/Q pairs stay balanced.
                if (_stack.Count >= MaxSaveDepth)
                {
                    _ignoredSaves++;
                    _warnings.Add($"Graphics states are nested deeper than {MaxSaveDepth} levels; "
                        + "the deeper saves were ignored.");
                }
                else
                {
                    Save();
                }
                break;
            case "Q":
                // Q first consumes saves that were ignored. A real restore happens only while the
                // stack is above `_floor`, so an unmatched Q at or below it does nothing.
                if (_ignoredSaves > 0)
                {
                    _ignoredSaves--;
                }
                else if (_stack.Count > _floor)
                {
                    RestoreTo(_stack.Count - 1);
                }
                break;
            case "cm":
                // The operand matrix premultiplies the CTM, so it acts in the current user space.
                // For example, cm 1 0 0 1 10 0 moves the user point (1,0) to (11,0) before the old
                // CTM is applied.
                _state.Ctm = new PdfMatrix(N(args, 0), N(args, 1), N(args, 2), N(args, 3), N(args, 4), N(args, 5))
                    * _state.Ctm;
                break;
            case "w":
                _state.LineWidth = N(args, 0);
                break;
            case "J":
                _state.LineCap = (int)N(args, 0);
                break;
            case "j":
                _state.LineJoin = (int)N(args, 0);
                break;
            case "M":
                _state.MiterLimit = N(args, 0);
                break;
            case "d":
                // Only the numeric entries of the dash array are kept. A missing or non-array
                // operand gives an empty dash.
                _state.Dash = args.Count > 0 && args[0] is List<object> pattern
                    ? [.. pattern.OfType<double>()] : [];
                _state.DashPhase = N(args, 1);
                break;
            case "gs":
                ApplyExtGState(resources, args, depth);
                break;
            case "ri":
                _state.Intent = InkIntents.Parse(Arg<PdfName>(args, 0)?.ToString());
                break;
            case "m":
                // Path points are stored already in device space, so a cm that comes later does
                // not move points already in the path.
                path.MoveTo(_state.Ctm.Transform(new PdfPoint(N(args, 0), N(args, 1))));
                break;
            case "l":
                path.LineTo(_state.Ctm.Transform(new PdfPoint(N(args, 0), N(args, 1))));
                break;
            case "c":
                // Each control point is read as an x,y pair starting at the given operand index.
                path.CurveTo(P(args, 0), P(args, 2), P(args, 4));
                break;
            case "v":
                // v uses the current point as the first control point.
                path.CurveTo(path.Current, P(args, 0), P(args, 2));
                break;
            case "y":
                // y repeats the end point as the second control point.
                path.CurveTo(P(args, 0), P(args, 2), P(args, 2));
                break;
            case "h":
                path.Close();
                break;
            case "re":
                // Each corner is transformed on its own, so a rotated or skewed CTM yields a
                // parallelogram rather than an axis-aligned box.
                var (x, y, w, h) = (N(args, 0), N(args, 1), N(args, 2), N(args, 3));
                path.MoveTo(_state.Ctm.Transform(new PdfPoint(x, y)));
                path.LineTo(_state.Ctm.Transform(new PdfPoint(x + w, y)));
                path.LineTo(_state.Ctm.Transform(new PdfPoint(x + w, y + h)));
                path.LineTo(_state.Ctm.Transform(new PdfPoint(x, y + h)));
                path.Close();
                break;
            // All painting operators share one branch. s, b and b* close the path first, fills use
            // the even-odd rule when the operator ends in '*', and every one of them, n included,
            // applies a pending clip and clears the path.
            case "f" or "F" or "f*" or "B" or "B*" or "b" or "b*" or "s" or "S" or "n":
                if (op is "s" or "b" or "b*")
                {
                    path.Close();
                }
                if (op is "f" or "F" or "f*" or "B" or "B*" or "b" or "b*")
                {
                    // PaintShape takes no geometry, so the path must be rasterised into the shape
                    // before the ink is painted.
                    _raster.FillPolygons(path.Polygons(), op.EndsWith('*'));
                    PaintFill(resources);
                }
                if (op is "S" or "s" or "B" or "B*" or "b" or "b*")
                {
                    // The stroke outline is built from the same path and painted after the fill,
                    // so B and b paint the stroke over the fill.
                    StrokeInto(path);
                    PaintStroke(resources);
                }
                // The clip is applied after painting, so the operator's own paint is not clipped
                // by its path. The polygons are filled again because the stroke may have replaced
                // the shape, and a value of 2 selects even-odd.
                if (clipPending != 0)
                {
                    _raster.FillPolygons(path.Polygons(), clipPending == 2);
                    ClipToShape();
                    clipPending = 0;
                }
                path.Clear();
                break;
            case "W":
                // Only marks the clip. It takes effect at the next painting operator.
                clipPending = 1;
                break;
            case "W*":
                clipPending = 2;
                break;
            case "CS":
                // Selecting a space resets the components to that space's initial colour and drops
                // any pattern.
                _state.StrokeSpace = InkColorSpace.Parse(Arg<PdfName>(args, 0), resources);
                _state.StrokeComponents = _state.StrokeSpace.Initial();
                _state.StrokePattern = null;
                break;
            case "cs":
                _state.FillSpace = InkColorSpace.Parse(Arg<PdfName>(args, 0), resources);
                _state.FillComponents = _state.FillSpace.Initial();
                _state.FillPattern = null;
                break;
            case "SC" or "SCN":
                // Numeric operands become the components. A trailing name is looked up under the
                // Pattern resources, and anything else clears the pattern.
                _state.StrokeComponents = Numbers(args);
                _state.StrokePattern = args.Count > 0 && args[^1] is PdfName sName
                    ? resources?.GetDictionary(PdfName.Of("Pattern"))?.Get(sName) : null;
                break;
            case "sc" or "scn":
                _state.FillComponents = Numbers(args);
                _state.FillPattern = args.Count > 0 && args[^1] is PdfName fName
                    ? resources?.GetDictionary(PdfName.Of("Pattern"))?.Get(fName) : null;
                break;
            case "G":
                // The device operators set the space and components directly and also clear any
                // pattern.
                SetStroke(InkColorSpace.Gray, args);
                break;
            case "g":
                SetFill(InkColorSpace.Gray, args);
                break;
            case "RG":
                SetStroke(InkColorSpace.Rgb, args);
                break;
            case "rg":
                SetFill(InkColorSpace.Rgb, args);
                break;
            case "K":
                SetStroke(InkColorSpace.Cmyk, args);
                break;
            case "k":
                SetFill(InkColorSpace.Cmyk, args);
                break;
            case "sh":
                // The shading is painted under the current CTM, bounded by its BBox or else by the
                // clip.
                if (Arg<PdfName>(args, 0) is { } shName &&
                    resources?.GetDictionary(PdfName.Of("Shading"))?.Get(shName) is { } shading)
                {
                    PaintShading(shading, resources, _state.Ctm);
                }
                break;
            case "Do":
                if (Arg<PdfName>(args, 0) is { } xName &&
                    resources?.GetDictionary(XObjectKey)?.Get(xName) is PdfStream xObject)
                {
                    // Only Image and Form subtypes are drawn. Any other subtype is skipped.
                    switch (PdfReportBuilder.Name(xObject.Dictionary.Get(PdfName.Subtype)))
                    {
                        case "Image":
                            DrawImage(xObject, resources, false);
                            break;
                        case "Form":
                            DrawForm(xObject, resources, depth);
                            break;
                    }
                }
                break;
            case "BT":
                // BT resets both text matrices and discards glyph outlines collected for clipping.
                text.Matrix = text.LineMatrix = PdfMatrix.Identity;
                text.ClipGlyphs = null;
                text.ClipPoints = 0;
                break;
            case "ET":
                // A text clipping mode makes the glyphs clip what is drawn afterwards, exactly as a
                // clipped path does: the accumulated glyph outlines become the clip.
                if (text.ClipGlyphs is { } clipGlyphs)
                {
                    // The outlines use the nonzero rule, and clearing them afterwards keeps the
                    // next ET from clipping a second time.
                    _raster.FillPolygons(clipGlyphs, false);
                    ClipToShape();
                    text.ClipGlyphs = null;
                    text.ClipPoints = 0;
                }
                break;
            case "Tc":
                _state.CharSpacing = N(args, 0);
                break;
            case "Tw":
                _state.WordSpacing = N(args, 0);
                break;
            case "Tz":
                // Tz is given in percent, so Tz 80 stores 0.8.
                _state.HorizontalScale = N(args, 0) / 100d;
                break;
            case "TL":
                _state.Leading = N(args, 0);
                break;
            case "Tf":
                _state.Font = Arg<PdfName>(args, 0) is { } fontName
                    ? resources?.GetDictionary(PdfName.Of("Font"))?.GetDictionary(fontName) : null;
                _state.FontSize = N(args, 1);
                break;
            case "Tr":
                _state.RenderMode = (int)N(args, 0);
                break;
            case "Ts":
                _state.Rise = N(args, 0);
                break;
            case "Td":
                text.NewLine(N(args, 0), N(args, 1));
                break;
            case "TD":
                // TD also sets the leading to the negated ty, so TD 0 -12 makes a following T*
                // move down by 12.
                _state.Leading = -N(args, 1);
                text.NewLine(N(args, 0), N(args, 1));
                break;
            case "Tm":
                // Tm replaces both matrices outright rather than concatenating with them.
                text.LineMatrix = new PdfMatrix(N(args, 0), N(args, 1), N(args, 2),
                    N(args, 3), N(args, 4), N(args, 5));
                text.Matrix = text.LineMatrix;
                break;
            case "T*":
                text.NewLine(0, -_state.Leading);
                break;
            case "Tj":
                // Tj and TJ both pass their last operand to ShowText, which receives a string for
                // Tj and an array for TJ.
                ShowText(text, args.Count > 0 ? args[^1] : null, resources, depth);
                break;
            case "TJ":
                ShowText(text, args.Count > 0 ? args[^1] : null, resources, depth);
                break;
            case "'":
                text.NewLine(0, -_state.Leading);
                ShowText(text, args.Count > 0 ? args[^1] : null, resources, depth);
                break;
            case "\"":
                // The " operator takes word spacing, then character spacing, then the string, and
                // moves to the next line before showing the string.
                _state.WordSpacing = N(args, 0);
                _state.CharSpacing = N(args, 1);
                text.NewLine(0, -_state.Leading);
                ShowText(text, args.Count > 0 ? args[^1] : null, resources, depth);
                break;
        }
    }

    /// <summary>
    /// Reads x at `index` and y at `index + 1`, then maps the point into device space.
    /// </summary>
    private PdfPoint P(List<object> args, int index) =>
        _state.Ctm.Transform(new PdfPoint(N(args, index), N(args, index + 1)));

    /// <summary>
    /// A missing, non-numeric, NaN or infinite operand reads as 0, so malformed operands degrade
    /// without throwing.
    /// </summary>
    private static double N(List<object> args, int index) =>
        index < args.Count && args[index] is double d && double.IsFinite(d) ? d : 0;

    /// <summary>
    /// Returns null when the operand is absent or of another type.
    /// </summary>
    private static T? Arg<T>(List<object> args, int index) where T : class =>
        index < args.Count ? args[index] as T : null;

    /// <summary>
    /// Collects every numeric operand in order and skips names, such as a trailing pattern name.
    /// </summary>
    private static double[] Numbers(List<object> args) => [.. args.OfType<double>()];

    private void SetFill(InkColorSpace space, List<object> args)
    {
        _state.FillSpace = space;
        _state.FillComponents = Numbers(args);
        _state.FillPattern = null;
    }

    private void SetStroke(InkColorSpace space, List<object> args)
    {
        _state.StrokeSpace = space;
        _state.StrokeComponents = Numbers(args);
        _state.StrokePattern = null;
    }

    /// <summary>
    /// A forced ink overrides every fill and stroke colour. Nested rasterizers use it to mark
    /// uncoloured tiling cells in solid black.
    /// </summary>
    private InkValue FillInk() => _forceInk
        ?? Ink(_state.FillSpace, _state.FillComponents, _state.FillPattern);

    private InkValue StrokeInk() => _forceInk
        ?? Ink(_state.StrokeSpace, _state.StrokeComponents, _state.StrokePattern);

    /// <summary>
    /// Non-pattern spaces convert their components directly. A pattern resolves to a shading
    /// average, a measured tiling cell or a half-tint fallback.
    /// </summary>
    private InkValue Ink(InkColorSpace space, double[] components, PdfObject? pattern)
    {
        if (space.Kind != InkSpaceKind.Pattern)
        {
            return space.ToInk(components, _raster);
        }

        var dictionary = pattern?.Resolve() switch
        {
            PdfStream stream => stream.Dictionary, PdfDictionary plain => plain, _ => null
        };
        if (dictionary is null)
        {
            return InkValue.None;
        }
        // For a shading pattern used as a single colour, the shading's averaged colour is
        // returned, without resources.
        if (dictionary.GetInt(PdfName.Of("PatternType"), 1) == 2)
        {
            return dictionary.Get(PdfName.Of("Shading")) is { } shading
                ? ShadingInk(shading, null) : InkValue.None;
        }

        // An uncoloured tiling pattern (PaintType 2) takes the colour of its base space at every
        // point it covers: that colour is weighted by the fraction of the cell that the cell
        // actually paints.
        var uncoloured = dictionary.GetInt(PdfName.Of("PaintType"), 1) == 2;
        // `pattern` cannot be null here because `dictionary` came from it. A coloured cell returns
        // its own plane averages, and an uncoloured cell returns its base colour scaled by the
        // fraction of the cell it covers.
        if (pattern!.Resolve() is PdfStream tilingStream && TilingCellOf(tilingStream, uncoloured) is { } tiling)
        {
            if (!uncoloured)
            {
                return tiling.ToInk(_raster);
            }
            var baseSpace = space.Base;
            return baseSpace is null
                ? InkValue.None
                : baseSpace.ToInk(components, _raster).Scaled(tiling.Coverage);
        }
        if (!uncoloured)
        {
            // When the cell cannot be measured (nesting limit, exhausted budget, bad steps or a
            // non-stream pattern), a half-strength black or half the base colour stands in.
            return InkValue.Process(0, 0, 0, 0.5);
        }
        var fallbackBase = space.Base;
        return fallbackBase is null
            ? InkValue.Process(0, 0, 0, 0.5)
            : fallbackBase.ToInk(components, _raster).Scaled(0.5);
    }

    /// <summary>
    /// Cells are cached per pattern stream. A cached null, whether a cell in progress or one that
    /// failed, returns null at once, so a failure is never retried.
    /// </summary>
    private TilingCell? TilingCellOf(PdfStream pattern, bool uncoloured)
    {
        if (_tilingCells.TryGetValue(pattern, out var cell))
        {
            return cell;
        }
        // At most two levels of patterns inside patterns are measured.
        if (_patternDepth >= 2 || _raster.Exhausted)
        {
            return null;
        }
        // Registering the cell first stops a pattern whose resources name itself from recursing.
        _tilingCells[pattern] = null;

        var dictionary = pattern.Dictionary;
        var xStep = Math.Abs(Number(dictionary.Get(PdfName.Of("XStep"))?.Resolve(), 0));
        var yStep = Math.Abs(Number(dictionary.Get(PdfName.Of("YStep"))?.Resolve(), 0));
        var box = Rect(dictionary.GetArray(PdfName.Of("BBox")));
        // Math.Abs accepts negative steps. The IsFinite checks are needed because a NaN step
        // passes the `<= 0` test.
        if (xStep <= 0 || yStep <= 0 || !double.IsFinite(xStep) || !double.IsFinite(yStep))
        {
            return null;
        }
        var patternMatrix = Matrix(dictionary.GetArray(PdfName.Of("Matrix"))) * _state.PatternBase;
        // The square root of the determinant is the average linear scale. A matrix scaling by 2 on
        // both axes has determinant 4 and gives a scale of 2.
        var scale = Math.Sqrt(Math.Abs(patternMatrix.Determinant));
        // The cell raster is step times scale pixels, clamped to 64..256. For example, xStep 20 at
        // scale 2 gives 40, which becomes 64.
        var width = (int)Math.Clamp(Math.Ceiling(xStep * scale), 64, 256);
        var height = (int)Math.Clamp(Math.Ceiling(yStep * scale), 64, 256);
        // Maps pattern space onto the cell raster. x is stretched by width/xStep with box.Left at
        // column 0, and y is flipped so that box.Bottom lands on row `height` and box.Bottom +
        // yStep on row 0.
        var toCell = new PdfMatrix(width / xStep, 0, 0, -height / yStep,
            -box.Left * width / xStep, (box.Bottom + yStep) * height / yStep);
        // The cell is marked into an isolated raster of its own, whose work is bounded by the
        // cell's area, and the work spent is charged to this measurement afterwards.
        var local = new InkRaster(width, height, Math.Max(1 << 24, WorkPerPixel * width * height),
            _raster.CancellationToken)
        {
            Color = _raster.Color
        };
        // The nested rasterizer shares both caches. For an uncoloured cell it forces full black,
        // so its coverage can be read from the resulting planes.
        var nested = new SeparationRasterizer(local, toCell, _cache, _tilingCells)
        {
            _patternDepth = _patternDepth + 1,
            _forceInk = uncoloured ? InkValue.Process(0, 0, 0, 1) : null
        };
        var code = Decode(pattern);
        if (code is not null)
        {
            nested.Run(code, dictionary.GetDictionary(ResourcesKey), 0);
        }
        // The parent is charged the cell's work plus one unit per cell pixel.
        _raster.Spend(local.Work + (long)width * height);
        // The merged operator count is capped at 4,000,001 so that the int cannot overflow.
        _operators = (int)Math.Min(4_000_001, (long)_operators + nested._operators);
        _warnings.UnionWith(nested._warnings);
        if (local.Exhausted)
        {
            _warnings.Add("A tiling pattern cell needs more work than the measurement allows; "
                + "the rest of the cell was not measured.");
        }
        // A plane's coverage is its mean byte value divided by 255. A 64x64 plane filled with 255
        // gives 1.0.
        var area = (double)width * height;
        var planes = new List<(string Ink, double Coverage)>();
        for (var index = 0; index < local.PlaneCount; index++)
        {
            long sum = 0;
            foreach (var value in local.Planes[index])
            {
                sum += value;
            }
            planes.Add((local.Names[index], sum / area / 255));
        }
        // The fourth plane, which matches the fourth component of the forced ink, is read as
        // coverage. With fewer than four planes the coverage is 0.
        var tilingCell = new TilingCell(planes.Count > 3 ? planes[3].Coverage : 0, planes);
        // Replaces the null placeholder registered before the cell was run.
        _tilingCells[pattern] = tilingCell;
        return tilingCell;
    }

    /// <summary>
    /// Paints the current shape with the fill colour scaled by `density`. A shading pattern is
    /// coloured per pixel, and the default density of 1 avoids rescaling.
    /// </summary>
    private void PaintFill(PdfDictionary? resources, double density = 1)
    {
        var shading = FillShading(resources);
        if (shading is not null)
        {
            _raster.PaintShape(Scaled(shading, density), _state.FillAlpha,
                _state.FillOverprint, _state.OverprintMode, _state.Clip);
        }
        else if (density == 1)
        {
            _raster.PaintShape(FillInk(), _state.FillAlpha, _state.FillOverprint, _state.OverprintMode,
                _state.Clip);
        }
        else
        {
            _raster.PaintShape(FillInk().Scaled(density), _state.FillAlpha, _state.FillOverprint,
                _state.OverprintMode, _state.Clip);
        }
    }

    private void PaintStroke(PdfDictionary? resources, double density = 1)
    {
        // A forced ink takes precedence over shading patterns, so inside an uncoloured cell the
        // stroke stays forced black.
        if (_forceInk is null && _state.StrokeSpace.Kind == InkSpaceKind.Pattern
            && ShadingPattern(_state.StrokePattern) is { } shading)
        {
            _raster.PaintShape(Scaled(ShadingPatternInk(shading, resources), density),
                _state.StrokeAlpha, _state.StrokeOverprint,
                _state.OverprintMode, _state.Clip);
        }
        else if (density == 1)
        {
            _raster.PaintShape(StrokeInk(), _state.StrokeAlpha, _state.StrokeOverprint,
                _state.OverprintMode, _state.Clip);
        }
        else
        {
            _raster.PaintShape(StrokeInk().Scaled(density), _state.StrokeAlpha, _state.StrokeOverprint,
                _state.OverprintMode, _state.Clip);
        }
    }

    /// <summary>
    /// Returns null for a forced ink, a non-pattern space or a pattern that is not a shading
    /// pattern. In those cases the caller falls back to FillInk.
    /// </summary>
    private Func<int, int, InkValue?>? FillShading(PdfDictionary? resources) =>
        _forceInk is null && _state.FillSpace.Kind == InkSpaceKind.Pattern
        && ShadingPattern(_state.FillPattern) is { } shading
            ? ShadingPatternInk(shading, resources)
            : null;

    /// <summary>Wraps a per-pixel shading colouring so that every colour it yields is scaled by the
    /// given density.</summary>
    private static Func<int, int, InkValue?> Scaled(Func<int, int, InkValue?> inkAt, double density)
    {
        // The last source colour and its scaled result are kept, so a colour returned again by
        // reference is not rescaled at every pixel.
        if (density == 1)
        {
            return inkAt;
        }
        InkValue? source = null;
        InkValue? scaled = null;
        return (x, y) =>
        {
            var color = inkAt(x, y);
            if (color is not null && !ReferenceEquals(color, source))
            {
                source = color;
                scaled = color.Scaled(density);
            }
            return color is null ? null : scaled;
        };
    }

    /// <summary>
    /// Accepts only pattern type 2 with a Shading entry. A stream or a plain dictionary may hold
    /// it.
    /// </summary>
    private static PdfDictionary? ShadingPattern(PdfObject? pattern) =>
        pattern?.Resolve() switch
        {
            PdfStream stream => stream.Dictionary,
            PdfDictionary plain => plain,
            _ => null
        } is { } dictionary && dictionary.GetInt(PdfName.Of("PatternType"), 1) == 2
             && dictionary.Get(PdfName.Of("Shading")) is not null ? dictionary : null;

    /// <summary>
    /// Colours each pixel through the shading in pattern space. When per-pixel evaluation is
    /// unavailable, the shading's averaged colour is used everywhere.
    /// </summary>
    private Func<int, int, InkValue?>? ShadingPatternInk(PdfDictionary pattern, PdfDictionary? resources)
    {
        var shading = pattern.Get(PdfName.Of("Shading"));
        var dictionary = ShadingDictionary(shading);
        var patternMatrix = Matrix(pattern.GetArray(PdfName.Of("Matrix"))) * _state.PatternBase;
        var inner = ShadingPaintAt(shading, dictionary, resources, patternMatrix)
            ?? ConstantInk(ShadingInk(shading, resources));
        // The BBox is tested against the pixel centre mapped back into shading space, and pixels
        // outside it return null. If the pattern matrix cannot be inverted, the BBox is not
        // applied.
        if (dictionary?.GetArray(PdfName.Of("BBox")) is { Count: 4 } boundsArray
            && patternMatrix.TryInvert(out var local))
        {
            var box = Rect(boundsArray);
            return (x, y) =>
            {
                var ink = local.Transform(new PdfPoint(x + 0.5, y + 0.5));
                return ink.X >= box.Left && ink.X <= box.Right && ink.Y >= box.Bottom
                    && ink.Y <= box.Top ? inner(x, y) : null;
            };
        }
        return inner;
    }

    private static Func<int, int, InkValue?> ConstantInk(InkValue ink) => (_, _) => ink;

    /// <summary>
    /// The shape is set first, to the transformed shading BBox or to the whole clip area, and is
    /// then painted with the fill alpha and overprint settings.
    /// </summary>
    private void PaintShading(PdfObject shading, PdfDictionary? resources, PdfMatrix toDevice)
    {
        var dictionary = ShadingDictionary(shading);
        if (dictionary is null)
        {
            return;
        }
        // The shading's bounding box, if it has one, bounds the painting; otherwise the shading
        // covers everything inside the clip.
        if (dictionary.GetArray(PdfName.Of("BBox")) is { Count: 4 } boxArray)
        {
            var box = Rect(boxArray);
            _raster.FillPolygons([[
                toDevice.Transform(new PdfPoint(box.Left, box.Bottom)),
                toDevice.Transform(new PdfPoint(box.Right, box.Bottom)),
                toDevice.Transform(new PdfPoint(box.Right, box.Top)),
                toDevice.Transform(new PdfPoint(box.Left, box.Top))
            ]], false);
        }
        else
        {
            _raster.FillAll(_state.Clip);
        }

        if (ShadingPaintAt(shading, dictionary, resources, toDevice) is { } perPixel)
        {
            _raster.PaintShape(perPixel, _state.FillAlpha, _state.FillOverprint, _state.OverprintMode,
                _state.Clip);
        }
        else
        {
            _raster.PaintShape(ShadingInk(shading, resources), _state.FillAlpha, _state.FillOverprint,
                _state.OverprintMode, _state.Clip);
        }
    }

    private static PdfDictionary? ShadingDictionary(PdfObject shading) => shading.Resolve() switch
    {
        PdfStream stream => stream.Dictionary,
        PdfDictionary plain => plain,
        _ => null
    };

    /// <summary>The dominant colour of a shading, evaluating its function at a few points across its
    /// domain so that a large gradient is not reduced to one point's colour.</summary>
    private InkValue ShadingInk(PdfObject shading, PdfDictionary? resources)
    {
        if (shading.Resolve() switch
            {
                PdfStream stream => stream.Dictionary,
                PdfDictionary plain => plain,
                _ => null
            } is not { } dictionary)
        {
            return InkValue.None;
        }
        var space = InkColorSpace.Parse(dictionary.Get(PdfName.Of("ColorSpace")), resources);
        var function = dictionary.Get(PdfName.Of("Function"));
        var domain = InkFunctions.Numbers(dictionary.GetArray(PdfName.Of("Domain")), [0, 1]);
        // Keeps at least one slot even when the space reports zero components.
        var sum = new double[Math.Max(1, space.Components)];
        var samples = 0;
        if (function is not null)
        {
            const int steps = 9;
            for (var step = 0; step < steps; step++)
            {
                var t = domain[0] + ((domain.Length > 1 ? domain[1] : 1) - domain[0]) * (step + 0.5) / steps;
                var values = InkFunctions.Evaluate(function, t, FunctionSamples);
                if (values is null)
                {
                    // Stops at the first failed evaluation and averages only the samples that
                    // succeeded.
                    break;
                }
                for (var index = 0; index < sum.Length && index < values.Length; index++)
                {
                    sum[index] += values[index];
                }
                samples++;
            }
        }
        if (samples == 0)
        {
            // With no Function, or when the first evaluation fails, every component is set to 0.5.
            _warnings.Add("A shading could not be evaluated and counts as a 50 % tint.");
            return space.ToInk(Enumerable.Repeat(0.5, sum.Length).ToArray(), _raster);
        }
        return space.ToInk([.. sum.Select(value => value / samples)], _raster);
    }

    /// <summary>
    /// Decoded bytes are cached per stream, including null for failures, so each stream is decoded
    /// at most once. The bytes are charged to the raster's work and to the shared memory budget.
    /// </summary>
    private byte[]? FunctionSamples(PdfStream stream)
    {
        if (_cache.FunctionSamples.TryGetValue(stream, out var cached))
        {
            return cached;
        }
        byte[]? decoded = null;
        try
        {
            decoded = stream.ReadDecoded();
            _raster.Spend(decoded.Length);
            // The work is charged even when the memory budget then refuses the bytes and the
            // function is skipped.
            if (!_cache.FunctionBytes.TryTake(decoded.Length))
            {
                decoded = null;
                _warnings.Add("A shading function was skipped because sampled functions take too much memory.");
            }
        }
        catch (PdfLimitExceededException ex)
        {
            _warnings.Add($"A shading function was skipped because a decode limit was reached: {ex.Message}");
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IOException or FormatException)
        {
            _warnings.Add("A shading function could not be decoded and was skipped.");
        }
        _cache.FunctionSamples[stream] = decoded;
        return decoded;
    }
}

using System.Buffers;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// The core of the canvas: its buffer and state, the writing of operators and operands, the
/// operator ordering rules, the colour, path and XObject operators the other pieces build on,
/// and the finished content.
/// </summary>
public sealed partial class PdfCanvas
{
    /// <summary>The kappa of a cubic Bézier quarter circle: 4/3 · (√2 − 1).</summary>
    private const double Kappa = 0.5522847498307936;

    /// <summary>The most encoded bytes an inline image may hold; larger ones go in an XObject.</summary>
    private const int MaxInlineImageBytes = 4096;

    private const string ClipTextInPerspective =
        "Text in a clipping rendering mode cannot be drawn in perspective unless its glyphs are painted as outlines: " +
        "keep PdfProjectionOptions.TextAsPaths on and use a font with outlines.";

    private ArrayBufferWriter<byte> _buffer = new(256);
    private State _state;
    private Projection? _projection;
    private TextCapture? _capture;
    private Mode _mode;
    private PdfCanvasRestrictions _restrictions;
    private Stack<State>? _saved;
    private int _markedDepth;
    private int _markedDepthAtText;
    private int _compatibilityDepth;
    private Dictionary<(double?, double?, PdfBlendMode?), PdfExtGState>? _gsCache;
    private Tracked<TextParameters>? _textParameters;
    private Tracked<StrokeParameters>? _strokeParameters;
    private Tracked<PaintParameters>? _paintParameters;
    private List<PdfFont.FontRun>? _runs;
    private List<OpenMark>? _openMarks;
    private ArrayBufferWriter<byte>? _textBuffer;
    private readonly List<PdfFont.GlyphLayer> _layers = [];

    /// <summary>Creates an empty canvas whose resources are named freely.</summary>
    public PdfCanvas()
        : this((PdfDictionary?)null)
    {
    }

    /// <summary>
    /// Creates an empty canvas for content that joins a resource dictionary already in use: the
    /// names it holds are not given to new resources.
    /// </summary>
    /// <param name="reserved">The resource dictionary whose names are taken, or <see langword="null"/>.</param>
    public PdfCanvas(PdfDictionary? reserved)
    {
        Resources = new PdfResources(reserved);
        _state = new State(null!, DeviceColorSpace.Gray, DeviceColorSpace.Gray) { Ctm = PdfMatrix.Identity };
    }

    /// <summary>Creates an empty canvas that refuses the operators <paramref name="restrictions"/> names.</summary>
    /// <param name="restrictions">The operators refused.</param>
    public PdfCanvas(PdfCanvasRestrictions restrictions)
        : this((PdfDictionary?)null)
    {
        _restrictions = restrictions;
    }

    /// <summary>The resources the content names.</summary>
    public PdfResources Resources { get; }

    /// <summary>The content written so far.</summary>
    public ReadOnlyMemory<byte> Content => _buffer.WrittenMemory;

    /// <summary>The font <see cref="SetFont"/> set (<c>Tf</c>), or <see langword="null"/> before any.</summary>
    public PdfFont? Font => _state.Font;

    /// <summary>The font size <see cref="SetFont"/> set (<c>Tf</c>), in text space units.</summary>
    public double FontSize => _state.FontSize;

    /// <summary>How many graphics states are saved and not yet restored.</summary>
    public int SavedStateDepth => _saved?.Count ?? 0;

    /// <summary>How many marked-content sequences are open.</summary>
    public int MarkedContentDepth => _markedDepth;

    /// <summary>Whether a text object (<c>BT</c>) is open.</summary>
    public bool IsInTextObject => _mode == Mode.Text;

    /// <summary>Whether a path has been begun and not yet painted or ended.</summary>
    public bool HasOpenPath => _mode is Mode.Path or Mode.Clip;

    /// <summary>The images painted on this canvas, with the matrix each was painted under, when a caller keeps them.</summary>
    internal List<PaintedImage>? PaintedImages { get; set; }

    /// <summary>Resolves a layer name to the property list that marks its content, when a caller provides one.</summary>
    internal Func<string, PdfPropertyList>? LayerResolver { get; set; }

    /// <summary>An image painted on the canvas and the matrix that placed its unit square.</summary>
    internal readonly record struct PaintedImage(PdfImageXObject Image, PdfMatrix Matrix);

    private TextParameters TextParams => _textParameters is { } text ? text.Current : InitialText;

    private StrokeParameters StrokeParams => _strokeParameters is { } stroke ? stroke.Current : InitialStroke;

    private PaintParameters PaintParams => _paintParameters is { } paint ? paint.Current : InitialPaint;

    // ==== writing ==========================================================

    /// <summary>Refuses an operator outside the modes it is allowed in.</summary>
    private void Require(Allowed allowed, string op)
    {
        var current = (Allowed)(1 << (int)_mode);
        if ((allowed & current) == 0)
        {
            var where = _mode switch
            {
                Mode.Path => "while a path is being built; paint or end it first",
                Mode.Clip => "after a clip; paint or end the path first",
                Mode.Text => "inside a text object; call EndText() first",
                _ => allowed == Allowed.Text ? "outside a text object; call BeginText() first" : "at page level; begin a path first",
            };
            throw new InvalidOperationException($"{op} is not allowed {where}.");
        }
    }

    /// <summary>Writes an operator and the line end after it.</summary>
    private void Operator(ReadOnlySpan<byte> op) => ContentSyntax.WriteOperator(_buffer, op);

    /// <summary>Writes a name operand.</summary>
    private void Name(PdfName name) => ContentSyntax.WriteName(_buffer, name.Bytes);

    /// <summary>Writes numeric operands, each checked to be finite and in range, and then the operator.</summary>
    private void Emit(ReadOnlySpan<byte> op, params ReadOnlySpan<double> operands)
    {
        foreach (var operand in operands)
        {
            ContentSyntax.Validate(operand, "value");
        }
        foreach (var operand in operands)
        {
            ContentSyntax.WriteNumber(_buffer, operand);
        }
        Operator(op);
    }

    /// <summary>Writes a text state operator and records the parameter it sets.</summary>
    private PdfCanvas TextState(ReadOnlySpan<byte> op, double value, string name)
    {
        ContentSyntax.Validate(value, nameof(value));
        Require(Allowed.PageOrText, name);
        int start = _buffer.WrittenCount;
        Emit(op, value);
        ref TextParameters text = ref EditText();
        switch (op[1])
        {
            case (byte)'c': text.CharacterSpacing = value; break;
            case (byte)'w': text.WordSpacing = value; break;
            case (byte)'z': text.HorizontalScaling = value; break;
            case (byte)'L': text.Leading = value; break;
            case (byte)'s': text.TextRise = value; break;
        }
        // A capture keeps the operator in place when the shows are replayed as outlines.
        _capture?.Drop(start, _buffer.WrittenCount, TextStateReplay(op, value));
        return this;
    }

    /// <summary>A buffer for the codes of one show, emptied for each.</summary>
    private ArrayBufferWriter<byte> TextBuffer()
    {
        var buffer = _textBuffer ??= new ArrayBufferWriter<byte>(64);
        buffer.ResetWrittenCount();
        return buffer;
    }

    /// <summary>Shows codes that span several fonts, each run with its font selected.</summary>
    private void ShowRuns(PdfFont font, byte[] codes, PdfFont.FontRun[] runs, ReadOnlySpan<PdfCodeAdjustment> adjustments)
    {
        double size = _state.FontSize;
        int offset = 0;
        foreach (var run in runs)
        {
            if (!ReferenceEquals(_state.Font, run.Font))
            {
                SetFont(run.Font, size);
            }
            var slice = codes.AsSpan(offset, run.Length);
            int start = _buffer.WrittenCount;
            var local = new List<PdfCodeAdjustment>();
            foreach (var adjustment in adjustments)
            {
                if (adjustment.Offset >= offset && adjustment.Offset < offset + run.Length)
                {
                    local.Add(adjustment with { Offset = adjustment.Offset - offset });
                }
            }
            if (local.Count > 0)
            {
                WritePositioned(run.Font, slice, local.ToArray());
                Operator("TJ"u8);
            }
            else
            {
                WriteText(run.Font, slice);
                Operator("Tj"u8);
            }
            CaptureShow(default, slice, local.ToArray(), false, start);
            offset += run.Length;
        }
        // The selected font is set back, so the caller's font stays current.
        if (!ReferenceEquals(_state.Font, font))
        {
            SetFont(font, size);
        }
    }

    /// <summary>Writes an object inline, as an operand of an inline image.</summary>
    private void WriteInline(PdfObject value)
    {
        var writer = new ArrayBufferWriter<byte>(64);
        Writing.PdfObjectWriter.Write(writer, value);
        _buffer.Write(writer.WrittenSpan);
        _buffer.Write(" "u8);
    }

    private static bool IsWhiteSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    // ==== colour ===========================================================

    /// <summary>Sets the fill colour, with its colour space where that changes (<c>cs</c>/<c>sc</c>, or <c>g</c>/<c>rg</c>/<c>k</c>).</summary>
    public PdfCanvas SetFillColor(PdfColor color) => SetColor(color, fill: true);

    /// <summary>Sets the stroke colour, with its colour space where that changes (<c>CS</c>/<c>SC</c>, or <c>G</c>/<c>RG</c>/<c>K</c>).</summary>
    public PdfCanvas SetStrokeColor(PdfColor color) => SetColor(color, fill: false);

    private PdfCanvas SetColor(PdfColor color, bool fill)
    {
        if (color.IsDefault)
        {
            throw new ArgumentException("The colour has no colour space.", nameof(color));
        }
        Require(Allowed.PageOrText, fill ? nameof(SetFillColor) : nameof(SetStrokeColor));
        if (_restrictions.HasFlag(PdfCanvasRestrictions.NoColor))
        {
            throw new InvalidOperationException(
                "Colour cannot be set here: an uncoloured pattern cell or a d1 glyph takes its colour from where it is used.");
        }
        var space = color.ColorSpace!;
        Span<double> components = stackalloc double[color.ComponentCount];
        color.CopyTo(components);
        if (color.Pattern is { } pattern)
        {
            // A pattern is a colour of the Pattern space: cs once, then the components of an
            // uncoloured one and the pattern's name.
            if (!ReferenceEquals(fill ? _state.FillSpace : _state.StrokeSpace, space))
            {
                Name(Resources.GetName(space));
                Operator(fill ? "cs"u8 : "CS"u8);
            }
            foreach (var component in components)
            {
                ContentSyntax.WriteNumber(_buffer, component);
            }
            Name(Resources.GetName(pattern));
            Operator(fill ? "scn"u8 : "SCN"u8);
            if (_projection is not null)
            {
                ref PaintParameters paint = ref EditPaint();
                if (fill) paint.FillPattern = new PatternColor(color);
                else paint.StrokePattern = new PatternColor(color);
            }
        }
        else if (space is DeviceColorSpace)
        {
            // The device spaces have operators of their own that set the space too.
            Emit(ReferenceEquals(space, DeviceColorSpace.Gray) ? (fill ? "g"u8 : "G"u8)
                : ReferenceEquals(space, DeviceColorSpace.Rgb) ? (fill ? "rg"u8 : "RG"u8)
                : (fill ? "k"u8 : "K"u8), components);
            ForgetPattern(fill);
        }
        else
        {
            if (!ReferenceEquals(fill ? _state.FillSpace : _state.StrokeSpace, space))
            {
                Name(Resources.GetName(space));
                Operator(fill ? "cs"u8 : "CS"u8);
            }
            Emit(fill ? "scn"u8 : "SCN"u8, components);
            ForgetPattern(fill);
        }
        if (fill) _state.FillSpace = space;
        else _state.StrokeSpace = space;
        return this;
    }

    private void ForgetPattern(bool fill)
    {
        if (fill ? PaintParams.FillPattern is not null : PaintParams.StrokePattern is not null)
        {
            ref PaintParameters paint = ref EditPaint();
            if (fill) paint.FillPattern = null!;
            else paint.StrokePattern = null!;
        }
    }

    /// <summary>Sets the dash pattern (<c>d</c>); an empty array gives a solid line.</summary>
    public PdfCanvas SetDash(ReadOnlySpan<double> dash, double phase = 0)
    {
        foreach (var length in dash)
        {
            if (!(length >= 0) || !double.IsFinite(length))
            {
                throw new ArgumentOutOfRangeException(nameof(dash), length, "Dash lengths must be finite and not negative.");
            }
        }
        if (dash.Length > 0 && !dash.ContainsAnyExcept(0d))
        {
            throw new ArgumentException("A dash pattern cannot be all zeros.", nameof(dash));
        }
        ContentSyntax.Validate(phase, nameof(phase));
        Require(Allowed.PageOrText, nameof(SetDash) + " (d)");
        WriteNumberArray(dash);
        Emit("d"u8, phase);
        ref StrokeParameters stroke = ref EditStroke();
        stroke.Dash = dash.Length == 0 ? null : [.. dash];
        stroke.DashPhase = phase;
        return this;
    }

    /// <summary>Sets graphics state parameters from a parameter dictionary (<c>gs</c>).</summary>
    public PdfCanvas SetExtGState(PdfExtGState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Require(Allowed.PageOrText, nameof(SetExtGState) + " (gs)");
        if (_projection is not null && state.SoftMask is { Group: not null } mask && _capture is null)
        {
            // A soft mask is drawn in the space the projection emits to, so its group goes
            // through the projection too.
            state = state.WithSoftMask(ProjectSoftMask(mask));
        }
        int start = _buffer.WrittenCount;
        Name(Resources.GetName(state));
        Operator("gs"u8);
        if (state.FillAlpha is not null || state.StrokeAlpha is not null || state.SoftMask is not null)
        {
            ref PaintParameters paint = ref EditPaint();
            if (state.FillAlpha is { } fillAlpha) paint.FillAlpha = fillAlpha;
            if (state.StrokeAlpha is { } strokeAlpha) paint.StrokeAlpha = strokeAlpha;
            if (state.SoftMask is { } soft) paint.SoftMasked = !soft.IsNone;
        }
        if (state.LineWidth is { } width)
        {
            EditStroke().LineWidth = width;
        }
        if (_capture is { Shows: not null } capture && state.SoftMask is { Group: not null })
        {
            // A mask pulled in inside a captured text object is switched to its projected form
            // when the shows are replayed.
            capture.Shows.Add(new CapturedShow { Start = start, End = _buffer.WrittenCount, MaskedState = state });
        }
        return this;
    }

    // ==== paths ============================================================

    /// <summary>Appends a path's segments to the current path (<c>m</c>, <c>l</c>, <c>c</c>, <c>h</c>).</summary>
    public PdfCanvas AppendPath(PdfPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var points = path.Points;
        var p = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PdfPathVerb.MoveTo:
                    MoveTo(points[p].X, points[p].Y);
                    p++;
                    break;
                case PdfPathVerb.LineTo:
                    LineTo(points[p].X, points[p].Y);
                    p++;
                    break;
                case PdfPathVerb.CubicTo:
                    CurveTo(points[p].X, points[p].Y, points[p + 1].X, points[p + 1].Y, points[p + 2].X, points[p + 2].Y);
                    p += 3;
                    break;
                default:
                    ClosePath();
                    break;
            }
        }
        return this;
    }

    /// <summary>Paints the projected path, taking the patterns and pen in force.</summary>
    private void PaintProjectedPatterns(ReadOnlySpan<byte> op, bool fill, bool stroke) =>
        PaintProjectedPatterns(op, fill, stroke, PaintParams.FillPattern, PaintParams.StrokePattern, StrokeParams);

    /// <summary>Writes the projected path with the pen in force.</summary>
    private void FlushProjectedPath(bool stroke, bool reset) => FlushProjectedPath(stroke, StrokeParams, reset);

    // ==== XObjects, shadings and raw content ===============================

    /// <summary>Paints an XObject (<c>Do</c>) in the current user space.</summary>
    public PdfCanvas DrawXObject(PdfXObject xObject)
    {
        ArgumentNullException.ThrowIfNull(xObject);
        Require(Allowed.Page, nameof(DrawXObject) + " (Do)");
        CheckImageColor(xObject);
        if (xObject is PdfImageXObject image)
        {
            PaintedImages?.Add(new PaintedImage(image, _state.Ctm));
        }
        if (_projection is not null)
        {
            ProjectXObject(xObject);
            return this;
        }
        Name(Resources.GetName(xObject));
        Operator("Do"u8);
        return this;
    }

    /// <summary>Paints an image into the rectangle at (x, y) of the given size.</summary>
    public PdfCanvas DrawImage(PdfImageXObject image, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(image);
        return SaveState().Transform(width, 0, 0, height, x, y).DrawXObject(image).RestoreState();
    }

    /// <summary>
    /// Paints an image into the rectangle at (x, y) of the given size, first turning it through
    /// <paramref name="unit"/>, a map of the unit square onto itself such as an EXIF orientation gives.
    /// </summary>
    public PdfCanvas DrawImageUpright(PdfImageXObject image, PdfMatrix unit, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(image);
        SaveState().Transform(width, 0, 0, height, x, y);
        if (!unit.IsIdentity)
        {
            Transform(unit);
        }
        return DrawXObject(image).RestoreState();
    }

    /// <summary>Paints a shading over the current clipping region (<c>sh</c>).</summary>
    public PdfCanvas PaintShading(PdfShading shading)
    {
        ArgumentNullException.ThrowIfNull(shading);
        Require(Allowed.Page, nameof(PaintShading) + " (sh)");
        if (_restrictions.HasFlag(PdfCanvasRestrictions.NoColor))
        {
            throw new InvalidOperationException("A shading cannot be painted where colour is not allowed.");
        }
        if (_projection is not null)
        {
            ProjectShading(shading);
            return this;
        }
        Name(Resources.GetName(shading));
        Operator("sh"u8);
        return this;
    }

    /// <summary>
    /// Writes content bytes as given. They are not checked, so the caller answers for their
    /// syntax and for naming only resources the page has.
    /// </summary>
    public PdfCanvas Raw(ReadOnlySpan<byte> content)
    {
        if (content.IsEmpty)
        {
            return this;
        }
        if (_projection is not null && _mode == Mode.Page && _capture is null)
        {
            ProjectRaw(content);
            return this;
        }
        if (_capture is not null)
        {
            _capture.HasRaw = true;
        }
        _buffer.Write(content);
        if (!IsWhiteSpace(content[^1]))
        {
            _buffer.Write("\n"u8);
        }
        return this;
    }

    // ==== marked content ===================================================

    /// <summary>Begins a marked-content sequence (<c>BMC</c>).</summary>
    public PdfCanvas BeginMarkedContent(string tag) => BeginMarkedContent(PdfName.Of(tag));

    /// <summary>Begins a marked-content sequence (<c>BMC</c>).</summary>
    public PdfCanvas BeginMarkedContent(PdfName tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        var opening = new ArrayBufferWriter<byte>(32);
        ContentSyntax.WriteName(opening, tag.Bytes);
        ContentSyntax.WriteOperator(opening, "BMC"u8);
        return Open(tag, opening.WrittenSpan.ToArray(), -1, null);
    }

    /// <summary>Begins a marked-content sequence with its properties written inline (<c>BDC</c>).</summary>
    public PdfCanvas BeginMarkedContent(string tag, PdfDictionary properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var name = PdfName.Of(tag);
        var opening = new ArrayBufferWriter<byte>(64);
        ContentSyntax.WriteName(opening, name.Bytes);
        Writing.PdfObjectWriter.Write(opening, properties);
        opening.Write(" "u8);
        ContentSyntax.WriteOperator(opening, "BDC"u8);
        var mcid = properties.TryGetValue(McidName, out var value) && value is PdfInteger number ? (int)number.Value : -1;
        return Open(name, opening.WrittenSpan.ToArray(), mcid, null);
    }

    /// <summary>Begins a marked-content sequence whose properties are a named resource (<c>BDC</c>).</summary>
    public PdfCanvas BeginMarkedContent(string tag, PdfPropertyList properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var name = PdfName.Of(tag);
        var opening = new ArrayBufferWriter<byte>(32);
        ContentSyntax.WriteName(opening, name.Bytes);
        ContentSyntax.WriteName(opening, Resources.GetName(properties).Bytes);
        ContentSyntax.WriteOperator(opening, "BDC"u8);
        return Open(name, opening.WrittenSpan.ToArray(), -1, null);
    }

    /// <summary>
    /// Begins a marked-content sequence that belongs to a structure element, by its marked
    /// content identifier (<c>BDC</c> with <c>/MCID</c>).
    /// </summary>
    /// <param name="tag">The structure type.</param>
    /// <param name="mcid">The marked-content identifier.</param>
    /// <param name="next">
    /// Gives a fresh identifier on the same element, for where the sequence has to be closed and
    /// reopened; <see langword="null"/> where it cannot be.
    /// </param>
    public PdfCanvas BeginMarkedContent(string tag, int mcid, Func<int>? next = null) =>
        BeginMarkedContent(PdfName.Of(tag), mcid, next);

    /// <inheritdoc cref="BeginMarkedContent(string, int, Func{int})"/>
    public PdfCanvas BeginMarkedContent(PdfName tag, int mcid, Func<int>? next = null)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentOutOfRangeException.ThrowIfNegative(mcid);
        var opening = new ArrayBufferWriter<byte>(32);
        ContentSyntax.WriteName(opening, tag.Bytes);
        opening.Write("<</MCID "u8);
        ContentSyntax.WriteInteger(opening, mcid);
        opening.Write(">> "u8);
        ContentSyntax.WriteOperator(opening, "BDC"u8);
        return Open(tag, opening.WrittenSpan.ToArray(), mcid, next);
    }

    private PdfCanvas Open(PdfName tag, byte[] opening, int mcid, Func<int>? next)
    {
        if (_mode is Mode.Path or Mode.Clip)
        {
            throw new InvalidOperationException("Marked content cannot begin while a path is being built; paint or end it first.");
        }
        _buffer.Write(opening);
        _markedDepth++;
        (_openMarks ??= []).Add(new OpenMark(opening, tag, mcid, next!));
        return this;
    }

    /// <summary>Ends the innermost marked-content sequence (<c>EMC</c>).</summary>
    public PdfCanvas EndMarkedContent()
    {
        if (_markedDepth == 0)
        {
            throw new InvalidOperationException(nameof(EndMarkedContent) + " (EMC) has no matching " + nameof(BeginMarkedContent) + " (BMC/BDC).");
        }
        if (_mode == Mode.Text && _markedDepth == _markedDepthAtText)
        {
            throw new InvalidOperationException("EndMarkedContent (EMC) cannot close a sequence begun outside the text object; call EndText() first.");
        }
        if (_mode is Mode.Path or Mode.Clip)
        {
            throw new InvalidOperationException("EndMarkedContent (EMC) is not allowed while a path is being built; paint or end it first.");
        }
        Operator("EMC"u8);
        _markedDepth--;
        if (_openMarks is { Count: > 0 } marks)
        {
            marks.RemoveAt(marks.Count - 1);
        }
        return this;
    }

    // ==== the finished content =============================================

    /// <summary>
    /// Checks that the content is complete: every saved state restored, every text object and
    /// marked-content sequence closed, and no path left open.
    /// </summary>
    /// <exception cref="InvalidOperationException">The content is not complete.</exception>
    public void EnsureComplete()
    {
        if (_mode != Mode.Page)
        {
            throw new InvalidOperationException(_mode == Mode.Text
                ? "The content ends inside a text object; call EndText()."
                : "The content ends with a path that is neither painted nor ended; call Fill(), Stroke() or EndPath().");
        }
        if (SavedStateDepth != 0)
        {
            throw new InvalidOperationException($"The content ends with {SavedStateDepth} saved state(s) not restored; call RestoreState().");
        }
        if (_markedDepth != 0)
        {
            throw new InvalidOperationException($"The content ends with {_markedDepth} marked-content sequence(s) open; call EndMarkedContent().");
        }
        if (_compatibilityDepth != 0)
        {
            throw new InvalidOperationException("The content ends inside a compatibility section; call EndCompatibility().");
        }
    }

    /// <summary>
    /// Writes the content into a page or form dictionary: its resources are merged into the
    /// dictionary's <c>/Resources</c> and the content is added to its <c>/Contents</c>.
    /// </summary>
    /// <param name="page">The page dictionary.</param>
    /// <param name="writer">The writer the resources and content stream go through.</param>
    public void WriteTo(PdfDictionary page, PdfResourceWriter writer)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(writer);
        EnsureComplete();
        if (page.TryGetValue(PdfName.Resources, out var existing) && existing is PdfDictionary resources)
        {
            writer.MergeResources(resources, Resources);
        }
        else
        {
            page[PdfName.Resources] = writer.WriteResources(Resources);
        }
        var content = writer.WriteContent(this);
        if (page.TryGetValue(PdfName.Contents, out var contents))
        {
            // Content already there is kept, and this content follows it.
            var list = contents is PdfArray array ? array : new PdfArray(contents);
            list.Add(content);
            page[PdfName.Contents] = list;
        }
        else
        {
            page[PdfName.Contents] = content;
        }
    }

    // ==== projected text and images ========================================

    /// <summary>
    /// Places the glyphs of a show captured under a projection, each with its matrix into user
    /// space, and records them as one show to replay as outlines.
    /// </summary>
    private bool TryPlaceGlyphs(TextCapture capture, ReadOnlySpan<byte> codes, ReadOnlySpan<PdfCodeAdjustment> adjustments,
        int start, out double endAdvance)
    {
        endAdvance = 0;
        if (capture.Shows is not { } shows || _state.Font is not { } font)
        {
            return false;
        }
        double size = _state.FontSize;
        double horizontal = TextParams.HorizontalScaling / 100.0;
        double x = 0;
        int next = 0;
        var glyphs = new List<(PdfFont.GlyphLayer Glyph, PdfMatrix Matrix)>();
        for (int p = 0; p < codes.Length;)
        {
            while (next < adjustments.Length && adjustments[next].Offset <= p)
            {
                x -= adjustments[next++].Amount / 1000.0 * size * horizontal;
            }
            _layers.Clear();
            if (!font.TryGetGlyphLayers(codes[p..], _layers, out double width, out int length) || length <= 0)
            {
                return false;
            }
            // Glyph space is a thousandth of text space; the matrix takes it to user space.
            var glyphMatrix = new PdfMatrix(size * horizontal / 1000.0, 0, 0, size / 1000.0, x, TextParams.TextRise)
                * capture.TextMatrix;
            foreach (var layer in _layers)
            {
                glyphs.Add((layer, glyphMatrix));
            }
            double spacing = TextParams.CharacterSpacing + (length == 1 && codes[p] == 32 ? TextParams.WordSpacing : 0);
            x += (width / 1000.0 * size + spacing) * horizontal;
            p += length;
        }
        endAdvance = x;
        shows.Add(new CapturedShow
        {
            Start = start,
            End = _buffer.WrittenCount,
            Glyphs = glyphs,
            Mode = TextParams.RenderingMode,
            FillPattern = PaintParams.FillPattern,
            StrokePattern = PaintParams.StrokePattern,
            Pen = StrokeParams,
        });
        return true;
    }

    /// <summary>The advance of a show in text space, and the box of its ink where its glyphs have metrics.</summary>
    private bool TryMeasureShow(ReadOnlySpan<byte> codes, ReadOnlySpan<PdfCodeAdjustment> adjustments,
        out double advance, out PdfRectangle? bounds)
    {
        advance = 0;
        bounds = null;
        if (_state.Font is not { } font)
        {
            return false;
        }
        double size = _state.FontSize;
        double horizontal = TextParams.HorizontalScaling / 100.0;
        double rise = TextParams.TextRise;
        double x = 0;
        int next = 0;
        for (int p = 0; p < codes.Length;)
        {
            while (next < adjustments.Length && adjustments[next].Offset <= p)
            {
                x -= adjustments[next++].Amount / 1000.0 * size * horizontal;
            }
            if (!font.TryGetGlyphMetrics(codes[p..], out double width, out PdfRectangle ink, out int length) || length <= 0)
            {
                return false;
            }
            if (ink.Width > 0 || ink.Height > 0)
            {
                var box = new PdfRectangle(
                    x + ink.Left / 1000.0 * size * horizontal, rise + ink.Bottom / 1000.0 * size,
                    x + ink.Right / 1000.0 * size * horizontal, rise + ink.Top / 1000.0 * size);
                bounds = bounds is { } union
                    ? new PdfRectangle(Math.Min(union.Left, box.Left), Math.Min(union.Bottom, box.Bottom),
                        Math.Max(union.Right, box.Right), Math.Max(union.Top, box.Top))
                    : box;
            }
            double spacing = TextParams.CharacterSpacing + (length == 1 && codes[p] == 32 ? TextParams.WordSpacing : 0);
            x += (width / 1000.0 * size + spacing) * horizontal;
            p += length;
        }
        advance = x;
        return true;
    }

    /// <summary>
    /// Draws an image resampled through the projection: a new image that follows its projected
    /// footprint, with the uncovered part masked out. <see langword="false"/> where the image
    /// cannot be resampled, and it is then meshed like any other XObject.
    /// </summary>
    private bool TryWarp(PdfImageXObject image)
    {
        if (image.IsStencilMask || image.BitsPerComponent != 8 || image.Decode is not null
            || image.ColorSpace is not DeviceColorSpace space || !image.TryGetSamples(out var samples))
        {
            return false;
        }
        int width = image.Width, height = image.Height, components = space.ComponentCount;
        if (samples.Length < (long)width * height * components)
        {
            return false;
        }
        ReadOnlyMemory<byte> mask = default;
        if (image.SoftMask is { } softMask && !TryMaskSamples(softMask, width, height, out mask))
        {
            return false;
        }
        if (!TryWarpGrid(out WarpGrid grid))
        {
            return false;
        }
        var pixels = new byte[grid.Columns * grid.Rows * components];
        var alpha = new byte[grid.Columns * grid.Rows];
        Span<byte> sampled = stackalloc byte[1];
        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                if (!grid.TrySample(row, column, width, height, out double sx, out double sy, out int covered))
                {
                    continue;
                }
                int index = row * grid.Columns + column;
                Bilinear(samples.Span, width, height, components, sx, sy, pixels.AsSpan(index * components, components));
                int opacity = covered * 255 / 4;
                if (!mask.IsEmpty)
                {
                    Bilinear(mask.Span, width, height, 1, sx, sy, sampled);
                    opacity = opacity * sampled[0] / 255;
                }
                alpha[index] = (byte)opacity;
            }
        }
        var warped = PdfImageXObject.FromSamples(grid.Columns, grid.Rows, space, 8, pixels);
        warped.SoftMask = PdfImageXObject.FromSamples(grid.Columns, grid.Rows, DeviceColorSpace.Gray, 8, alpha);
        warped.Interpolate = image.Interpolate;
        DrawWarped(warped, grid.Box);
        return true;
    }

    // ==== nested types =====================================================

    /// <summary>
    /// A parameter block that follows the graphics state stack: an edit records the value it
    /// replaces at the depth it is made at, and restoring to a depth brings those values back.
    /// </summary>
    private sealed class Tracked<T>(T initial) where T : struct
    {
        private T _current = initial;
        private readonly Stack<(int Depth, T Value)> _undo = new();

        public ref T Current => ref _current;

        public ref T Edit(int depth)
        {
            // Only the first edit at a depth is recorded: the value to go back to is the one
            // from before the state was saved.
            if (depth > 0 && (_undo.Count == 0 || _undo.Peek().Depth < depth))
            {
                _undo.Push((depth, _current));
            }
            return ref _current;
        }

        public void Restore(int depth)
        {
            while (_undo.Count > 0 && _undo.Peek().Depth >= depth)
            {
                _current = _undo.Pop().Value;
            }
        }
    }

    /// <summary>A show captured under a projection, or a stretch of content to replace when it is replayed.</summary>
    private sealed class CapturedShow
    {
        /// <summary>Where the show's bytes start in the captured content.</summary>
        public int Start { get; init; }

        /// <summary>Where they end.</summary>
        public int End { get; init; }

        /// <summary>Bytes written in place of the show's own, or <see langword="null"/>.</summary>
        public byte[]? Replay { get; init; }

        /// <summary>A graphics state with a soft mask set at this point, or <see langword="null"/>.</summary>
        public PdfExtGState? MaskedState { get; init; }

        /// <summary>The glyphs shown, each with its matrix into user space.</summary>
        public List<(PdfFont.GlyphLayer Glyph, PdfMatrix Matrix)>? Glyphs { get; init; }

        /// <summary>The text rendering mode of the show.</summary>
        public PdfTextRenderingMode Mode { get; init; }

        /// <summary>The fill pattern in force, or <see langword="null"/>.</summary>
        public PatternColor? FillPattern { get; init; }

        /// <summary>The stroke pattern in force, or <see langword="null"/>.</summary>
        public PatternColor? StrokePattern { get; init; }

        /// <summary>The pen in force.</summary>
        public StrokeParameters Pen { get; init; }
    }

    private sealed partial class TextCapture(ArrayBufferWriter<byte> outer, PdfFont? font, double size)
    {
        private System.Text.StringBuilder? _text;
        private PdfPoint? _lastLine;

        /// <summary>The buffer the canvas wrote to before the capture.</summary>
        public ArrayBufferWriter<byte> Outer { get; } = outer;

        /// <summary>The captured content.</summary>
        public ArrayBufferWriter<byte> Buffer { get; } = new(256);

        /// <summary>The font selected when the capture began.</summary>
        public PdfFont? FontAtBegin { get; } = font;

        /// <summary>The font size when the capture began.</summary>
        public double SizeAtBegin { get; } = size;

        /// <summary>The shows, when the glyphs are to be replayed as outlines; otherwise <see langword="null"/>.</summary>
        public List<CapturedShow>? Shows { get; set; }

        /// <summary>The resources the captured content named.</summary>
        public List<PdfResource> Used { get; } = [];

        /// <summary>Whether raw content was written into the capture.</summary>
        public bool HasRaw { get; set; }

        /// <summary>Where <c>ET</c> starts in the captured content.</summary>
        public int EndStart { get; set; }

        /// <summary>Whether a show clips.</summary>
        public bool Clips { get; set; }

        /// <summary>The byte ranges of the <c>Tr</c> operators.</summary>
        public List<(int From, int Through)> RenderingModes { get; } = [];

        /// <summary>The text line matrix.</summary>
        public PdfMatrix LineMatrix { get; set; } = PdfMatrix.Identity;

        /// <summary>The text matrix.</summary>
        public PdfMatrix TextMatrix { get; set; } = PdfMatrix.Identity;

        /// <summary>Whether some text could not be decoded to characters.</summary>
        public bool UnicodeUnknown { get; set; }

        /// <summary>The box the text's ink covers, in user space.</summary>
        public PdfRectangle? Extent { get; private set; }

        /// <summary>The characters shown, or <see langword="null"/> where some are unknown.</summary>
        public string? UnicodeText => UnicodeUnknown ? null : _text?.ToString();

        /// <summary>
        /// Marks the bytes from <paramref name="start"/> to <paramref name="end"/> to be left out
        /// when the shows are replayed, with <paramref name="replay"/> in their place.
        /// </summary>
        public void Drop(int start, int end, byte[]? replay)
        {
            if (start >= 0 && Shows is { } shows)
            {
                shows.Add(new CapturedShow { Start = start, End = end, Replay = replay });
            }
        }

        /// <summary>Writes <paramref name="replay"/> right after the show that starts at <paramref name="start"/>.</summary>
        public void ReplayAfterShow(int start, byte[] replay)
        {
            if (Shows is { } shows && shows.FindLast(show => show.Start == start) is { } show)
            {
                shows.Add(new CapturedShow { Start = show.End, End = show.End, Replay = replay });
            }
        }
    }

    /// <summary>
    /// The path built under a projection: the positions as given, for their bounds, and the
    /// projected operators, ready to write.
    /// </summary>
    internal sealed class ProjectedPath
    {
        private readonly ArrayBufferWriter<byte> _written = new(256);
        private PdfPathBuilder? _local;
        private bool _keepLocal;
        private double _left = double.PositiveInfinity, _bottom = double.PositiveInfinity;
        private double _right = double.NegativeInfinity, _top = double.NegativeInfinity;
        private double _emittedLeft = double.PositiveInfinity, _emittedBottom = double.PositiveInfinity;
        private double _emittedRight = double.NegativeInfinity, _emittedTop = double.NegativeInfinity;

        /// <summary>The projected operators.</summary>
        public ReadOnlySpan<byte> Written => _written.WrittenSpan;

        /// <summary>Whether nothing has been added.</summary>
        public bool IsEmpty => _written.WrittenCount == 0;

        /// <summary>The last position, as given.</summary>
        public (double X, double Y) Current { get; private set; }

        /// <summary>Whether any position has been added.</summary>
        public bool HasBounds => _left <= _right;

        /// <summary>The bounds of the positions as given.</summary>
        public PdfRectangle LocalBounds => HasBounds ? new PdfRectangle(_left, _bottom, _right, _top) : default;

        /// <summary>The centre of <see cref="LocalBounds"/>.</summary>
        public PdfPoint LocalCenter => new((_left + _right) / 2, (_bottom + _top) / 2);

        /// <summary>The bounds of the projected positions, or <see langword="null"/> when there are none.</summary>
        public PdfRectangle? EmittedBounds => _emittedLeft <= _emittedRight
            ? new PdfRectangle(_emittedLeft, _emittedBottom, _emittedRight, _emittedTop)
            : null;

        /// <summary>The path as given, when <see cref="KeepLocal"/> asked for it.</summary>
        public PdfPath? Local => _local?.ToPath();

        /// <summary>Keeps the positions as given too, as a path, until the next reset.</summary>
        public void KeepLocal()
        {
            _keepLocal = true;
            _local ??= new PdfPathBuilder();
        }

        public void MoveTo(PdfCanvas canvas, double x, double y)
        {
            Write(canvas, x, y);
            ContentSyntax.WriteOperator(_written, "m"u8);
            if (_keepLocal) _local!.MoveTo(x, y);
        }

        public void LineTo(PdfCanvas canvas, double x, double y)
        {
            Write(canvas, x, y);
            ContentSyntax.WriteOperator(_written, "l"u8);
            if (_keepLocal) _local!.LineTo(x, y);
        }

        public void CurveTo(PdfCanvas canvas, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            // The control points are carried through the map; a curve of low bend stays close to
            // the true image of the curve.
            Write(canvas, x1, y1);
            Write(canvas, x2, y2);
            Write(canvas, x3, y3);
            ContentSyntax.WriteOperator(_written, "c"u8);
            if (_keepLocal) _local!.CubicTo(new PdfPoint(x1, y1), new PdfPoint(x2, y2), new PdfPoint(x3, y3));
        }

        public void Close()
        {
            if (IsEmpty) return;
            ContentSyntax.WriteOperator(_written, "h"u8);
            if (_keepLocal) _local!.Close();
        }

        public void Reset()
        {
            _written.ResetWrittenCount();
            _local = null;
            _keepLocal = false;
            _left = _bottom = _emittedLeft = _emittedBottom = double.PositiveInfinity;
            _right = _top = _emittedRight = _emittedTop = double.NegativeInfinity;
        }

        private void Write(PdfCanvas canvas, double x, double y)
        {
            var projection = canvas._projection!;
            var point = projection.Map(canvas._state.Ctm, x, y);
            double px = Clamp(point.X), py = Clamp(point.Y);
            ContentSyntax.WriteNumber(_written, px);
            ContentSyntax.WriteNumber(_written, py);
            Current = (x, y);
            _left = Math.Min(_left, x);
            _bottom = Math.Min(_bottom, y);
            _right = Math.Max(_right, x);
            _top = Math.Max(_top, y);
            _emittedLeft = Math.Min(_emittedLeft, px);
            _emittedBottom = Math.Min(_emittedBottom, py);
            _emittedRight = Math.Max(_emittedRight, px);
            _emittedTop = Math.Max(_emittedTop, py);
        }
    }
}

/*
 * Turns the bytes of a content stream into a flat list of display items: paths, text runs, images,
 * shadings, imported pages, and paired push and pop items for clips, soft masks, transparency
 * groups and marked content. Read creates one interpreter and hands the canvas to Run, which
 * collects operands until a keyword and passes them to Execute. Execute updates a chain of State
 * levels or the path being built, and its paint, text and XObject handlers append items. Each
 * State level holds the pops it owes, so Restore and CloseAll close every push in reverse order.
 * Form XObjects re-enter Run with a saved state and a floor that keeps their Q from unwinding the
 * caller's levels.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Interprets one or more content streams into an immutable render list.</summary>
internal sealed class DisplayInterpreter
{
    /// <summary>
    /// Limits how deeply forms may nest. Run draws nothing once depth exceeds 32, so levels 0
    /// through 32 can run.
    /// </summary>
    private const int MaxNesting = 32;
    /// <summary>
    /// Limits how deeply arrays may nest inside one operand array; arrays below this depth are
    /// skipped whole, not read.
    /// </summary>
    private const int MaxArrayDepth = 32;

    /// <summary>
    /// Resolves references found in the raw XObject dictionary for names the canvas resources lack.
    /// When it is null, such names draw nothing.
    /// </summary>
    private readonly Func<PdfReference, ExternalForm?>? _external;
    /// <summary>
    /// Holds the output and is returned as is by Read. Items are only appended; every push item's
    /// closing pop waits in the Opened list of the State level that pushed it.
    /// </summary>
    private readonly List<DisplayItem> _items = [];
    /// <summary>
    /// Holds the canvases currently running, compared by reference. A form that draws itself,
    /// directly or through another form, is skipped instead of recursing. Entries are removed when
    /// Run ends, so the same form can still be drawn again later in sequence.
    /// </summary>
    private readonly HashSet<object> _active = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The top of a chain of levels linked through Saved: q pushes a copy and Q pops back to the
    /// saved level.
    /// </summary>
    private State _state;
    /// <summary>The level a Q inside the running form may not restore past; null at page level.</summary>
    private State? _floor;
    /// <summary>
    /// Start of the current subpath. ClosePath returns the current point here.
    /// </summary>
    private PdfPoint _start;
    /// <summary>
    /// Current point. The v operator uses it as its first control point.
    /// </summary>
    private PdfPoint _current;
    /// <summary>
    /// Set by W or W*. The next painting operator consumes it and pushes a clip built from the same
    /// path, after any paint it emits.
    /// </summary>
    private PdfFillRule? _pendingClip;
    /// <summary>
    /// Shared by nested runs. This is why Execute receives a copy and not this list.
    /// </summary>
    private readonly List<Operand> _operands = [];
    /// <summary>
    /// Verbs of the path under construction. MoveTo and LineTo each add one point to _points,
    /// CubicTo adds three and Close adds none.
    /// </summary>
    private readonly List<PdfPathVerb> _verbs = [];
    private readonly List<PdfPoint> _points = [];
    /// <summary>
    /// Scratch buffer that each Show call reuses. Its contents are copied into the DisplayText
    /// item.
    /// </summary>
    private readonly List<DisplayGlyph> _glyphs = [];
    /// <summary>
    /// Structure owners that Own stamps on new items. When it is null, nothing is stamped at this
    /// level.
    /// </summary>
    private IReadOnlyList<ElementRef>? _elements;
    /// <summary>
    /// The text matrices are kept outside State, so q and Q leave them unchanged. BT resets both,
    /// and DrawForm saves and restores them around a form.
    /// </summary>
    private PdfMatrix _textMatrix = PdfMatrix.Identity;
    private PdfMatrix _lineMatrix = PdfMatrix.Identity;

    /// <summary>
    /// The given transform becomes the initial CTM; every other parameter starts at the State
    /// defaults.
    /// </summary>
    private DisplayInterpreter(Func<PdfReference, ExternalForm?>? external, PdfMatrix transform)
    {
        _external = external;
        _state = new State { Ctm = transform };
    }

    /// <summary>
    /// Runs the page canvas at depth 0, then CloseAll emits the pops of every level still open,
    /// unbalanced q levels included, so each push in the result has its pop.
    /// </summary>
    public static List<DisplayItem> Read(
        PdfCanvas canvas, PdfDictionary? raw, Func<PdfReference, ExternalForm?>? external, PdfMatrix transform)
    {
        DisplayInterpreter interpreter = new(external, transform);
        interpreter.Run(canvas, raw, 0);
        interpreter.CloseAll();
        return interpreter._items;
    }

    /// <summary>
    /// Maps y to height − y and keeps x. With height 792, the point (0, 0) becomes (0, 792) and (0,
    /// 792) becomes (0, 0).
    /// </summary>
    public static PdfMatrix Flip(double height) => new(1, 0, 0, -1, 0, height);

    /// <summary>
    /// Adding the canvas to _active in the guard also registers it for the rest of the run. A
    /// canvas that is too deep or already running returns at once and draws nothing.
    /// </summary>
    private void Run(PdfCanvas canvas, PdfDictionary? raw, int depth)
    {
        if (depth > MaxNesting || !_active.Add(canvas))
            return;

        // The lookup is built once for each canvas run; a nested form builds its own from its own
        // resources.
        Dictionary<(PdfResourceKind, PdfName), PdfResource> resources = Index(canvas.Resources);
        PdfLexer lexer = new(canvas.Content.Span, 0);

        // Operands never carry over from one stream into another.
        _operands.Clear();

        // The owner that applies outside this canvas. It is restored at the end, so marks inside a
        // form never leak into its caller.
        IReadOnlyList<ElementRef>? outer = _elements;
        // Marks are consumed in stream order through nextMark, against the offsets of keywords.
        List<(int Offset, object Element)>? marks = canvas.OwnerMarks;
        int nextMark = 0;

        // Tokens pile up as operands until a keyword arrives. Token kinds with no case here add
        // nothing.
        while (lexer.Next() != PdfTokenKind.EndOfInput)
        {
            switch (lexer.Kind)
            {
                case PdfTokenKind.Integer:
                    _operands.Add(new Operand(lexer.IntegerValue, null));
                    break;
                case PdfTokenKind.Real:
                    _operands.Add(new Operand(lexer.RealValue, null));
                    break;
                case PdfTokenKind.Name:
                    // Names and strings go in Value with Number 0. Numbers go in Number with no
                    // Value.
                    _operands.Add(new Operand(0, lexer.NameValue));
                    break;
                case PdfTokenKind.LiteralString or PdfTokenKind.HexString:
                    _operands.Add(new Operand(0, lexer.DecodeString()));
                    break;
                case PdfTokenKind.ArrayStart:
                    // ReadArray consumes tokens through the matching ], giving a nested list that
                    // TJ and d read.
                    _operands.Add(new Operand(0, ReadArray(ref lexer)));
                    break;
                case PdfTokenKind.DictionaryStart:
                    // The dictionary itself is skipped, but the placeholder keeps later operands
                    // at their positions; for BDC this lands a non-name at o[1], so no properties
                    // are found.
                    SkipDictionary(ref lexer);
                    _operands.Add(new Operand(0, Operand.Dictionary));
                    break;
                case PdfTokenKind.Keyword:
                    // BI skips past the inline image to its EI, so image bytes are never lexed as
                    // operators.
                    if (lexer.TokenBytes.SequenceEqual("BI"u8))
                        SkipInlineImage(ref lexer);
                    else
                    {
                        // establish the structure owner of the content about to be drawn,
                        // from the marked-content marker that precedes it in the stream
                        if (marks is not null)
                            while (nextMark < marks.Count && marks[nextMark].Offset <= lexer.TokenStart)
                                _elements = marks[nextMark++].Element as IReadOnlyList<ElementRef> ?? outer;

                        // The operand list is copied before Execute runs, because Do can re-enter
                        // Run, which clears and refills _operands.
                        Operand[] operands = _operands.ToArray();
                        _operands.Clear();
                        // Marks where this operator's items begin, so Own stamps only what this
                        // operator added.
                        int first = _items.Count;
                        Execute(lexer.TokenBytes, operands, resources, raw, depth);
                        Own(first);
                    }
                    // Operands are also dropped after an inline image.
                    _operands.Clear();
                    break;
            }
        }

        // Restores the owner that applied before this canvas ran.
        _elements = outer;
        // Frees the canvas so a later Do of the same form can draw it again.
        _active.Remove(canvas);
    }

    /// <summary>Resolves the structure context of the items a handler just produced.</summary>
    private void Own(int start)
    {
        IReadOnlyList<ElementRef>? owner = _elements;
        // With no owner, the items stay null, so an enclosing run's Own can still stamp them after
        // the Do returns.
        if (owner is null)
            return;
        for (int index = start; index < _items.Count; index++)
            if (_items[index].Owners is null)
                _items[index].Owners = owner;
    }

    /// <summary>
    /// Unwinds every saved level, emitting each level's pops, then emits the pops the base level
    /// opened itself, such as a clip set at page level without q.
    /// </summary>
    private void CloseAll()
    {
        while (_state.Saved is not null)
            Restore();
        PopOpened(_state);
    }

    /// <summary>
    /// TryAdd keeps the first resource for each kind and name; later duplicates are ignored.
    /// </summary>
    private static Dictionary<(PdfResourceKind, PdfName), PdfResource> Index(PdfResources resources)
    {
        Dictionary<(PdfResourceKind, PdfName), PdfResource> map = [];
        foreach ((PdfResource resource, PdfName name) in resources.Entries)
            map.TryAdd((resource.Kind, name), resource);
        return map;
    }

    /// <summary>
    /// Dispatches on operator length, then on its bytes. An unknown operator, or a known one with
    /// too few or wrongly typed operands, matches no case and changes nothing.
    /// </summary>
    private void Execute(
        ReadOnlySpan<byte> op, Operand[] o,
        Dictionary<(PdfResourceKind, PdfName), PdfResource> resources, PdfDictionary? raw, int depth)
    {
        switch (op.Length)
        {
            case 1:
                switch (op[0])
                {
                    // Save gives the new level an empty Opened list, so pushes made after q are
                    // closed by the matching Q.
                    case (byte)'q': _state = _state.Save(); return;
                    // Q is ignored when no level is saved, or when the current level is the floor
                    // DrawForm set, so an extra Q inside a form cannot pop the caller's levels.
                    case (byte)'Q' when _state.Saved is not null && !ReferenceEquals(_state, _floor):
                        Restore();
                        return;
                    case (byte)'w' when o.Length >= 1: _state.LineWidth = o[0].Number; return;
                    // The cast truncates and the clamp bounds the value: 1.7 becomes 1, 5 becomes
                    // 2 and −1 becomes 0.
                    case (byte)'J' when o.Length >= 1: _state.LineCap = (PdfLineCap)Math.Clamp((int)o[0].Number, 0, 2); return;
                    case (byte)'j' when o.Length >= 1: _state.LineJoin = (PdfLineJoin)Math.Clamp((int)o[0].Number, 0, 2); return;
                    case (byte)'M' when o.Length >= 1: _state.MiterLimit = o[0].Number; return;
                    // The dash takes the array's Number fields, so a name inside the array counts
                    // as 0.
                    case (byte)'d' when o.Length >= 2 && o[0].Value is List<Operand> pattern:
                        _state.Dash = pattern.Select(d => d.Number).ToArray();
                        _state.DashPhase = o[1].Number;
                        return;
                    // The device colour operators clamp each component to 0–1 and read non-finite
                    // values as 0, and they also switch the matching colour space.
                    case (byte)'G' when o.Length >= 1:
                        _state.StrokeSpace = DeviceColorSpace.Gray;
                        _state.Stroke = DeviceGray.Of(Unit(o[0].Number));
                        return;
                    case (byte)'g' when o.Length >= 1:
                        _state.FillSpace = DeviceColorSpace.Gray;
                        _state.Fill = DeviceGray.Of(Unit(o[0].Number));
                        return;
                    case (byte)'K' when o.Length >= 4:
                        _state.StrokeSpace = DeviceColorSpace.Cmyk;
                        _state.Stroke = DeviceCmyk.Of(Unit(o[0].Number), Unit(o[1].Number), Unit(o[2].Number), Unit(o[3].Number));
                        return;
                    case (byte)'k' when o.Length >= 4:
                        _state.FillSpace = DeviceColorSpace.Cmyk;
                        _state.Fill = DeviceCmyk.Of(Unit(o[0].Number), Unit(o[1].Number), Unit(o[2].Number), Unit(o[3].Number));
                        return;
                    // f and F both fill with the non-zero rule.
                    case (byte)'f' or (byte)'F': Paint(PdfFillRule.NonZero, false, false); return;
                    // n paints nothing, but it still ends the path and applies any pending clip.
                    case (byte)'n': Paint(null, false, false); return;
                    case (byte)'S': Paint(null, true, false); return;
                    case (byte)'s': Paint(null, true, true); return;
                    case (byte)'B': Paint(PdfFillRule.NonZero, true, false); return;
                    case (byte)'b': Paint(PdfFillRule.NonZero, true, true); return;
                    // W only records the rule; the clip is pushed by the next painting operator.
                    case (byte)'W': _pendingClip = PdfFillRule.NonZero; return;
                    case (byte)'h': ClosePath(); return;
                    // Starts a subpath and records its start for a later h.
                    case (byte)'m' when o.Length >= 2:
                        _current = _start = new PdfPoint(o[0].Number, o[1].Number);
                        _verbs.Add(PdfPathVerb.MoveTo);
                        _points.Add(_current);
                        return;
                    case (byte)'l' when o.Length >= 2: LineTo(new PdfPoint(o[0].Number, o[1].Number)); return;
                    case (byte)'c' when o.Length >= 6:
                        CurveTo(new PdfPoint(o[0].Number, o[1].Number),
                            new PdfPoint(o[2].Number, o[3].Number), new PdfPoint(o[4].Number, o[5].Number));
                        return;
                    // v uses the current point as its first control point.
                    case (byte)'v' when o.Length >= 4:
                        CurveTo(_current, new PdfPoint(o[0].Number, o[1].Number), new PdfPoint(o[2].Number, o[3].Number));
                        return;
                    // y repeats the end point as its second control point.
                    case (byte)'y' when o.Length >= 4:
                        PdfPoint end = new(o[2].Number, o[3].Number);
                        CurveTo(new PdfPoint(o[0].Number, o[1].Number), end, end);
                        return;
                    // The ' operator moves to the next line by −Leading, then shows its string.
                    case (byte)'\'' when o.Length >= 1 && o[0].Value is byte[] shown:
                        NextLine(0, -_state.Leading);
                        Show([new Operand(0, shown)]);
                        return;
                    // The " operator sets word spacing and character spacing from its first two
                    // operands, then acts like '.
                    case (byte)'\"' when o.Length >= 3 && o[2].Value is byte[] stroked:
                        _state.WordSpacing = o[0].Number;
                        _state.CharSpacing = o[1].Number;
                        NextLine(0, -_state.Leading);
                        Show([new Operand(0, stroked)]);
                        return;
                }
                return;
            case 2:
                switch (op[0], op[1])
                {
                    // The new matrix multiplies in front of the CTM, so it applies in the current
                    // user space.
                    case ((byte)'c', (byte)'m') when o.Length >= 6:
                        _state.Ctm = Matrix(o, 0) * _state.Ctm;
                        return;
                    // Builds a closed four-corner subpath. For x=10, y=20, w=30, h=40 the corners
                    // are (10,20), (40,20), (40,60) and (10,60), and the current point ends back
                    // at (10,20).
                    case ((byte)'r', (byte)'e') when o.Length >= 4:
                    {
                        double x = o[0].Number, y = o[1].Number, w = o[2].Number, h = o[3].Number;
                        _current = _start = new PdfPoint(x, y);
                        _verbs.Add(PdfPathVerb.MoveTo);
                        _points.Add(_start);
                        LineTo(new PdfPoint(x + w, y));
                        LineTo(new PdfPoint(x + w, y + h));
                        LineTo(new PdfPoint(x, y + h));
                        ClosePath();
                        return;
                    }
                    // BT resets both text matrices to identity.
                    case ((byte)'B', (byte)'T'):
                        _textMatrix = _lineMatrix = PdfMatrix.Identity;
                        return;
                    // A font name missing from the resources leaves Font null, so Show draws
                    // nothing until a later Tf resolves a font.
                    case ((byte)'T', (byte)'f') when o.Length >= 2:
                        _state.Font = Find(resources, PdfResourceKind.Font, o[0]) as PdfFont;
                        _state.FontSize = o[1].Number;
                        return;
                    case ((byte)'T', (byte)'c') when o.Length >= 1: _state.CharSpacing = o[0].Number; return;
                    case ((byte)'T', (byte)'w') when o.Length >= 1: _state.WordSpacing = o[0].Number; return;
                    // Tz turns a percentage into a fraction: Tz 50 stores 0.5.
                    case ((byte)'T', (byte)'z') when o.Length >= 1: _state.HorizontalScaling = o[0].Number / 100; return;
                    case ((byte)'T', (byte)'L') when o.Length >= 1: _state.Leading = o[0].Number; return;
                    case ((byte)'T', (byte)'s') when o.Length >= 1: _state.Rise = o[0].Number; return;
                    case ((byte)'T', (byte)'r') when o.Length >= 1:
                        // Tr clamps the mode to 0–7 after the value is truncated.
                        _state.RenderingMode = (PdfTextRenderingMode)Math.Clamp((int)o[0].Number, 0, 7);
                        return;
                    case ((byte)'T', (byte)'d') when o.Length >= 2: NextLine(o[0].Number, o[1].Number); return;
                    // TD also sets leading to −ty. TD 0 −14 stores leading 14, so a later T* moves
                    // down 14.
                    case ((byte)'T', (byte)'D') when o.Length >= 2:
                        _state.Leading = -o[1].Number;
                        NextLine(o[0].Number, o[1].Number);
                        return;
                    // Tm replaces both matrices; it does not multiply them.
                    case ((byte)'T', (byte)'m') when o.Length >= 6:
                        _textMatrix = _lineMatrix = Matrix(o, 0);
                        return;
                    case ((byte)'T', (byte)'*'): NextLine(0, -_state.Leading); return;
                    case ((byte)'T', (byte)'j') when o.Length >= 1 && o[0].Value is byte[] text:
                        Show([new Operand(0, text)]);
                        return;
                    case ((byte)'T', (byte)'J') when o.Length >= 1 && o[0].Value is List<Operand> array:
                        Show(array);
                        return;
                    // CS and cs also reset the colour to the new space's initial colour; Space
                    // works it out.
                    case ((byte)'C', (byte)'S') when o.Length >= 1:
                        (_state.StrokeSpace, _state.Stroke) = Space(resources, o[0], _state.Stroke);
                        return;
                    case ((byte)'c', (byte)'s') when o.Length >= 1:
                        (_state.FillSpace, _state.Fill) = Space(resources, o[0], _state.Fill);
                        return;
                    // SC and sc share Color with SCN and scn, so they accept pattern operands too.
                    case ((byte)'S', (byte)'C'):
                        _state.Stroke = Color(resources, _state.StrokeSpace, o, _state.Stroke);
                        return;
                    case ((byte)'s', (byte)'c'):
                        _state.Fill = Color(resources, _state.FillSpace, o, _state.Fill);
                        return;
                    case ((byte)'R', (byte)'G') when o.Length >= 3:
                        _state.StrokeSpace = DeviceColorSpace.Rgb;
                        _state.Stroke = DeviceRgb.Of(Unit(o[0].Number), Unit(o[1].Number), Unit(o[2].Number));
                        return;
                    case ((byte)'r', (byte)'g') when o.Length >= 3:
                        _state.FillSpace = DeviceColorSpace.Rgb;
                        _state.Fill = DeviceRgb.Of(Unit(o[0].Number), Unit(o[1].Number), Unit(o[2].Number));
                        return;
                    // A gs name that is missing from the resources, or is not an ExtGState, is
                    // ignored.
                    case ((byte)'g', (byte)'s') when o.Length >= 1 && Find(resources, PdfResourceKind.ExtGState, o[0]) is PdfExtGState gs:
                        Apply(gs);
                        return;
                    case ((byte)'D', (byte)'o') when o.Length >= 1 && o[0].Value is PdfName name:
                        Draw(name, resources, raw, depth);
                        return;
                    // A shading becomes its own item, with the CTM, fill alpha and blend mode, and
                    // uses no path.
                    case ((byte)'s', (byte)'h') when o.Length >= 1 && Find(resources, PdfResourceKind.Shading, o[0]) is PdfShading shading:
                        _items.Add(new DisplayShading(shading, _state.Ctm, _state.FillAlpha, _state.Blend));
                        return;
                    case ((byte)'f', (byte)'*'): Paint(PdfFillRule.EvenOdd, false, false); return;
                    case ((byte)'B', (byte)'*'): Paint(PdfFillRule.EvenOdd, true, false); return;
                    case ((byte)'b', (byte)'*'): Paint(PdfFillRule.EvenOdd, true, true); return;
                    case ((byte)'W', (byte)'*'): _pendingClip = PdfFillRule.EvenOdd; return;
                }
                return;
            case 3:
                switch (op[0], op[1], op[2])
                {
                    // Properties are looked up only when the second operand is a name; an inline
                    // dictionary gives none.
                    case ((byte)'B', (byte)'D', (byte)'C') when o.Length >= 2 && o[0].Value is PdfName tag:
                        _items.Add(new DisplayBeginMarked(tag.ToString(), Find(resources, PdfResourceKind.Properties, o[1]) as PdfPropertyList));
                        return;
                    case ((byte)'B', (byte)'M', (byte)'C') when o.Length >= 1 && o[0].Value is PdfName markTag:
                        _items.Add(new DisplayBeginMarked(markTag.ToString(), null));
                        return;
                    // EMC always emits an end item and does not check it against a begin.
                    case ((byte)'E', (byte)'M', (byte)'C'):
                        _items.Add(new DisplayEndMarked());
                        return;
                    case ((byte)'S', (byte)'C', (byte)'N'):
                        _state.Stroke = Color(resources, _state.StrokeSpace, o, _state.Stroke);
                        return;
                    case ((byte)'s', (byte)'c', (byte)'n'):
                        _state.Fill = Color(resources, _state.FillSpace, o, _state.Fill);
                        return;
                }
                return;
        }
    }

    /// <summary>
    /// Returns null when the operand is not a name, or when no resource of that kind has the name.
    /// </summary>
    private static PdfResource? Find(
        Dictionary<(PdfResourceKind, PdfName), PdfResource> resources, PdfResourceKind kind, Operand operand) =>
        operand.Value is PdfName name && resources.TryGetValue((kind, name), out PdfResource? resource) ? resource : null;

    /// <summary>
    /// The colour space a <c>CS</c> or <c>cs</c> operand names, with the initial colour that space starts with
    /// (PDF 32000-1:2008, 8.6.8): black in DeviceCMYK, full tint in Separation and DeviceN, each component at 0
    /// (moved into its range) elsewhere. A pattern space keeps the colour it had until <c>scn</c> names a pattern;
    /// a name that is neither a device space nor in the resources gives DeviceGray black.
    /// </summary>
    private static (PdfColorSpace Space, PdfColor Color) Space(
        Dictionary<(PdfResourceKind, PdfName), PdfResource> resources, Operand operand, PdfColor current)
    {
        // Device and Pattern names are checked before the resources, so a resource with the same
        // name cannot override them.
        var space = operand.Value is PdfName name
            ? name == GraphicsNames.DeviceGray ? DeviceColorSpace.Gray
            : name == GraphicsNames.DeviceRGB ? DeviceColorSpace.Rgb
            : name == GraphicsNames.DeviceCMYK ? DeviceColorSpace.Cmyk
            : name == GraphicsNames.Pattern ? PatternColorSpace.Colored
            : Find(resources, PdfResourceKind.ColorSpace, operand) as PdfColorSpace
            : null;
        if (space is null)
            return (DeviceColorSpace.Gray, DeviceGray.Black);
        if (space is PatternColorSpace)
            return (space, current);
        // One slot per component of the chosen space.
        Span<double> initial = stackalloc double[space.ComponentCount];
        for (var i = 0; i < initial.Length; i++)
        {
            var (minimum, maximum) = space.GetRange(i);
            // Separation and DeviceN start at min(1, max), so a 0–1 range gives 1. Other spaces
            // clamp 0 into the range: a −100 to 100 range gives 0, and a 0.2 to 1 range gives 0.2.
            initial[i] = space is SeparationColorSpace or DeviceNColorSpace ? Math.Min(1, maximum) : Math.Clamp(0, minimum, maximum);
        }
        // CMYK starts at (0, 0, 0, 1).
        if (space == DeviceColorSpace.Cmyk)
            initial[3] = 1;
        return (space, space.Color(initial));
    }

    /// <summary>
    /// The colour an <c>SC</c>, <c>sc</c>, <c>SCN</c> or <c>scn</c> operator sets in <paramref name="space"/>: its
    /// numbers, each moved into the component's range, or for a pattern space the pattern its last operand names,
    /// with the numbers before it as the colour of an uncoloured tiling pattern. Operands that do not make a colour
    /// leave <paramref name="current"/> in place.
    /// </summary>
    private static PdfColor Color(
        Dictionary<(PdfResourceKind, PdfName), PdfResource> resources, PdfColorSpace space, Operand[] o, PdfColor current)
    {
        // In a pattern space the last operand must name a Pattern resource; anything else keeps
        // the current colour.
        if (space is PatternColorSpace patterns)
        {
            if (o.Length == 0 || Find(resources, PdfResourceKind.Pattern, o[^1]) is not PdfPattern pattern)
                return current;
            // Any pattern other than an uncoloured tiling pattern needs no numbers and becomes the
            // colour itself.
            if (pattern is not PdfTilingPattern { IsColored: false } tiling)
                return PdfColor.FromPattern(pattern);
            // An uncoloured pattern needs an underlying space and that many numbers before the
            // name. With RGB underneath, 0.2 0.4 0.6 /P1 passes, because four operands minus the
            // name leaves three.
            if (patterns.Underlying is not { } underlying || o.Length - 1 < underlying.ComponentCount)
                return current;
            return PdfColor.FromPattern(tiling, Components(underlying, o));
        }
        // A non-pattern space needs at least one operand per component. Extra operands are
        // ignored, and too few keep the current colour.
        return o.Length < space.ComponentCount ? current : Components(space, o);
    }

    /// <summary>The first numbers of <paramref name="o"/> as a colour of <paramref name="space"/>, NaN taken as each range's minimum.</summary>
    private static PdfColor Components(PdfColorSpace space, Operand[] o)
    {
        Span<double> components = stackalloc double[space.ComponentCount];
        for (var i = 0; i < components.Length; i++)
        {
            var (minimum, maximum) = space.GetRange(i);
            components[i] = double.IsNaN(o[i].Number) ? minimum : Math.Clamp(o[i].Number, minimum, maximum);
        }
        return space.Color(components);
    }

    /// <summary>
    /// Reads six operands starting at `at` as a, b, c, d, e, f.
    /// </summary>
    private static PdfMatrix Matrix(Operand[] o, int at) => new(
        o[at].Number, o[at + 1].Number, o[at + 2].Number, o[at + 3].Number, o[at + 4].Number, o[at + 5].Number);

    /// <summary>
    /// Clamps to 0–1: 1.5 becomes 1, −0.2 becomes 0, and NaN or an infinity becomes 0.
    /// </summary>
    private static double Unit(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>
    /// Only the entries the ExtGState holds change state; every other parameter keeps its value.
    /// </summary>
    private void Apply(PdfExtGState gs)
    {
        if (gs.FillAlpha is { } fill) _state.FillAlpha = fill;
        if (gs.StrokeAlpha is { } stroke) _state.StrokeAlpha = stroke;
        if (gs.BlendMode is { } blend) _state.Blend = blend;
        if (gs.LineWidth is { } width) _state.LineWidth = width;
        if (gs.LineCap is { } cap) _state.LineCap = cap;
        if (gs.LineJoin is { } join) _state.LineJoin = join;
        if (gs.MiterLimit is { } miter) _state.MiterLimit = miter;
        if (gs.SoftMask is { } soft)
        {
            // a freshly set mask replaces the running one: close it first
            if (_state.Opened.Count > 0 && _state.Opened[^1] is DisplayPopSoftMask)
            {
                // The pop is emitted now and removed, so it is not emitted again when this level
                // is restored.
                _items.Add(_state.Opened[^1]);
                _state.Opened.RemoveAt(_state.Opened.Count - 1);
            }
            if (!soft.IsNone)
            {
                // A mask other than none is pushed with the current CTM. Its pop is held by this
                // level, so Q or CloseAll closes it.
                _items.Add(new DisplayPushSoftMask(soft, _state.Ctm));
                _state.Opened.Add(new DisplayPopSoftMask());
            }
        }
    }

    /// <summary>
    /// Returns null when the number of components does not match the space, or when the space
    /// rejects the values with an ArgumentException.
    /// </summary>
    private static PdfColor? TryColor(PdfColorSpace space, ReadOnlySpan<double> components)
    {
        if (components.Length != space.ComponentCount)
            return null;
        try { return space.Color(components); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Appends a straight segment and moves the current point to its end.
    /// </summary>
    private void LineTo(PdfPoint point)
    {
        _verbs.Add(PdfPathVerb.LineTo);
        _points.Add(point);
        _current = point;
    }

    /// <summary>
    /// Appends the two control points and the end point, in that order, and moves the current point
    /// to the end.
    /// </summary>
    private void CurveTo(PdfPoint control1, PdfPoint control2, PdfPoint end)
    {
        _verbs.Add(PdfPathVerb.CubicTo);
        _points.Add(control1);
        _points.Add(control2);
        _points.Add(end);
        _current = end;
    }

    /// <summary>
    /// Does nothing on an empty path or right after another close. Otherwise the current point
    /// returns to the subpath start.
    /// </summary>
    private void ClosePath()
    {
        if (_verbs.Count == 0 || _verbs[^1] is PdfPathVerb.Close)
            return;
        _verbs.Add(PdfPathVerb.Close);
        _current = _start;
    }

    /// <summary>
    /// The path is taken and cleared whatever the operator, so each painting operator ends the
    /// path.
    /// </summary>
    private void Paint(PdfFillRule? fill, bool stroke, bool close)
    {
        if (close)
            ClosePath();

        PdfPath path = _verbs.Count == 0 ? PdfPath.Empty : new PdfPath([.. _verbs], [.. _points]);
        _verbs.Clear();
        _points.Clear();

        // Painting happens only when the path has segments and the operator fills or strokes; n
        // gives neither.
        if (!path.IsEmpty && (fill is not null || stroke))
            _items.Add(new DisplayPath(
                path, _state.Ctm,
                fill is { } rule ? new DisplayFill(_state.Fill, _state.FillAlpha, rule) : null,
                stroke ? StrokeStyle() : null, _state.Blend));

        // The clip uses the same path and is pushed after any paint, so the paint from the same
        // operator is not clipped by it. An empty path still pushes a clip, and its pop waits in
        // this level until Q.
        if (_pendingClip is { } clip)
        {
            _pendingClip = null;
            _items.Add(new DisplayPushClip(path, _state.Ctm, clip));
            _state.Opened.Add(new DisplayPopClip());
        }
    }

    /// <summary>
    /// Takes the current stroke parameters at the moment of painting.
    /// </summary>
    private DisplayStroke StrokeStyle() => new(
        _state.Stroke, _state.StrokeAlpha, _state.LineWidth, _state.LineCap,
        _state.LineJoin, _state.MiterLimit, _state.Dash, _state.DashPhase);

    /// <summary>
    /// Multiplies the offset in front of the line matrix and restarts the text matrix there. With
    /// the line at (72, 700), Td 0 −14 moves both to (72, 686).
    /// </summary>
    private void NextLine(double tx, double ty)
    {
        _lineMatrix = PdfMatrix.Translation(tx, ty) * _lineMatrix;
        _textMatrix = _lineMatrix;
    }

    /// <summary>
    /// Without a font nothing is drawn and the text matrix does not move.
    /// </summary>
    private void Show(List<Operand> parts)
    {
        PdfFont? font = _state.Font;
        if (font is null)
            return;

        double sizeRaw = _state.FontSize;
        double horizontallyScaled = _state.HorizontalScaling;
        bool vertical = font.IsVerticalWriting;
        PdfMatrix baseMatrix = _state.Ctm;
        _glyphs.Clear();

        foreach (Operand part in parts)
        {
            if (part.Value is not byte[] raw)
            {
                // a shift moving text *against* the writing direction is positive
                double shift = -part.Number / 1000 * sizeRaw;
                _textMatrix = (vertical
                    ? PdfMatrix.Translation(0, shift)
                    : PdfMatrix.Translation(shift * horizontallyScaled, 0)) * _textMatrix;
                continue;
            }

            // Each step takes as many bytes as the font reports for one code.
            for (int position = 0; position < raw.Length;)
            {
                Span<byte> remaining = raw.AsSpan(position);
                double width;
                int length;
                PdfPoint origin = PdfPoint.Origin;

                if (vertical && font.TryGetVerticalGlyph(remaining, out _, out double vertWidth, out PdfPoint vertOrigin, out _, out int vertLength))
                {
                    width = vertWidth;
                    origin = vertOrigin;
                    length = vertLength;
                }
                else if (!font.TryGetGlyphMetrics(remaining, out width, out _, out length))
                {
                    width = 0;
                    // an unmapped code still consumes bytes, or the loop would stall
                    length = font.UsesHexStrings ? 2 : 1;
                }
                // Makes each code take at least one byte and never more than the bytes that
                // remain.
                length = Math.Clamp(length, 1, remaining.Length);

                // Multi-byte codes are read big-endian: bytes 0x01 0x02 give 258.
                int code = 0;
                for (int b = 0; b < length; b++)
                    code = (code << 8) | remaining[b];

                // Tw applies to the single-byte code 32 in either mode
                double wordSpacing = length == 1 && code == 32 ? _state.WordSpacing : 0;

                PdfMatrix matrix;
                double advance;
                if (vertical)
                {
                    // the writing mode acts on the glyph, so it sits between the
                    // glyph's own vertical metrics and the running text matrix
                    matrix = PdfMatrix.Translation(-origin.X, -origin.Y)
                        * new PdfMatrix(sizeRaw / 1000, 0, 0, sizeRaw / 1000, 0, _state.Rise)
                        * _textMatrix * baseMatrix;
                    // Vertical text advances along y by the scaled width plus the spacings.
                    double vDisplacement = width / 1000 * sizeRaw + _state.CharSpacing + wordSpacing;
                    // Advance is the glyph's own displacement measured in base space, without
                    // character or word spacing.
                    advance = Distance(new PdfPoint(0, width / 1000 * sizeRaw), _textMatrix * baseMatrix);
                    _textMatrix = PdfMatrix.Translation(0, vDisplacement) * _textMatrix;
                }
                else
                {
                    // Font size and horizontal scaling set the glyph's scale, and rise lifts it.
                    matrix = new PdfMatrix(sizeRaw * horizontallyScaled / 1000, 0, 0, sizeRaw / 1000, 0, _state.Rise)
                        * _textMatrix * baseMatrix;
                    // For width 500, size 10, Tc 1, Tw 0 and scaling 1, the text matrix moves 6
                    // units while the advance measures 5.
                    double displacement = (width / 1000 * sizeRaw + _state.CharSpacing + wordSpacing) * horizontallyScaled;
                    advance = Distance(new PdfPoint(width / 1000 * sizeRaw * horizontallyScaled, 0), _textMatrix * baseMatrix);
                    _textMatrix = PdfMatrix.Translation(displacement, 0) * _textMatrix;
                }

                // Each glyph keeps its code, its glyph id and decoded text from the same bytes,
                // its full placement matrix and its advance.
                _glyphs.Add(new DisplayGlyph(code, font.GlyphIdOf(remaining[..length]), font.DecodeCodes(remaining[..length]), matrix, advance));
                position += length;
            }
        }

        // A run with no glyphs, such as an empty string or only TJ numbers, emits nothing, though
        // the text matrix may already have moved.
        if (_glyphs.Count == 0)
            return;

        PdfTextRenderingMode mode = _state.RenderingMode;
        // Only the fill and stroke modes get paint. The invisible and clip-only modes give an item
        // with neither, and no clip is pushed for text here.
        bool fills = mode is PdfTextRenderingMode.Fill or PdfTextRenderingMode.FillStroke or PdfTextRenderingMode.FillClip or PdfTextRenderingMode.FillStrokeClip;
        bool strokes = mode is PdfTextRenderingMode.Stroke or PdfTextRenderingMode.StrokeClip or PdfTextRenderingMode.FillStroke or PdfTextRenderingMode.FillStrokeClip;

        _items.Add(new DisplayText(
            font, sizeRaw, mode,
            fills ? new DisplayFill(_state.Fill, _state.FillAlpha, PdfFillRule.NonZero) : null,
            strokes ? StrokeStyle() : null, _state.Blend, [.. _glyphs]));
    }

    /// <summary>
    /// Applies only the linear part of the matrix and ignores translation: under a uniform scale of
    /// 2, a vector of length 5 measures 10.
    /// </summary>
    private static double Distance(PdfPoint vector, PdfMatrix matrix)
    {
        double dx = matrix.A * vector.X + matrix.C * vector.Y;
        double dy = matrix.B * vector.X + matrix.D * vector.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The canvas resources are searched first. The raw XObject dictionary and _external are
    /// consulted only for names the resources do not hold.
    /// </summary>
    private void Draw(PdfName name, Dictionary<(PdfResourceKind, PdfName), PdfResource> resources, PdfDictionary? raw, int depth)
    {
        if (resources.TryGetValue((PdfResourceKind.XObject, name), out PdfResource? resource))
        {
            switch (resource)
            {
                case PdfImageXObject image:
                    // Only stencil masks carry the fill colour to paint with.
                    _items.Add(new DisplayImage(image, _state.Ctm, _state.FillAlpha,
                        image.IsStencilMask ? _state.Fill : null, _state.Blend));
                    break;
                case PdfFormXObject form:
                    // A resource form runs its own canvas with no raw dictionary, one level
                    // deeper.
                    DrawForm(form.Matrix, form.BoundingBox,
                        form.Group is { } transparency ? (transparency.Isolated, transparency.Knockout) : null,
                        () => Run(form.Canvas, null, depth + 1));
                    break;
            }
            return;
        }

        if ((raw?.GetDictionary(PdfName.XObject))?[name] is PdfReference reference &&
            _external?.Invoke(reference) is ExternalForm external)
            switch (external)
            {
                case GroupForm group:
                    // A group form runs with an identity matrix and no bounds, as a non-isolated,
                    // non-knockout group.
                    DrawForm(PdfMatrix.Identity, null, (false, false), () => Run(group.Canvas, group.Raw, depth + 1));
                    break;
                case ImportedForm imported:
                    // An imported page is drawn with its matrix placed in front of the current
                    // CTM.
                    _items.Add(new DisplayImportedPage(imported.Source, imported.PageNumber, imported.Matrix * _state.Ctm));
                    break;
            }
    }

    /// <summary>
    /// Draws a form XObject: it runs in a copy of the caller's graphics state, its own
    /// transform (and, when present, bounds clip) applies, and any change to the text
    /// state made inside it is not carried back out.
    /// </summary>
    private void DrawForm(PdfMatrix matrix, PdfRectangle? box, (bool Isolated, bool Knockout)? group, Action run)
    {
        // The outer level holds the form transform and the group and clip pushes, so their pops
        // are emitted when it is restored at the end.
        _state = _state.Save();
        _state.Ctm = matrix * _state.Ctm;
        if (group is { } flags)
        {
            // The push keeps the caller's alpha and blend; inside the group both reset, so they
            // are applied once to the whole group.
            _items.Add(new DisplayPushGroup(_state.FillAlpha, _state.Blend, flags.Isolated, flags.Knockout));
            _state.Opened.Add(new DisplayPopGroup());
            _state.FillAlpha = _state.StrokeAlpha = 1;
            _state.Blend = PdfBlendMode.Normal;
        }
        if (box is { } clip)
        {
            // the clip measures the form's own space, not the base one
            _items.Add(new DisplayPushClip(new PdfPath(
                [PdfPathVerb.MoveTo, PdfPathVerb.LineTo, PdfPathVerb.LineTo, PdfPathVerb.LineTo, PdfPathVerb.Close],
                [new PdfPoint(clip.Left, clip.Bottom), new PdfPoint(clip.Right, clip.Bottom),
                 new PdfPoint(clip.Right, clip.Top), new PdfPoint(clip.Left, clip.Top)]), _state.Ctm, PdfFillRule.NonZero));
            _state.Opened.Add(new DisplayPopClip());
        }

        // The inner copy becomes the floor, so a Q inside the form can pop only levels the form
        // itself pushed.
        State outer = _state;
        PdfMatrix text = _textMatrix, line = _lineMatrix;
        _state = outer.Save();
        State? floor = _floor;
        _floor = _state;
        run();
        _floor = floor;
        // Unwinds whatever the form left open, the floor included, emitting each level's pops,
        // until the outer level is on top again.
        while (!ReferenceEquals(_state, outer) && _state.Saved is not null)
            Restore();
        // Text matrix changes made inside the form are discarded.
        _textMatrix = text;
        _lineMatrix = line;
        // Pops the outer level, emitting the clip pop before the group pop, the reverse of their
        // pushes.
        Restore();
    }

    /// <summary>
    /// Callers first check that Saved is not null; this method assumes a saved level exists.
    /// </summary>
    private void Restore()
    {
        // a clip opened inside the span being closed ends at the pop that is emitted here
        PopOpened(_state);
        _state = _state.Saved!;
    }

    /// <summary>
    /// Emits pops newest first so the pushes nest correctly, then clears the list so a second call
    /// emits nothing.
    /// </summary>
    private void PopOpened(State state)
    {
        for (int i = state.Opened.Count - 1; i >= 0; i--)
            _items.Add(state.Opened[i]);
        state.Opened.Clear();
    }

    // ---- lexer helpers ------------------------------------------------------------------

    private static List<Operand> ReadArray(ref PdfLexer lexer, int depth = 1)
    {
        // Reads up to the matching ] or the end of input. Dictionaries inside the array are
        // skipped and leave no placeholder.
        List<Operand> items = [];
        while (lexer.Next() is not PdfTokenKind.EndOfInput and not PdfTokenKind.ArrayEnd)
        {
            switch (lexer.Kind)
            {
                case PdfTokenKind.Integer:
                    items.Add(new Operand(lexer.IntegerValue, null));
                    break;
                case PdfTokenKind.Real:
                    items.Add(new Operand(lexer.RealValue, null));
                    break;
                case PdfTokenKind.Name:
                    items.Add(new Operand(0, lexer.NameValue));
                    break;
                case PdfTokenKind.LiteralString or PdfTokenKind.HexString:
                    items.Add(new Operand(0, lexer.DecodeString()));
                    break;
                case PdfTokenKind.ArrayStart:
                    // a crafted TJ array can nest arrays as deeply as its bytes allow
                    if (depth >= MaxArrayDepth)
                        SkipArray(ref lexer);
                    else
                        items.Add(new Operand(0, ReadArray(ref lexer, depth + 1)));
                    break;
                case PdfTokenKind.DictionaryStart:
                    SkipDictionary(ref lexer);
                    break;
            }
        }
        return items;
    }

    /// <summary>
    /// Counts nested brackets until they balance, and stops early at the end of input.
    /// </summary>
    private static void SkipArray(ref PdfLexer lexer)
    {
        int depth = 1;
        while (depth > 0)
        {
            PdfTokenKind kind = lexer.Next();
            if (kind == PdfTokenKind.EndOfInput) break;
            if (kind == PdfTokenKind.ArrayStart) depth++;
            else if (kind == PdfTokenKind.ArrayEnd) depth--;
        }
    }

    /// <summary>
    /// Counts nested &lt;&lt; &gt;&gt; pairs until they balance, and stops early at the end of
    /// input.
    /// </summary>
    private static void SkipDictionary(ref PdfLexer lexer)
    {
        int depth = 1;
        while (depth > 0)
        {
            PdfTokenKind kind = lexer.Next();
            if (kind == PdfTokenKind.EndOfInput) break;
            if (kind == PdfTokenKind.DictionaryStart) depth++;
            else if (kind == PdfTokenKind.DictionaryEnd) depth--;
        }
    }

    /// <summary>
    /// Skips an inline image body: binary data follows ID and is not lexically valid PDF,
    /// so scan for the EI operator bounded by whitespace on both sides.
    /// </summary>
    private static void SkipInlineImage(ref PdfLexer lexer)
    {
        // find ID
        PdfTokenKind kind;
        // The tokens between BI and ID, which make up the image dictionary, are discarded.
        do { kind = lexer.Next(); }
        while (kind != PdfTokenKind.EndOfInput && (kind != PdfTokenKind.Keyword || !lexer.TokenBytes.SequenceEqual("ID"u8)));

        ReadOnlySpan<byte> data = lexer.Data;
        // the image data begins after exactly one whitespace byte following ID
        int start = Math.Min(data.Length, lexer.Position + 1);

        // Accepts EI only with whitespace just before it and whitespace, a delimiter or the end of
        // data just after it; a newline, E, I, space sequence qualifies.
        for (int i = start; i + 1 < data.Length; i++)
        {
            if (data[i] != (byte)'E' || data[i + 1] != (byte)'I') continue;
            // An EI right at the data start is rejected, since no whitespace byte can precede it
            // there.
            if (i <= start || !PdfLexer.IsWhitespace(data[i - 1])) continue; // not a whitespace-bounded delimiter

            // the delimiter is EI at the very end, or EI followed by whitespace or a delimiter
            if (i + 2 >= data.Length || PdfLexer.IsWhitespace(data[i + 2]) || PdfLexer.IsDelimiter(data[i + 2]))
            {
                // Lexing resumes just after EI, so the image bytes are never read as tokens.
                lexer.Position = i + 2;
                return;
            }
        }

        // Without an EI, the rest of the stream is consumed.
        lexer.Position = data.Length;
    }

    // ---- state --------------------------------------------------------------------------

    private readonly record struct Operand(double Number, object? Value)
    {
        /// <summary>Stands in for an inline dictionary operand no current operator accepts.</summary>
        public static readonly object Dictionary = new();
    }

    /// <summary>
    /// One level of graphics state. Text parameters live here so q and Q restore them, while the
    /// text matrices do not.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// The defaults are identity CTM, black DeviceGray fill and stroke, full alpha, Normal
        /// blend, width 1 and miter limit 10.
        /// </summary>
        public PdfMatrix Ctm { get; set; } = PdfMatrix.Identity;
        public PdfColorSpace FillSpace { get; set; } = DeviceColorSpace.Gray;
        public PdfColorSpace StrokeSpace { get; set; } = DeviceColorSpace.Gray;
        public PdfColor Fill { get; set; } = DeviceGray.Black;
        public PdfColor Stroke { get; set; } = DeviceGray.Black;
        public double FillAlpha { get; set; } = 1;
        public double StrokeAlpha { get; set; } = 1;
        public PdfBlendMode Blend { get; set; } = PdfBlendMode.Normal;
        public double LineWidth { get; set; } = 1;
        public PdfLineCap LineCap { get; set; }
        public PdfLineJoin LineJoin { get; set; }
        public double MiterLimit { get; set; } = 10;
        public double[] Dash { get; set; } = [];
        public double DashPhase { get; set; }
        public PdfFont? Font { get; set; }
        public double FontSize { get; set; }
        public double CharSpacing { get; set; }
        public double WordSpacing { get; set; }
        /// <summary>
        /// Stored as a fraction, so 1 means 100 percent.
        /// </summary>
        public double HorizontalScaling { get; set; } = 1;
        public double Leading { get; set; }
        public double Rise { get; set; }
        public PdfTextRenderingMode RenderingMode { get; set; }

        /// <summary>
        /// The level this one replaced at q or DrawForm. It is null only at the base level.
        /// </summary>
        public State? Saved { get; private set; }
        /// <summary>
        /// Pops this level owes. Restore emits them in reverse before it returns to Saved.
        /// </summary>
        public List<DisplayItem> Opened { get; private set; } = [];

        /// <summary>
        /// MemberwiseClone makes a shallow copy. A fresh Opened list keeps each pop with the level
        /// that pushed it.
        /// </summary>
        public State Save()
        {
            State copy = (State)MemberwiseClone();
            copy.Saved = this;
            copy.Opened = [];
            return copy;
        }
    }
}

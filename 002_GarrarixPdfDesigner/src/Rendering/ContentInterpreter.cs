/*
 * Turns PDF content-stream operators into a flat, ordered list of scene items (fills, strokes,
 * clip pushes and pops, text, images), together with the text of the glyphs drawn and a list of
 * warnings in which each key appears once. Run lexes one operator at a time into a shared operand
 * list, and Execute dispatches on its name, changing the current GraphicsState, the path being
 * built and the two text matrices. q and Q push and pop cloned states, and each state counts the
 * clips it pushed so that Restore can emit matching pop items. Form XObjects and appearances call
 * Run again recursively, with the path and text position saved around them. Limits on depth,
 * operators, items, bytes and glyph points set a shared stopped flag that ends all drawing.
 */
using Avalonia;
using Avalonia.Media;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>Runs a page's content streams into items to draw.</summary>
internal sealed class ContentInterpreter
{
    /// <summary>
    /// Forms at this nesting depth or deeper are skipped with a warning; the depth starts at 0 for
    /// each stream given to Run and for each appearance.
    /// </summary>
    private const int MaxFormDepth = 12;
    /// <summary>
    /// Counts operators over every stream and form this instance runs; past the limit, Stop ends
    /// drawing.
    /// </summary>
    private const int MaxOperators = 2_000_000;
    /// <summary>
    /// Caps both the scene items and the collected glyphs; the checks run before operators and
    /// glyphs, so one operator can still add a few items past it.
    /// </summary>
    private const int MaxItems = 1_000_000;
    /// <summary>The most content and glyph data the interpreter will work through; past either, drawing stops.</summary>
    internal const long MaxContentBytes = 256L << 20;
    /// <summary>
    /// Checked against the running total of outline points appended in AddGlyphs.
    /// </summary>
    internal const long MaxGlyphPoints = 8_000_000;

    /// <summary>
    /// Called with the running image index and the XObject name, or a null name for inline images;
    /// null or empty data skips the image with a warning.
    /// </summary>
    private readonly Func<int, string?, ReadOnlyMemory<byte>?> images;
    /// <summary>
    /// Advances for every Do image and inline image, in stream order, whether or not it decodes.
    /// </summary>
    private int imageIndex;
    private int operatorCount;
    private long contentBytes;
    private long glyphPoints;
    /// <summary>
    /// Once set, the Run loops at every nesting level exit, and AddGlyphs returns mid-string.
    /// </summary>
    private bool stopped;
    /// <summary>
    /// Stack depth at the start of the current stream or form; Q only pops saves above it, so inner
    /// content cannot restore states it did not save.
    /// </summary>
    private int streamBase;
    /// <summary>
    /// Outlines of text shown in clip modes 4 to 7 during the current BT block, already in device
    /// space; ET turns them into one clip.
    /// </summary>
    private ScenePath? textClip;
    private GraphicsState state;
    private Point currentPoint;
    private Point subpathStart;
    /// <summary>
    /// Set by W or W*; the clip is applied at the next painting operator, after that path is
    /// painted.
    /// </summary>
    private bool pendingClip;
    private bool pendingClipEvenOdd;
    private readonly List<SceneItem> items = new();
    private readonly List<SceneGlyph> glyphs = new();
    private readonly List<string> warnings = new();
    private readonly HashSet<string> warned = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by dictionary identity, so each font dictionary is loaded once, however many Tf
    /// operators name it.
    /// </summary>
    private readonly Dictionary<PdfDictionary, SceneFont> fonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Decoded form content, keyed by stream identity; a null value records a stream that failed to
    /// decode, so it is not decoded again.
    /// </summary>
    private readonly Dictionary<PdfStream, byte[]?> forms = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Filled by the lexer for each operator and read through the Number, Name, Bytes and LastName
    /// helpers.
    /// </summary>
    private readonly List<Operand> operands = new();
    /// <summary>
    /// Holds the states saved by q; the top is the state the next Restore returns to.
    /// </summary>
    private readonly Stack<GraphicsState> stack = new();
    /// <summary>
    /// The path being built; each painting operator passes it on and starts a new one.
    /// </summary>
    private ScenePath path = new();
    /// <summary>
    /// textMatrix advances with each glyph, while textLineMatrix holds the start of the current
    /// line, which Td, TD, T* and ' offset from.
    /// </summary>
    private Matrix textMatrix = Matrix.Identity;
    private Matrix textLineMatrix = Matrix.Identity;

    /// <summary>
    /// pageBase is both the starting CTM and the pattern base, so patterns on the page are placed
    /// in page space.
    /// </summary>
    public ContentInterpreter(Matrix pageBase, Func<int, string?, ReadOnlyMemory<byte>?> images)
    {
        this.images = images;
        state = new GraphicsState { Ctm = pageBase, PatternBase = pageBase };
    }

    /// <summary>The scene items, in order.</summary>
    public IReadOnlyList<SceneItem> Items => items;

    /// <summary>The text drawn, after any redactions.</summary>
    public IReadOnlyList<SceneGlyph> Glyphs => glyphs;

    /// <summary>What could not be shown as written.</summary>
    public IReadOnlyList<string> Warnings => warnings;

    /// <summary>Runs a content stream.</summary>
    public void Run(byte[] content, PdfDictionary? resources)
    {
        // Q in this stream cannot pop states that were already saved when it started.
        streamBase = stack.Count;
        Run(content, resources, depth: 0);
    }

    /// <summary>Closes what a stream left open: the graphics-state saves and text clips of it, and an item for any
    /// clip that was never ended.</summary>
    public void Finish()
    {
        while (stack.Count > 0) Restore();
        // Clips left in the bottom state, such as a W outside any q, also get pop items, so every
        // push item has a pop.
        for (var i = 0; i < state.ClipCount; i++) items.Add(PopClipItem.Instance);
        state.ClipCount = 0;
    }

    /// <summary>
    /// Shared with DrawForm, which passes depth + 1 for each level of form nesting.
    /// </summary>
    private void Run(byte[] content, PdfDictionary? resources, int depth)
    {
        // Adds up over every run, so a form drawn several times counts its bytes each time.
        contentBytes += content.Length;
        if (contentBytes > MaxContentBytes) Stop();
        var lexer = new ContentLexer(content);
        while (!stopped)
        {
            // Fills operands with what precedes the operator and returns its name, or null at the
            // end of the data.
            var op = lexer.Next(operands);
            if (op is null) break;
            if (++operatorCount > MaxOperators || items.Count > MaxItems) { Stop(); return; }
            // Read failures and missing keys become one warning per operator name, and the loop
            // goes on with the next operator; any other exception propagates.
            try { Execute(op, lexer, resources, depth); }
            catch (Exception ex) when (PdfObjects.IsReadFailure(ex) || ex is KeyNotFoundException)
            {
                Warn("op:" + op, "The operator " + op + " could not be drawn: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Operators not listed are ignored, and the operand helpers return 0 or null for missing or
    /// wrongly typed operands, so short operand lists draw with zeros.
    /// </summary>
    private void Execute(string op, ContentLexer lexer, PdfDictionary? resources, int depth)
    {
        switch (op)
        {
            case "q": Save(); break;
            case "Q":
                // Only saves made by this stream or form are popped; extra Qs warn once.
                if (stack.Count > streamBase) Restore();
                else Warn("unbalanced", "A content stream has more Q than q operators; the extra ones are ignored.");
                break;
            case "cm":
                // The given matrix premultiplies the CTM, so it acts in the current user space;
                // with fewer than six operands cm is ignored.
                if (operands.Count >= 6) state.Ctm = MatrixFrom(0) * state.Ctm;
                break;
            case "w": state.LineWidth = Number(0); break;
            // Codes other than 1 and 2 give a flat cap; j likewise falls back to a miter join.
            case "J": state.Cap = (int)Number(0) switch { 1 => PenLineCap.Round, 2 => PenLineCap.Square, _ => PenLineCap.Flat }; break;
            case "j": state.Join = (int)Number(0) switch { 1 => PenLineJoin.Round, 2 => PenLineJoin.Bevel, _ => PenLineJoin.Miter }; break;
            case "M": state.MiterLimit = Number(0); break;
            case "d":
                // A dash array with no numbers, or only zeros, becomes null, which draws a solid
                // line.
                state.Dashes = operands.Count > 0 ? Numbers(operands[0].Array) : null;
                state.DashPhase = Number(1);
                break;
            // A missing name looks up the key "", and ApplyExtGState does nothing when it gets a
            // null dictionary.
            case "gs": ApplyExtGState(PdfObjects.Dictionary(PdfObjects.Dictionary(resources, "ExtGState"), Name(0) ?? "")); break;

            // Records the start of the subpath so that h can return to it.
            case "m": currentPoint = subpathStart = new Point(Number(0), Number(1)); path.MoveTo(currentPoint); break;
            // EnsureFigure lets l, c, v and y start from the current point when no m opened the
            // path.
            case "l": currentPoint = new Point(Number(0), Number(1)); EnsureFigure(); path.LineTo(currentPoint); break;
            case "c":
                EnsureFigure();
                currentPoint = new Point(Number(4), Number(5));
                path.CubicTo(new Point(Number(0), Number(1)), new Point(Number(2), Number(3)), currentPoint);
                break;
            // The first control point is the current point; from (0,0), "10 0 20 20 v" gives
            // CubicTo((0,0), (10,0), (20,20)).
            case "v":
                EnsureFigure();
                var first = currentPoint;
                currentPoint = new Point(Number(2), Number(3));
                path.CubicTo(first, new Point(Number(0), Number(1)), currentPoint);
                break;
            // The second control point equals the end point.
            case "y":
                EnsureFigure();
                currentPoint = new Point(Number(2), Number(3));
                path.CubicTo(new Point(Number(0), Number(1)), currentPoint, currentPoint);
                break;
            // Lines after h continue from the start of the closed subpath.
            case "h": path.Close(); currentPoint = subpathStart; break;
            case "re":
                // The operands are x, y, width, height, and the current point becomes the corner
                // (x, y).
                path.Rectangle(Number(0), Number(1), Number(2), Number(3));
                currentPoint = subpathStart = new Point(Number(0), Number(1));
                break;
            case "S": Paint(fill: false, stroke: true, evenOdd: false); break;
            case "s": path.Close(); Paint(fill: false, stroke: true, evenOdd: false); break;
            case "f" or "F": Paint(fill: true, stroke: false, evenOdd: false); break;
            case "f*": Paint(fill: true, stroke: false, evenOdd: true); break;
            case "B": Paint(fill: true, stroke: true, evenOdd: false); break;
            case "B*": Paint(fill: true, stroke: true, evenOdd: true); break;
            case "b": path.Close(); Paint(fill: true, stroke: true, evenOdd: false); break;
            case "b*": path.Close(); Paint(fill: true, stroke: true, evenOdd: true); break;
            // Paints nothing, but still ends the path and applies any pending W clip.
            case "n": Paint(fill: false, stroke: false, evenOdd: false); break;
            case "W": pendingClip = true; pendingClipEvenOdd = false; break;
            case "W*": pendingClip = true; pendingClipEvenOdd = true; break;

            case "CS":
                // A missing name defaults to DeviceGray; the components reset to the space's
                // initial value and any pattern is cleared.
                state.StrokeSpace = SceneColorSpace.Read(PdfName.Of(Name(0) ?? "DeviceGray"), resources, warnings, 0);
                state.StrokeComponents = state.StrokeSpace.Initial();
                state.StrokePattern = null;
                break;
            case "cs":
                state.FillSpace = SceneColorSpace.Read(PdfName.Of(Name(0) ?? "DeviceGray"), resources, warnings, 0);
                state.FillComponents = state.FillSpace.Initial();
                state.FillPattern = null;
                break;
            // Every numeric operand becomes a component, and a trailing name becomes the pattern
            // name; "0.5 /P1 scn" gives [0.5] and P1.
            case "SC" or "SCN": state.StrokeComponents = NumberOperands(); state.StrokePattern = LastName(); break;
            case "sc" or "scn": state.FillComponents = NumberOperands(); state.FillPattern = LastName(); break;
            case "G": SetStroke(SceneColorSpace.Gray); break;
            case "g": SetFill(SceneColorSpace.Gray); break;
            case "RG": SetStroke(SceneColorSpace.Rgb); break;
            case "rg": SetFill(SceneColorSpace.Rgb); break;
            case "K": SetStroke(SceneColorSpace.Cmyk); break;
            case "k": SetFill(SceneColorSpace.Cmyk); break;

            // Any text clip left by a BT without a matching ET is dropped.
            case "BT": textMatrix = textLineMatrix = Matrix.Identity; textClip = null; break;
            case "ET": EndTextClip(); break;
            case "Tc": state.CharSpacing = Number(0); break;
            case "Tw": state.WordSpacing = Number(0); break;
            // Tz is a percentage: 100 gives a scale of 1.0.
            case "Tz": state.HorizontalScale = Number(0) / 100.0; break;
            case "TL": state.Leading = Number(0); break;
            case "Tf":
                // When the name is not found, LoadFont warns and returns null, and AddGlyphs later
                // uses a substitute font.
                state.Font = LoadFont(PdfObjects.Dictionary(PdfObjects.Dictionary(resources, "Font"), Name(0) ?? ""));
                state.FontSize = Number(1);
                break;
            // Modes: 0 fill, 1 stroke, 2 both, 3 invisible, and 4 to 7 the same four plus a clip.
            case "Tr": state.RenderMode = (int)Number(0); break;
            case "Ts": state.Rise = Number(0); break;
            // Offsets the start of the line, not the current text position; a line at (72,700)
            // with "0 -14 Td" moves to (72,686).
            case "Td": textLineMatrix = Matrix.CreateTranslation(Number(0), Number(1)) * textLineMatrix; textMatrix = textLineMatrix; break;
            // The leading becomes the negated ty, so "0 -14 TD" also sets leading 14 for later T*.
            case "TD": state.Leading = -Number(1); textLineMatrix = Matrix.CreateTranslation(Number(0), Number(1)) * textLineMatrix; textMatrix = textLineMatrix; break;
            case "Tm":
                if (operands.Count >= 6) textLineMatrix = textMatrix = MatrixFrom(0);
                break;
            case "T*": NextLine(); break;
            case "Tj": ShowText(Bytes(0)); break;
            case "'": NextLine(); ShowText(Bytes(0)); break;
            // The first two operands set word and then character spacing; the third is the string
            // shown on the next line.
            case "\"":
                state.WordSpacing = Number(0);
                state.CharSpacing = Number(1);
                NextLine();
                ShowText(Bytes(2));
                break;
            case "TJ":
                // Operators whose first operand is not an array draw nothing.
                if (operands.Count > 0 && operands[0].Array is { } pieces) ShowTextArray(pieces);
                break;

            case "Do": DrawXObject(Name(0) ?? "", resources, depth); break;
            // The lexer skips the binary data using the declared length from the image's key/value
            // operands; the image is then drawn through the callback with a null name.
            case "ID": lexer.ReadInlineImageData(InlineImageLength()); DrawImage(null); break;
            // The shading is painted across the whole current clip.
            case "sh": PaintShading(PdfObjects.Get(PdfObjects.Dictionary(resources, "Shading"), Name(0) ?? ""), resources); break;
        }
    }

    // ---- the graphics-state stack

    private void Save()
    {
        // The current instance is pushed and work continues on a clone, so changes after q leave
        // the saved state as it was; the clone is shallow, and the shown code replaces arrays
        // rather than editing them.
        stack.Push(state);
        state = state.Clone();
        // A clip set in a q/Q group runs out at its Q.
        state.ClipCount = 0;
    }

    private void Restore()
    {
        // Pops every clip pushed while this state was current before going back to the saved one.
        for (var i = 0; i < state.ClipCount; i++) items.Add(PopClipItem.Instance);
        if (stack.Count > 0) state = stack.Pop();
        else state.ClipCount = 0;
    }

    /// <summary>
    /// The "limit" key makes this warning appear once, however many limits are hit.
    /// </summary>
    private void Stop()
    {
        stopped = true;
        Warn("limit", "The page has too much content; the rest is not drawn.");
    }

    private void EndTextClip()
    {
        // Nothing is pushed when no clipping text had outlines; the clip counts on the current
        // state, so it ends at the enclosing Q.
        if (textClip is { IsEmpty: false })
        {
            items.Add(new PushClipItem(textClip, false));
            state.ClipCount++;
        }
        textClip = null;
    }

    // ---- the path

    private void EnsureFigure()
    {
        // Starts a figure at the current point, so a path that goes on after a paint or a re keeps
        // its position.
        if (path.IsEmpty) path.MoveTo(currentPoint);
    }

    private void Paint(bool fill, bool stroke, bool evenOdd)
    {
        // The path is swapped first, so the new items own the finished path and later operators
        // build a fresh one.
        var done = path;
        path = new ScenePath();
        if (!done.IsEmpty)
        {
            // Fill and stroke items keep the path in user space with the CTM beside it; only the
            // clip below is transformed to device space.
            if (fill) items.Add(new FillItem(done, state.Ctm, FillBrush(state.Ctm), evenOdd));
            if (stroke) items.Add(new StrokeItem(done, state.Ctm, StrokeBrush(state.Ctm), Pen()));
        }
        // The clip is pushed after the fill and stroke, so the path painted here is not clipped by
        // itself.
        if (pendingClip)
        {
            pendingClip = false;
            // An empty path is still a clip: everything after it is clipped away.
            items.Add(new PushClipItem(done.Transformed(state.Ctm), pendingClipEvenOdd));
            state.ClipCount++;
        }
    }

    /// <summary>
    /// Captures the current pen settings for one stroke item.
    /// </summary>
    private ScenePen Pen() => new(state.LineWidth, state.Cap, state.Join, state.MiterLimit, state.Dashes, state.DashPhase);

    // ---- colour

    private void SetFill(SceneColorSpace space)
    {
        // The operands are components in a fixed device space: "1 0 0 rg" gives RGB [1,0,0].
        state.FillSpace = space;
        state.FillComponents = NumberOperands();
        state.FillPattern = null;
    }

    private void SetStroke(SceneColorSpace space)
    {
        state.StrokeSpace = space;
        state.StrokeComponents = NumberOperands();
        state.StrokePattern = null;
    }

    private SceneBrush FillBrush(Matrix itemTransform) =>
        Brush(state.FillSpace, state.FillComponents, state.FillPattern, state.FillAlpha, itemTransform);

    private SceneBrush StrokeBrush(Matrix itemTransform) =>
        Brush(state.StrokeSpace, state.StrokeComponents, state.StrokePattern, state.StrokeAlpha, itemTransform);

    /// <summary>
    /// Builds the brush for one item; itemTransform is the matrix that item will carry.
    /// </summary>
    private SceneBrush Brush(SceneColorSpace space, double[] components, string? pattern, double alpha, Matrix itemTransform)
    {
        // Every non-pattern space becomes a solid colour with the given alpha.
        if (space.Kind != ColorSpaceKind.Pattern)
            return new SolidSceneBrush(space.ToColor(components, alpha));
        // The pattern is looked up in state.Resources, which the page or the enclosing form sets,
        // not in the resources passed to the operator.
        var instance = pattern is null ? null : PdfObjects.Dictionary(PdfObjects.Dictionary(state.Resources, "Pattern"), pattern);
        // Only shading patterns, PatternType 2, are built; anything else, or a shading that fails
        // to read, falls through to flat grey.
        if (instance is not null && PdfObjects.Number(instance, "PatternType") == 2)
        {
            // pm times PatternBase maps pattern space to device space, and the inverse item
            // transform then brings it into the item's own space; a CTM that cannot be inverted
            // gives grey.
            var pm = PdfObjects.Numbers(PdfObjects.Array(instance, "Matrix")) is [_, _, _, _, _, _] m
                ? new Matrix(m[0], m[1], m[2], m[3], m[4], m[5])
                : Matrix.Identity;
            if (itemTransform.TryInvert(out var inverse) &&
                SceneShading.Read(PdfObjects.Get(instance, "Shading"), state.Resources, pm * state.PatternBase * inverse, alpha, warnings) is { } shading)
                return shading;
        }
        Warn("pattern", "A tiling pattern is shown as a flat grey.");
        // Alpha is scaled to a byte: 0.5 gives 127.
        return new SolidSceneBrush(Color.FromArgb((byte)(alpha * 255), 200, 200, 200));
    }

    private void PaintShading(PdfObject? shading, PdfDictionary? resources)
    {
        // The shading gets the CTM directly because its fill item uses the identity transform.
        if (SceneShading.Read(shading, resources, state.Ctm, state.FillAlpha, warnings) is not { } brush) return;
        var fill = new ScenePath();
        // A square 200000 units wide, centred on the origin in device space, covers the page; the
        // clip stack limits what shows.
        fill.Rectangle(-100000, -100000, 200000, 200000);
        items.Add(new FillItem(fill, Matrix.Identity, brush, false));
    }

    // ---- ExtGState

    private void ApplyExtGState(PdfDictionary? gs)
    {
        if (gs is null) return;
        // Each entry changes the state only when it is present and numeric.
        if (PdfObjects.Number(gs, "LW") is { } lw) state.LineWidth = lw;
        if (PdfObjects.Number(gs, "LC") is { } lc) state.Cap = (int)lc switch { 1 => PenLineCap.Round, 2 => PenLineCap.Square, _ => PenLineCap.Flat };
        if (PdfObjects.Number(gs, "LJ") is { } lj) state.Join = (int)lj switch { 1 => PenLineJoin.Round, 2 => PenLineJoin.Bevel, _ => PenLineJoin.Miter };
        if (PdfObjects.Number(gs, "ML") is { } ml) state.MiterLimit = ml;
        // D is [dash array, phase]; an empty dash array becomes a solid line, and a missing phase
        // becomes 0.
        if (PdfObjects.Array(gs, "D") is { Count: 2 } dash)
        {
            if (PdfObjects.Item(dash, 0) is PdfArray array)
            {
                state.Dashes = PdfObjects.Numbers(array) is { Length: > 0 } dashes ? dashes : null;
                state.DashPhase = PdfObjects.Number(PdfObjects.Item(dash, 1)) ?? 0;
            }
        }
        // Both alphas are clamped to 0..1.
        if (PdfObjects.Number(gs, "CA") is { } ca) state.StrokeAlpha = Math.Clamp(ca, 0, 1);
        if (PdfObjects.Number(gs, "ca") is { } fillAlpha) state.FillAlpha = Math.Clamp(fillAlpha, 0, 1);
        if (PdfObjects.Array(gs, "Font") is { Count: 2 } fontEntry && PdfObjects.Item(fontEntry, 0) is PdfDictionary font)
        {
            state.Font = LoadFont(font);
            // The current size is kept when the second element is not a number.
            state.FontSize = PdfObjects.Number(PdfObjects.Item(fontEntry, 1)) ?? state.FontSize;
        }
        if (PdfObjects.Get(gs, "SMask") is PdfDictionary)
        {
            Warn("smask", "A soft mask is ignored.");
        }
    }

    // ---- text

    private SceneFont? LoadFont(PdfDictionary? dictionary)
    {
        // Warns once per interpreter, under the "nofont" key.
        if (dictionary is null)
        {
            Warn("nofont", "A text font is missing from the resources; an installed font stands in.");
            return null;
        }
        if (!fonts.TryGetValue(dictionary, out var font))
        {
            font = SceneFont.Load(dictionary, warnings);
            fonts[dictionary] = font;
        }
        return font;
    }

    private void NextLine()
    {
        textLineMatrix = Matrix.CreateTranslation(0, -state.Leading) * textLineMatrix;
        textMatrix = textLineMatrix;
    }

    private void ShowTextArray(List<Operand> parts)
    {
        // Every string piece of one TJ goes into a single outline path, which is painted as one
        // item.
        var outlines = new ScenePath();
        foreach (var part in parts)
            if (part.Kind == OperandKind.Number)
            {
                // TJ's numbers move the pen back, not forward: a positive one tightens the run.
                var adjust = -part.Number / 1000.0 * state.FontSize * state.HorizontalScale;
                // With size 10 and scale 1, -250 moves the pen 2.5 units right and 120 moves it
                // 1.2 left.
                textMatrix = Matrix.CreateTranslation(adjust, 0) * textMatrix;
            }
            else if (part.Bytes is { } bytes) AddGlyphs(bytes, outlines);
        PaintOutlines(outlines);
    }

    private void ShowText(byte[]? bytes)
    {
        if (bytes is null) return;
        var outlines = new ScenePath();
        AddGlyphs(bytes, outlines);
        PaintOutlines(outlines);
    }

    private void AddGlyphs(byte[] bytes, ScenePath outlines)
    {
        // Without a font, LoadFont(null) warns and returns null, and a substitute is loaded;
        // keeping it in the state means later strings reuse it.
        var font = state.Font ?? LoadFont(null) ?? SceneFont.Load(null, warnings);
        if (state.Font is null) state.Font = font;
        if (font.IsType3) Warn("type3", "Text in a Type 3 font is not drawn.");
        var renderMode = state.RenderMode;
        // Modes 3 and 7 show nothing visible; modes 4 to 7 contribute to the clip, so mode 7 only
        // clips.
        var keep = renderMode is not (3 or 7);
        var clip = renderMode >= 4 && renderMode <= 7;
        var size = state.FontSize;
        var scale = state.HorizontalScale;
        for (var pos = 0; pos < bytes.Length;)
        {
            var code = font.ReadCode(bytes, pos, out var consumed);
            // Advances at least one byte, so a code that reports zero bytes cannot stall the loop.
            pos += Math.Max(1, consumed);
            // Widths are in thousandths of text space.
            var advance = font.Width(code) / 1000.0;
            if ((keep || clip) && !font.IsType3)
            {
                // Scales by font size, squeezed horizontally by Tz and raised by the rise; size 12
                // with Tz 50 gives x scale 6 and y scale 12.
                var glyphSpace = new Matrix(size * scale, 0, 0, size, 0, state.Rise) * textMatrix;
                // Glyph text is collected for visible modes only, mapped to device space and
                // capped at MaxItems.
                if (keep && glyphs.Count < MaxItems)
                {
                    var text = font.Text(code);
                    if (text is { Length: > 0 })
                        glyphs.Add(new SceneGlyph(text, glyphSpace * state.Ctm, advance));
                }
                // Fonts with outlines add to the shared path for PaintOutlines; other fonts become
                // TextItems drawn in a substitute face.
                if (font.HasOutlines)
                {
                    var outline = font.Outline(code);
                    if (outline is { IsEmpty: false })
                    {
                        glyphPoints += outline.Points.Count;
                        // Stops mid-string; the text matrix is not advanced past this glyph.
                        if (glyphPoints > MaxGlyphPoints || items.Count > MaxItems) { Stop(); return; }
                        outlines.Append(outline, glyphSpace);
                    }
                }
                else if (clip)
                {
                    // A clip needs the glyph outlines: text in a font without them is drawn without its clip.
                    Warn("textclip", "Text in a font that the PDF does not embed does not clip; the canvas draws it without its clip.");
                    if (keep) AddTextItem(font, code, glyphSpace, advance);
                }
                else AddTextItem(font, code, glyphSpace, advance);
                if (stopped) return;
            }
            // Word spacing is added only when SceneFont.IsWordSpace accepts the code and its byte
            // count; a width of 500 at size 10 with Tc 1 moves 6 units.
            var wordSpace = state.CharSpacing + (SceneFont.IsWordSpace(code, consumed) ? state.WordSpacing : 0);
            var tx = (advance * size + wordSpace) * scale;
            textMatrix = Matrix.CreateTranslation(tx, 0) * textMatrix;
        }
    }

    private void AddTextItem(SceneFont font, int code, Matrix glyphSpace, double width)
    {
        // The item limit is checked once for each text item.
        if (items.Count > MaxItems) { Stop(); return; }
        var text = font.Text(code);
        // Empty or whitespace text adds no item, but the caller still advances past it.
        if (text is not { Length: > 0 } || string.IsNullOrWhiteSpace(text)) return;
        var transform = glyphSpace * state.Ctm;
        // Fill modes use the fill brush and all others the stroke brush, so modes 2 and 6 only
        // fill here.
        var brush = state.RenderMode is 0 or 2 or 4 or 6 ? FillBrush(transform) : StrokeBrush(transform);
        items.Add(new TextItem(text, font.Substitute, transform, width, brush));
    }

    private void PaintOutlines(ScenePath outlines)
    {
        if (outlines.IsEmpty) return;
        var renderMode = state.RenderMode;
        // Fill and stroke follow the render mode; modes 3 and 7 paint nothing.
        if (renderMode is 0 or 2 or 4 or 6) items.Add(new FillItem(outlines, state.Ctm, FillBrush(state.Ctm), false));
        if (renderMode is 1 or 2 or 5 or 6) items.Add(new StrokeItem(outlines, state.Ctm, StrokeBrush(state.Ctm), Pen()));
        // The clip outlines are stored in device space, so ET can push them without a CTM.
        if (renderMode is >= 4 and <= 7) (textClip ??= new ScenePath()).Append(outlines, state.Ctm);
    }

    // ---- XObjects

    private void DrawXObject(string name, PdfDictionary? resources, int depth)
    {
        // A missing XObject is ignored, as is any subtype other than Image or Form.
        if (PdfObjects.Stream(PdfObjects.Dictionary(resources, "XObject"), name) is not { } xobject) return;
        var subtype = PdfObjects.Name(xobject.Dictionary, "Subtype");
        if (subtype == "Image") DrawImage(name);
        else if (subtype == "Form") DrawForm(xobject, name, resources, depth);
    }

    /// <summary>One appearance, fitted to a rectangle the way a viewer fits a widget's or annotation's own.</summary>
    public void DrawAppearance(PdfStream appearance, double[] rect)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        ArgumentNullException.ThrowIfNull(rect);
        // Nothing is drawn unless the rect and the BBox both hold exactly four numbers.
        if (rect.Length != 4 || PdfObjects.Numbers(PdfObjects.Array(appearance.Dictionary, "BBox")) is not [_, _, _, _] bbox) return;
        var matrix = PdfObjects.Numbers(PdfObjects.Array(appearance.Dictionary, "Matrix")) is [_, _, _, _, _, _] m
            ? new Matrix(m[0], m[1], m[2], m[3], m[4], m[5])
            : Matrix.Identity;
        // The bounding box of the four BBox corners after the appearance Matrix gives the area the
        // appearance occupies.
        var corners = new[]
        {
            new Point(bbox[0], bbox[1]).Transform(matrix),
            new Point(bbox[2], bbox[1]).Transform(matrix),
            new Point(bbox[0], bbox[3]).Transform(matrix),
            new Point(bbox[2], bbox[3]).Transform(matrix),
        };
        var left = corners.Min(p => p.X);
        var bottom = corners.Min(p => p.Y);
        var width = corners.Max(p => p.X) - left;
        var height = corners.Max(p => p.Y) - bottom;
        var targetLeft = Math.Min(rect[0], rect[2]);
        var targetBottom = Math.Min(rect[1], rect[3]);
        var targetWidth = Math.Abs(rect[2] - rect[0]);
        var targetHeight = Math.Abs(rect[3] - rect[1]);
        // A degenerate box or rect draws nothing.
        if (width <= 0 || height <= 0 || targetWidth <= 0 || targetHeight <= 0) return;
        var scaleX = targetWidth / width;
        var scaleY = targetHeight / height;
        // Maps that box onto the rect: a box from 0 to 50 wide and a rect from 100 to 200 give
        // scaleX 2 and an x offset of 100.
        var fill = new Matrix(scaleX, 0, 0, scaleY, targetLeft - scaleX * left, targetBottom - scaleY * bottom);
        Save();
        state.Ctm = fill * state.Ctm;
        // A null resources argument means only the appearance's own Resources are used, and
        // nesting starts again at depth 0.
        DrawForm(appearance, "appearance", null, 0);
        Restore();
    }

    private void DrawForm(PdfStream xobject, string name, PdfDictionary? resources, int depth)
    {
        // This check also stops a form that draws itself from recursing without end.
        if (depth >= MaxFormDepth) { Warn("depth", "Form XObjects nest too deeply; the inner ones are not drawn."); return; }
        if (!forms.TryGetValue(xobject, out var content))
        {
            content = PdfObjects.Decode(xobject);
            forms[xobject] = content;
        }
        // The warning key includes the name, so each failing form warns once.
        if (content is null) { Warn("form:" + name, "The form XObject " + name + " cannot be decoded."); return; }

        // A form without its own Resources inherits the caller's.
        var formResources = PdfObjects.Dictionary(xobject.Dictionary, "Resources") ?? resources;
        Save();
        // Taken after Save, so the form's own q and Q work above its saved state and Q cannot
        // reach past it.
        var save = stack.Count;
        // A form keeps its own path and text position: neither reaches into the content around it.
        var oldPath = path;
        var oldTextMatrix = textMatrix;
        var oldTextLineMatrix = textLineMatrix;
        if (PdfObjects.Numbers(PdfObjects.Array(xobject.Dictionary, "Matrix")) is [_, _, _, _, _, _] m)
            state.Ctm = new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]) * state.Ctm;
        // Patterns inside the form are placed in the form's space.
        state.PatternBase = state.Ctm;
        if (PdfObjects.Numbers(PdfObjects.Array(xobject.Dictionary, "BBox")) is [_, _, _, _] bbox)
        {
            var clip = new ScenePath();
            clip.Rectangle(Math.Min(bbox[0], bbox[2]), Math.Min(bbox[1], bbox[3]), Math.Abs(bbox[2] - bbox[0]), Math.Abs(bbox[3] - bbox[1]));
            // The BBox clip is counted on the form's saved state, so the Restore at the end pops
            // it.
            items.Add(new PushClipItem(clip.Transformed(state.Ctm), false));
            state.ClipCount++;
        }
        state.Resources = formResources;
        path = new ScenePath();
        var oldBase = streamBase;
        var oldTextClip = textClip;
        streamBase = save;
        textClip = null;
        Run(content, formResources, depth + 1);
        streamBase = oldBase;
        textClip = oldTextClip;
        while (stack.Count > save) Restore();
        Restore();
        path = oldPath;
        textMatrix = oldTextMatrix;
        textLineMatrix = oldTextLineMatrix;
    }

    private void DrawImage(string? name)
    {
        // The index advances even for images that fail, which keeps later images aligned with
        // their positions.
        var index = imageIndex++;
        if (images(index, name) is not { Length: > 0 } data) { Warn("image", "An image cannot be decoded and is not drawn."); return; }
        // The image fills the unit square; it is flipped vertically so that it reads the right way up.
        var transform = new Matrix(1, 0, 0, -1, 0, 1) * state.Ctm;
        // Images take the fill alpha.
        items.Add(new ImageItem(data, transform, state.FillAlpha));
    }

    // ---- plumbing

    private void Warn(string key, string message)
    {
        // Only the first message for each key is kept.
        if (warned.Add(key)) warnings.Add(message);
    }

    private Matrix MatrixFrom(int start) =>
        new(Number(start), Number(start + 1), Number(start + 2), Number(start + 3), Number(start + 4), Number(start + 5));

    /// <summary>
    /// An operand that is missing or not a number reads as 0.
    /// </summary>
    private double Number(int index) => index < operands.Count && operands[index].Kind == OperandKind.Number ? operands[index].Number : 0;
    private string? Name(int index) => index < operands.Count ? operands[index].Name : null;
    private byte[]? Bytes(int index) => index < operands.Count ? operands[index].Bytes : null;
    private string? LastName() => operands.Count > 0 ? operands[^1].Name : null;

    /// <summary>An inline image's declared data length: the data is binary, so the lexer is told how much to skip;
    /// null when the image declares none.</summary>
    private int? InlineImageLength()
    {
        // The operands are key/value pairs; with "/W 4 /H 4 /L 48" the pair at positions 4 and 5
        // gives 48.
        for (var i = 0; i + 1 < operands.Count; i += 2)
        {
            if (operands[i].Name is not ("L" or "Length")) continue;
            if (operands[i + 1].Kind != OperandKind.Number) continue;
            var value = operands[i + 1].Number;
            // Negative or too large values are skipped, and fractions are truncated.
            if (value is >= 0 and <= int.MaxValue) return (int)value;
        }
        return null;
    }

    /// <summary>
    /// Counts first, then fills an array of exactly that size; names and other operands are
    /// skipped.
    /// </summary>
    private double[] NumberOperands()
    {
        var count = 0;
        foreach (var o in operands)
            if (o.Kind == OperandKind.Number) count++;
        var values = new double[count];
        var i = 0;
        foreach (var o in operands)
            if (o.Kind == OperandKind.Number) values[i++] = o.Number;
        return values;
    }

    private static double[]? Numbers(List<Operand>? list)
    {
        var values = (list ?? new List<Operand>())
            .Where(o => o.Kind == OperandKind.Number)
            .Select(o => o.Number)
            .ToArray();
        // Returns null both when there are no numbers and when all are zero, so such a dash draws
        // a solid line.
        return values.Length == 0 || values.All(v => v == 0) ? null : values;
    }

    /// <summary>Drawing starts from the page's own resources.</summary>
    public void SetPageResources(PdfDictionary? resources) => state.Resources = resources;

    /// <summary>
    /// One state for each q level; MemberwiseClone is shallow, so arrays, the font and the
    /// resources are shared between copies.
    /// </summary>
    private sealed class GraphicsState
    {
        public Matrix Ctm { get; set; }
        /// <summary>The pattern base: the user space the stream or form began in.</summary>
        public Matrix PatternBase { get; set; }
        public PdfDictionary? Resources { get; set; }
        /// <summary>
        /// The number of clips pushed while this state was current; Restore emits that many pops.
        /// </summary>
        public int ClipCount { get; set; }
        public double FillAlpha { get; set; } = 1;
        public double StrokeAlpha { get; set; } = 1;
        public SceneColorSpace FillSpace { get; set; } = SceneColorSpace.Gray;
        public SceneColorSpace StrokeSpace { get; set; } = SceneColorSpace.Gray;
        public double[] FillComponents { get; set; } = [0];
        public double[] StrokeComponents { get; set; } = [0];
        public string? FillPattern { get; set; }
        public string? StrokePattern { get; set; }
        public double LineWidth { get; set; } = 1;
        public PenLineCap Cap { get; set; } = PenLineCap.Flat;
        public PenLineJoin Join { get; set; } = PenLineJoin.Miter;
        public double MiterLimit { get; set; } = 10;
        public double[]? Dashes { get; set; }
        public double DashPhase { get; set; }
        public double CharSpacing { get; set; }
        public double WordSpacing { get; set; }
        public double HorizontalScale { get; set; } = 1;
        public double Leading { get; set; }
        public SceneFont? Font { get; set; }
        public double FontSize { get; set; } = 12;
        public int RenderMode { get; set; }
        public double Rise { get; set; }

        /// <summary>
        /// The clone starts with the same ClipCount, which Save then resets to 0.
        /// </summary>
        public GraphicsState Clone() => (GraphicsState)MemberwiseClone();
    }
}

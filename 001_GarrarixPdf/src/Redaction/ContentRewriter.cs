/*
 * Removes whatever a page paints inside the redaction areas, through RewritePage, the only public
 * entry point. RewritePage walks the same content bytes twice. The first Run has no output and
 * records, for each character code, whether it is covered and which replacement target it joins,
 * and for each BDC sequence which glyphs it spans. Decide turns those records into one GlyphAction
 * per glyph, and Reset clears the walk state but keeps the records for the second Run, which
 * writes every operator again: copied, rewritten or dropped. The passes stay in step only because
 * both number glyphs and BDC sequences in the same order. Forms recurse through Run with the
 * graphics state saved around them, tiling pattern cells go through a nested ContentRewriter given
 * what is left of the page budgets, and any overrun calls Halt, which leaves the page unchanged.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Removes page content that lies inside a redaction area.
///
/// The content stream is walked twice with a graphics state of its own: the first
/// pass measures where every glyph is drawn and which glyphs belong to a replacement
/// target, the second pass writes the stream again. Glyphs inside an area are removed
/// from the show operators, images are cleared or removed, form XObjects are rewritten
/// as copies, and a vector path that reaches into an area is kept only outside the
/// areas, under a clip of its own. Shadings and tiling patterns are clipped the same
/// way. A path too complicated to cut is removed whole.
/// </summary>
internal sealed class ContentRewriter
{
    /// <summary>
    /// Nesting limits. MaxDepth bounds forms drawn inside forms (checked in DrawForm). MaxStack
    /// bounds saved q states; a q past it is not pushed. MaxNesting bounds arrays and dictionaries
    /// inside operands, and deeper containers are skipped rather than read.
    /// </summary>
    private const int MaxDepth = 24;
    private const int MaxStack = 256;
    private const int MaxNesting = 32;
    /// <summary>
    /// Page budgets, counted each time a form, pattern cell or Type 3 glyph is drawn. Going past
    /// one calls Halt, and the page is reported and left unchanged. A nested cell rewriter starts
    /// with only what remains of the operator, byte and area-test budgets.
    /// </summary>
    internal const int MaxOperatorsPerPage = 5_000_000;
    internal const int MaxGlyphsPerPage = 2_000_000;
    internal const int MaxFormsPerPage = 100_000;
    internal const long MaxContentBytesPerPage = 536_870_912L;
    internal const int MaxPathSegments = 1_000_000;
    internal const int MaxCutPoints = 2_000_000;
    internal const long MaxAreaTestsPerPage = 50_000_000L;
    /// <summary>
    /// Page-space padding added around the outer rectangle of each clip-out in WriteClipOuts, so
    /// the kept ring extends past everything the drawing can reach.
    /// </summary>
    private const double ClipMargin = 10;
    /// <summary>
    /// How far past the union of the areas a shading may still paint when no clip bounds are known;
    /// Shade grows that union by this amount to get the outer rectangle of its clip-outs.
    /// </summary>
    private const double ShadingReach = 100_000;
    /// <summary>
    /// Limits on tiling pattern rewrites. Nested cell rewriters stop at MaxPatternDepth. Each
    /// rewriter stops making copies (re-placed patterns and rewritten cells together) once it has
    /// made MaxPatternCopies.
    /// </summary>
    internal const int MaxPatternDepth = 4;
    internal const int MaxPatternCopies = 1000;
    /// <summary>
    /// If a visible area spans more tiles than MaxTiles in cell space, the whole cell is treated as
    /// covered. If there are more than MaxCellAreas cell rectangles, they are merged into their
    /// union.
    /// </summary>
    private const int MaxTiles = 4096;
    private const int MaxCellAreas = 256;
    /// <summary>
    /// Keys of scn and SCN, packed the same way Key packs a three-byte operator, so they can be
    /// compared against the result of Key.
    /// </summary>
    private const int FillPatternColor = 's' | 'c' << 8 | 'n' << 16;
    private const int StrokePatternColor = 'S' | 'C' << 8 | 'N' << 16;
    /// <summary>
    /// Only this many leading bytes of a Type 3 glyph procedure are scanned for its d1 operator.
    /// </summary>
    private const int MaxGlyphHeader = 4096;

    private readonly Garrarix.Pdf.Document.PdfDocument _document;
    private readonly RewriteRules _rules;
    private readonly RewriteStats _stats;
    /// <summary>
    /// True only during the second pass. BeginMarked and PopMarked read it to choose between
    /// recording marked ranges and rewriting tainted ones.
    /// </summary>
    private bool _write;
    /// <summary>
    /// Index of the next character code shown. Reset sets it back to zero and both passes walk the
    /// same content in the same order, so each glyph gets the same index in both passes and
    /// _actions lines up with the measurements.
    /// </summary>
    private int _glyphSequence;
    private int _markedSequence;
    /// <summary>
    /// Counts every edit made while writing. RewritePage keeps the original contents while it stays
    /// zero, and DrawForm compares it before and after a form to decide whether the form needs a
    /// rewritten copy.
    /// </summary>
    private int _changes;
    /// <summary>
    /// Depth of open hidden optional content: a BDC /OC sequence whose properties are in
    /// HiddenGroups, or a hidden form. While it is above zero, glyphs count as removed and
    /// drawings, images and inline images are dropped.
    /// </summary>
    private int _hidden;
    private int _nameCounter;
    private int _operatorCount;
    private int _formCount;
    private long _contentBytes;
    /// <summary>
    /// First reason the walk stopped. Halt never overwrites it, and Run checks it before reading
    /// each token, so the walk ends soon after the first overrun.
    /// </summary>
    private string? _halt;
    /// <summary>
    /// Union of the page-space reach of the kept glyphs of the current show that still overlap an
    /// area. Show saves and clears it around each operator, and on the first pass files it in
    /// _showReach under the show's first glyph index.
    /// </summary>
    private PdfRectangle? _reach;
    private bool _pathOpen;
    private bool _pathOverflow;
    /// <summary>
    /// Pending clip of the path under construction: 0 for none, 1 after W (nonzero), 2 after W*
    /// (even-odd). The W operator itself is not copied into _pathSource; FinishPath writes it again
    /// from this value.
    /// </summary>
    private int _clipRule;
    /// <summary>
    /// The current point and the start of the current subpath, both already in page space because
    /// segments are transformed by the CTM when they are added.
    /// </summary>
    private double _pathX;
    private double _pathY;
    private double _startX;
    private double _startY;
    /// <summary>
    /// _cutPoints restarts at zero for each painted path that needs cutting and fails that one path
    /// when it runs out. _areaTests runs for the whole page and halts the walk once it passes
    /// _maxAreaTests.
    /// </summary>
    private int _cutPoints;
    private long _areaTests;
    /// <summary>
    /// Deferred tiling pattern paint for fill and stroke. It is pushed and popped with q and Q, so
    /// a paint written inside q…Q is written again after the Q.
    /// </summary>
    private PaintState _paint;
    /// <summary>
    /// Resources of the stream being walked. Run sets it and restores the outer one afterwards, and
    /// WritePaint uses it to tell whether a pattern must be registered under a new name here.
    /// </summary>
    private ResourceScope? _scope;
    private int _patternDepth;
    private int _patternCopyCount;

    /// <summary>
    /// Filled by TextFont.Load with whatever it reports while fonts load.
    /// </summary>
    private readonly List<string> _warnings = [];
    /// <summary>
    /// Keyed by dictionary reference, so one font dictionary always yields the same TextFont
    /// instance. _observed and _type3 key on that instance. A font that fails to load is cached as
    /// TextFont.Fallback, so the load is not retried.
    /// </summary>
    private readonly Dictionary<PdfDictionary, TextFont?> _fonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Forms being drawn right now. A form found here again draws itself and is not walked. While
    /// the set is not empty, marked content does not record MCIDs.
    /// </summary>
    private readonly HashSet<PdfStream> _activeForms = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Decoded form data, cached across both passes and every draw; null records a decode failure,
    /// so it is not retried.
    /// </summary>
    private readonly Dictionary<PdfStream, byte[]?> _formData = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// What the content showed in each font, gathered while measuring: the replacement
    /// planner needs it to find the codes that draw each character.
    /// </summary>
    private readonly Dictionary<TextFont, Dictionary<string, byte[]>> _observed = new(ReferenceEqualityComparer.Instance);
    private readonly List<int> _glyphTargets = [];   // index of the replacement target, -1 = none
    /// <summary>
    /// Indexed by glyph sequence and filled on the first pass only: whether the glyph lies under an
    /// area, in hidden content or in removed invisible text.
    /// </summary>
    private readonly List<bool> _glyphRemoved = [];
    /// <summary>
    /// One entry per BDC in the order met. Start is the first glyph index inside the sequence. End
    /// stays int.MaxValue until PopMarked closes it.
    /// </summary>
    private readonly List<(int Start, int End)> _markedRanges = [];
    private readonly Stack<GraphicsState> _stack = new();
    private readonly Stack<(bool Hidden, int Sequence, int Mcid)> _marked = new();
    /// <summary>
    /// Reused for every show operator in the write pass: it collects kept codes, removals,
    /// insertions and TJ adjustments, and reports through Modified whether the operator must be
    /// written again.
    /// </summary>
    private readonly ShowWriter _show = new();

    /// <summary>
    /// One GlyphAction per glyph measured; any index past its end is treated as Keep.
    /// </summary>
    private GlyphAction[] _actions = [];
    private bool[] _tainted = [];                    // marked range touching a removed glyph
    private GraphicsState _state = new();
    private PdfMatrix _textMatrix = PdfMatrix.Identity;
    private PdfMatrix _lineMatrix = PdfMatrix.Identity;
    private readonly ArrayBufferWriter<byte> _prefix = new();   // text state written before a show
    /// <summary>
    /// One cleared copy per image stream and CTM. A null reference records that clearing failed, so
    /// that use removes the image without trying again.
    /// </summary>
    private readonly Dictionary<PdfStream, List<(PdfMatrix Matrix, PdfReference? Reference)>> _clearedCopies = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by the index of a show's first glyph; present only when a kept glyph of that show
    /// reaches into an area.
    /// </summary>
    private readonly Dictionary<int, PdfRectangle> _showReach = new();                 // reach of each show's pixels
    /// <summary>
    /// Segments of the path under construction, in page space, used for bounds, cutting and clip
    /// rebuilding.
    /// </summary>
    private readonly List<PathSegment> _segments = [];
    /// <summary>
    /// Original bytes of the path construction operators, written back unchanged when the path does
    /// not need cutting.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _pathSource = new();
    /// <summary>
    /// Scratch buffer for rewritten paint and clip operators. It is written to the output only when
    /// the whole rewrite succeeds.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _pathOutput = new();
    /// <summary>
    /// Lowered for a nested cell rewriter so the page total is not exceeded.
    /// </summary>
    private long _maxAreaTests = MaxAreaTestsPerPage;
    private readonly Stack<PaintState> _paintStack = new();
    private readonly Dictionary<PdfStream, List<(string Key, PdfReference? Copy, bool Failed)>> _patternCopies = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// CTM at the start of the stream being walked: identity for the page, the form's matrix times
    /// the CTM for a form. Pattern paints record it to place their tiles.
    /// </summary>
    private PdfMatrix _baseCtm = PdfMatrix.Identity;
    private int _maxOperators = MaxOperatorsPerPage;
    private long _maxContentBytes = MaxContentBytesPerPage;
    /// <summary>
    /// Glyph boxes declared by Type 3 fonts, cached per TextFont instance.
    /// </summary>
    private readonly Dictionary<TextFont, Type3Boxes> _type3 = new(ReferenceEqualityComparer.Instance);

    private ContentRewriter(Garrarix.Pdf.Document.PdfDocument document, RewriteRules rules, RewriteStats stats)
    {
        _document = document;
        _rules = rules;
        _stats = stats;
    }

    // Rewrites one page. Returns false (and leaves the page untouched) when the
    // content cannot be read or nothing changed.
    public static bool RewritePage(PdfPage page, RewriteRules rules, RewriteStats stats)
    {
        // Several content streams are joined into one buffer. Any decode failure reports the
        // problem and leaves the page as it is.
        var content = ReadContents(page.Dictionary, out var problem);
        if (problem is not null)
        {
            stats.Problems.Add($"Page {page.Index + 1}: {problem}");
            return false;
        }

        var worker = new ContentRewriter(page.Document, rules, stats);
        // Resources may be inherited from the page tree, so they are looked up through
        // Cos.Inherited and not only on the page dictionary.
        var resources = Cos.Inherited(page.Dictionary, PdfName.Resources)?.Resolve() as PdfDictionary;
        // First pass: no output and no source for owned resources, so it only measures glyphs,
        // marked ranges and show reaches.
        worker.Run(content, new ResourceScope(resources, null), null, 0);
        if (worker.Halted(page, stats)) return false;
        // Turns the measurements into actions before the second pass needs them.
        worker.Decide();
        var output = new ArrayBufferWriter<byte>(content.Length + 64);
        // Clears the walk state but keeps the per-glyph and per-range records that the second pass
        // reads.
        worker.Reset();
        worker._write = true;
        // In the write pass, the scope takes its owned dictionary from page.GetResources when
        // something must be added or removed.
        var scope = new ResourceScope(resources, page.GetResources);
        worker.Run(content, scope, output, 0);
        if (worker.Halted(page, stats)) return false;
        // Nothing was dropped or rewritten, so the page keeps its original contents.
        if (worker._changes == 0) return false;
        // Removes resource names whose every use was replaced by a rewritten copy.
        Prune(scope);
        foreach (var run in stats.HiddenRunGlyphs)
            stats.Notices.Add(string.Create(CultureInfo.InvariantCulture,
                $"Page {page.Index + 1}: a run of text that reaches into a redaction area paints with a tiling pattern that could not be rewritten, so the whole run was hidden, with {run} glyph(s) outside the area."));
        // Cleared so a later page does not report these runs again.
        stats.HiddenRunGlyphs.Clear();
        // One new unencoded stream replaces Contents, whether that was a single stream or an
        // array.
        var stream = page.Document.ResourceWriter.CreateStream(new PdfDictionary(), output.WrittenSpan);
        page.Dictionary[PdfName.Contents] = page.Document.File.Objects.Add(stream);
        return true;
    }

    /// <summary>Reports a stopped walk as a problem of the page.</summary>
    private bool Halted(PdfPage page, RewriteStats stats)
    {
        if (_halt is null)
            return false;
        stats.Problems.Add($"Page {page.Index + 1}: {_halt}; the page was left unchanged.");
        return true;
    }

    /// <summary>
    /// Only the first reason is kept; later overruns while the walk is unwinding do not replace it.
    /// </summary>
    private void Halt(string reason) { _halt ??= reason; }   // the page is left as it was

    // --- Content -------------------------------------------------------------

    internal static byte[] ReadContents(PdfDictionary page, out string? problem)
    {
        problem = null;
        // Contents may be one stream or an array. Array items that do not resolve to streams are
        // skipped, and a page without Contents yields empty content.
        var streams = page.Get(PdfName.Contents) switch
        {
            PdfStream s => [s],
            PdfArray array => array.Select(item => item.Resolve()).OfType<PdfStream>().ToList(),
            _ => new List<PdfStream>(),
        };
        using var data = new MemoryStream();
        foreach (var stream in streams)
        {
            try { data.Write(stream.ReadDecoded()); }
            catch (Exception ex) when (PdfValue.IsRecoverable(ex) || ex is PdfParseException)
            {
                problem = "a content stream could not be decoded (" + ex.Message + "); the page was left unchanged.";
                return [];
            }
            // A newline between streams stops the last token of one stream from running into the
            // first token of the next.
            data.WriteByte(0x0A);
        }
        return data.ToArray();
    }

    // --- Geometry ------------------------------------------------------------

    internal static bool Covers(PdfRectangle area, PdfRectangle bounds)
    {
        // A box counts as covered when its center lies inside the area, or when at least half its
        // size overlaps it. Example: bounds 0..10 by 0..10 against area 6..20 by 0..10: the center
        // (5,5) is outside, and the overlap is 4 × 10 = 40, less than half of 100, so it is not
        // covered. A zero-size box is covered only by its center.
        var cx = (bounds.Left + bounds.Right) / 2;
        var cy = (bounds.Bottom + bounds.Top) / 2;
        if (cx >= area.Left && cx <= area.Right && cy >= area.Bottom && cy <= area.Top)
            return true;
        var overlap = Math.Min(area.Right, bounds.Right) - Math.Max(area.Left, bounds.Left);
        var overlapY = Math.Min(area.Top, bounds.Top) - Math.Max(area.Bottom, bounds.Bottom);
        if (overlap <= 0 || overlapY <= 0)
            return false;
        var size = bounds.Width * bounds.Height;
        return size > 0 && overlap * overlapY >= size / 2;
    }

    /// <summary>
    /// Overlap must exceed 0.01 on both axes, so rectangles that only touch, or overlap by a
    /// rounding sliver, do not intersect.
    /// </summary>
    internal static bool Intersects(PdfRectangle a, PdfRectangle b) =>
        Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > 0.01 &&
        Math.Min(a.Top, b.Top) - Math.Max(a.Bottom, b.Bottom) > 0.01;

    /// <summary>
    /// Transforms all four corners and takes their axis-aligned box, so a rotated rectangle gets a
    /// larger box that still contains it.
    /// </summary>
    internal static PdfRectangle Bounds(PdfMatrix matrix, PdfRectangle box)
    {
        var (ax, ay) = matrix.Transform(box.Left, box.Bottom);
        var (bx, by) = matrix.Transform(box.Right, box.Bottom);
        var (cx, cy) = matrix.Transform(box.Right, box.Top);
        var (dx, dy) = matrix.Transform(box.Left, box.Top);
        return new PdfRectangle(Math.Min(Math.Min(ax, bx), Math.Min(cx, dx)), Math.Min(Math.Min(ay, by), Math.Min(cy, dy)),
            Math.Max(Math.Max(ax, bx), Math.Max(cx, dx)), Math.Max(Math.Max(ay, by), Math.Max(cy, dy)));
    }

    /// <summary>
    /// Returns the first area in rule order, so text under several areas is credited to the one
    /// with the lowest index.
    /// </summary>
    private int CoveringArea(PdfRectangle bounds)
    {
        for (var i = 0; i < _rules.Areas.Count; i++)
            if (Covers(_rules.Areas[i], bounds))
                return i;
        return -1;
    }

    private bool IntersectsArea(PdfRectangle bounds) => _rules.Areas.Exists(a => Intersects(a, bounds));

    // --- Decisions -----------------------------------------------------------

    private void Decide()
    {
        // The loop below reads RemovesOriginal, IsWrittenInPlace and FirstGlyph from the targets
        // after planning.
        ReplacementPlanner.Plan(_rules.Targets, _observed, _rules.ReplaceOptions, _rules.Extender, _rules.Overlay);
        // Actions default to Keep. Glyphs removed on the first pass become Remove. Glyphs of a
        // target that removes its original become Remove, except the first glyph of an in-place
        // target, which becomes ReplaceStart so the replacement is inserted where it was.
        _actions = new GlyphAction[_glyphRemoved.Count];
        for (var g = 0; g < _actions.Length; g++)
        {
            if (_glyphRemoved[g])
            { _actions[g] = GlyphAction.Remove; continue; }
            var t = _glyphTargets[g];
            if (t < 0 || !_rules.Targets[t].RemovesOriginal) continue;
            var target = _rules.Targets[t];
            _actions[g] = target.IsWrittenInPlace && target.FirstGlyph == g ? GlyphAction.ReplaceStart : GlyphAction.Remove;
        }
        // A marked range that holds a removed glyph must not keep its ActualText,
        // Alt or /E: they would still carry the words that were removed.
        _tainted = new bool[_markedRanges.Count];
        // A range still open at the end (End is int.MaxValue) is capped at the number of actions.
        for (var i = 0; i < _markedRanges.Count; i++)
            for (var g = _markedRanges[i].Start; g < _markedRanges[i].End && g < _actions.Length; g++)
                if (_actions[g] != GlyphAction.Keep) { _tainted[i] = true; break; }
    }

    // --- Content walk --------------------------------------------------------

    private void Reset()
    {
        // Only walk state is reset. _glyphTargets, _glyphRemoved, _markedRanges, _showReach and
        // the caches survive, because the second pass reads them by the same indices.
        _stack.Clear();
        _paintStack.Clear();
        _paint = default;
        _baseCtm = PdfMatrix.Identity;
        _marked.Clear();
        _activeForms.Clear();
        _state = new GraphicsState();
        _textMatrix = PdfMatrix.Identity;
        _lineMatrix = PdfMatrix.Identity;
        _glyphSequence = _markedSequence = _hidden = 0;
        _operatorCount = _formCount = 0;
        _contentBytes = 0;
        _areaTests = 0;
    }

    private void Run(ReadOnlySpan<byte> content, ResourceScope resources, ArrayBufferWriter<byte>? output = null, int depth = 0)
    {
        // Counted on every Run, so a form's bytes count again each time it is drawn.
        _contentBytes += content.Length;
        if (_contentBytes > _maxContentBytes) { Halt($"the page content runs more than {MaxContentBytesPerPage} bytes, counting forms, pattern cells and Type 3 glyphs each time they are drawn"); return; }
        // The outer scope is restored at the end so WritePaint, after a nested Run returns, sees
        // the resources of the stream it is writing.
        var outer = _scope;
        _scope = resources;
        var lexer = new PdfLexer(content, 0);
        var operands = new List<PdfObject>();
        // Start of the first operand, so the source span handed to Execute covers the operands and
        // the operator together and can be copied unchanged.
        int operatorStart = -1;
        while (_halt is null && lexer.Next() != PdfTokenKind.EndOfInput)
        {
            if (operatorStart < 0) operatorStart = lexer.TokenStart;
            if (lexer.Kind != PdfTokenKind.Keyword)
            {
                // ReadValue runs even when operands are full, so the lexer still steps over a
                // whole array or dictionary. Operands past 1024 are dropped.
                if (ReadValue(ref lexer) is { } value && operands.Count < 1024)
                    operands.Add(value);
                continue;
            }
            var token = lexer.TokenBytes;
            // The lexer reports true, false and null as keywords; they are operands, not
            // operators, so they are added here instead of being executed.
            if (token.SequenceEqual("true"u8) || token.SequenceEqual("false"u8) || token.SequenceEqual("null"u8))
            { operands.Add(token[0] == (byte)'t' ? PdfBoolean.True : token[0] == (byte)'f' ? PdfBoolean.False : PdfNull.Instance); continue; }
            if (++_operatorCount > _maxOperators) { Halt($"the page content runs more than {MaxOperatorsPerPage} operators, counting forms and pattern cells each time they are drawn"); return; }
            // An inline image's data is not made of tokens, so InlineImage uses the lexer directly
            // to find its end and moves the lexer past it.
            if (token.SequenceEqual("BI"u8))
            {
                FlushPath(output);
                InlineImage(ref lexer, content, operatorStart, resources, output);
            }
            else
            {
                var end = lexer.TokenStart + lexer.TokenLength;
                Execute(Key(token), operands, content[operatorStart..end], resources, output, depth);
            }
            operands.Clear();
            operatorStart = -1;
        }
        // A path that is still open when the stream ends has no painting operator; FlushPath
        // writes it or drops it.
        FlushPath(output);
        _scope = outer;
        // At the top level, unclosed marked sequences are closed so their glyph ranges get an end.
        // Inside a form, DrawForm pops back to its saved depth instead.
        if (depth == 0)
            while (_marked.Count > 0)
                PopMarked();
    }

    /// <summary>
    /// Writes the operator as it was, followed by a newline. On the first pass output is null and
    /// nothing is written.
    /// </summary>
    private static void Copy(ArrayBufferWriter<byte>? output, ReadOnlySpan<byte> source)
    {
        if (output is null) return;
        output.Write(source);
        output.Write("\n"u8);
    }

    /// <summary>
    /// Writes nothing, and counts a change only in the write pass, so the first pass never counts
    /// edits.
    /// </summary>
    private void Drop(ArrayBufferWriter<byte>? output) { if (output is not null) _changes++; }

    /// <summary>
    /// Packs the operator bytes little-endian into an int. For example, "cm" is 'c' | 'm' &lt;&lt;
    /// 8. Operators longer than three bytes get -1, match no case, and are copied.
    /// </summary>
    private static int Key(ReadOnlySpan<byte> op) => op.Length switch
    {
        1 => op[0],
        2 => op[0] | op[1] << 8,
        3 => op[0] | op[1] << 8 | op[2] << 16,
        _ => -1,
    };

    private void Execute(int key, List<PdfObject> operands, ReadOnlySpan<byte> source, ResourceScope resources, ArrayBufferWriter<byte>? output, int depth)
    {
        // Any operator that is not part of the path under construction ends it first.
        if (_pathOpen && !IsPathOperator(key))
            FlushPath(output);
        switch (key)
        {
            case 'w':
                _state.LineWidth = Number(operands, _state.LineWidth);
                Copy(output, source);
                break;
            case 'q':
                // Saves the paint state alongside the graphics state, so Q also restores which
                // pattern paints are deferred and which were already written.
                if (_stack.Count < MaxStack) { _stack.Push(_state.Clone()); _paintStack.Push(_paint); }
                Copy(output, source);
                break;
            case 'Q':
                // A Q with nothing saved keeps the current state.
                if (_stack.Count > 0) { _state = _stack.Pop(); _paint = _paintStack.Pop(); }
                Copy(output, source);
                break;
            case 'c' | 'm' << 8: // cm
                {
                    var m = Numbers(operands, 6);
                    // The new matrix is pre-multiplied, as cm requires: new CTM = m × CTM.
                    if (m is not null) _state.Ctm = new PdfMatrix(m[0], m[1], m[2], m[3], m[4], m[5]) * _state.Ctm;
                    Copy(output, source);
                    break;
                }
            case 'g' | 's' << 8: // gs
                ApplyExtGState(operands, resources);
                Copy(output, source);
                break;
            case 'D' | 'o' << 8: // Do
                DrawXObject(operands, source, resources, output, depth);
                break;
            case 'B' | 'M' << 8 | 'C' << 16: // BMC
                // A BMC has no properties, so it is never hidden and opens no glyph range
                // (sequence -1). It is pushed anyway so its EMC pops the right entry.
                _marked.Push((false, -1, -1));
                Copy(output, source);
                break;
            case 'B' | 'D' << 8 | 'C' << 16: // BDC
                BeginMarked(operands, source, resources, output);
                break;
            case 'E' | 'M' << 8 | 'C' << 16: // EMC
                PopMarked();
                Copy(output, source);
                break;
            case '"':
            case '\'':
            case 'T' | 'J' << 8: // TJ
            case 'T' | 'j' << 8: // Tj
                Show(key, operands, source, output);
                break;
            default:
                // Text state operators only update _state and _textMatrix and are copied
                // unchanged; the edits happen in the show operators.
                if (ExecuteTextState(key, operands, resources)) { Copy(output, source); break; }
                // Colour operators are either copied or, for a tiling pattern while paths are cut,
                // deferred until a drawing uses them.
                if (SetColor(key, operands, source, resources, output)) break;
                // Inside hidden optional content, each path construction operator, painting
                // operator and sh is dropped on its own, so the whole drawing disappears. Only the
                // write pass counts it.
                if (_hidden > 0 && IsDrawing(key))
                {
                    _stats.HiddenDrawingsRemoved += output is null ? 0 : 1;
                    Drop(output);
                    break;
                }
                // Paths are cut only in the write pass, with RedactPaths on, at least one area and
                // no hidden content open; otherwise path operators fall through to be copied.
                if (PathsActive(output))
                {
                    if (IsPathOperator(key) && HandlePath(key, operands, source, output!))
                        break;
                    if (key == ('s' | 'h' << 8)) // sh
                    {
                        Shade(source, output!);
                        break;
                    }
                }
                // Before any other drawing is copied, the deferred pattern paint it uses is
                // written.
                if (IsDrawing(key))
                    ShowPaint(output);
                Copy(output, source);
                break;
        }
    }

    /// <summary>The path construction and painting operators, and sh.</summary>
    private static bool IsDrawing(int key)
    {
        // The same set as IsPathOperator, plus sh.
        switch (key)
        {
            case 'B': case 'F': case 'S': case 'W': case 'b': case 'c': case 'f':
            case 'h': case 'l': case 'm': case 'n': case 's': case 'v': case 'y':
            case 'B' | '*' << 8:
            case 'W' | '*' << 8:
            case 'b' | '*' << 8:
            case 'f' | '*' << 8:
            case 'r' | 'e' << 8:
            case 's' | 'h' << 8:
                return true;
            default:
                return false;
        }
    }

    private bool ExecuteTextState(int key, List<PdfObject> operands, ResourceScope resources)
    {
        switch (key)
        {
            // BT resets both text matrices. ET changes nothing tracked here.
            case 'B' | 'T' << 8: _textMatrix = PdfMatrix.Identity; _lineMatrix = PdfMatrix.Identity; return true;
            case 'E' | 'T' << 8: return true;
            case 'T' | 'c' << 8:
                _state.CharacterSpacing = Number(operands, _state.CharacterSpacing);
                return true;
            case 'T' | 'w' << 8:
                _state.WordSpacing = Number(operands, _state.WordSpacing);
                return true;
            case 'T' | 'z' << 8:
                // Tz is stored as a fraction: Tz 80 sets 0.8. The fallback is scaled back to
                // percent so a missing operand keeps the current value.
                _state.HorizontalScaling = Number(operands, _state.HorizontalScaling * 100) / 100;
                return true;
            case 'T' | 'L' << 8:
                _state.Leading = Number(operands, _state.Leading);
                return true;
            case 'T' | 's' << 8:
                _state.Rise = Number(operands, _state.Rise);
                return true;
            case 'T' | 'r' << 8:
                // Rendering modes outside 0..7 are clamped into range.
                _state.RenderingMode = (PdfTextRenderingMode)Math.Clamp((int)Number(operands, (int)_state.RenderingMode), 0, 7);
                return true;
            case 'T' | 'f' << 8:
                if (operands.Count >= 2 && operands[^2] is PdfName fontName)
                {
                    // The font is looked up by name in the current scope's Font dictionary. A
                    // missing font gives null, and the show code then uses TextFont.Fallback.
                    _state.Font = LoadFont(PdfValue.Dictionary(PdfValue.Dictionary(resources.Lookup?.Get(PdfName.Font))?.Get(fontName)));
                    _state.FontSize = PdfValue.Number(operands[^1], 0);
                }
                return true;
            case 'T' | 'd' << 8:
            {
                var v = Numbers(operands, 2);
                if (v is not null) MoveText(v[0], v[1]);
                return true;
            }
            case 'T' | 'D' << 8:
            {
                var v = Numbers(operands, 2);
                // TD also sets the leading to minus its ty operand, as T* later uses it.
                if (v is not null) { _state.Leading = -v[1]; MoveText(v[0], v[1]); }
                return true;
            }
            case 'T' | 'm' << 8:
            {
                var v = Numbers(operands, 6);
                if (v is not null) { _lineMatrix = new PdfMatrix(v[0], v[1], v[2], v[3], v[4], v[5]); _textMatrix = _lineMatrix; }
                return true;
            }
            case 'T' | '*' << 8:
                MoveText(0, -_state.Leading);
                return true;
            default:
                return false;
        }
    }

    private void MoveText(double tx, double ty)
    {
        // The translation is pre-multiplied onto the line matrix, and the text matrix returns to
        // the start of the new line.
        _lineMatrix = PdfMatrix.Translation(tx, ty) * _lineMatrix;
        _textMatrix = _lineMatrix;
    }

    private TextFont? LoadFont(PdfDictionary? dictionary)
    {
        if (dictionary is null) return null;
        // Each dictionary is loaded at most once per rewriter.
        if (!_fonts.TryGetValue(dictionary, out var font))
        {
            try { font = TextFont.Load(dictionary, _warnings); }
            catch (Exception ex) when (PdfValue.IsRecoverable(ex)) { font = TextFont.Fallback; }
            _fonts[dictionary] = font;
        }
        return font;
    }

    private void ApplyExtGState(List<PdfObject> operands, ResourceScope resources)
    {
        if (operands.Count == 0 || operands[^1] is not PdfName name) return;
        if (PdfValue.Dictionary(PdfValue.Dictionary(resources.Lookup?.Get(ExtGStateKey))?.Get(name)) is not { } parameters) return;
        // Only the font (as an array of font and size) and LW are tracked from an ExtGState; other
        // entries pass through in the copied gs operator.
        if (parameters.Get(PdfName.Font) is PdfArray font && font.Count == 2)
        {
            _state.Font = LoadFont(PdfValue.Dictionary(font.Get(0)));
            _state.FontSize = PdfValue.Number(font[1], 0);
        }
        if (parameters.Get(LineWidthKey) is PdfInteger or PdfReal)
            _state.LineWidth = PdfValue.Number(parameters.Get(LineWidthKey), 0);
    }

    // --- Operands ------------------------------------------------------------

    /// <summary>The last <paramref name="count"/> operands as numbers, in order; null if any is missing or not a number.</summary>
    private static double[]? Numbers(List<PdfObject> operands, int count)
    {
        // Reads the last count operands. Example: operands [1 2 /X 3 4] with count 2 give [3, 4];
        // with count 3 they give null because /X is not a number.
        if (operands.Count < count) return null;
        var values = new double[count];
        for (var i = 0; i < count; i++)
        {
            if (operands[^(count - i)] is not PdfInteger and not PdfReal) return null;
            values[i] = PdfValue.Number(operands[^(count - i)], 0);
        }
        return values;
    }

    /// <summary>The last operand, if it is a number; the fallback otherwise.</summary>
    private static double Number(List<PdfObject> operands, double fallback) =>
        operands.Count > 0 && operands[^1] is PdfInteger or PdfReal ? PdfValue.Number(operands[^1], 0) : fallback;

    /// <summary>
    /// Builds an operand object from the current token. Tokens that cannot start a value, such as a
    /// stray ']', give null and the caller ignores them.
    /// </summary>
    private static PdfObject? ReadValue(ref PdfLexer lexer, int nesting = 0)
    {
        switch (lexer.Kind)
        {
            case PdfTokenKind.Integer: return PdfInteger.Of(lexer.IntegerValue);
            case PdfTokenKind.Real: return new PdfReal(lexer.RealValue);
            case PdfTokenKind.Name: return lexer.NameValue;
            case PdfTokenKind.LiteralString:
            case PdfTokenKind.HexString: var s = lexer.DecodeString(); return new PdfString(s, lexer.Kind == PdfTokenKind.HexString);
            // Reads items until the array closes or input ends. Containers past MaxNesting are
            // skipped whole, and so are missing from the array.
            case PdfTokenKind.ArrayStart:
            {
                var array = new PdfArray();
                while (lexer.Next() is not (PdfTokenKind.EndOfInput or PdfTokenKind.ArrayEnd))
                {
                    if (nesting >= MaxNesting) SkipContainer(ref lexer);
                    else if (ReadValue(ref lexer, nesting + 1) is { } item) array.Add(item);
                }
                return array;
            }
            case PdfTokenKind.DictionaryStart:
            {
                var dictionary = new PdfDictionary();
                PdfName? key = null;
                while (lexer.Next() is not (PdfTokenKind.EndOfInput or PdfTokenKind.DictionaryEnd))
                {
                    // A name in key position becomes the key. Any other token there is skipped (a
                    // whole container when it opens one), and the next token is tried as the key.
                    if (key is null) { key = lexer.Kind == PdfTokenKind.Name ? lexer.NameValue : null; SkipContainer(ref lexer); continue; }
                    if (nesting >= MaxNesting) SkipContainer(ref lexer); else if (ReadValue(ref lexer, nesting + 1) is { } value) dictionary[key] = value;
                    key = null;
                }
                return dictionary;
            }
            case PdfTokenKind.Keyword when lexer.TokenBytes.SequenceEqual("true"u8): return PdfBoolean.True;
            case PdfTokenKind.Keyword when lexer.TokenBytes.SequenceEqual("false"u8): return PdfBoolean.False;
            case PdfTokenKind.Keyword when lexer.TokenBytes.SequenceEqual("null"u8): return PdfNull.Instance;
            default: return null;
        }
    }

    /// <summary>
    /// Does nothing unless the current token opens an array or dictionary. Otherwise it counts
    /// opening and closing tokens until the container closes or input ends.
    /// </summary>
    private static void SkipContainer(ref PdfLexer lexer)
    {
        if (lexer.Kind is not (PdfTokenKind.ArrayStart or PdfTokenKind.DictionaryStart)) return;
        var depth = 1;
        while (depth > 0 && lexer.Next() != PdfTokenKind.EndOfInput)
            depth += lexer.Kind is PdfTokenKind.ArrayStart or PdfTokenKind.DictionaryStart ? 1 : lexer.Kind is PdfTokenKind.ArrayEnd or PdfTokenKind.DictionaryEnd ? -1 : 0;
    }

    // --- Text showing --------------------------------------------------------

    /// <summary>
    /// A show operator: measured on the first pass, written again on the second with
    /// the removed glyphs taken out. A run whose pattern paint cannot be rewritten is
    /// hidden with rendering mode 3 (or 7) and the mode restored after it.
    /// </summary>
    private void Show(int key, List<PdfObject> operands, ReadOnlySpan<byte> source, ArrayBufferWriter<byte>? writer)
    {
        var text = operands.Count > 0 ? operands[^1] : null;
        // A show without a string or array operand shows no glyphs in either pass and is copied as
        // it is, so the glyph numbering stays in step.
        if (text is not (PdfString or PdfArray)) { ShowPaint(writer); Copy(writer, source); return; }
        // The index of this show's first glyph is the key of _showReach.
        var glyphStart = _glyphSequence;
        var mode = (int)_state.RenderingMode;
        var saved = _reach;
        _reach = null;
        var hideRun = false;
        if (writer is not null)
        {
            // Modes 0, 2, 4 and 6 fill the glyphs, and modes 1, 2, 5 and 6 stroke them, so only
            // the paints these modes use are rewritten for the run.
            var obscures = mode is 0 or 2 or 4 or 6;
            var outlines = mode is 1 or 2 or 5 or 6;
            // Only a show that the first pass found reaching into an area with kept glyphs needs
            // its pattern paint cut. When that cannot be done, the run is hidden.
            if (_showReach.TryGetValue(glyphStart, out var covered))
                hideRun = !PaintOver(covered, obscures, outlines, writer);
            else ShowPaint(writer, obscures, outlines);
            if (hideRun)
            {
                _changes++;
                _stats.PathsRemoved++;
                // Modes 4 to 7 add the glyphs to the clip, so 7 keeps that clipping while painting
                // nothing; other modes become 3, which only hides.
                ContentSyntax.WriteNumber(writer, mode >= 4 ? 7 : 3);
                ContentSyntax.WriteOperator(writer, "Tr"u8);
            }
        }
        var prefix = _prefix;
        prefix.Clear();
        // 0x22 is the " operator. Its word and character spacing are written to the prefix handed
        // to ShowWriter.Begin, so a rewritten show can carry what the original operator set
        // implicitly.
        if (key == 0x22 && operands.Count >= 3) // aw ac string " sets Tw and Tc
        {
            _state.WordSpacing = PdfValue.Number(operands[^3], 0);
            _state.CharacterSpacing = PdfValue.Number(operands[^2], 0);
            ContentSyntax.WriteClampedNumber(prefix, _state.WordSpacing); ContentSyntax.WriteOperator(prefix, "Tw"u8);
            ContentSyntax.WriteClampedNumber(prefix, _state.CharacterSpacing); ContentSyntax.WriteOperator(prefix, "Tc"u8);
        }
        // 0x27 is ', and both ' and " first move to the next line, as T* does.
        if (key is 0x22 or 0x27) { MoveText(0, -_state.Leading); ContentSyntax.WriteOperator(prefix, "T*"u8); } // " and ' start a new line
        var append = writer is null ? null : _show;
        // On the first pass, append is null and ShowString only measures.
        append?.Begin(prefix.WrittenSpan);
        if (text is PdfArray array)
        {
            var font = _state.Font ?? TextFont.Fallback;
            foreach (var item in array)
            {
                if (item is PdfString part)
                {
                    ShowString(part.Bytes, append);
                }
                else if (item is PdfInteger or PdfReal)
                {
                    var adjustment = PdfValue.Number(item, 0);
                    // A TJ number moves the next glyph back by number/1000 of the font size.
                    // Example: 500 at size 10 gives a shift of -5, scaled by horizontal scaling
                    // when the writing is horizontal.
                    var shift = -adjustment / 1000 * _state.FontSize;
                    _textMatrix = font.IsVertical
                        ? PdfMatrix.Translation(0, shift) * _textMatrix
                        : PdfMatrix.Translation(shift * _state.HorizontalScaling, 0) * _textMatrix;
                    // The adjustment is kept so the rewritten TJ array keeps the original spacing
                    // around the kept glyphs.
                    append?.AddAdjustment(adjustment);
                }
            }
        }
        else ShowString(((PdfString)text).Bytes, append);
        // On the first pass, the reach of this show is recorded for the second pass, and the reach
        // of any enclosing show is restored.
        if (writer is null)
        {
            if (_reach is { } reach) _showReach[glyphStart] = reach;
            _reach = saved;
            return;
        }
        _reach = saved;
        // When no glyph was removed or inserted, the original bytes are copied, so untouched shows
        // keep their exact encoding.
        if (append!.Modified)
        {
            _changes++;
            append.Finish(writer);
        }
        else
            Copy(writer, source);
        // The rendering mode is restored after the hidden run, and the kept glyphs that it hid are
        // counted for the notice in RewritePage.
        if (hideRun)
        {
            ContentSyntax.WriteNumber(writer, mode);
            ContentSyntax.WriteOperator(writer, "Tr"u8);
            var hidden = 0;
            // Glyphs without an action, and glyphs marked Keep, are the kept ones hidden by the
            // run.
            for (var g = glyphStart; g < _glyphSequence; g++) if (g >= _actions.Length || _actions[g] == GlyphAction.Keep) hidden++;
            _stats.HiddenRunGlyphs.Add(hidden);
        }
    }

    private void ShowString(ReadOnlySpan<byte> bytes, ShowWriter? writer)
    {
        var font = _state.Font ?? TextFont.Fallback;
        var size = _state.FontSize;
        var scaling = _state.HorizontalScaling;
        var position = 0;
        while (position < bytes.Length)
        {
            if (_glyphSequence >= MaxGlyphsPerPage)
            {
                Halt($"the content shows more than {MaxGlyphsPerPage} character codes, counting forms each time they are drawn");
                return;
            }
            // ReadCode reports how many bytes the code took. The clamp guarantees progress of at
            // least one byte and stops it running past the string.
            var code = font.ReadCode(bytes, position, out var length);
            length = Math.Clamp(length, 1, bytes.Length - position);
            var codeBytes = bytes.Slice(position, length);
            // Word spacing applies only to a single-byte code 32, as PDF defines it.
            var isSpace = length == 1 && bytes[position] == (byte)' ';
            position += length;
            var width = font.GetWidth(code);
            // Text rendering matrix: [size × Th, 0, 0, size, 0, rise] × Tm × CTM maps glyph space,
            // already scaled to text units, into page space.
            var trm = new PdfMatrix(size * scaling, 0, 0, size, 0, _state.Rise) * _textMatrix * _state.Ctm;
            // Horizontal advance is (w × size + Tc + Tw) × Th. Example: width 0.5, size 12, no
            // spacing and Th 1 give 6. Vertical advance uses the font's vertical advance and is
            // not scaled.
            var advance = font.IsVertical
                ? font.VerticalAdvance * size + _state.CharacterSpacing + (isSpace ? _state.WordSpacing : 0)
                : (width * size + _state.CharacterSpacing + (isSpace ? _state.WordSpacing : 0)) * scaling;
            var sequence = _glyphSequence++;
            if (writer is null)
            {
                Measure(sequence, font, code, codeBytes, width, trm);
            }
            else
            {
                // Glyphs past the measured count are kept unchanged.
                var action = sequence < _actions.Length ? _actions[sequence] : GlyphAction.Keep;
                if (action == GlyphAction.Keep)
                {
                    writer.AddCode(codeBytes);
                }
                else
                {
                    // The replacement text is inserted before the first original glyph of the
                    // target is taken out.
                    if (action == GlyphAction.ReplaceStart)
                        writer.Insert(_rules.Targets[_glyphTargets[sequence]], scaling);
                    var unit = font.IsVertical ? size : size * scaling;
                    // A removed glyph becomes a TJ adjustment equal to its advance, so later
                    // glyphs keep their place. Example: advance 6 at size 12 and Th 1 gives -500,
                    // which moves 500/1000 × 12 = 6 forward. A zero font size gives 0.
                    writer.Remove(Math.Abs(unit) > 1e-9 ? -advance * 1000 / unit : 0);
                }
            }
            // The text matrix advances the same way in both passes, whatever happens to the glyph,
            // so positions measured on the first pass match the second.
            _textMatrix = font.IsVertical
                ? PdfMatrix.Translation(0, advance) * _textMatrix
                : PdfMatrix.Translation(advance, 0) * _textMatrix;
        }
    }

    /// <summary>
    /// Records one glyph on the first pass: the text it shows, whether it is removed,
    /// how far its ink reaches into an area, and the replacement target it belongs to.
    /// </summary>
    private void Measure(int sequence, TextFont font, int code,
        ReadOnlySpan<byte> codeBytes, double width, PdfMatrix trm)
    {
        // Glyph text feeds _observed and AreaText. A glyph without text still gets measured.
        var text = font.GetText(code);
        if (text is { Length: > 0 })
        {
            // Only the first code seen for each text is kept per font, one entry per distinct
            // string.
            if (!_observed.TryGetValue(font, out var codes)) { codes = new(StringComparer.Ordinal); _observed[font] = codes; }
            if (!codes.ContainsKey(text)) codes[text] = codeBytes.ToArray();
        }
        var bounds = GlyphBounds(font, width, trm);
        var covered = false;
        // Glyphs in hidden optional content are always removed. Invisible text (modes 3 and 7) is
        // removed only when RemoveInvisibleText is set, and then it is not tested against the
        // areas.
        if (_hidden > 0 || _rules.RemoveInvisibleText && IsInvisible(_state.RenderingMode))
        {
            covered = true;
            _stats.HiddenGlyphsRemoved++;
        }
        else
        {
            // The glyph's box is tested first. A Type 3 glyph whose declared ink reaches past its
            // box is then tested by that ink.
            var area = CoveringArea(bounds);
            if (area >= 0)
            {
                covered = true;
                _stats.GlyphsRemoved++;
                _stats.AreaText[area].Append(text ?? string.Empty);
            }
            else
            {
                // A glyph removed because of its Type 3 ink is credited to the area the ink
                // reaches.
                var shaped = Type3Reach(font, code, trm, bounds);
                if (shaped >= 0)
                {
                    covered = true;
                    _stats.GlyphsRemoved++;
                    _stats.AreaText[shaped].Append(text ?? string.Empty);
                }
            }
        }
        // A kept glyph may still reach into an area: its paint is then clipped.
        if (!covered && _rules.Areas.Count > 0 && !IsInvisible(_state.RenderingMode))
        {
            // A stroked outline reaches beyond its box by the line width.
            var mode = (int)_state.RenderingMode;
            // Stroke modes are widened by StrokeReach because the outline's line width paints past
            // the box.
            var reaches = mode is 1 or 2 or 5 or 6 ? Grow(bounds, StrokeReach()) : bounds;
            if (OverlapsArea(reaches)) _reach = _reach is { } r ? Union(r, reaches) : reaches;
        }
        _glyphRemoved.Add(covered);
        // A removed glyph joins no target. A kept glyph joins the first target whose box holds its
        // center, and only if BelongsTo accepts it.
        var target = covered ? -1 : FindTarget(bounds);
        if (target >= 0 && !BelongsTo(_rules.Targets[target], font, trm)) target = -1;
        _glyphTargets.Add(target);
        if (target >= 0) Track(_rules.Targets[target], sequence, font, width, trm, text);
    }

    private static bool IsInvisible(PdfTextRenderingMode mode) => mode is PdfTextRenderingMode.Invisible or PdfTextRenderingMode.Clip;

    /// <summary>
    /// Whether a glyph inside a target's box belongs to the target: it must run in the
    /// target's direction and, unless it has the target's font, lie on its line.
    /// </summary>
    private static bool BelongsTo(ReplaceTarget target, TextFont font, PdfMatrix trm)
    {
        // A target with no glyph yet accepts any glyph; the first glyph then fixes its direction
        // and origin through Track.
        if (target.FirstGlyph < 0) return true;
        var (ox, oy) = trm.Transform(0, 0);
        var (dx, dy) = trm.Transform(1, 0);
        var along = Math.Sqrt((dx - ox) * (dx - ox) + (dy - oy) * (dy - oy));
        // The cosine between the glyph's x axis and the target's direction must be at least 0.99,
        // so a glyph turned more than about 8 degrees away is rejected.
        if (along > 1e-9 && ((dx - ox) * target.DirectionX + (dy - oy) * target.DirectionY) / along < 0.99) return false;
        // Signed distance of the glyph's origin from the target's baseline, measured across the
        // writing direction.
        var side = -(oy - target.OriginY) * target.DirectionX + (ox - target.OriginX) * target.DirectionY;
        // A glyph in the target's own font needs only the direction check. Any other glyph must
        // lie within half the target's font size of the baseline, and never closer than 1 unit.
        // Example: size 12 allows 6 units.
        return ReferenceEquals(font, target.Font) || Math.Abs(side) <= Math.Max(1, target.UserFontSize * 0.5);
    }

    /// <summary>
    /// Targets are tried in order, and each box is widened by 0.5 on every side before the glyph's
    /// center is tested against it.
    /// </summary>
    private int FindTarget(PdfRectangle bounds)
    {
        var cx = (bounds.Left + bounds.Right) / 2;
        var cy = (bounds.Bottom + bounds.Top) / 2;
        const double margin = 0.5;
        for (var i = 0; i < _rules.Targets.Count; i++)
            foreach (var box in _rules.Targets[i].Boxes)
                if (cx >= box.Left - margin && cx <= box.Right + margin && cy >= box.Bottom - margin && cy <= box.Top + margin)
                    return i;
        return -1;
    }

    private void Track(ReplaceTarget target, int sequence, TextFont font, double width, PdfMatrix trm, string? text)
    {
        var (ox, oy) = trm.Transform(0, 0);
        var (ex, ey) = trm.Transform(font.IsVertical ? 0 : width, 0);
        target.GlyphCount++;
        if (target.FirstGlyph < 0)
        {
            target.FirstGlyph = sequence;
            // MCIDs are recorded only for glyphs drawn directly in the page content; a glyph first
            // met inside a form gives -1.
            target.Mcid = _activeForms.Count == 0 ? CurrentMcid() : -1;
            target.Font = font;
            target.FontSize = _state.FontSize;
            target.CharacterSpacing = _state.CharacterSpacing;
            target.WordSpacing = _state.WordSpacing;
            target.HorizontalScaling = _state.HorizontalScaling;
            target.Vertical = font.IsVertical;
            var ctm = _textMatrix * _state.Ctm;
            // Length in page units of one text-space unit along the line, before the font size is
            // applied.
            target.UnitLength = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B);
            target.OriginX = ox; target.OriginY = oy;
            var (dx, dy) = trm.Transform(1, 0);
            var along = Math.Sqrt((dx - ox) * (dx - ox) + (dy - oy) * (dy - oy));
            if (along > 1e-9) { target.DirectionX = (dx - ox) / along; target.DirectionY = (dy - oy) / along; }
            // Length of the trm's y column: the font size as seen on the page after scaling and
            // rotation.
            target.UserFontSize = Math.Sqrt(trm.C * trm.C + trm.D * trm.D);
        }
        // How far along the target's direction this glyph's end reaches from the target's origin.
        // Span keeps the largest value.
        var reached = (ex - target.OriginX) * target.DirectionX + (ey - target.OriginY) * target.DirectionY;
        var side = -(oy - target.OriginY) * target.DirectionX + (ox - target.OriginX) * target.DirectionY;
        target.Span = Math.Max(target.Span, reached);
        // A glyph with text off the target's line marks the target as spanning lines; blank glyphs
        // are ignored here.
        if (Math.Abs(side) > Math.Max(1, target.UserFontSize * 0.5) && !string.IsNullOrWhiteSpace(text))
            target.SpansLines = true;
    }

    /// <summary>
    /// The glyph's box: its advance along the writing direction, the font's ascent and
    /// descent across it.
    /// </summary>
    private static PdfRectangle GlyphBounds(TextFont font, double width, PdfMatrix trm)
    {
        // Horizontal fonts use the advance along x and the descent-to-ascent range across it.
        // Vertical fonts are centered on the origin across and run from 0 to the vertical advance
        // along. Min and Max keep the box ordered whatever the signs.
        double lo = 0, hi = width, asc = font.Ascent, des = font.Descent;
        if (font.IsVertical) { lo = -width / 2; hi = width / 2; asc = 0; des = font.VerticalAdvance; }
        return Bounds(trm, new PdfRectangle(lo, Math.Min(des, asc), hi, Math.Max(des, asc)));
    }

    // --- Marked content ------------------------------------------------------

    private void BeginMarked(List<PdfObject> operands, ReadOnlySpan<byte> source, ResourceScope resources, ArrayBufferWriter<byte>? output)
    {
        // Every BDC takes a sequence number in both passes, so _tainted, computed from the first
        // pass, lines up with the BDCs of the second.
        var sequence = _markedSequence++;
        var tag = operands.Count > 0 ? operands[^1] : null;
        // Properties may be inline or named in the scope's Properties dictionary; any other tag
        // operand yields none.
        var properties = tag switch
        {
            PdfDictionary inline => inline,
            PdfName name => PdfValue.Dictionary(PdfValue.Dictionary(resources.Lookup?.Get(PropertiesKey))?.Get(name)),
            _ => null,
        };
        // Only /OC sequences whose properties are in HiddenGroups open hidden content.
        var hidden = operands.Count >= 2 && operands[^2] is PdfName kind && kind.ToString() == "OC"
                     && properties is not null && _rules.HiddenGroups?.Contains(properties) == true;
        if (hidden) _hidden++;
        int mcid;
        // An MCID is taken only outside forms and only when it is a non-negative integer that fits
        // an int.
        if (_activeForms.Count == 0 && properties?.Get(McidKey) is PdfInteger value && value.Value is >= 0 and <= int.MaxValue)
            mcid = (int)value.Value;
        else
            mcid = -1;
        _marked.Push((hidden, sequence, mcid));
        if (!_write)
        {
            // HighestMcid ignores MCIDs above 1 << 20 (1,048,576). A missing MCID (-1) never
            // raises it.
            if (mcid <= 1 << 20) _rules.HighestMcid = Math.Max(_rules.HighestMcid, mcid);
            // The range opens at the next glyph index and stays open until PopMarked sets its end.
            _markedRanges.Add((_glyphSequence, int.MaxValue));
            Copy(output, source);
            return;
        }
        // A tainted sequence whose properties carry ActualText, Alt or E is written again with an
        // inline copy of its properties without those keys. Any other BDC is copied as it was.
        if (sequence < _tainted.Length && _tainted[sequence] && properties is not null && Array.Exists(ReplacementTextKeys, properties.ContainsKey)
            && operands.Count >= 2 && operands[^2] is PdfName tagName && output is not null)
        {
            var copy = new PdfDictionary();
            foreach (var (k, v) in properties)
                if (!Array.Exists(ReplacementTextKeys, r => r.Equals(k)))
                    copy[k] = v;
            // The tag name is written back before the inline dictionary, so the operator keeps its
            // tag.
            ContentSyntax.WriteName(output, Encoding.ASCII.GetBytes(tagName.ToString()));
            PdfObjectWriter.Write(output, copy);
            output.Write(" BDC\n"u8);
            _changes++;
            return;
        }
        Copy(output, source);
    }

    /// <summary>The MCID of the innermost open marked-content sequence that has one.</summary>
    private int CurrentMcid()
    {
        // Stack<T> enumerates from the top, so the innermost open sequence is checked first.
        foreach (var open in _marked)
            if (open.Mcid >= 0) return open.Mcid;
        return -1;
    }

    /// <summary>Closes the innermost marked-content sequence and, on the first pass, ends its glyph range.</summary>
    private void PopMarked()
    {
        // An EMC with nothing open is ignored.
        if (_marked.Count == 0) return;
        var (hidden, sequence, _) = _marked.Pop();
        if (hidden) _hidden--;
        // Ranges get their end only on the first pass; the write pass leaves them as measured.
        if (!_write && sequence >= 0 && sequence < _markedRanges.Count)
            _markedRanges[sequence] = (_markedRanges[sequence].Start, _glyphSequence);
    }

    // --- XObjects ------------------------------------------------------------

    private void DrawXObject(List<PdfObject> operands, ReadOnlySpan<byte> source, ResourceScope resources, ArrayBufferWriter<byte>? output, int depth)
    {
        // An unknown name or a non-stream is copied after its paint, and is recorded neither as
        // kept nor as replaced.
        if (operands.Count == 0 || operands[^1] is not PdfName name ||
            PdfValue.Dictionary(resources.Lookup?.Get(PdfName.XObject))?.Get(name) is not PdfStream xobject)
        { ShowPaint(output); Copy(output, source); return; }
        // An XObject is hidden inside hidden content, or when its own /OC dictionary is one of the
        // hidden groups.
        var hidden = _hidden > 0 ||
                     xobject.Dictionary.Get(OcKey) is PdfDictionary optional && _rules.HiddenGroups?.Contains(optional) == true;
        // Records whether this use was replaced. The name is then added to Replaced or Kept of its
        // scope, so Prune removes it only when no use kept it.
        bool replaced;
        switch (PdfValue.Name(xobject.Dictionary.Get(PdfName.Subtype)))
        {
            case "Image":
                if (hidden)
                {
                    _stats.HiddenDrawingsRemoved += output is null ? 0 : 1;
                    Drop(output);
                    replaced = true;
                }
                else replaced = DrawImage(xobject, source, resources, output);
                break;
            case "Form":
                ShowPaint(output);
                replaced = DrawForm(xobject, hidden, source, resources, output, depth);
                break;
            default:
                ShowPaint(output);
                Copy(output, source);
                replaced = false;
                break;
        }
        (replaced ? resources.Replaced : resources.Kept).Add(name);
    }

    /// <summary>Removes the resources that were replaced everywhere they were used.</summary>
    private static void Prune(ResourceScope resources)
    {
        // When a form without its own Resources drew from this scope unchanged, the names it uses
        // must stay, so nothing is pruned.
        if (resources.InheritedByForm) return;   // a form without resources of its own still uses them
        // Names that were replaced at every use are removed from the owned copy of the XObject
        // dictionary.
        var lost = resources.Replaced.Where(n => !resources.Kept.Contains(n)).ToList();
        if (lost.Count > 0)
        {
            var xobjects = OwnedXObjects(resources);
            foreach (var name in lost)
                xobjects.Remove(name);
        }
        // Pattern names that were deferred and never written under their own name are removed as
        // well.
        var lostPatterns = resources.PatternsDeferred.Where(n => !resources.PatternsShown.Contains(n)).ToList();
        if (lostPatterns.Count > 0)
        {
            var patterns = OwnedCategory(resources, PatternKey);
            foreach (var name in lostPatterns)
                patterns.Remove(name);
        }
    }

    private bool DrawImage(PdfStream stream, ReadOnlySpan<byte> source, ResourceScope resources, ArrayBufferWriter<byte>? writer)
    {
        // An image fills the unit square of the CTM, so its page bounds come from transforming
        // that square.
        var bounds = Bounds(_state.Ctm, new PdfRectangle(0, 0, 1, 1)); // the unit square of the image
        // Image masks are painted with the current colour.
        var mask = stream.Dictionary.Get(ImageMaskKey) is PdfBoolean b1 && b1.Value;
        // The first pass, a run with RedactImages off, or an image clear of the areas only needs
        // its paint. An image mask painted with a pattern that cannot be cut is removed instead.
        if (writer is null || !_rules.RedactImages || !IntersectsArea(bounds))
        {
            if (mask && !PaintOver(bounds, true, false, writer))
            { _stats.ImagesRemoved++; _changes++; return true; }
            if (!mask) ShowPaint(writer);
            Copy(writer, source);
            return false;
        }
        // Clearing runs once per image and CTM. The same image drawn at another place gets a
        // clearing of its own, because different areas may reach it.
        if (!_clearedCopies.TryGetValue(stream, out var copies)) { copies = []; _clearedCopies[stream] = copies; }
        var index = copies.FindIndex(c => c.Matrix == _state.Ctm);
        PdfReference? copy;
        if (index >= 0) copy = copies[index].Reference;
        else
        {
            // Only the areas that reach the image are cleared from it.
            var reaching = _rules.Areas.Where(a => Intersects(a, bounds)).ToList();
            copy = null;
            // TryClear works on the areas that reach this drawing; the cleared copy is added to
            // the document and listed in ClearedImages.
            if (ImageRedactor.TryClear(_document, stream, _state.Ctm, reaching) is { } cleared)
            {
                copy = _document.File.Objects.Add(cleared);
                _stats.ClearedImages.Add(cleared.Dictionary);
            }
            copies.Add((_state.Ctm, copy));
        }
        // The cleared copy is drawn under a new name. An image mask also needs its pattern paint
        // rewritten; if that fails, or clearing failed, the image is removed.
        if (copy is not null && (mask ? PaintOver(bounds, true, false, writer) : ShowPaintAnd(writer)))
        {
            _stats.ImagesCleared++;
            WriteDo(writer, Register(resources, copy));
        }
        else _stats.ImagesRemoved++;
        // Either way this use was replaced, so its original name may be pruned.
        _changes++;
        return true;
    }

    private bool DrawForm(PdfStream stream, bool hidden, ReadOnlySpan<byte> source, ResourceScope resources, ArrayBufferWriter<byte>? output, int depth)
    {
        // The form's matrix is pre-multiplied onto the CTM, as drawing a form requires.
        var matrix = (PdfValue.Matrix(stream.Dictionary.Get(MatrixKey)) ?? PdfMatrix.Identity) * _state.Ctm;
        var box = PdfValue.Rectangle(stream.Dictionary.Get(BBoxKey));
        PdfRectangle? bounds = box is { } formBox ? Bounds(matrix, formBox) : null;
        // A form without a usable BBox is assumed to reach an area whenever any area exists.
        var reaches = bounds is null ? _rules.Areas.Count > 0 : IntersectsArea(bounds.Value);
        // Counted on both passes, so a form drawn many times spends this budget each time.
        if (++_formCount > MaxFormsPerPage)
        {
            Halt($"the content draws more than {MaxFormsPerPage} form XObjects, nested ones included");
            return false;
        }
        byte[]? data = null;
        string? reason = null;
        // A form nested too deeply or drawing itself is not walked, and is handled like one that
        // cannot be decoded.
        if (depth >= MaxDepth)
            reason = "nest too deep";
        else if (_activeForms.Contains(stream))
            reason = "draw themselves";
        else
        {
            // A decode failure is cached as null, so it is not retried.
            if (!_formData.TryGetValue(stream, out data))
            {
                try { data = stream.ReadDecoded(); }
                catch (Exception ex) when (PdfValue.IsRecoverable(ex) || ex is PdfParseException) { data = null; }
                _formData[stream] = data;
            }
            if (data is null) reason = "cannot be decoded";
        }
        // A form that cannot be walked is removed whole in the write pass if it reaches an area or
        // is hidden. Otherwise it is copied, with a problem reported when replacements were
        // requested, since its text was never searched.
        if (data is null)
        {
            if (output is not null && (reaches || hidden))
            {
                _stats.ImagesRemoved++;
                Drop(output);
                return true;
            }
            if (output is not null && reason is not null && _rules.Targets.Count > 0)
                _stats.Problems.Add("A form XObject was not searched for replacements: its contents " + reason + ".");
            Copy(output, source);
            return false;
        }

        // Everything the form can change is saved here, because whatever its content leaves
        // unbalanced must not leak into the stream that drew it.
        var state = _state.Clone();
        var paint = _paint;
        var paintDepth = _paintStack.Count;
        var baseCtm = _baseCtm;
        var stackDepth = _stack.Count;
        var markedDepth = _marked.Count;
        var textMatrix = _textMatrix;
        var lineMatrix = _lineMatrix;
        var hiddenBefore = _hidden;
        if (hidden) _hidden++;
        // Inside the form, the CTM and the base CTM for patterns both start at the form's matrix
        // times the caller's CTM.
        _state.Ctm = matrix;
        _baseCtm = matrix;
        // The clip bounds shrink to the form's box, since nothing drawn in a form paints outside
        // its BBox.
        if (bounds is { } clip) _state.ClipBounds = Intersect(_state.ClipBounds, clip);
        // The form's own Resources are used when present, otherwise the caller's. The scope has no
        // factory, so anything added goes into a shallow copy and not into the caller's
        // dictionary.
        var scope = new ResourceScope(PdfValue.Dictionary(stream.Dictionary.Get(PdfName.Resources)) ?? resources.Lookup, null);
        // A separate buffer lets the form be written as a new stream while the caller writes only
        // a Do.
        var writer = output is null ? null : new ArrayBufferWriter<byte>(data.Length + 64);
        var changes = _changes;
        _activeForms.Add(stream);
        // The form is walked with the same glyph numbering, so its glyphs get actions like the
        // page's own.
        Run(data, scope, writer, depth + 1);
        _activeForms.Remove(stream);
        while (_stack.Count > stackDepth) _stack.Pop();
        while (_paintStack.Count > paintDepth) _paintStack.Pop();
        // States the form left pushed are discarded, and its open marked sequences are closed,
        // before the saved state returns.
        _paint = paint;
        _baseCtm = baseCtm;
        while (_marked.Count > markedDepth) PopMarked();
        // Restoring the saved count undoes both the increment above and any hidden sequences the
        // form left open.
        _hidden = hiddenBefore;
        _state = state;
        _textMatrix = textMatrix;
        _lineMatrix = lineMatrix;
        if (output is null) return false;
        // An unchanged form is drawn as it was. A form with no Resources of its own marks the
        // caller's scope so its names are not pruned.
        if (_changes == changes)
        {
            if (stream.Dictionary.Get(PdfName.Resources) is null)
                resources.InheritedByForm = true;
            Copy(output, source);
            return false;
        }
        // Only the copy's own resources are pruned; the original form keeps its dictionary.
        Prune(scope);
        var dictionary = new PdfDictionary();
        // The copy holds fresh unencoded bytes, so Filter, DecodeParms, Length and DL of the
        // original no longer describe it and are left out.
        foreach (var (key, value) in stream.Dictionary)
            if (!key.Equals(PdfName.Filter) && !key.Equals(PdfName.DecodeParms) && !key.Equals(PdfName.Length) && !key.Equals(PdfName.Of("DL")))
                dictionary[key] = value;
        // The copy gets the scope's owned dictionary, so names registered while rewriting it
        // resolve.
        dictionary[PdfName.Resources] = scope.Owned;
        if (stream.Dictionary.Get(PdfName.Resources) is null)
        {
            // Inherited resources would let the copy draw the original form again.
            var xobjects = OwnedXObjects(scope);
            foreach (var name in xobjects.Where(e => ReferenceEquals(e.Value.Resolve(), stream)).Select(e => e.Key).ToList())
                xobjects.Remove(name);
        }
        // The copy is a new object, and the caller draws it under a name registered in its own
        // scope.
        var copy = _document.ResourceWriter.CreateStream(dictionary, writer!.WrittenSpan);
        WriteDo(output, Register(resources, _document.File.Objects.Add(copy)));
        return true;
    }

    private static void WriteDo(ArrayBufferWriter<byte> output, PdfName name)
    {
        ContentSyntax.WriteName(output, Encoding.ASCII.GetBytes(name.ToString()));
        output.Write("Do\n"u8);
    }

    private PdfName Register(ResourceScope resources, PdfReference reference)
    {
        var scope = OwnedXObjects(resources);
        PdfName name;
        // Names run Rdx1, Rdx2, and so on, shared between XObjects and patterns in this rewriter,
        // skipping any already present in the dictionary.
        do name = PdfName.Of("Rdx" + (++_nameCounter).ToString(CultureInfo.InvariantCulture));
        while (scope.ContainsKey(name));
        scope[name] = reference;
        return name;
    }

    private static PdfDictionary OwnedXObjects(ResourceScope resources) => OwnedCategory(resources, PdfName.XObject);

    private static PdfDictionary OwnedCategory(ResourceScope resources, PdfName category)
    {
        // The owned dictionary is made on first use. A category held by reference is copied with
        // PdfPage.ShallowCopy and stored direct, while a direct one is used as it is.
        var owned = resources.Owned;
        var resource = owned[category];
        var scope = resource is PdfDictionary copied ? copied : resource?.Resolve() is PdfDictionary direct ? PdfPage.ShallowCopy(direct) : new PdfDictionary();
        owned[category] = scope;
        return scope;
    }

    private void InlineImage(ref PdfLexer lexer, ReadOnlySpan<byte> content, int start, ResourceScope resources, ArrayBufferWriter<byte>? output)
    {
        // Image parameters are read as key and value pairs up to the ID keyword.
        var parameters = new PdfDictionary();
        PdfName? key = null;
        while (true)
        {
            // Input ended before ID. The rest of the stream is treated as the image: dropped when
            // hidden or reaching an area, copied otherwise.
            if (lexer.Next() == PdfTokenKind.EndOfInput)
            {
                if (output is not null && (_hidden > 0 || _rules.RedactImages && IntersectsArea(Bounds(_state.Ctm, new PdfRectangle(0, 0, 1, 1)))))
                {
                    Drop(output);
                    return;
                }
                ShowPaint(output);
                Copy(output, content[start..]);
                return;
            }
            if (lexer.Kind == PdfTokenKind.Keyword && lexer.TokenBytes.SequenceEqual("ID"u8))
                break;
            if (key is null)
            {
                // Abbreviated inline keys and values are expanded through InlineImages so lookups
                // such as ColorSpace and ImageMask work.
                key = lexer.Kind == PdfTokenKind.Name ? lexer.NameValue : null;
            }
            else
            {
                if (ReadValue(ref lexer) is { } value)
                    parameters[InlineImages.ExpandKey(key)] = InlineImages.ExpandValue(key, value);
                key = null;
            }
        }
        // Image data starts after ID and one whitespace byte.
        var dataStart = lexer.Position;
        if (dataStart < content.Length && PdfLexer.IsWhitespace(content[dataStart])) dataStart++;
        var colorSpace = ColorSpaceInfo.Resolve(parameters.Get(PdfName.Of("ColorSpace")), resources.Lookup, 0);
        // FindEnd needs the parameters and colour space to work out where the data ends; Item2 is
        // taken as the end of the whole image, and the lexer resumes there.
        var end = InlineImages.FindEnd(content, dataStart, parameters, colorSpace).Item2;
        lexer.Position = end;
        var bounds = Bounds(_state.Ctm, new PdfRectangle(0, 0, 1, 1));
        // Inline images are never cleared, only removed whole when they are hidden or reach an
        // area with RedactImages on.
        if (output is not null && (_hidden > 0 || _rules.RedactImages && IntersectsArea(bounds)))
        {
            if (_hidden > 0) _stats.HiddenDrawingsRemoved++;
            else _stats.ImagesRemoved++;
            Drop(output);
            return;
        }
        // An inline image mask is painted with the current colour, so its pattern paint may need
        // cutting. Other images only need the deferred paint written.
        if (parameters.Get(ImageMaskKey) is PdfBoolean { Value: true } ? !PaintOver(bounds, true, false, output) : !ShowPaintAnd(output))
        {
            _stats.ImagesRemoved += output is null ? 0 : 1;
            Drop(output);
            return;
        }
        Copy(output, content[start..end]);
    }

    /// <summary>
    /// Writes the deferred paint and returns true, so it can stand in a boolean expression next to
    /// PaintOver.
    /// </summary>
    private bool ShowPaintAnd(ArrayBufferWriter<byte>? output)
    {
        ShowPaint(output);
        return true;
    }

    // --- Paths ---------------------------------------------------------------

    private bool PathsActive(ArrayBufferWriter<byte>? output) =>
        output is not null && _rules.RedactPaths && _rules.Areas.Count > 0 && _hidden == 0;

    private static bool IsPathOperator(int key)
    {
        switch (key)
        {
            case 'B': case 'F': case 'S': case 'W': case 'b': case 'c': case 'f':
            case 'h': case 'l': case 'm': case 'n': case 's': case 'v': case 'y':
            case 'B' | '*' << 8:
            case 'W' | '*' << 8:
            case 'b' | '*' << 8:
            case 'f' | '*' << 8:
            case 'r' | 'e' << 8:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Construction operators add page-space segments and record their source bytes. Painting
    /// operators hand over to FinishPath. Returns false for anything else.
    /// </summary>
    private bool HandlePath(int key, List<PdfObject> operands, ReadOnlySpan<byte> source, ArrayBufferWriter<byte> output)
    {
        switch (key)
        {
            case 'm':
            {
                var v = Numbers(operands, 2);
                if (v is not null) MoveTo(v[0], v[1]);
                break;
            }
            case 'l':
            {
                var v = Numbers(operands, 2);
                if (v is not null) LineTo(v[0], v[1]);
                break;
            }
            case 'c':
            {
                var v = Numbers(operands, 6);
                // Control points are transformed with the CTM in force now, so a later cm does not
                // move segments already added.
                if (v is not null) CurveTo(_state.Ctm.Transform(v[0], v[1]), _state.Ctm.Transform(v[2], v[3]), _state.Ctm.Transform(v[4], v[5]));
                break;
            }
            case 'v':
            {
                var v = Numbers(operands, 4);
                // v uses the current point as its first control point, and y uses the end point as
                // its second.
                if (v is not null) CurveTo((_pathX, _pathY), _state.Ctm.Transform(v[0], v[1]), _state.Ctm.Transform(v[2], v[3]));
                break;
            }
            case 'y':
            {
                var v = Numbers(operands, 4);
                if (v is not null)
                {
                    var end = _state.Ctm.Transform(v[2], v[3]);
                    CurveTo(_state.Ctm.Transform(v[0], v[1]), end, end);
                }
                break;
            }
            case 'h':
                ClosePath();
                break;
            // re is recorded as a closed subpath: move, three lines, close.
            case 'r' | 'e' << 8:
            {
                var v = Numbers(operands, 4);
                if (v is not null)
                {
                    MoveTo(v[0], v[1]);
                    LineTo(v[0] + v[2], v[1]);
                    LineTo(v[0] + v[2], v[1] + v[3]);
                    LineTo(v[0], v[1] + v[3]);
                    ClosePath();
                }
                break;
            }
            // W and W* only mark the clip as pending; their bytes are not recorded, and FinishPath
            // writes the clip operator again.
            case 'W':
                _clipRule = 1;
                _pathOpen = true;
                return true;
            case 'W' | '*' << 8:
                _clipRule = 2;
                _pathOpen = true;
                return true;
            case 'B':
            case 'F':
            case 'S':
            case 'b':
            case 'f':
            case 'n':
            case 's':
            case 'B' | '*' << 8:
            case 'b' | '*' << 8:
            case 'f' | '*' << 8:
                FinishPath(key, source, output);
                return true;
            default:
                return false;
        }
        // Any construction operator opens the path, even one whose operands were not numbers and
        // added no segment.
        _pathOpen = true;
        _pathSource.Write(source);
        _pathSource.Write("\n"u8);
        return true;
    }

    private void MoveTo(double x, double y)
    {
        (_pathX, _pathY) = _state.Ctm.Transform(x, y);
        (_startX, _startY) = (_pathX, _pathY);
        AddSegment(new PathSegment(SegmentKind.Move, 0, 0, 0, 0, _pathX, _pathY));
    }

    private void LineTo(double x, double y)
    {
        (_pathX, _pathY) = _state.Ctm.Transform(x, y);
        AddSegment(new PathSegment(SegmentKind.Line, 0, 0, 0, 0, _pathX, _pathY));
    }

    private void CurveTo((double X, double Y) first, (double X, double Y) second, (double X, double Y) end)
    {
        (_pathX, _pathY) = end;
        AddSegment(new PathSegment(SegmentKind.Curve, first.X, first.Y, second.X, second.Y, end.X, end.Y));
    }

    private void ClosePath()
    {
        (_pathX, _pathY) = (_startX, _startY);
        AddSegment(new PathSegment(SegmentKind.Close, 0, 0, 0, 0, _startX, _startY));
    }

    /// <summary>
    /// Past MaxPathSegments the path stops growing and is marked as overflowing; FinishPath and
    /// FlushPath then remove it, since it can no longer be cut.
    /// </summary>
    private void AddSegment(PathSegment segment)
    {
        if (_segments.Count >= MaxPathSegments)
        {
            _pathOverflow = true;
            return;
        }
        _segments.Add(segment);
    }

    /// <summary>Writes a path that was left without a painting operator, or drops it if it reaches into an area.</summary>
    private void FlushPath(ArrayBufferWriter<byte>? output)
    {
        // A path ended by something other than a painting operator paints nothing. It is dropped
        // only if it reaches an area or overflowed, otherwise its source is written back.
        if (!_pathOpen) return;
        if (output is not null && (_pathOverflow || PathBounds() is { } bounds && OverlapsArea(bounds)))
        {
            _changes++;
            _stats.PathsRemoved++;
        }
        else
        {
            output?.Write(_pathSource.WrittenSpan);
        }
        ResetPath();
    }

    private void ResetPath()
    {
        _segments.Clear();
        _pathSource.Clear();
        _pathOpen = false;
        _pathOverflow = false;
        _clipRule = 0;
    }

    private PdfRectangle? PathBounds() => Extent(_segments, 0, _segments.Count);

    /// <summary>
    /// The box of a segment range, including curve control points, so it always holds the curve.
    /// Null when the range is empty.
    /// </summary>
    private static PdfRectangle? Extent(List<PathSegment> segments, int first, int end)
    {
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        for (var i = first; i < end; i++)
        {
            var segment = segments[i];
            Include(segment.X, segment.Y);
            if (segment.Kind == SegmentKind.Curve)
            {
                Include(segment.X1, segment.Y1);
                Include(segment.X2, segment.Y2);
            }
        }
        return left > right ? null : new PdfRectangle(left, bottom, right, top);

        void Include(double x, double y)
        {
            left = Math.Min(left, x);
            right = Math.Max(right, x);
            bottom = Math.Min(bottom, y);
            top = Math.Max(top, y);
        }
    }

    /// <summary>
    /// Paints the path under construction. A path that reaches into an area is drawn
    /// again as pieces outside the areas, under a clip that excludes them; a clip that
    /// reaches into an area is rebuilt from the parts outside them.
    /// </summary>
    private void FinishPath(int key, ReadOnlySpan<byte> paint, ArrayBufferWriter<byte> output)
    {
        // The painting operator decides fill, stroke and fill rule. b, s and b* also close the
        // last subpath before painting.
        var stroke = key == 'B' || key == 'S' || key == 'b' || key == 's' || key == ('B' | '*' << 8) || key == ('b' | '*' << 8);
        var fill = key == 'B' || key == 'F' || key == 'b' || key == 'f' || key == ('B' | '*' << 8) || key == ('b' | '*' << 8) || key == ('f' | '*' << 8);
        var evenOdd = key == ('B' | '*' << 8) || key == ('b' | '*' << 8) || key == ('f' | '*' << 8);
        var closesLast = key == 'b' || key == 's' || key == ('b' | '*' << 8);
        var clipRule = _clipRule;
        var bounds = PathBounds();
        var clip = _state.ClipBounds;
        // Clips are tracked as bounding boxes only: a new clip narrows the current clip bounds to
        // the path's box.
        var newClip = clipRule != 0 && bounds is { } pathBox ? Intersect(clip, pathBox) : clip;
        // A stroke reaches past the path by the line width, so its box is grown by StrokeReach.
        var reach = bounds is { } inkBox && stroke ? Grow(inkBox, StrokeReach()) : bounds;
        // The visible part of the drawing is its reach inside the current clip bounds.
        PdfRectangle? visible = reach is { } reachBox ? Intersect(clip, reachBox) : null;
        var paints = key != 'n';
        bool drawReaches;
        // A painted path reaches an area when its visible box overlaps one. When the clip hides it
        // entirely, its whole box is tested instead. An overflowing path always counts as
        // reaching.
        if (_pathOverflow)
            drawReaches = true;
        else if (paints && visible is { } seenBox)
            drawReaches = !IsEmpty(seenBox) ? OverlapsArea(seenBox) : bounds is { } wholeBox && OverlapsArea(wholeBox);
        else
            drawReaches = false;
        // A clip reaches when its path box overlaps an area, or when the path overflowed.
        var clipReaches = clipRule != 0 && (_pathOverflow || bounds is { } clipBox && OverlapsArea(clipBox));
        // A plain n over an area paints nothing and sets no clip, so it is simply dropped.
        var dropOnly = !paints && clipRule == 0 && bounds is { } endBox && OverlapsArea(endBox);

        // Nothing touches an area: the path, its clip and its painting operator are written as
        // they came.
        if (!drawReaches && !clipReaches && !dropOnly)
        {
            ShowPaint(output, fill, stroke);
            output.Write(_pathSource.WrittenSpan);
            if (clipRule != 0)
                output.Write(clipRule == 1 ? "W\n"u8 : "W*\n"u8);
            output.Write(paint);
            output.Write("\n"u8);
            _state.ClipBounds = newClip;
            ResetPath();
            return;
        }

        _changes++;
        _cutPoints = 0;
        // Pieces are computed in page space and must be written back in user space, so the CTM has
        // to be invertible.
        var invertible = _state.Ctm.TryInvert(out var inverse);
        if (dropOnly)
        {
            _stats.PathsRemoved++;
            ResetPath();
            return;
        }
        // When the path cannot be cut, it is removed. A clip it set is replaced by an empty clip,
        // so nothing later paints where the lost clip would have allowed.
        if (!invertible || _pathOverflow)
        {
            _stats.PathsRemoved++;
            if (clipRule != 0)
            {
                WriteEmptyClip(output);
                _state.ClipBounds = Empty;
            }
            ResetPath();
            return;
        }

        if (paints)
        {
            // Only the clip reaches an area here, so the paint is written unchanged without W, and
            // the clip is written separately below.
            if (!drawReaches)
            {
                ShowPaint(output, fill, stroke);
                output.Write(_pathSource.WrittenSpan);
                output.Write(paint);
                output.Write("\n"u8);
            }
            else if (visible is { } shown && (IsEmpty(shown) || InsideOneArea(shown)))
            {
                // A drawing whose visible part is empty, or lies inside a single area, has nothing
                // left to keep.
                _stats.PathsRemoved++;
            }
            else
            {
                // Only areas that overlap the visible part are cut. With no clip bounds known,
                // every area is cut.
                var areas = _rules.Areas.Where(a => visible is not { } v || Overlaps(a, v)).ToList();
                // Pattern paint goes to a scratch buffer and is written only when the cut also
                // succeeds.
                var patternPaint = PaintsPattern(fill, stroke) ? new ArrayBufferWriter<byte>() : null;
                var savedPaint = _paint;
                // PreparePatternPaint may mark paints as written, so _paint is restored when
                // either step fails.
                if ((patternPaint is null || PreparePatternPaint(patternPaint, visible ?? reach.Value, fill, stroke))
                    && WriteCutPaint(areas, reach.Value, inverse, fill, stroke, evenOdd, closesLast))
                {
                    if (patternPaint is not null)
                        output.Write(patternPaint.WrittenSpan);
                    output.Write(_pathOutput.WrittenSpan);
                    _stats.PathsClipped++;
                }
                else
                {
                    _paint = savedPaint;
                    _stats.PathsRemoved++;
                }
            }
        }

        if (clipRule != 0)
        {
            // The clip is written again as its own path with W n, so its effect does not depend on
            // the paint above.
            if (!clipReaches)
            {
                output.Write(_pathSource.WrittenSpan);
                output.Write(clipRule == 1 ? "W n\n"u8 : "W* n\n"u8);
                _state.ClipBounds = newClip;
            }
            else if (newClip is not { } keptClip || IsEmpty(keptClip) || InsideOneArea(keptClip))
            {
                // A clip that is empty or lies inside one area is replaced by an empty clip.
                WriteEmptyClip(output);
                _state.ClipBounds = Empty;
            }
            else
            {
                // The clip is rebuilt from the fill pieces outside the areas, keeping its fill
                // rule. This shares the cut-point budget with the paint cut above.
                _pathOutput.Clear();
                if (WriteFillPieces(_rules.Areas.Where(a => Overlaps(a, bounds!.Value)).ToList(), inverse) && _pathOutput.WrittenCount > 0)
                {
                    output.Write(_pathOutput.WrittenSpan);
                    output.Write(clipRule == 1 ? "W n\n"u8 : "W* n\n"u8);
                    _state.ClipBounds = newClip;
                }
                else
                {
                    WriteEmptyClip(output);
                    _state.ClipBounds = Empty;
                }
            }
            // A clip counts as clipped here only when the paint was not already counted.
            if (!paints || !drawReaches)
                _stats.PathsClipped++;
        }
        ResetPath();
    }

    /// <summary>A shading fills the whole clip: it is drawn again under a clip that excludes the areas.</summary>
    private void Shade(ReadOnlySpan<byte> source, ArrayBufferWriter<byte> output)
    {
        // A shading fills the whole clip, so its reach is the clip bounds, or null when no clip is
        // known.
        var visible = _state.ClipBounds;
        var areas = _rules.Areas.Where(a => visible is not { } v || Overlaps(a, v)).ToList();
        // Intersect gives an empty rectangle once the clip has shrunk to nothing, and the shading
        // then paints nothing.
        var clippedAway = visible is { } clip && IsEmpty(clip);
        // No area overlaps what the shading can paint, so it is copied as it is.
        if (areas.Count == 0 && !clippedAway)
        {
            Copy(output, source);
            return;
        }
        _changes++;
        if (clippedAway || visible is { } seen && InsideOneArea(seen))
        {
            _stats.PathsRemoved++;
            return;
        }
        if (!_state.Ctm.TryInvert(out var inverse))
        {
            _stats.PathsRemoved++;
            return;
        }
        // With no clip known, the clip-outs extend ShadingReach past all the areas. Areas is never
        // empty here, because that case returned above.
        var reach = visible ?? Grow(areas.Aggregate(Union), ShadingReach);
        _pathOutput.Clear();
        // q and Q keep the clip-outs from outliving the sh operator.
        _pathOutput.Write("q\n"u8);
        if (!WriteClipOuts(areas, reach, inverse))
        {
            _stats.PathsRemoved++;
            return;
        }
        _pathOutput.Write(source);
        _pathOutput.Write("\nQ\n"u8);
        output.Write(_pathOutput.WrittenSpan);
        _stats.PathsClipped++;
    }

    private bool WriteCutPaint(List<PdfRectangle> areas, PdfRectangle reach, PdfMatrix inverse, bool fill, bool stroke, bool evenOdd, bool closesLast)
    {
        _pathOutput.Clear();
        _pathOutput.Write("q\n"u8);
        // The clip-outs come first. The pieces remove the geometry inside the areas, and the clip
        // stops line width, joins and caps from reaching back into them.
        if (!WriteClipOuts(areas, reach, inverse))
            return false;
        // A fill or stroke operator is written only when some piece was written, so an empty cut
        // leaves no stray paint.
        if (fill)
        {
            var before = _pathOutput.WrittenCount;
            if (!WriteFillPieces(areas, inverse))
                return false;
            if (_pathOutput.WrittenCount > before)
                _pathOutput.Write(evenOdd ? "f*\n"u8 : "f\n"u8);
        }
        // On any failure, false is returned with _pathOutput partly written; callers discard it.
        if (stroke)
        {
            var before = _pathOutput.WrittenCount;
            if (!WriteStrokePieces(areas, inverse, closesLast))
                return false;
            if (_pathOutput.WrittenCount > before)
                _pathOutput.Write("S\n"u8);
        }
        _pathOutput.Write("Q\n"u8);
        return true;
    }

    /// <summary>Writes a clip for each area that keeps everything around it but the area itself.</summary>
    private bool WriteClipOuts(List<PdfRectangle> areas, PdfRectangle reach, PdfMatrix inverse)
    {
        // Each area costs one area test, charged before anything is written.
        if (!Test(areas.Count))
            return false;
        foreach (var area in areas)
        {
            // The outer rectangle covers the reach and the area plus ClipMargin. With the area as
            // a second rectangle, W* n keeps the ring between them. Example: reach 0..100 and area
            // 40..60 on x give an outer -10..110 with a hole at 40..60.
            var outer = Grow(Union(reach, area), ClipMargin);
            if (!WriteQuad(outer, inverse) || !WriteQuad(area, inverse))
                return false;
            // Successive clips intersect, so after the loop every area is excluded at once.
            _pathOutput.Write("W* n\n"u8);
        }
        return true;
    }

    private bool WriteQuad(PdfRectangle r, PdfMatrix inverse) =>
        WritePoint(r.Left, r.Bottom, inverse, "m"u8) &&
        WritePoint(r.Right, r.Bottom, inverse, "l"u8) &&
        WritePoint(r.Right, r.Top, inverse, "l"u8) &&
        WritePoint(r.Left, r.Top, inverse, "l"u8) &&
        WriteOperator("h"u8);

    private bool WriteOperator(ReadOnlySpan<byte> op)
    {
        ContentSyntax.WriteOperator(_pathOutput, op);
        return true;
    }

    private bool WritePoint(double x, double y, PdfMatrix inverse, ReadOnlySpan<byte> op)
    {
        // Page-space points are mapped back to user space because the CTM still applies to what is
        // written.
        var (ux, uy) = inverse.Transform(x, y);
        if (!Writable(ux) || !Writable(uy))
            return false;
        ContentSyntax.WriteNumber(_pathOutput, ux);
        ContentSyntax.WriteNumber(_pathOutput, uy);
        ContentSyntax.WriteOperator(_pathOutput, op);
        return true;
    }

    private bool WriteCurve(PathSegment s, PdfMatrix inverse)
    {
        var (x1, y1) = inverse.Transform(s.X1, s.Y1);
        var (x2, y2) = inverse.Transform(s.X2, s.Y2);
        var (x3, y3) = inverse.Transform(s.X, s.Y);
        if (!Writable(x1) || !Writable(y1) || !Writable(x2) || !Writable(y2) || !Writable(x3) || !Writable(y3))
            return false;
        ContentSyntax.WriteNumber(_pathOutput, x1);
        ContentSyntax.WriteNumber(_pathOutput, y1);
        ContentSyntax.WriteNumber(_pathOutput, x2);
        ContentSyntax.WriteNumber(_pathOutput, y2);
        ContentSyntax.WriteNumber(_pathOutput, x3);
        ContentSyntax.WriteNumber(_pathOutput, y3);
        ContentSyntax.WriteOperator(_pathOutput, "c"u8);
        return true;
    }

    /// <summary>
    /// Numbers must be finite and no larger than 1e12 in magnitude to be written.
    /// </summary>
    private static bool Writable(double value) => double.IsFinite(value) && Math.Abs(value) <= 1e12;

    /// <summary>Writes the subpaths with the areas cut out of them, as polygons.</summary>
    private bool WriteFillPieces(List<PdfRectangle> areas, PdfMatrix inverse)
    {
        // Each subpath is handled alone: untouched ones keep their curves, and touched ones are
        // flattened and cut.
        foreach (var (first, end, _) in Subpaths())
        {
            if (Extent(_segments, first, end) is not { } extent)
                continue;
            // A failed Test has already halted the walk. The _halt check below then turns this
            // branch into a failure instead of writing the subpath whole.
            if (!Test(areas.Count) || !areas.Exists(a => Overlaps(a, extent)))
            {
                if (_halt is null && WriteSubpath(first, end, inverse, false))
                    continue;
                return false;
            }
            // Flattening closes the outline, so cutting works on a closed polygon.
            var outline = Flatten(first, end, true);
            if (outline is null)
                return false;
            var pieces = new List<List<(double X, double Y)>> { outline };
            foreach (var area in areas)
            {
                var next = new List<List<(double X, double Y)>>();
                foreach (var piece in pieces)
                {
                    if (!Test(piece.Count))
                        return false;
                    // Pieces that miss this area pass on to the next area unchanged.
                    if (!Overlaps(area, BoundsOf(piece)))
                    {
                        next.Add(piece);
                        continue;
                    }
                    // Cutting one piece by one area takes up to four clips of three half-planes
                    // each, charged here by its point count.
                    if (!Test(8L * piece.Count))
                        return false;
                    // Left of the area, right of it, below it and above it.
                    AddClipped(next, piece, (0, area.Left, true), null, null);
                    // The four pieces are the strip left of the area, the strip right of it, and
                    // the parts of the middle column below and above it. Example: a square 0..100
                    // cut by area 40..60 gives 0..40, 60..100, and 40..60 by 0..40 and by 60..100.
                    AddClipped(next, piece, (0, area.Right, false), null, null);
                    AddClipped(next, piece, (0, area.Left, false), (0, area.Right, true), (1, area.Bottom, true));
                    AddClipped(next, piece, (0, area.Left, false), (0, area.Right, true), (1, area.Top, false));
                }
                pieces = next;
                // The points of all pieces count against the per-path cut budget after each area.
                if (!Spend(pieces.Sum(p => p.Count)))
                    return false;
            }
            // Every piece is written as a closed polygon.
            foreach (var piece in pieces)
            {
                for (var i = 0; i < piece.Count; i++)
                    if (!WritePoint(piece[i].X, piece[i].Y, inverse, i == 0 ? "m"u8 : "l"u8))
                        return false;
                WriteOperator("h"u8);
            }
        }
        return true;
    }

    /// <summary>Writes the subpaths as line runs with the parts inside the areas left out.</summary>
    private bool WriteStrokePieces(List<PdfRectangle> areas, PdfMatrix inverse, bool closesLast)
    {
        var subpaths = Subpaths();
        for (var s = 0; s < subpaths.Count; s++)
        {
            var (first, end, closed) = subpaths[s];
            // A subpath is closed by its own h, or, for the last one, by the painting operator (b,
            // s, b*).
            closed |= closesLast && s == subpaths.Count - 1;
            if (Extent(_segments, first, end) is not { } extent)
                continue;
            // An untouched subpath is written whole, with an h added only when it is closed and
            // does not already end in one.
            if (!Test(areas.Count) || !areas.Exists(a => Overlaps(a, extent)))
            {
                if (_halt is null && WriteSubpath(first, end, inverse, closed && _segments[end - 1].Kind != SegmentKind.Close))
                    continue;
                return false;
            }
            var points = Flatten(first, end, closed);
            if (points is null)
                return false;
            if (points.Count < 2)
                continue;
            // Each flattened segment is tested against each area.
            if (!Test((long)(points.Count - 1) * areas.Count))
                return false;
            var cut = false;
            var runs = new List<List<(double X, double Y)>>();
            List<(double X, double Y)>? run = null;
            // Runs collect the kept parts of consecutive segments into polylines; a cut ends one
            // run and starts the next.
            for (var i = 0; i + 1 < points.Count; i++)
            {
                var from = points[i];
                var to = points[i + 1];
                // Kept parts are fractions of the segment. [(0,1)] means the whole segment is
                // kept.
                var kept = KeptIntervals(from, to, areas);
                // Any other result means the subpath was cut, so it can no longer be closed.
                if (kept.Count != 1 || kept[0].Start != 0 || kept[0].End != 1)
                    cut = true;
                foreach (var (start, stop) in kept)
                {
                    var p0 = Lerp(from, to, start);
                    var p1 = Lerp(from, to, stop);
                    // A new run starts when none is open, or when the kept part begins after the
                    // segment's start.
                    if (run is null || start > 0)
                    {
                        run = [p0];
                        runs.Add(run);
                    }
                    run.Add(p1);
                }
                // A run stays open only if this segment is kept up to its end.
                if (kept.Count == 0 || kept[^1].End < 1)
                    run = null;
            }
            // The points of all runs count against the per-path cut budget.
            if (!Spend(runs.Sum(r => r.Count)))
                return false;
            foreach (var piece in runs)
            {
                // An uncut closed run repeats its first point at the end (added by Flatten). That
                // point is dropped and h written instead, so the corner gets a line join.
                var count = !cut && closed && piece.Count > 2 ? piece.Count - 1 : piece.Count;
                for (var i = 0; i < count; i++)
                    if (!WritePoint(piece[i].X, piece[i].Y, inverse, i == 0 ? "m"u8 : "l"u8))
                        return false;
                if (!cut && closed)
                    WriteOperator("h"u8);
            }
        }
        return true;
    }

    private bool WriteSubpath(int first, int end, PdfMatrix inverse, bool close)
    {
        // A subpath that does not start with a move, because it follows a close, starts at the end
        // of the previous segment, which is where the close left the current point.
        var (x, y) = StartBefore(first);
        if (_segments[first].Kind != SegmentKind.Move && !WritePoint(x, y, inverse, "m"u8))
            return false;
        for (var i = first; i < end; i++)
        {
            var segment = _segments[i];
            var written = segment.Kind switch
            {
                SegmentKind.Move => WritePoint(segment.X, segment.Y, inverse, "m"u8),
                SegmentKind.Line => WritePoint(segment.X, segment.Y, inverse, "l"u8),
                SegmentKind.Curve => WriteCurve(segment, inverse),
                _ => WriteOperator("h"u8),
            };
            if (!written)
                return false;
        }
        // Adds the closing h that the painting operator would otherwise supply.
        if (close)
            WriteOperator("h"u8);
        return true;
    }

    private List<(int First, int End, bool Closed)> Subpaths()
    {
        var subpaths = new List<(int First, int End, bool Closed)>();
        var start = 0;
        for (var i = 0; i < _segments.Count; i++)
        {
            var kind = _segments[i].Kind;
            // A move after other segments starts a new subpath, and a close ends one. Example: m l
            // l h m l gives (0,4,closed) and (4,6,open).
            if (kind == SegmentKind.Move && i > start)
            {
                subpaths.Add((start, i, false));
                start = i;
            }
            else if (kind == SegmentKind.Close)
            {
                subpaths.Add((start, i + 1, true));
                start = i + 1;
            }
        }
        if (start < _segments.Count)
            subpaths.Add((start, _segments.Count, false));
        return subpaths;
    }

    private List<(double X, double Y)>? Flatten(int first, int end, bool closed)
    {
        var points = new List<(double X, double Y)>();
        // A subpath that starts after a close begins at the previous segment's end point.
        points.Add(_segments[first].Kind == SegmentKind.Move ? (_segments[first].X, _segments[first].Y) : StartBefore(first));
        for (var i = first; i < end; i++)
        {
            var segment = _segments[i];
            switch (segment.Kind)
            {
                case SegmentKind.Line:
                    points.Add((segment.X, segment.Y));
                    break;
                case SegmentKind.Curve:
                {
                    // Each curve starts at the last point added, so consecutive curves chain
                    // correctly.
                    var from = points[^1];
                    var length = Distance(from, (segment.X1, segment.Y1))
                                 + Distance((segment.X1, segment.Y1), (segment.X2, segment.Y2))
                                 + Distance((segment.X2, segment.Y2), (segment.X, segment.Y));
                    // Steps grow with the length of the control polygon, one per 1.5 units, from 2
                    // to 128. Example: length 30 gives 20 steps, length 1 gives 2, length 600
                    // gives 128. Close segments add no point here.
                    var steps = (int)Math.Clamp(Math.Ceiling(length / 1.5), 2, 128);
                    for (var k = 1; k <= steps; k++)
                    {
                        var t = (double)k / steps;
                        var u = 1 - t;
                        points.Add((
                            u * u * u * from.X + 3 * u * u * t * segment.X1 + 3 * u * t * t * segment.X2 + t * t * t * segment.X,
                            u * u * u * from.Y + 3 * u * u * t * segment.Y1 + 3 * u * t * t * segment.Y2 + t * t * t * segment.Y));
                    }
                    break;
                }
            }
            // Spend(0) fails as soon as earlier spending has gone past the budget.
            if (!Spend(0) || points.Count > MaxCutPoints)
                return null;
        }
        // A closed outline ends on its first point again, and that last edge is then part of every
        // cut.
        if (closed && points.Count > 1 && points[^1] != points[0])
            points.Add(points[0]);
        return Spend(points.Count) ? points : null;
    }

    /// <summary>
    /// The end point of the previous segment, or the origin when there is none.
    /// </summary>
    private (double X, double Y) StartBefore(int index) =>
        index <= 0 ? (0, 0) : (_segments[index - 1].X, _segments[index - 1].Y);

    /// <summary>
    /// Charges points to the budget of the path being cut; false means the path must be given up.
    /// </summary>
    private bool Spend(int points)
    {
        _cutPoints += points;
        return _cutPoints <= MaxCutPoints;
    }

    /// <summary>
    /// Area tests run for the whole page. Going past the limit halts the walk, so the page is left
    /// unchanged.
    /// </summary>
    private bool Test(long tests)
    {
        _areaTests += tests;
        if (_areaTests <= _maxAreaTests)
            return true;
        Halt($"path redaction needs more than {MaxAreaTestsPerPage} area tests, counting each path segment, cut point and bounding box against each area it is tested with");
        return false;
    }

    /// <summary>The parts of the segment from a to b, as fractions of it, that lie outside every area.</summary>
    private static List<(double Start, double End)> KeptIntervals((double X, double Y) a, (double X, double Y) b, List<PdfRectangle> areas)
    {
        // Each area removes at most one interval of the segment, found with Liang–Barsky clipping.
        // The kept parts are what no interval covers.
        var removed = new List<(double Start, double End)>();
        foreach (var area in areas)
        {
            // A zero-length segment is removed entirely when it lies strictly inside an area, and
            // kept otherwise.
            if (a == b)
            {
                if (a.X > area.Left && a.X < area.Right && a.Y > area.Bottom && a.Y < area.Top)
                    return [];
                continue;
            }
            // t0 and t1 narrow to the part of the segment inside the area. Example: from (0,50) to
            // (100,50) across area 40..60 by 40..60 gives t0 = 0.4 and t1 = 0.6.
            double t0 = 0, t1 = 1;
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            // An interval counts only when t1 > t0, so a segment that just touches an area at one
            // point is kept whole.
            if (Narrow(-dx, a.X - area.Left, ref t0, ref t1) && Narrow(dx, area.Right - a.X, ref t0, ref t1) &&
                Narrow(-dy, a.Y - area.Bottom, ref t0, ref t1) && Narrow(dy, area.Top - a.Y, ref t0, ref t1) && t1 > t0)
                removed.Add((t0, t1));
        }
        // With no interval removed, the whole segment is kept.
        if (removed.Count == 0)
            return [(0, 1)];
        // Sorted intervals are merged as they are walked: the gaps between them, and the part
        // after the last, are kept. Example: removed (0.4,0.6) keeps (0,0.4) and (0.6,1).
        removed.Sort((x, y) => x.Start.CompareTo(y.Start));
        var kept = new List<(double Start, double End)>();
        var reached = 0.0;
        foreach (var (start, end) in removed)
        {
            if (start > reached)
                kept.Add((reached, start));
            reached = Math.Max(reached, end);
        }
        if (reached < 1)
            kept.Add((reached, 1));
        return kept;

        // p is the signed direction toward one edge, and q is the room left before that edge. A
        // negative p enters and raises t0, a positive p leaves and lowers t1, and a zero p
        // (parallel) passes only when q ≥ 0.
        static bool Narrow(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0)
                return q >= 0;
            var r = q / p;
            if (p < 0)
            {
                if (r > t1) return false;
                t0 = Math.Max(t0, r);
            }
            else
            {
                if (r < t0) return false;
                t1 = Math.Min(t1, r);
            }
            return true;
        }
    }

    private static void AddClipped(List<List<(double X, double Y)>> pieces, List<(double X, double Y)> polygon,
        (int Axis, double Value, bool KeepBelow) first, (int Axis, double Value, bool KeepBelow)? second, (int Axis, double Value, bool KeepBelow)? third)
    {
        // Each half-plane is applied in turn. A piece that has fallen below three points is not
        // clipped further and is dropped.
        var piece = ClipHalfPlane(polygon, first);
        if (second is { } secondPlane && piece.Count >= 3)
            piece = ClipHalfPlane(piece, secondPlane);
        if (third is { } thirdPlane && piece.Count >= 3)
            piece = ClipHalfPlane(piece, thirdPlane);
        if (piece.Count >= 3)
            pieces.Add(piece);
    }

    /// <summary>
    /// Sutherland–Hodgman clipping against one axis-aligned line. Points on the line count as
    /// inside for either side, so neighbouring pieces share their edge.
    /// </summary>
    private static List<(double X, double Y)> ClipHalfPlane(List<(double X, double Y)> polygon, (int Axis, double Value, bool KeepBelow) plane)
    {
        var result = new List<(double X, double Y)>(polygon.Count + 4);
        if (polygon.Count == 0)
            return result;
        // The walk starts from the last point, so the closing edge is clipped too.
        var previous = polygon[^1];
        var previousInside = Inside(previous);
        foreach (var point in polygon)
        {
            var inside = Inside(point);
            // An edge that crosses the line adds the crossing point. The ends differ in
            // inside-ness, so their coordinates differ and the division in Crossing is never by
            // zero.
            if (inside != previousInside)
                result.Add(Crossing(previous, point));
            if (inside)
                result.Add(point);
            previous = point;
            previousInside = inside;
        }
        return result;

        bool Inside((double X, double Y) p)
        {
            var coordinate = plane.Axis == 0 ? p.X : p.Y;
            return plane.KeepBelow ? coordinate <= plane.Value : coordinate >= plane.Value;
        }

        (double X, double Y) Crossing((double X, double Y) from, (double X, double Y) to)
        {
            var c0 = plane.Axis == 0 ? from.X : from.Y;
            var c1 = plane.Axis == 0 ? to.X : to.Y;
            // The fraction of the edge where it meets the line. Example: from x = 0 to x = 10
            // against x = 4 gives 0.4.
            var t = (plane.Value - c0) / (c1 - c0);
            return plane.Axis != 0
                ? (from.X + (to.X - from.X) * t, plane.Value)
                : (plane.Value, from.Y + (to.Y - from.Y) * t);
        }
    }

    /// <summary>
    /// Empty input gives an inverted box, which overlaps nothing.
    /// </summary>
    private static PdfRectangle BoundsOf(List<(double X, double Y)> points)
    {
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        foreach (var (x, y) in points)
        {
            left = Math.Min(left, x);
            right = Math.Max(right, x);
            bottom = Math.Min(bottom, y);
            top = Math.Max(top, y);
        }
        return new PdfRectangle(left, bottom, right, top);
    }

    /// <summary>
    /// Fractions at or outside 0 and 1 return the end points exactly, so kept runs join without
    /// rounding gaps.
    /// </summary>
    private static (double X, double Y) Lerp((double X, double Y) a, (double X, double Y) b, double t)
    {
        if (t <= 0) return a;
        if (t >= 1) return b;
        return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>How far, in page space, a stroke reaches beyond its path (generously, for joins and caps).</summary>
    private double StrokeReach()
    {
        var m = _state.Ctm;
        // The root of the sum of the squares of the CTM's linear part, a generous bound on how
        // much it scales a length in any direction.
        var scale = Math.Sqrt(m.A * m.A + m.B * m.B + m.C * m.C + m.D * m.D);
        // Five times the scaled line width plus 1 covers joins and caps. Example: width 2 under
        // the identity CTM gives 2 × 1.414 × 5 + 1 ≈ 15.1. A zero width still reaches 1.
        var reach = Math.Abs(_state.LineWidth) * scale * 5 + 1;
        // An unbounded result is capped at 1e12, the largest value Writable accepts.
        return double.IsFinite(reach) ? reach : 1e12;
    }

    /// <summary>
    /// Strict inequalities: rectangles that only share an edge do not overlap.
    /// </summary>
    private static bool Overlaps(PdfRectangle area, PdfRectangle r) =>
        r.Left < area.Right && r.Right > area.Left && r.Bottom < area.Top && r.Top > area.Bottom;

    /// <summary>
    /// Each call charges one area test per area.
    /// </summary>
    private bool OverlapsArea(PdfRectangle bounds) =>
        Test(_rules.Areas.Count) && _rules.Areas.Exists(a => Overlaps(a, bounds));

    private bool InsideOneArea(PdfRectangle bounds) =>
        Test(_rules.Areas.Count) && _rules.Areas.Exists(a => Contains(a, bounds));

    /// <summary>
    /// Inclusive: a box on the area's edge still counts as inside it.
    /// </summary>
    private static bool Contains(PdfRectangle area, PdfRectangle r) =>
        r.Left >= area.Left && r.Right <= area.Right && r.Bottom >= area.Bottom && r.Top <= area.Top;

    /// <summary>
    /// Zero width or height counts as empty, and so does Empty.
    /// </summary>
    private static bool IsEmpty(PdfRectangle r) => r.Width <= 0 || r.Height <= 0;

    private static PdfRectangle Grow(PdfRectangle r, double by) =>
        new(r.Left - by, r.Bottom - by, r.Right + by, r.Top + by);

    private static PdfRectangle Union(PdfRectangle a, PdfRectangle b) =>
        new(Math.Min(a.Left, b.Left), Math.Min(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right), Math.Max(a.Top, b.Top));

    /// <summary>
    /// A null clip means no clip is known, so the rectangle itself is returned. Disjoint rectangles
    /// give Empty instead of null, so a known but vanished clip stays distinct from none.
    /// </summary>
    private static PdfRectangle Intersect(PdfRectangle? clip, PdfRectangle r)
    {
        if (clip is not { } c)
            return r;
        var left = Math.Max(c.Left, r.Left);
        var bottom = Math.Max(c.Bottom, r.Bottom);
        var right = Math.Min(c.Right, r.Right);
        var top = Math.Min(c.Top, r.Top);
        return left > right || bottom > top ? Empty : new PdfRectangle(left, bottom, right, top);
    }

    /// <summary>
    /// A zero-size rectangle used as the clip lets nothing paint until the enclosing Q.
    /// </summary>
    private static void WriteEmptyClip(ArrayBufferWriter<byte> output) => output.Write("0 0 0 0 re W n\n"u8);

    // --- Paint ---------------------------------------------------------------

    /// <summary>
    /// Colour operators. A tiling pattern set while paths are redacted is not written at
    /// once: it is written before the next drawing that uses it, possibly as a rewritten copy.
    /// </summary>
    private bool SetColor(int key, List<PdfObject> operands, ReadOnlySpan<byte> source, ResourceScope resources, ArrayBufferWriter<byte>? output)
    {
        // CS, SC, SCN, G, RG and K set the stroke colour; their lower-case forms set the fill.
        var stroke = key == ('C' | 'S' << 8) || key == ('S' | 'C' << 8) || key == StrokePatternColor || key == 'G' || key == ('R' | 'G' << 8) || key == 'K';
        var fill = key == ('c' | 's' << 8) || key == ('s' | 'c' << 8) || key == FillPatternColor || key == 'g' || key == ('r' | 'g' << 8) || key == 'k';
        if (!stroke && !fill)
            return false;
        PatternPaint? pattern = null;
        // Only scn or SCN naming a tiling pattern (PatternType 1, also assumed when missing) is
        // deferred, and only while paths are cut; any other colour operator is copied now.
        if (PathsActive(output) && (key == FillPatternColor || key == StrokePatternColor)
            && operands.Count > 0 && operands[^1] is PdfName name
            && PdfValue.Dictionary(resources.Lookup?.Get(PatternKey))?.Get(name) is { } value
            && value.Resolve() is PdfStream tile
            && PdfValue.Number(tile.Dictionary.Get(PatternTypeKey), 1) == 1)
        {
            // Numeric operands before the name are the colour components of an uncoloured pattern,
            // written again with it.
            var components = operands.Take(operands.Count - 1).Where(o => o is PdfInteger or PdfReal).ToArray();
            // The base CTM is remembered because a pattern is placed relative to the stream where
            // the colour was set, not where the drawing is.
            pattern = new PatternPaint(name, tile, value, components, _baseCtm, resources);
            resources.PatternsDeferred.Add(name);
        }
        else
        {
            // A colour set now replaces any deferred pattern on that side, which is why the paint
            // below is cleared even though the operator was copied.
            Copy(output, source);
        }
        if (stroke)
            _paint = _paint with { Stroke = pattern, StrokeShown = null };
        else
            _paint = _paint with { Fill = pattern, FillShown = null };
        return true;
    }

    /// <summary>Writes the deferred pattern paints that the next drawing uses, if not written yet.</summary>
    private void ShowPaint(ArrayBufferWriter<byte>? output, bool fill = true, bool stroke = true)
    {
        // Nothing is written on the first pass.
        if (output is null)
            return;
        // A paint is written once after it is set; the Shown fields record that by reference.
        if (fill && _paint.Fill is { } fillPaint && !ReferenceEquals(_paint.FillShown, fillPaint))
        {
            WritePaint(output, fillPaint, fillPaint.Name, ShownValue(fillPaint), true);
            _paint = _paint with { FillShown = fillPaint };
        }
        if (stroke && _paint.Stroke is { } strokePaint && !ReferenceEquals(_paint.StrokeShown, strokePaint))
        {
            WritePaint(output, strokePaint, strokePaint.Name, ShownValue(strokePaint), false);
            _paint = _paint with { StrokeShown = strokePaint };
        }
    }

    /// <summary>
    /// The pattern to write: the original one, or inside a form a copy whose matrix still
    /// places it as it was placed where the colour was set.
    /// </summary>
    private PdfObject ShownValue(PatternPaint paint)
    {
        // Inside the same stream the original pattern is placed correctly. A base CTM that cannot
        // be inverted also keeps the original.
        if (paint.Base == _baseCtm || !_baseCtm.TryInvert(out var inverse))
            return paint.Value;
        // The copy's matrix is pattern matrix × base CTM where set × inverse of the base here, so
        // its tiles land where they would have in the original stream.
        var matrix = (PdfValue.Matrix(paint.Pattern.Dictionary.Get(MatrixKey)) ?? PdfMatrix.Identity) * paint.Base * inverse;
        // Copies are cached per pattern by their exact matrix; the areas list is empty because
        // nothing is cut.
        var key = Describe(matrix, []);
        if (!_patternCopies.TryGetValue(paint.Pattern, out var copies))
        {
            copies = [];
            _patternCopies[paint.Pattern] = copies;
        }
        var index = copies.FindIndex(c => c.Key == key);
        if (index >= 0)
            return copies[index].Copy ?? paint.Value;
        PdfReference? copy = null;
        // Past MaxPatternCopies, or when the pattern cannot be read, the original value is used.
        // The null copy is cached, so the copy is not attempted again.
        if (++_patternCopyCount <= MaxPatternCopies)
        {
            try
            {
                var data = paint.Pattern.ReadDecoded();
                var dictionary = new PdfDictionary();
                foreach (var (name, value) in paint.Pattern.Dictionary)
                    if (!name.Equals(PdfName.Filter) && !name.Equals(PdfName.DecodeParms) && !name.Equals(PdfName.Length) && !name.Equals(PdfName.Of("DL")))
                        dictionary[name] = value;
                dictionary[MatrixKey] = new PdfArray(new PdfObject[]
                {
                    new PdfReal(matrix.A), new PdfReal(matrix.B), new PdfReal(matrix.C),
                    new PdfReal(matrix.D), new PdfReal(matrix.E), new PdfReal(matrix.F),
                });
                copy = _document.File.Objects.Add(_document.ResourceWriter.CreateStream(dictionary, data));
            }
            catch (Exception ex) when (PdfValue.IsRecoverable(ex) || ex is PdfParseException)
            {
                copy = null;
            }
        }
        copies.Add((key, copy, false));
        return copy ?? paint.Value;
    }

    private void WritePaint(ArrayBufferWriter<byte> output, PatternPaint paint, PdfName name, PdfObject value, bool fill)
    {
        // WritePaint is only called during a walk, when Run has set _scope.
        var scope = _scope!;
        // A pattern set in another scope, or a copy, is not known by that name here, so it is
        // registered under a new name. The original name used in its own scope is recorded as
        // shown, so Prune keeps it.
        if (!ReferenceEquals(paint.Scope, scope) || !ReferenceEquals(value, paint.Value))
            name = RegisterPattern(scope, value);
        else
            scope.PatternsShown.Add(name);
        foreach (var component in paint.Components)
        {
            PdfObjectWriter.Write(output, component);
            output.Write(" "u8);
        }
        ContentSyntax.WriteName(output, Encoding.ASCII.GetBytes(name.ToString()));
        output.Write(fill ? "scn\n"u8 : "SCN\n"u8);
    }

    private PdfName RegisterPattern(ResourceScope scope, PdfObject value)
    {
        // Each value gets one name per scope, reused for every later use.
        if (scope.RegisteredPatterns.TryGetValue(value, out var registered))
            return registered;
        var patterns = OwnedCategory(scope, PatternKey);
        PdfName name;
        do name = PdfName.Of("Rdx" + (++_nameCounter).ToString(CultureInfo.InvariantCulture));
        while (patterns.ContainsKey(name));
        patterns[name] = value;
        scope.RegisteredPatterns[value] = name;
        return name;
    }

    private bool PreparePatternPaint(ArrayBufferWriter<byte> output, PdfRectangle visible, bool fill, bool stroke) =>
        PreparePatternPaint(output, visible, fill, stroke, out _);

    /// <summary>
    /// Writes the pattern paints of a drawing that reaches into an area, with the areas
    /// cut out of their cells; false if a pattern cannot be rewritten.
    /// </summary>
    private bool PreparePatternPaint(ArrayBufferWriter<byte> output, PdfRectangle visible, bool fill, bool stroke, out bool rewritten)
    {
        // Both paints are planned before any is written, so a pattern that must be dropped leaves
        // nothing half written.
        rewritten = false;
        var planned = new List<(PatternPaint Paint, PdfReference? Copy, bool Fill)>(2);
        foreach (var (paint, isFill) in new[] { (fill ? _paint.Fill : null, true), (stroke ? _paint.Stroke : null, false) })
        {
            if (paint is null)
                continue;
            switch (RewritePattern(paint, visible, out var copy))
            {
                case PatternUse.Drop:
                    return false;
                case PatternUse.Copy:
                    planned.Add((paint, copy, isFill));
                    break;
                default:
                    planned.Add((paint, null, isFill));
                    break;
            }
        }
        foreach (var (paint, copy, isFill) in planned)
        {
            if (copy is null)
            {
                // A pattern that needs no change is written through ShowPaint, once as usual.
                ShowPaint(output, isFill, !isFill);
            }
            else
            {
                WritePaint(output, paint, paint.Name, copy, isFill);
                rewritten = true;
                // The copy fits only this drawing, so the side is marked unwritten, and the next
                // drawing writes its own paint.
                _paint = isFill ? _paint with { FillShown = null } : _paint with { StrokeShown = null };
            }
        }
        return true;
    }

    /// <summary>Writes the paint of a drawing that reaches <paramref name="reach"/>; false if its pattern cannot be made safe.</summary>
    private bool PaintOver(PdfRectangle reach, bool fill, bool stroke, ArrayBufferWriter<byte>? output)
    {
        // The first pass writes nothing and never fails here.
        if (output is null)
            return true;
        // Without path cutting, without a pattern on the used sides, or away from the areas, the
        // paint is written as usual.
        if (!PathsActive(output) || !PaintsPattern(fill, stroke) || !OverlapsArea(reach))
        {
            ShowPaint(output, fill, stroke);
            return true;
        }
        // The part of the drawing inside the clip is what the cut must cover. When the clip bounds
        // miss it, the whole reach is used.
        var visible = Intersect(_state.ClipBounds, reach);
        if (IsEmpty(visible))
            visible = reach;
        // _paint is restored on failure, because planning may already have marked paints as
        // written.
        var saved = _paint;
        var paint = new ArrayBufferWriter<byte>();
        if (!PreparePatternPaint(paint, visible, fill, stroke, out var rewritten))
        {
            _paint = saved;
            return false;
        }
        output.Write(paint.WrittenSpan);
        if (rewritten)
        {
            _stats.PathsClipped++;
            _changes++;
        }
        return true;
    }

    private bool PaintsPattern(bool fill, bool stroke) =>
        fill && _paint.Fill is not null || stroke && _paint.Stroke is not null;

    /// <summary>
    /// Maps the visible part of each area into pattern cell space, tile by tile, and
    /// rewrites the cell with those areas removed.
    /// </summary>
    private PatternUse RewritePattern(PatternPaint paint, PdfRectangle visible, out PdfReference? copy)
    {
        // Drop means the pattern cannot be cut, Original that no area reaches a tile, Copy that
        // copy holds the rewritten cell.
        copy = null;
        var dictionary = paint.Pattern.Dictionary;
        var box = PdfValue.Rectangle(dictionary.Get(BBoxKey));
        // Steps are taken as absolute values. A cell without a box, or with zero or unbounded
        // steps, cannot be mapped and is dropped.
        var xStep = Math.Abs(PdfValue.Number(dictionary.Get(XStepKey), 0));
        var yStep = Math.Abs(PdfValue.Number(dictionary.Get(YStepKey), 0));
        var matrix = PdfValue.Matrix(dictionary.Get(MatrixKey)) ?? PdfMatrix.Identity;
        // Cell space maps to the page through the pattern matrix and the base CTM recorded when
        // the colour was set; its inverse maps areas into cell space.
        var toPage = matrix * paint.Base;
        if (box is not { } cell || IsEmpty(cell) || xStep <= 1e-6 || yStep <= 1e-6 ||
            !double.IsFinite(xStep) || !double.IsFinite(yStep) || !toPage.TryInvert(out var toCell))
            return PatternUse.Drop;

        // Areas in cell space, one per tile piece, with the index of the page area each came from,
        // for crediting text.
        var cellAreas = new List<PdfRectangle>();
        var origins = new List<int>();
        for (var i = 0; i < _rules.Areas.Count; i++)
        {
            // Only the visible part of each area is mapped, so tiles the drawing never shows are
            // not cut.
            var seen = Intersect(visible, _rules.Areas[i]);
            if (IsEmpty(seen))
                continue;
            var inCell = Bounds(toCell, seen);
            // Tile k covers the cell shifted by k steps, so tiles from ceil((left − cell right) /
            // step) to floor((right − cell left) / step) can touch the area. Example: cell 0..10,
            // step 10, area 25..32 give tiles 2 and 3.
            var firstX = Math.Ceiling((inCell.Left - cell.Right) / xStep);
            var lastX = Math.Floor((inCell.Right - cell.Left) / xStep);
            var firstY = Math.Ceiling((inCell.Bottom - cell.Top) / yStep);
            var lastY = Math.Floor((inCell.Top - cell.Bottom) / yStep);
            var tiles = (lastX - firstX + 1) * (lastY - firstY + 1);
            // An area spanning too many tiles, or an infinite count, covers the whole cell
            // instead.
            if (!double.IsFinite(tiles) || tiles > MaxTiles)
            {
                cellAreas.Add(cell);
                origins.Add(i);
                continue;
            }
            for (var x = firstX; x <= lastX; x++)
                for (var y = firstY; y <= lastY; y++)
                {
                    // The area is shifted back by the tile's offset and cut to the cell. In the
                    // example above, tile 2 gives 5..10 and tile 3 gives 0..2.
                    var piece = Intersect(cell, new PdfRectangle(inCell.Left - x * xStep, inCell.Bottom - y * yStep, inCell.Right - x * xStep, inCell.Top - y * yStep));
                    if (!IsEmpty(piece))
                    {
                        cellAreas.Add(piece);
                        origins.Add(i);
                    }
                }
        }
        // The visible areas reach no tile, so the original pattern is used.
        if (cellAreas.Count == 0)
            return PatternUse.Original;
        // Too many pieces are merged into their union, credited to the first area.
        if (cellAreas.Count > MaxCellAreas)
        {
            cellAreas = [cellAreas.Aggregate(Union)];
            origins = [origins[0]];
        }
        // Drawn in another stream, the copy also needs a matrix that keeps its tiles where the
        // original stream placed them.
        var copyMatrix = matrix;
        if (paint.Base != _baseCtm)
        {
            if (!_baseCtm.TryInvert(out var inverse))
                return PatternUse.Drop;
            copyMatrix = matrix * paint.Base * inverse;
        }
        // Cached by matrix and cell areas, so a drawing that needs the same cut reuses the same
        // copy, including a failure.
        var key = Describe(copyMatrix, cellAreas);
        if (!_patternCopies.TryGetValue(paint.Pattern, out var copies))
        {
            copies = [];
            _patternCopies[paint.Pattern] = copies;
        }
        var index = copies.FindIndex(c => c.Key == key);
        if (index >= 0)
        {
            copy = copies[index].Copy;
            if (copies[index].Failed)
                return PatternUse.Drop;
            return copy is not null ? PatternUse.Copy : PatternUse.Original;
        }
        // A cell that could not be rewritten is cached as failed, so every drawing that needs it
        // drops.
        var failed = !TryRewriteCell(paint.Pattern, cellAreas, origins, copyMatrix, matrix, out copy);
        copies.Add((key, copy, failed));
        if (failed)
            return PatternUse.Drop;
        return copy is not null ? PatternUse.Copy : PatternUse.Original;
    }

    private static string Describe(PdfMatrix matrix, List<PdfRectangle> areas)
    {
        var text = new StringBuilder();
        // The matrix uses round-trip formatting, while the areas are rounded to three decimals, so
        // areas that agree to that precision share one cached copy.
        text.Append(CultureInfo.InvariantCulture, $"{matrix.A:R} {matrix.B:R} {matrix.C:R} {matrix.D:R} {matrix.E:R} {matrix.F:R}");
        foreach (var area in areas)
            text.Append(CultureInfo.InvariantCulture, $"|{area.Left:F3} {area.Bottom:F3} {area.Right:F3} {area.Top:F3}");
        return text.ToString();
    }

    /// <summary>
    /// Rewrites a pattern cell with a rewriter of its own, whose areas are the cell areas.
    /// The copy is null when the cell is kept unchanged under its own matrix.
    /// </summary>
    private bool TryRewriteCell(PdfStream pattern, List<PdfRectangle> cellAreas, List<int> origins, PdfMatrix copyMatrix, PdfMatrix matrix, out PdfReference? copy)
    {
        // Copy is null when the cell can be used unchanged.
        copy = null;
        // Beyond the depth limit or the copy limit, the cell counts as not rewritable.
        if (_patternDepth >= MaxPatternDepth || ++_patternCopyCount > MaxPatternCopies)
            return false;
        byte[] data;
        try { data = pattern.ReadDecoded(); }
        catch (Exception ex) when (PdfValue.IsRecoverable(ex) || ex is PdfParseException) { return false; }

        // The nested rewriter removes, clears and cuts like this one, but with the cell areas and
        // no replacement targets.
        var rules = new RewriteRules
        {
            RedactImages = _rules.RedactImages,
            RedactPaths = _rules.RedactPaths,
            RemoveInvisibleText = _rules.RemoveInvisibleText,
            HiddenGroups = _rules.HiddenGroups,
        };
        // The cell areas are numbered like cellAreas, so MergeStats can map their text back
        // through origins.
        rules.Areas.AddRange(cellAreas);
        var stats = new RewriteStats(cellAreas.Count);
        // It gets only what is left of this page's operator, byte and area-test budgets.
        var worker = new ContentRewriter(_document, rules, stats)
        {
            _patternDepth = _patternDepth + 1,
            _maxOperators = Math.Max(0, _maxOperators - _operatorCount),
            _maxContentBytes = Math.Max(0L, _maxContentBytes - _contentBytes),
            _maxAreaTests = Math.Max(0L, _maxAreaTests - _areaTests),
        };
        // A pattern uses only its own Resources; nothing is inherited from where it is painted.
        var resources = PdfValue.Dictionary(pattern.Dictionary.Get(PdfName.Resources));
        // The same two passes as RewritePage, over the cell's content.
        worker.Run(data, new ResourceScope(resources, null), null, 0);
        var operators = worker._operatorCount;
        var bytes = worker._contentBytes;
        var tests = worker._areaTests;
        // The write pass runs only when measuring finished within the budgets.
        if (worker._halt is null)
        {
            worker.Decide();
            worker.Reset();
            worker._write = true;
        }
        var scope = new ResourceScope(resources, null);
        var output = new ArrayBufferWriter<byte>(data.Length + 64);
        if (worker._halt is null)
        {
            worker.Run(data, scope, output, 0);
            operators += worker._operatorCount;
            bytes += worker._contentBytes;
            tests += worker._areaTests;
        }
        // Whatever the nested walk spent is charged to this page.
        _operatorCount += operators;
        _contentBytes += bytes;
        _areaTests += tests;
        // An overrun inside the cell halts the whole page.
        if (worker._halt is { } reason)
        {
            Halt(reason);
            return false;
        }
        // Nothing was cut and the cell stays in place, so the original pattern is used.
        if (worker._changes == 0 && copyMatrix == matrix)
            return true;
        // Statistics and removed text are merged only when a copy will be used.
        MergeStats(stats, origins);
        var dictionary = new PdfDictionary();
        foreach (var (name, value) in pattern.Dictionary)
            if (!name.Equals(PdfName.Filter) && !name.Equals(PdfName.DecodeParms) && !name.Equals(PdfName.Length) && !name.Equals(PdfName.Of("DL")))
                dictionary[name] = value;
        // The matrix is written when it is not identity, or when the original had one that must be
        // overwritten.
        if (copyMatrix != PdfMatrix.Identity || dictionary.ContainsKey(MatrixKey))
            dictionary[MatrixKey] = new PdfArray(new PdfObject[]
            {
                new PdfReal(copyMatrix.A), new PdfReal(copyMatrix.B), new PdfReal(copyMatrix.C),
                new PdfReal(copyMatrix.D), new PdfReal(copyMatrix.E), new PdfReal(copyMatrix.F),
            });
        // A moved but uncut cell keeps its original content under the new matrix.
        if (worker._changes == 0)
        {
            copy = _document.File.Objects.Add(_document.ResourceWriter.CreateStream(dictionary, data));
            return true;
        }
        // The rewritten cell gets its own pruned resources, with any names registered for new
        // copies.
        Prune(scope);
        dictionary[PdfName.Resources] = scope.Owned;
        copy = _document.File.Objects.Add(_document.ResourceWriter.CreateStream(dictionary, output.WrittenSpan));
        _changes++;
        return true;
    }

    private void MergeStats(RewriteStats stats, List<int> origins)
    {
        _stats.GlyphsRemoved += stats.GlyphsRemoved;
        _stats.HiddenGlyphsRemoved += stats.HiddenGlyphsRemoved;
        _stats.HiddenDrawingsRemoved += stats.HiddenDrawingsRemoved;
        _stats.ImagesCleared += stats.ImagesCleared;
        _stats.ImagesRemoved += stats.ImagesRemoved;
        _stats.PathsRemoved += stats.PathsRemoved;
        _stats.PathsClipped += stats.PathsClipped;
        _stats.ClearedImages.UnionWith(stats.ClearedImages);
        _stats.Problems.AddRange(stats.Problems);
        _stats.HiddenRunGlyphs.AddRange(stats.HiddenRunGlyphs);
        // Text removed from cell area i is credited to the page area it came from, origins[i].
        for (var i = 0; i < stats.AreaText.Count && i < origins.Count; i++)
            if (origins[i] < _stats.AreaText.Count)
                _stats.AreaText[origins[i]].Append(stats.AreaText[i]);
    }

    /// <summary>
    /// The area a Type 3 glyph reaches with ink outside its own box, from the glyph's
    /// d1 bounding box (or the font's); -1 if none.
    /// </summary>
    private int Type3Reach(TextFont font, int code, PdfMatrix trm, PdfRectangle bounds)
    {
        // Only Type 3 fonts declare per-glyph boxes, and only single-byte codes 0 to 255 are
        // looked up.
        if (font.Info.Subtype != "Type3" || font.Dictionary is not { } dictionary || code is < 0 or > 255)
            return -1;
        if (!_type3.TryGetValue(font, out var boxes))
        {
            boxes = new Type3Boxes(dictionary);
            _type3[font] = boxes;
        }
        // The glyph procedure's length is added to the page's byte count when the box is first
        // read.
        var box = boxes.Get(code, ref _contentBytes);
        if (_contentBytes > _maxContentBytes)
        {
            Halt($"the page content runs more than {MaxContentBytesPerPage} bytes, counting forms, pattern cells and Type 3 glyphs each time they are drawn");
            return -1;
        }
        // A glyph with no known box leaves the decision to its ordinary bounds.
        if (box is not { } glyphBox)
            return -1;
        // The declared box is in glyph space, so it goes through the font matrix and then the text
        // rendering matrix.
        var ink = Bounds(font.FontMatrix * trm, glyphBox);
        // Ink inside the glyph's own box (with 0.01 of slack) adds nothing: that box was already
        // tested.
        if (Contains(Grow(bounds, 0.01), ink))
            return -1;
        // The first area the ink overlaps is reported.
        for (var i = 0; i < _rules.Areas.Count; i++)
            if (Overlaps(_rules.Areas[i], ink))
                return i;
        return -1;
    }

    private static readonly PdfName ExtGStateKey = PdfName.Of("ExtGState");
    private static readonly PdfName PropertiesKey = PdfName.Of("Properties");
    private static readonly PdfName MatrixKey = PdfName.Of("Matrix");
    private static readonly PdfName BBoxKey = PdfName.Of("BBox");
    private static readonly PdfName OcKey = PdfName.Of("OC");
    private static readonly PdfName LineWidthKey = PdfName.Of("LW");
    /// <summary>
    /// Marked-content properties that carry text for a sequence; BeginMarked drops them from
    /// tainted sequences.
    /// </summary>
    private static readonly PdfName[] ReplacementTextKeys = [PdfName.Of("ActualText"), PdfName.Of("Alt"), PdfName.Of("E")];
    private static readonly PdfName ImageMaskKey = PdfName.Of("ImageMask");
    private static readonly PdfName McidKey = PdfName.Of("MCID");
    /// <summary>
    /// Zero-size rectangle that Intersect returns for disjoint input; it counts as empty.
    /// </summary>
    private static readonly PdfRectangle Empty = new(0, 0, 0, 0);
    private static readonly PdfName PatternKey = PdfName.Of("Pattern");
    private static readonly PdfName PatternTypeKey = PdfName.Of("PatternType");
    private static readonly PdfName XStepKey = PdfName.Of("XStep");
    private static readonly PdfName YStepKey = PdfName.Of("YStep");
    private static readonly PdfName CharProcsKey = PdfName.Of("CharProcs");
    private static readonly PdfName FontBBoxKey = PdfName.Of("FontBBox");
    private static readonly PdfName EncodingKey = PdfName.Of("Encoding");
    private static readonly PdfName DifferencesKey = PdfName.Of("Differences");

    /// <summary>
    /// The resources of one content stream: read from the original dictionary until
    /// something must be added or removed, then from a copy the stream owns.
    /// </summary>
    private sealed class ResourceScope
    {
        /// <summary>
        /// The dictionary the stream was given. It is never changed here.
        /// </summary>
        private readonly PdfDictionary? _original;
        /// <summary>
        /// Supplies the owned dictionary for page scopes; null in form and cell scopes, which copy
        /// the original instead.
        /// </summary>
        private readonly Func<PdfDictionary>? _own;
        /// <summary>
        /// Created on first use of Owned; from then on, lookups read it, so new names resolve.
        /// </summary>
        private PdfDictionary? _owned;

        public ResourceScope(PdfDictionary? original, Func<PdfDictionary>? own)
        {
            _original = original;
            _own = own;
        }

        /// <summary>
        /// Reads the owned copy once it exists, otherwise the original, which may be null.
        /// </summary>
        public PdfDictionary? Lookup => _owned ?? _original;

        /// <summary>
        /// Page scopes take their dictionary from the factory. Others take a shallow copy of the
        /// original, or a new dictionary when there was none.
        /// </summary>
        public PdfDictionary Owned =>
            _owned ??= _own?.Invoke() ?? (_original is null ? new PdfDictionary() : PdfPage.ShallowCopy(_original));

        /// <summary>
        /// XObject names by use: replaced by a copy or removed, or drawn as they were. Prune
        /// removes names that are only in Replaced.
        /// </summary>
        public HashSet<PdfName> Kept { get; } = [];
        public HashSet<PdfName> Replaced { get; } = [];
        /// <summary>
        /// Pattern names whose colour was deferred, and those later written under their own name;
        /// names deferred but never shown are pruned.
        /// </summary>
        public HashSet<PdfName> PatternsDeferred { get; } = [];
        public HashSet<PdfName> PatternsShown { get; } = [];
        /// <summary>
        /// Names registered here for patterns, keyed by the object's reference, so each is
        /// registered once.
        /// </summary>
        public Dictionary<PdfObject, PdfName> RegisteredPatterns { get; } = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Set when a form without its own Resources was drawn unchanged from this scope; Prune
        /// then removes nothing.
        /// </summary>
        public bool InheritedByForm { get; set; }
    }

    /// <summary>
    /// X and Y are the end point. X1 to Y2 are the control points and are used only by curves. All
    /// are in page space.
    /// </summary>
    private readonly record struct PathSegment(SegmentKind Kind, double X1, double Y1, double X2, double Y2, double X, double Y);

    /// <summary>
    /// Fill and Stroke are the deferred pattern paints. FillShown and StrokeShown hold the paint
    /// last written, compared by reference.
    /// </summary>
    private readonly record struct PaintState(PatternPaint? Fill, PatternPaint? FillShown, PatternPaint? Stroke, PatternPaint? StrokeShown);

    /// <summary>
    /// Base is the base CTM where the colour was set, and Scope the resources where Name resolves,
    /// so the paint can be placed and named again in another stream.
    /// </summary>
    private sealed record PatternPaint(PdfName Name, PdfStream Pattern, PdfObject Value, PdfObject[] Components, PdfMatrix Base, ResourceScope Scope);

    /// <summary>The glyph boxes a Type 3 font declares with d1, read once per code.</summary>
    private sealed class Type3Boxes
    {
        /// <summary>
        /// A box is read at most once per code, and a missing box is cached as null too.
        /// </summary>
        private readonly PdfDictionary _font;
        private readonly PdfRectangle?[] _boxes = new PdfRectangle?[256];
        private readonly bool[] _read = new bool[256];
        private string?[]? _names;

        public Type3Boxes(PdfDictionary font)
        {
            _font = font;
        }

        public PdfRectangle? Get(int code, ref long contentBytes)
        {
            if (!_read[code])
            {
                _read[code] = true;
                _boxes[code] = Read(code, ref contentBytes);
            }
            return _boxes[code];
        }

        /// <summary>
        /// A box comes from the glyph's d1 operator. When the procedure cannot be decoded, or d1 is
        /// not found, the font's FontBBox is used, if it has positive size.
        /// </summary>
        private PdfRectangle? Read(int code, ref long contentBytes)
        {
            // Names are read from the font's Differences once, on the first glyph that needs them.
            _names ??= Names(_font);
            PdfRectangle? fontBox = PdfValue.Rectangle(_font.Get(FontBBoxKey)) is { Width: > 0, Height: > 0 } box ? box : null;
            // A code without a glyph name or procedure has no box, not even the font's.
            if (_names[code] is not { } name ||
                PdfValue.Dictionary(_font.Get(CharProcsKey))?.Get(PdfName.Of(name)) is not PdfStream procedure)
                return null;
            byte[] data;
            try { data = procedure.ReadDecoded(); }
            catch (Exception ex) when (PdfValue.IsRecoverable(ex) || ex is PdfParseException) { return fontBox; }
            // The full procedure length counts toward the budget, even though only its head is
            // scanned.
            contentBytes += data.Length;
            // d1 must come before any other operator, so only the first MaxGlyphHeader bytes are
            // scanned.
            var lexer = new PdfLexer(data.AsSpan(0, Math.Min(data.Length, MaxGlyphHeader)), 0);
            var numbers = new List<double>(6);
            // Numbers are collected until the first other token, which must be a d1 with six
            // operands: wx wy llx lly urx ury.
            while (lexer.Next() != PdfTokenKind.EndOfInput)
            {
                switch (lexer.Kind)
                {
                    case PdfTokenKind.Integer:
                        numbers.Add(lexer.IntegerValue);
                        continue;
                    case PdfTokenKind.Real:
                        numbers.Add(lexer.RealValue);
                        continue;
                    case PdfTokenKind.Keyword when lexer.TokenBytes.SequenceEqual("d1"u8) && numbers.Count >= 6:
                        // The last four operands are the glyph box. Min and Max keep it ordered if
                        // the corners are swapped.
                        var llx = numbers[^4];
                        var lly = numbers[^3];
                        var urx = numbers[^2];
                        var ury = numbers[^1];
                        if (!double.IsFinite(llx + lly + urx + ury))
                            return fontBox;
                        return new PdfRectangle(Math.Min(llx, urx), Math.Min(lly, ury), Math.Max(llx, urx), Math.Max(lly, ury));
                }
                // Any other token first means no d1 header, so the font's box is used.
                return fontBox;
            }
            return fontBox;
        }

        /// <summary>
        /// Built from Differences only: glyphs known from a base encoding alone get no name, so no
        /// box.
        /// </summary>
        private static string?[] Names(PdfDictionary font)
        {
            var names = new string?[256];
            if (PdfValue.Dictionary(font.Get(EncodingKey)) is not { } encoding ||
                encoding.Get(DifferencesKey)?.Resolve() is not PdfArray differences)
                return names;
            // An integer sets the next code and each name takes the current code and advances it.
            // Example: [32 /space /exclam 65 /A] names 32, 33 and 65.
            var code = 0;
            foreach (var item in differences)
            {
                switch (item.Resolve())
                {
                    // The clamp keeps the cast in range and turns codes outside 0..255 into -1 or
                    // 256, where names are skipped while the code still advances.
                    case PdfInteger number:
                        code = (int)Math.Clamp(number.Value, -1L, 256L);
                        break;
                    case PdfName name:
                        if (code >= 0 && code < 256)
                            names[code++] = name.ToString();
                        else
                            code++;
                        break;
                }
            }
            return names;
        }
    }

    /// <summary>
    /// Original keeps the pattern as it is, Copy uses a rewritten or re-placed copy, and Drop means
    /// the drawing that uses it is removed.
    /// </summary>
    private enum PatternUse : byte
    {
        Original = 0,
        Copy = 1,
        Drop = 2,
    }

    /// <summary>
    /// Move starts a subpath, Line and Curve extend it, and Close returns to its start.
    /// </summary>
    private enum SegmentKind : byte
    {
        Move = 0,
        Line = 1,
        Curve = 2,
        Close = 3,
    }
}

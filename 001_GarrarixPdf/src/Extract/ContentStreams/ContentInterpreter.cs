/*
 * Interprets the drawing commands of a page, form XObject or annotation appearance and records
 * glyphs, straight segments, optional full paths and images into a PageContent. Run tokenizes the
 * bytes, keeps operands in a bounded list, packs each operator into an integer key and dispatches
 * it to path, colour, text, marked-content, XObject and graphics-state handlers, recursing through
 * RunForm with the state restored afterwards. When hidden text is detected, each glyph's
 * visibility is judged from clips, optional content, transparency and the colour behind it, and
 * later opaque paintings mark earlier glyphs covered. Glyphs inside an outermost /ActualText are
 * held until it closes, then replaced by its text.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>Runs the drawing commands of a page or form XObject and collects glyphs, paths and images.</summary>
internal sealed class ContentInterpreter
{
    private static readonly PdfName AnnotsKey = PdfName.Of("Annots");

    /// <summary>
    /// Keys of annotation dictionaries read by RunAppearance; the names below them are looked up in
    /// marked-content properties, resources, graphics state parameter dictionaries, soft masks and
    /// image dictionaries.
    /// </summary>
    private static readonly PdfName AppearanceKey = PdfName.Of("AP");
    private static readonly PdfName NormalKey = PdfName.Of("N");
    private static readonly PdfName StateKey = PdfName.Of("AS");
    private static readonly PdfName RectKey = PdfName.Of("Rect");
    private static readonly PdfName FlagsKey = PdfName.Of("F");
    private static readonly PdfName OpacityKey = PdfName.Of("CA");
    private static readonly PdfName ActualTextKey = PdfName.Of("ActualText");
    private static readonly PdfName PropertiesKey = PdfName.Of("Properties");
    private static readonly PdfName McidKey = PdfName.Of("MCID");
    private static readonly PdfName LangKey = PdfName.Of("Lang");
    private static readonly PdfName TypeKey = PdfName.Of("Type");
    private static readonly PdfName SubtypeKey = PdfName.Of("Subtype");
    private static readonly PdfName FontKey = PdfName.Font;
    private static readonly PdfName ExtGStateKey = PdfName.Of("ExtGState");
    private static readonly PdfName MatrixKey = PdfName.Of("Matrix");
    private static readonly PdfName StructParentsKey = PdfName.Of("StructParents");
    private static readonly PdfName LineWidthKey = PdfName.Of("LW");
    private static readonly PdfName DashKey = PdfName.Of("D");
    private static readonly PdfName LineCapKey = PdfName.Of("LC");
    private static readonly PdfName LineJoinKey = PdfName.Of("LJ");
    private static readonly PdfName MiterLimitKey = PdfName.Of("ML");
    private static readonly PdfName BBoxKey = PdfName.Of("BBox");
    /// <summary>
    /// The colour behind a point where nothing has been painted yet.
    /// </summary>
    private static readonly ExtractedColor White = new(1, 1, 1);
    /// <summary>
    /// One shared message, so HiddenLimit, which lists a given text once per page, reports this
    /// limit only once whether HiddenPaint or KeepRegions reaches it first.
    /// </summary>
    private static readonly string BackdropPointsLimit =
        $"The page fills more than {MaxBackdropShapePointsPerPage} points of shapes that are not rectangles; the rest are kept by their bounds only, in an unknown colour, so text in their colour or covered by them is not detected.";
    private static readonly PdfName OptionalContentKey = PdfName.Of("OC");
    private static readonly PdfName FillAlphaKey = PdfName.Of("ca");
    private static readonly PdfName StrokeAlphaKey = PdfName.Of("CA");
    private static readonly PdfName BlendModeKey = PdfName.Of("BM");
    private static readonly PdfName SoftMaskKey = PdfName.Of("SMask");
    private static readonly PdfName MaskKey = PdfName.Of("Mask");
    private static readonly PdfName ImageMaskKey = PdfName.Of("ImageMask");
    private static readonly PdfName InlineImageMaskKey = PdfName.Of("IM");
    private static readonly PdfName SoftMaskInDataKey = PdfName.Of("SMaskInData");
    private static readonly PdfName SoftMaskSubtypeKey = PdfName.Of("S");
    private static readonly PdfName SoftMaskGroupKey = PdfName.Of("G");
    private static readonly PdfName TransferKey = PdfName.Of("TR");
    private static readonly PdfName BackdropColorKey = PdfName.Of("BC");
    /// <summary>
    /// An operand read before an operator: a number is kept in Number with Value null, anything
    /// else in Value with Number zero; HasNumbers tells the two apart by Value alone.
    /// </summary>
    private readonly record struct Operand(double Number, object? Value);

    private const int MaxAnnotations = 1000;
    private const int MaxAnnotationTextLength = 4096;
    /// <summary>
    /// When this many operands pile up without an operator, Push drops the oldest half, so
    /// operators, which read from the end, still see the latest operands.
    /// </summary>
    private const int MaxOperands = 512;
    /// <summary>
    /// Arrays and dictionaries nested deeper than this inside an operand are skipped whole and
    /// stand as a null object.
    /// </summary>
    private const int MaxNesting = 32;

    private readonly ExtractionOptions _options;
    /// <summary>
    /// The page being extracted; unlike _output it is never redirected, so page-level warnings,
    /// findings and the glyphs that later paintings cover always live here.
    /// </summary>
    private readonly PageContent _page;
    /// <summary>
    /// Where glyphs, paths, segments and images go; RunAnnotationAppearances points it at a scratch
    /// PageContent for each annotation and puts the page back afterwards.
    /// </summary>
    private PageContent _output;
    /// <summary>
    /// Fonts shared by all interpreters of a document, keyed by font dictionary, so each dictionary
    /// ends up as one TextFont.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<PdfDictionary, TextFont> _fonts;
    /// <summary>
    /// Decoded form streams shared by the workers of a document; the Lazy makes each stream decode
    /// once even when pages race for it, and a null result stands for a stream that failed to
    /// decode.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<PdfStream, Lazy<byte[]?>> _forms;
    /// <summary>
    /// Forms currently being run, compared by reference; a form met again before it finishes is cut
    /// as a loop.
    /// </summary>
    private readonly HashSet<PdfStream> _activeForms = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The outermost form being run, recorded only while paths are collected, and attached to each
    /// kept path.
    /// </summary>
    private ExtractedFormUse? _outerForm;
    private readonly List<Operand> _operands = [];
    private readonly Stack<GraphicsState> _stack = new();
    private GraphicsState _state;
    /// <summary>
    /// Text matrix and line matrix: BT resets both, Td, TD, T* and Tm set the line matrix and copy
    /// it into the text matrix, and showing text advances only the text matrix.
    /// </summary>
    private PdfMatrix _textMatrix = PdfMatrix.Identity;
    private PdfMatrix _lineMatrix = PdfMatrix.Identity;
    /// <summary>
    /// Current point and start of the current subpath, already transformed into page space by the
    /// CTM in force when each point was given.
    /// </summary>
    private double _currentX;
    private double _currentY;
    private double _startX;
    private double _startY;
    /// <summary>
    /// Straight segments and rectangles of the path being built, held until a painting operator
    /// emits them or 'n' drops them; each list is capped at the page's segment budget.
    /// </summary>
    private readonly List<Segment> _pendingSegments = [];
    private readonly List<(double X0, double Y0, double X1, double Y1, double X2, double Y2, double X3, double Y3)> _pendingRectangles = [];
    /// <summary>
    /// Operators seen and character codes shown so far, compared with the page budgets of the
    /// options; both keep counting across forms and annotation appearances.
    /// </summary>
    private int _operatorCount;
    private int _codeCount;
    /// <summary>
    /// Set by Halt; once true, Run stops reading tokens and later runs and annotations return at
    /// once.
    /// </summary>
    private bool _halted;
    /// <summary>
    /// Whether the current subpath has a curve; closing such a subpath adds no straight closing
    /// segment.
    /// </summary>
    private bool _subpathHasCurve;
    private bool _missingFontReported;
    /// <summary>
    /// One open BMC/BDC frame: its tag, MCID, language, artifact type and subtype, whether it is
    /// optional content that is off, and the stream whose /StructParents its MCID refers to.
    /// </summary>
    private sealed record MarkedFrame(
        string Tag,
        int? Mcid,
        string? Language,
        string? ArtifactType,
        string? ArtifactSubtype,
        bool OptionalContentOff = false,
        PdfStream? Owner = null);
    /// <summary>
    /// The glyphs drawn while an outermost /ActualText is open, together with the replacement text
    /// they give way to when it closes.
    /// </summary>
    private sealed class ActualTextFrame(string text)
    {
        public string Text { get; } = text;
        public List<TextGlyph> Glyphs { get; } = [];
    }
    /// <summary>
    /// Frames opened past this depth are only counted in _markedOverflow; replacement texts longer
    /// than MaxActualTextLength characters are cut.
    /// </summary>
    private const int MaxMarkedDepth = 256;
    private const int MaxActualTextLength = 32 * 1024;

    /// <summary>The marked-content information of the open frames, built once after each change.</summary>
    private MarkedContentInfo? _markedInfo;

    /// <summary>The stream whose integer /StructParents names the structure elements the content refers to.</summary>
    private PdfStream? _structOwner;

    /// <summary>Pushes newer than the limit, dropped together with their pops.</summary>
    private int _markedOverflow;

    /// <summary>
    /// One entry per open frame, parallel to _markedFrames; the entry is the ActualTextFrame for
    /// the frame that opened the outermost replacement and null for every other frame.
    /// </summary>
    private readonly List<ActualTextFrame?> _marked = [];

    private readonly List<MarkedFrame> _markedFrames = [];

    /// <summary>
    /// The outermost open /ActualText; while set, AddGlyph hands its glyphs to this frame instead
    /// of the output.
    /// </summary>
    private ActualTextFrame? _actualText;

    /// <summary>
    /// Keeps the warning about an overlong replacement text to one per interpreter.
    /// </summary>
    private bool _longActualTextReported;

    /// <summary>The last /ActualText read, decoded once per dictionary of content.</summary>
    private PdfString? _actualTextSource;
    private string? _actualTextDecoded;

    /// <summary>The glyphs of the last replacement whose own glyphs were all invisible, with the area they covered.</summary>
    private (int From, int To, PdfRectangle Box)? _invisibleReplacement;

    /// <summary>Paths kept for the extraction; empty when paths are not requested.</summary>
    private readonly List<ExtractedSubpath> _pathSubpaths = [];
    /// <summary>
    /// Points and segments of the open subpath; closed subpaths move into _pathSubpaths, and the
    /// bounds below grow with every point and control point until the path is painted or discarded.
    /// </summary>
    private readonly List<PdfPoint> _pathPoints = [];
    private readonly List<ExtractedPathSegment> _pathSegments = [];
    private double _pathLeft = double.PositiveInfinity, _pathBottom = double.PositiveInfinity;
    private double _pathRight = double.NegativeInfinity, _pathTop = double.NegativeInfinity;
    /// <summary>
    /// Whether the open subpath has a curve, stored on the subpath when it ends.
    /// </summary>
    private bool _pathOpenCurves;
    /// <summary>Points of the path being built.</summary>
    private int _pathBuilt;
    /// <summary>Points of the paths kept on the page.</summary>
    private int _pathPointCount;
    /// <summary>
    /// Set once a path budget is exceeded; from then on CollectsPaths is false and no more paths
    /// are built on this page.
    /// </summary>
    private bool _pathsFull;

    /// <summary>A segment this thin across a filled path is its centreline within an outline.</summary>
    private const double ThinRectangle = 2.5;

    /// <summary>The style of the last glyph, shared with the next one where nothing changed.</summary>
    private TextGlyphStyle? _glyphStyle;

    private const int MaxBackdrops = 4096;
    private const long MaxBackdropTestsPerPage = 2_000_000;
    /// <summary>
    /// Paintings and glyphs are filed into horizontal bands of this height, band n holding y from
    /// 32n up to 32(n+1), so a lookup only scans the bands a point or shape touches.
    /// </summary>
    private const double BandHeight = 32;
    /// <summary>
    /// A painting spanning this many bands or more goes to the tall list, which every lookup scans.
    /// </summary>
    private const int MaxBandsPerBackdrop = 64;
    /// <summary>
    /// Largest difference per RGB component, on the 0 to 1 scale, for text to count as the colour
    /// of its background: components 0.01 apart match, 0.03 apart do not.
    /// </summary>
    private const double SameColorTolerance = 0.02;
    /// <summary>
    /// A glyph whose smaller text axis is shorter than one unit is reported too small to read.
    /// </summary>
    private const double MinReadableSize = 1;
    /// <summary>
    /// Fill or stroke alpha below MinVisibleAlpha hides a glyph; alpha at or above OpaqueAlpha
    /// makes a painting opaque enough to cover what is under it.
    /// </summary>
    private const double MinVisibleAlpha = 0.05;
    private const double OpaqueAlpha = 0.999;
    /// <summary>
    /// Limits that keep the hidden-text checks bounded: points of kept backdrop shapes, stacked
    /// non-rectangular clips and their points, point-in-shape tests, optional content expression
    /// size, curve flattening and the q nesting read in soft mask groups.
    /// </summary>
    private const int MaxBackdropShapePointsPerPage = 262144;
    private const int MaxClipShapes = 32;
    private const int MaxClipShapePoints = 16384;
    private const long MaxClipTestsPerPage = 20_000_000;
    private const int MaxVisibilityTerms = 1024;
    private const int MaxVisibilityDepth = 16;
    private const int MaxRememberedMemberships = 4096;
    private const double CurveFlatness = 0.25;
    private const int MaxCurveSegments = 256;
    private const int MaxSoftMaskSaveDepth = 64;
    private const int MaxTransferSampleBytes = 4096;
    /// <summary>
    /// Points of one path stored for its shape; beyond this the path is judged by its bounds only.
    /// </summary>
    private const int MaxHiddenTextPoints = 4096;

    /// <summary>
    /// The path being built, as the hidden-text checks see it: rectangle count, point count, and
    /// whether other shapes, skewed rectangles or curves appear, and whether a polygon is open for
    /// more points.
    /// </summary>
    private int _hidRectangles;
    private int _hidPointCount;
    private bool _hidOtherShapes;
    private bool _hidSkewed;
    private bool _hidPolygonOpen;
    private bool _hidCurves;
    /// <summary>
    /// Text clip and clip-shape state: overflow of the text clip boxes, whether clip shapes are no
    /// longer tested, the running count of clip tests, and a clip requested by W or W* waiting for
    /// the path's end.
    /// </summary>
    private bool _textClipOverflow;
    private bool _clipShapesFull;
    private long _clipTests;
    private int _visibilityTerms;
    private bool _clipPending;
    private bool _clipEvenOdd;
    /// <summary>
    /// Once _backdropsFull is set, no colours are compared and no glyphs are covered for the rest
    /// of the page; the counters feed the test and shape point budgets.
    /// </summary>
    private bool _backdropsFull;
    private long _backdropTests;
    private int _backdropShapePoints;
    /// <summary>
    /// How many of the page's glyphs RegisterGlyphs has filed into bands; later glyphs are filed on
    /// the next cover.
    /// </summary>
    private int _registeredGlyphs;
    /// <summary>
    /// Nesting count of open optional content that is off, from marked content and XObjects; above
    /// zero, glyphs are marked off and paintings neither cover nor become backdrops.
    /// </summary>
    private int _optionalContentOff;
    private IReadOnlySet<PdfDictionary>? _groupsOff;

    /// <summary>
    /// Every painting recorded behind later text, in paint order, so a higher index is a newer
    /// painting; a null colour means unknown, and shapes, when present, narrow where the colour
    /// applies.
    /// </summary>
    private readonly List<(PdfRectangle Bounds, ExtractedColor? Color, ClipRegion[]? Shapes)> _backdrops = [];
    /// <summary>
    /// Band number to indexes of the paintings touching it; each list is ascending because
    /// paintings are appended in order.
    /// </summary>
    private readonly Dictionary<int, List<int>> _bands = [];
    private readonly List<int> _tallBackdrops = [];
    /// <summary>
    /// Band number to the page's glyphs whose centre lies in it.
    /// </summary>
    private readonly Dictionary<int, List<TextGlyph>> _glyphBands = [];
    /// <summary>
    /// Polygons of the current path as flat points; _hidClosed holds the indexes of the closed
    /// ones.
    /// </summary>
    private readonly List<List<PdfPoint>> _hidPolygons = [];
    private readonly HashSet<int> _hidClosed = [];
    private readonly List<PdfRectangle> _textClipBoxes = [];
    /// <summary>
    /// Until SetCropBox is called the crop box is the whole plane, so no glyph lies outside it.
    /// </summary>
    private PdfRectangle _cropBox = new(double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity);
    private double _hidLeft = double.PositiveInfinity, _hidBottom = double.PositiveInfinity;
    private double _hidRight = double.NegativeInfinity, _hidTop = double.NegativeInfinity;
    /// <summary>
    /// Shape regions already counted against the page's shape point budget, by reference, so a clip
    /// shared by many paintings is counted once.
    /// </summary>
    private readonly HashSet<ClipRegion> _keptRegions = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Results of optional content membership dictionaries already evaluated, up to
    /// MaxRememberedMemberships.
    /// </summary>
    private readonly Dictionary<PdfDictionary, bool> _membershipOff = new(ReferenceEqualityComparer.Instance);

    public ContentInterpreter(ExtractionOptions options, PageContent output,
        System.Collections.Concurrent.ConcurrentDictionary<PdfDictionary, TextFont> fonts,
        System.Collections.Concurrent.ConcurrentDictionary<PdfStream, Lazy<byte[]?>> forms, PdfMatrix initialMatrix)
    {
        _options = options;
        _output = output;
        _page = output;
        _fonts = fonts;
        _forms = forms;
        // The initial matrix maps the stream's space into the page space all positions are
        // reported in; the rest of the state starts at the GraphicsState defaults.
        _state = new GraphicsState { Ctm = initialMatrix };
    }

    /// <summary>Runs the normal appearances of the page's annotations, so text they cover is detected.</summary>
    public void RunAnnotationAppearances(PdfDictionary page, int rotation = 0)
    {
        // Nothing is run unless hidden text is detected and the page has at least one annotation;
        // the appearances matter here for what they cover.
        if (!DetectsHidden || page.Get(AnnotsKey) is not PdfArray { Count: > 0 } annotations) return;
        if (_halted)
        {
            HiddenLimit("Interpretation of the page stopped before its annotations; text covered by an annotation is not detected on this page.", true);
            return;
        }
        // Annotations past the first 1000 are not run; the page is marked incomplete and the limit
        // reported once.
        if (annotations.Count > MaxAnnotations)
        {
            HiddenLimit($"The page has more than {MaxAnnotations} annotations; text covered by a later annotation is not detected on this page.", true);
        }
        // The appearances' own glyphs are kept apart from the page's text.
        var pageOutput = _output;
        // A scratch output for the appearances: their glyphs, segments and images stay off the
        // page, while their paintings still cover page glyphs, since Cover reads _page.Glyphs.
        _output = new PageContent(_page.PageNumber, 0);
        try
        {
            foreach (var item in annotations.Take(MaxAnnotations))
            {
                if (_halted) return;
                if (PdfValue.Dictionary(item) is not { } annotation) continue;
                RunAppearance(annotation, rotation);
                // Only free text and stamp annotations have the text of their appearance kept, as
                // one string per annotation.
                if (ShowsOwnText(annotation) && AppearanceText(_output.Glyphs) is { Length: > 0 } text)
                {
                    _page.AnnotationTexts.Add(text);
                }
                // The scratch glyphs are dropped before the next annotation, so each annotation's
                // text holds only its own glyphs.
                _output.Glyphs.Clear();
            }
        }
        finally
        {
            // Restored even when an appearance throws, so later content keeps going to the page.
            _output = pageOutput;
        }
    }

    private static bool ShowsOwnText(PdfDictionary annotation) =>
        PdfValue.Name(annotation.Get(SubtypeKey)) is "FreeText" or "Stamp";

    /// <summary>The visible text of an appearance, with line breaks and spaces where the glyphs leave them.</summary>
    private static string AppearanceText(List<TextGlyph> glyphs)
    {
        // Glyphs are joined in drawing order; invisible or empty ones are skipped and do not count
        // as the previous glyph.
        var builder = new StringBuilder();
        TextGlyph? previous = null;
        foreach (var glyph in glyphs)
        {
            if (!glyph.IsVisible || glyph.Text.Length == 0) continue;
            if (previous is not null)
            {
                // A baseline moved by more than half the larger font size starts a new line, and a
                // gap of more than a quarter of it adds a space: with both sizes 10, a drop of 6
                // gives a line break and a gap of 3 a space.
                var size = Math.Max(previous.FontSize, glyph.FontSize);
                if (Math.Abs(glyph.Y - previous.Y) > size * 0.5) builder.Append('\n');
                else if (glyph.Bounds.Left - previous.Bounds.Right > size * 0.25) builder.Append(' ');
            }
            builder.Append(glyph.Text);
            previous = glyph;
            // Stops once the text reaches MaxAnnotationTextLength characters; the last glyph can
            // overshoot, so the result is cut to that length.
            if (builder.Length >= MaxAnnotationTextLength) break;
        }
        return builder.Length <= MaxAnnotationTextLength ? builder.ToString() : builder.ToString(0, MaxAnnotationTextLength);
    }

    private void RunAppearance(PdfDictionary annotation, int rotation)
    {
        // Annotation flags as a bit set; a missing /F counts as zero.
        var flags = (long)PdfValue.Number(annotation.Get(FlagsKey), 0);
        // Hidden (2) and NoView (32) annotations are not shown.
        if ((flags & 34) != 0 || PdfValue.Number(annotation.Get(OpacityKey), 1) < OpaqueAlpha ||
            PdfValue.Name(annotation.Get(SubtypeKey)) == "Popup" || IsOptionalContentOff(annotation.Get(OptionalContentKey)))
        {
            // Besides hidden ones, translucent annotations (/CA below OpaqueAlpha), popups and
            // annotations whose optional content is off are not run, as none of them fully hides
            // the page under it.
            return;
        }
        // /AP /N is either a stream or a dictionary of appearance states; for the latter the state
        // named by /AS is picked, and without /AS nothing is run.
        var appearance = PdfValue.Dictionary(annotation.Get(AppearanceKey))?.Get(NormalKey);
        if (appearance is not PdfStream && PdfValue.Dictionary(appearance) is { } states &&
            PdfValue.Name(annotation.Get(StateKey)) is { } state)
        {
            appearance = states.Get(PdfName.Of(state));
        }
        // An appearance needs a stream, an annotation /Rect and a form /BBox; any of them missing
        // skips the annotation.
        if (appearance is not PdfStream stream || PdfValue.Rectangle(annotation.Get(RectKey)) is not { } rect ||
            PdfValue.Rectangle(stream.Dictionary.Get(BBoxKey)) is not { } box)
        {
            return;
        }
        // The form's box, transformed by its matrix, is mapped onto the annotation's rectangle.
        var matrix = PdfValue.Matrix(stream.Dictionary.Get(MatrixKey)) ?? PdfMatrix.Identity;
        var transformed = Transform(box, matrix);
        var width = transformed.Right - transformed.Left;
        var height = transformed.Top - transformed.Bottom;
        // A transformed box of zero or non-finite size cannot be mapped and skips the annotation.
        if (!(width > 0) || !(height > 0)) return;
        // Example: BBox 0 0 100 50 with an identity matrix and Rect 200 300 400 400 give scales 2
        // and 2 and offsets 200 and 300, so the box corner 100 50 lands on 400 400.
        var scaleX = (rect.Right - rect.Left) / width;
        var scaleY = (rect.Top - rect.Bottom) / height;
        var ctm = new PdfMatrix(scaleX, 0, 0, scaleY, rect.Left - transformed.Left * scaleX, rect.Bottom - transformed.Bottom * scaleY);
        var clip = rect;
        // The page rotation is normalized to 0, 90, 180 or 270 by integer division: -90 becomes
        // 270 and 100 becomes 90.
        var angle = (rotation % 360 + 360) % 360 / 90 * 90;
        // NoRotate (16) keeps the appearance upright on a rotated page, turned about its top left corner.
        if ((flags & 16) != 0 && angle != 0)
        {
            var rotate = PdfMatrix.RotationAt(angle, rect.Left, rect.Top);
            ctm *= rotate;
            clip = Transform(rect, rotate);
        }
        // The appearance starts from a fresh state, not from the page's current one: only the
        // mapping matrix and the annotation's rectangle as clip bounds are set.
        var savedState = _state;
        var savedStackCount = _stack.Count;
        _state = new GraphicsState { Ctm = ctm, ClipBounds = clip };
        try
        {
            // Depth zero makes the form-depth limit count from the appearance, and null resources
            // leave the form's own /Resources to name what it uses.
            RunForm(stream, null, 0);
        }
        finally
        {
            // Saved states pushed by an unbalanced q inside the appearance are dropped before the
            // state is put back.
            while (_stack.Count > savedStackCount)
            {
                _stack.Pop();
            }
            _state = savedState;
        }
    }

    /// <summary>
    /// Runs one content stream: numbers, names, strings, arrays and dictionaries become operands,
    /// and each keyword is an operator that runs with them and then clears them. depth counts
    /// nested forms; only the outermost run closes marked content left open at the end.
    /// </summary>
    public void Run(ReadOnlySpan<byte> content, PdfDictionary? resources, int depth = 0)
    {
        var lexer = new PdfLexer(content, 0);
        // A nested form's run starts inside its caller's Do, whose operands are already spent, so
        // the shared list is emptied.
        _operands.Clear();
        while (!_halted && lexer.Next() != PdfTokenKind.EndOfInput)
        {
            switch (lexer.Kind)
            {
                case PdfTokenKind.Integer:
                    Push(new Operand(lexer.IntegerValue, null));
                    break;
                case PdfTokenKind.Real:
                    Push(new Operand(lexer.RealValue, null));
                    break;
                case PdfTokenKind.Name:
                    Push(new Operand(0, lexer.NameValue));
                    break;
                case PdfTokenKind.LiteralString:
                case PdfTokenKind.HexString:
                    // Strings are pushed as their decoded bytes, which Tj, ' and " read as byte
                    // arrays.
                    Push(new Operand(0, lexer.DecodeString()));
                    break;
                case PdfTokenKind.ArrayStart:
                    Push(new Operand(0, ReadArray(ref lexer, 0)));
                    break;
                case PdfTokenKind.DictionaryStart:
                    Push(new Operand(0, ReadDictionary(ref lexer, 0)));
                    break;
                case PdfTokenKind.Keyword:
                    // Every keyword counts against MaxOperatorsPerPage, unknown ones and those in
                    // forms and appearances included; past the limit the page halts.
                    if (++_operatorCount > _options.MaxOperatorsPerPage)
                    {
                        Halt($"The page has more than {_options.MaxOperatorsPerPage} operators; the rest was skipped.");
                    }
                    else
                    {
                        // BI starts an inline image whose data is not tokens, so ReadInlineImage
                        // reads its dictionary and moves the lexer past the image data.
                        if (lexer.TokenBytes.SequenceEqual("BI"u8))
                        {
                            ReadInlineImage(ref lexer, resources);
                        }
                        else
                        {
                            Execute(lexer.TokenBytes, resources, depth);
                        }
                        _operands.Clear();
                    }
                    break;
            }
        }
        // At the end of the outermost stream, frames left open by a missing EMC are closed, which
        // also emits any pending replacement text.
        if (depth == 0)
        {
            while (_marked.Count > 0)
            {
                PopMarked();
            }
        }
    }

    /// <summary>
    /// Only the first halt records its warning; the page is marked incomplete and, when hidden text
    /// is detected, the warning is also listed as a limit of that detection.
    /// </summary>
    private void Halt(string warning)
    {
        if (_halted) return;
        _halted = true;
        _page.Incomplete = true;
        _page.Warnings.Add(warning);
        if (DetectsHidden) _page.HiddenTextLimits.Add(warning);
    }

    private void Push(Operand operand)
    {
        // Example: with 512 operands and none consumed, the oldest 256 are dropped before the new
        // one is added, leaving 257.
        if (_operands.Count >= MaxOperands)
        {
            _operands.RemoveRange(0, MaxOperands / 2);
        }
        _operands.Add(operand);
    }

    /// <summary>
    /// Reads elements up to ']' or the end of input; tokens that are no value, such as unknown
    /// keywords, are left out.
    /// </summary>
    private static PdfArray ReadArray(ref PdfLexer lexer, int nesting)
    {
        var array = new PdfArray();
        while (lexer.Next() is not (PdfTokenKind.EndOfInput or PdfTokenKind.ArrayEnd))
        {
            if (ReadValue(ref lexer, nesting) is { } value) array.Add(value);
        }
        return array;
    }

    /// <summary>
    /// Alternates key and value; a token in key position that is not a name sets no key, and the
    /// token after it is then tried as the next key.
    /// </summary>
    private static PdfDictionary ReadDictionary(ref PdfLexer lexer, int nesting)
    {
        var dictionary = new PdfDictionary();
        PdfName? pending = null;
        while (lexer.Next() is not (PdfTokenKind.EndOfInput or PdfTokenKind.DictionaryEnd))
        {
            if (pending is null)
            {
                pending = lexer.Kind == PdfTokenKind.Name ? lexer.NameValue : null;
                continue;
            }
            // A value that reads as nothing leaves the key unset.
            if (ReadValue(ref lexer, nesting) is { } value) dictionary[pending] = value;
            pending = null;
        }
        return dictionary;
    }

    /// <summary>
    /// Converts the current token into a PDF object; nested containers go one level deeper and past
    /// MaxNesting are skipped as a null object, and a keyword other than true, false or null gives
    /// nothing.
    /// </summary>
    private static PdfObject? ReadValue(ref PdfLexer lexer, int nesting)
    {
        switch (lexer.Kind)
        {
            case PdfTokenKind.Integer:
                return PdfInteger.Of(lexer.IntegerValue);
            case PdfTokenKind.Real:
                return new PdfReal(lexer.RealValue);
            case PdfTokenKind.Name:
                return lexer.NameValue;
            case PdfTokenKind.LiteralString:
            case PdfTokenKind.HexString:
                return new PdfString(lexer.DecodeString().AsSpan(), lexer.Kind == PdfTokenKind.HexString);
            case PdfTokenKind.ArrayStart:
                return nesting >= MaxNesting ? SkipTo(ref lexer, PdfTokenKind.ArrayEnd) : ReadArray(ref lexer, nesting + 1);
            case PdfTokenKind.DictionaryStart:
                return nesting >= MaxNesting ? SkipTo(ref lexer, PdfTokenKind.DictionaryEnd) : ReadDictionary(ref lexer, nesting + 1);
            case PdfTokenKind.Keyword:
                if (lexer.TokenBytes.SequenceEqual("true"u8)) return PdfBoolean.True;
                if (lexer.TokenBytes.SequenceEqual("false"u8)) return PdfBoolean.False;
                return lexer.TokenBytes.SequenceEqual("null"u8) ? PdfNull.Instance : null;
            default:
                return null;
        }
    }

    /// <summary>Skips a container nested too deep, up to its end.</summary>
    private static PdfNull SkipTo(ref PdfLexer lexer, PdfTokenKind end)
    {
        while (lexer.Next() != PdfTokenKind.EndOfInput && lexer.Kind != end)
        {
        }
        return PdfNull.Instance;
    }

    /// <summary>
    /// An operand index past the end reads as zero, as does a non-number operand, whose Number is
    /// zero.
    /// </summary>
    private double Number(int index) => index < _operands.Count ? _operands[index].Number : 0;

    /// <summary>True when the last operands are at least this many numbers.</summary>
    private bool HasNumbers(int count)
    {
        // Example: operands 1 2 /Name 3 4 give true for a count of 2 and false for 3.
        if (_operands.Count < count) return false;
        for (var i = _operands.Count - count; i < _operands.Count; i++)
        {
            if (_operands[i].Value is not null) return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the index-th of the last count operands: with five operands, Arg(2, 0) is the fourth
    /// and Arg(2, 1) the fifth, so extra leading operands are ignored.
    /// </summary>
    private double Arg(int count, int index) => Number(_operands.Count - count + index);

    /// <summary>
    /// The last operand as a name, the form Do and gs take.
    /// </summary>
    private PdfName? LastName() => _operands.Count > 0 ? _operands[^1].Value as PdfName : null;

    private void PathMove(double x, double y)
    {
        if (!CollectsPaths) return;
        // A move ends the previous subpath, kept only if it has at least two points, and starts a
        // new one at the moved-to point.
        EndOpenSubpath(false);
        PathPoint(x, y);
    }

    private void PathLine(double fromX, double fromY, double x, double y)
    {
        if (!CollectsPaths) return;
        // A segment without a preceding point starts from the current point, so 'l' after 're' or
        // 'h' still begins a subpath with two points.
        StartIfEmpty(fromX, fromY);
        PathPoint(x, y);
        _pathSegments.Add(new ExtractedPathSegment(false, [new PdfPoint(x, y)]));
    }

    private void PathCurve(PdfPoint from, PdfPoint control1, PdfPoint control2, PdfPoint end)
    {
        if (!CollectsPaths) return;
        StartIfEmpty(from.X, from.Y);
        // Control points widen the path's bounds, which then enclose the whole curve, but are kept
        // only in the segment, not among the subpath's points.
        Widen(control1.X, control1.Y);
        Widen(control2.X, control2.Y);
        PathPoint(end.X, end.Y);
        _pathSegments.Add(new ExtractedPathSegment(true, [control1, control2, end]));
        _pathOpenCurves = true;
    }

    private void PathClose()
    {
        if (CollectsPaths) EndOpenSubpath(true);
    }

    private void PathRectangle(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
    {
        // A rectangle is its own closed subpath: any open subpath ends first, and the rectangle is
        // added complete, its three later corners as line segments from the first.
        if (!CollectsPaths) return;
        EndOpenSubpath(false);
        Widen(x0, y0);
        Widen(x1, y1);
        Widen(x2, y2);
        Widen(x3, y3);
        // A rectangle adds its four points to the path being built.
        _pathBuilt += 4;
        var p0 = new PdfPoint(x0, y0);
        var p1 = new PdfPoint(x1, y1);
        var p2 = new PdfPoint(x2, y2);
        var p3 = new PdfPoint(x3, y3);
        // The fourth flag is set for subpaths made by 're' and cleared for those ended in
        // EndOpenSubpath.
        _pathSubpaths.Add(new ExtractedSubpath(
            [p0, p1, p2, p3],
            [
                new ExtractedPathSegment(false, [p1]),
                new ExtractedPathSegment(false, [p2]),
                new ExtractedPathSegment(false, [p3])
            ],
            true,
            true,
            false));
    }

    private void PathPaint(bool stroke, bool fill, bool close, bool evenOdd)
    {
        if (!CollectsPaths) return;
        // Closing operators close the open subpath; then one path is made of all subpaths since
        // the last paint or 'n'.
        EndOpenSubpath(close);
        if (_pathSubpaths.Count > 0)
        {
            // Past MaxPathsPerPage no more paths are kept, and path collection stops for the page.
            if (_output.Paths.Count >= _options.MaxPathsPerPage)
            {
                StopPaths($"The page paints more than {_options.MaxPathsPerPage} paths; the rest of the paths was skipped.");
                PathDiscard();
                return;
            }
            // Points of the earlier kept paths still take part of the budget, so kept paths never add
            // up to more points than one page is allowed to paint.
            if (_pathPointCount + _pathBuilt > _options.MaxSegmentsPerPage)
            {
                StopPaths($"The paths of the page have more than {_options.MaxSegmentsPerPage} points; the rest of the paths was skipped.");
                PathDiscard();
                return;
            }
            _pathPointCount += _pathBuilt;
            var ctm = _state.Ctm;
            // Line width is scaled by the square root of the CTM's area factor: a CTM scaling both
            // axes by 2 has determinant 4, so a width of 1.5 is kept as 3.
            var scaling = Math.Sqrt(Math.Abs(ctm.A * ctm.D - ctm.B * ctm.C));
            // Paths are numbered by their order among kept paths; clip bounds and shapes are
            // attached only when hidden text is detected.
            _output.Paths.Add(new ExtractedPath(
                _output.Paths.Count,
                stroke,
                fill,
                fill && evenOdd,
                _state.StrokeColor,
                _state.FillColor,
                _state.LineWidth * scaling,
                new PdfRectangle(_pathLeft, _pathBottom, _pathRight, _pathTop),
                [.. _pathSubpaths],
                DetectsHidden ? _state.ClipBounds : null)
            {
                Marked = CurrentMarked(),
                IsDashed = _state.Dashed,
                LineCap = _state.LineCap,
                LineJoin = _state.LineJoin,
                MiterLimit = _state.MiterLimit,
                Transform = ctm,
                Form = _outerForm,
                ClipShapes = DetectsHidden ? _state.ClipShapes : null
            });
        }
        // The path is cleared whether or not it was kept, so the next path starts empty.
        PathDiscard();
    }

    private void PathDiscard()
    {
        _pathSubpaths.Clear();
        _pathPoints.Clear();
        _pathSegments.Clear();
        _pathOpenCurves = false;
        _pathBuilt = 0;
        _pathLeft = _pathBottom = double.PositiveInfinity;
        _pathRight = _pathTop = double.NegativeInfinity;
    }

    private void StopPaths(string warning)
    {
        // Once set, no more paths are collected on this page; the warning goes to the current
        // output, which is the scratch one during annotations.
        _pathsFull = true;
        _output.Incomplete = true;
        _output.Warnings.Add(warning);
        PathDiscard();
    }

    private void StartIfEmpty(double x, double y)
    {
        if (_pathPoints.Count == 0) PathPoint(x, y);
    }

    private void EndOpenSubpath(bool closed)
    {
        // A subpath of a single point, as after a lone 'm', is dropped.
        if (_pathPoints.Count > 1)
        {
            _pathSubpaths.Add(new ExtractedSubpath([.. _pathPoints], [.. _pathSegments], closed, false, _pathOpenCurves));
        }
        _pathPoints.Clear();
        _pathSegments.Clear();
        _pathOpenCurves = false;
    }

    private void PathPoint(double x, double y)
    {
        // A point that is kept grows the page's work; one dropped must not, so the points of a path
        // that never paints cannot turn away the points of the paths that do.
        if (_pathPointCount + _pathBuilt >= _options.MaxSegmentsPerPage)
        {
            StopPaths($"The paths of the page have more than {_options.MaxSegmentsPerPage} points; the rest of the paths was skipped.");
            return;
        }
        _pathPoints.Add(new PdfPoint(x, y));
        _pathBuilt++;
        Widen(x, y);
    }

    private void Widen(double x, double y)
    {
        _pathLeft = Math.Min(_pathLeft, x);
        _pathBottom = Math.Min(_pathBottom, y);
        _pathRight = Math.Max(_pathRight, x);
        _pathTop = Math.Max(_pathTop, y);
    }

    /// <summary>True for the characters whose text can be told apart as digits, signs or one separator.</summary>
    private static bool IsComparedCharacter(char c) =>
        char.IsAsciiDigit(c) || c is '-' or '.' or ',';

    /// <summary>The characters of the text that can be told apart as digits, signs and one separator.</summary>
    private static string ComparedCharacters(string text)
    {
        // Example: "$1,234.50 USD" keeps "1,234.50".
        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
            if (IsComparedCharacter(c)) builder.Append(c);
        return builder.ToString();
    }

    /// <summary>Whether hidden text is looked for at all.</summary>
    private bool DetectsHidden => _options.DetectHiddenText || _options.ExcludeHiddenText;

    /// <summary>
    /// Glyphs whose boxes miss this box are reported outside the crop box, and a shading without a
    /// clip paints all of it.
    /// </summary>
    public void SetCropBox(PdfRectangle cropBox) => _cropBox = cropBox;

    /// <summary>
    /// The optional content groups that are off; a group not in the set counts as on.
    /// </summary>
    public void SetOptionalContentOff(IReadOnlySet<PdfDictionary> groupsOff) => _groupsOff = groupsOff;

    /// <summary>A glyph whose drawing is of another value than the one its text reads.</summary>
    private void CheckGlyphShape(TextGlyph glyph)
    {
        // Only a one-character glyph whose drawn shape and extracted text are both digits or
        // signs, and differ, is reported: a glyph drawn as 8 but extracted as 3 is, while one
        // drawn as "fi" is never compared.
        if (glyph.ShapeText is not { Length: 1 } shape || glyph.Text is not { Length: 1 } text ||
            !IsComparedCharacter(shape[0]) || !IsComparedCharacter(text[0]) || shape[0] == text[0])
        {
            return;
        }
        ReplacementFinding(
            $"A glyph drawn as '{shape}' is extracted as '{text}': its ToUnicode text differs from its glyph name, " +
            "so a person sees another value than the text holds.");
    }

    /// <summary>A replacement text of other digits and signs than the glyphs drawn under it.</summary>
    private void CheckReplacementShapes(string actualText, List<TextGlyph> glyphs)
    {
        // Checked only when every glyph of the run has a known shape text; one unknown shape would
        // leave the drawn string incomplete.
        if (!DetectsHidden || glyphs.Count == 0 || glyphs.Any(g => g.ShapeText is null)) return;
        // Only a replacement that reads as a figure is compared: on a decorated text the mark between
        // the words is several characters in one glyph, and nothing else in the run tells those apart.
        var read = ComparedCharacters(actualText);
        if (!read.Any(char.IsAsciiDigit)) return;
        // Example: /ActualText "12.5" over glyphs drawn as 1, 7, . and 5 compares "12.5" with
        // "17.5" and reports the difference.
        var drawn = ComparedCharacters(string.Concat(glyphs.Select(g => g.ShapeText!)));
        if (!string.Equals(read, drawn, StringComparison.Ordinal))
        {
            ReplacementFinding(
                $"A replacement text (/ActualText) reads '{read}', but its glyphs are drawn as '{drawn}', " +
                "so a person sees another value than the text holds.");
        }
    }

    private const int MaxReplacementFindings = 8;
    private int _replacementFindings;

    private void ReplacementFinding(string finding)
    {
        // One finding can repeat over a text of many characters, a deleted passage or a table of
        // account numbers; a page lists up to eight of them, and says when it has more.
        if (_page.HiddenTextFindings.Contains(finding)) return;
        // The ninth new finding is replaced by one summary, and later ones are dropped.
        if (++_replacementFindings > MaxReplacementFindings)
        {
            if (_replacementFindings == MaxReplacementFindings + 1)
            {
                finding = $"More than {MaxReplacementFindings} glyphs or replacement texts on the page differ from the glyphs drawn; the rest are not listed.";
            }
            else
            {
                return;
            }
        }
        _page.Warnings.Add(finding);
        _page.HiddenTextFindings.Add(finding);
    }

    private void EmitActualText(ActualTextFrame frame)
    {
        var glyphs = frame.Glyphs;
        // The remembered invisible replacement applies only to the replacement that closes next,
        // so it is taken and cleared here.
        var pending = _invisibleReplacement;
        _invisibleReplacement = null;
        // A replacement over no glyphs adds nothing, and its text is dropped.
        if (glyphs.Count == 0) return;
        CheckReplacementShapes(frame.Text, glyphs);
        // An empty replacement text adds no glyphs of its own: it can only reveal a preceding
        // invisible replacement.
        if (frame.Text.Length == 0)
        {
            ShowReplacement(pending, glyphs);
            return;
        }
        var start = _output.Glyphs.Count;
        EmitReplacement(frame, glyphs);
        // A replacement over glyphs that are all invisible is remembered, for an empty one drawn over it next.
        if (_output.Glyphs.Count > start && glyphs.All(g => g.Visibility == TextVisibility.Invisible) &&
            Area(glyphs) is { } area)
        {
            _invisibleReplacement = (start, _output.Glyphs.Count, area);
        }
    }

    /// <summary>
    /// An empty /ActualText whose visible artifact glyphs are drawn right after, and over, the text of an
    /// invisible replacement: that text is what a person reads there, so it is made visible.
    /// </summary>
    private void ShowReplacement((int From, int To, PdfRectangle Box)? pending, List<TextGlyph> artifact)
    {
        if (pending is not { } replacement) return;
        var (start, end, region) = replacement;
        // Only the text drawn right after, and only when the passage there lies where the replacement
        // was laid over it.
        if (_output.Glyphs.Count != end || !artifact[0].IsArtifact ||
            Area(artifact.Where(g => g.IsVisible)) is not { } under) return;
        // Example: a replacement box of 100 by 10 and an artifact box of 90 by 10 overlapping over
        // 80 by 10 give 800 against half of 900, so the replacement becomes visible.
        if (Overlap(region, under) < 0.5 * Math.Min(AreaOf(region), AreaOf(under))) return;
        // Visibility is changed in place on the glyphs already emitted in the recorded range.
        for (var i = start; i < end; i++) _output.Glyphs[i].Visibility = TextVisibility.Visible;
    }

    /// <summary>True while collecting paths would add paths the extraction keeps.</summary>
    private bool CollectsPaths => _options.IncludePaths && !_pathsFull;

    /// <summary>The union of the glyph boxes, in the page's user space.</summary>
    private static PdfRectangle? Area(IEnumerable<TextGlyph> glyphs)
    {
        // Starts from the extremes so the first glyph sets the box; no glyphs, or glyphs with no
        // width or height, give null.
        var left = double.MaxValue; var bottom = double.MaxValue;
        var right = double.MinValue; var top = double.MinValue;
        foreach (var glyph in glyphs)
        {
            left = Math.Min(left, glyph.Bounds.Left);
            bottom = Math.Min(bottom, glyph.Bounds.Bottom);
            right = Math.Max(right, glyph.Bounds.Right);
            top = Math.Max(top, glyph.Bounds.Top);
        }
        return right > left && top > bottom ? new PdfRectangle(left, bottom, right, top) : null;
    }

    private static double AreaOf(PdfRectangle box) => box.Width * box.Height;

    /// <summary>
    /// Area of the intersection, zero when the boxes do not meet.
    /// </summary>
    private static double Overlap(PdfRectangle a, PdfRectangle b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left)) *
        Math.Max(0, Math.Min(a.Top, b.Top) - Math.Max(a.Bottom, b.Bottom));

    private void EmitReplacement(ActualTextFrame frame, List<TextGlyph> glyphs)
    {
        // The first glyph that is not invisible decides the styling; without one, the first glyph does.
        var mode = glyphs.FirstOrDefault(g => g.RenderingMode != PdfTextRenderingMode.Invisible)?.RenderingMode
                   ?? glyphs[0].RenderingMode;
        // The replacement is visible when any glyph under it is; otherwise it takes the first
        // glyph's visibility.
        var visibility = glyphs.Any(g => g.IsVisible) ? TextVisibility.Visible : glyphs[0].Visibility;
        var index = 0;
        var dx = 0.0;
        var dy = 0.0;
        var text = frame.Text;
        // Cut at MaxActualTextLength characters, or one fewer when that would split a surrogate
        // pair.
        if (text.Length > MaxActualTextLength)
        {
            var cut = char.IsHighSurrogate(text[MaxActualTextLength - 1]) ? MaxActualTextLength - 1 : MaxActualTextLength;
            text = text[..cut];
            if (!_longActualTextReported)
            {
                _longActualTextReported = true;
                _output.Warnings.Add($"A replacement text (/ActualText) is longer than {MaxActualTextLength} characters; the rest was skipped.");
            }
        }
        // runes are the characters in the order to lay them out, and indices their positions in
        // the replacement text.
        var (runes, indices, direction) = DrawingOrder(text, glyphs);
        // Right-to-left text keeps, for every glyph laid out, its position in the replacement text; the
        // shared object marks the glyphs of one replacement.
        var masterOrder = runes.Exists(IsRightToLeft) ? new object() : null;
        // When the glyphs spell the text in a chosen direction, the glyphs themselves are kept.
        var readsAsDrawn = direction != TextDirection.Auto && ReadsAsDrawn(runes, glyphs);
        // The glyph objects themselves go to the output, with their own boxes and text; only the
        // direction and, for right-to-left text, the logical positions are set.
        if (readsAsDrawn)
        {
            var logical = masterOrder == null ? null : LogicalIndices(runes, indices, glyphs);
            for (var i = 0; i < glyphs.Count; i++)
            {
                var glyph = glyphs[i];
                glyph.BaseDirection = direction;
                if (logical != null)
                {
                    glyph.Replacement = masterOrder;
                    glyph.LogicalIndex = logical[i];
                }
                _output.Glyphs.Add(glyph);
            }
            return;
        }
        if (IsSpread(text, runes, glyphs))
        {
            // The text is spread evenly over the space its glyphs take: whitespace becomes a plain space
            // and control characters are left out.
            for (var i = 0; i < runes.Count; i++)
            {
                if (Rune.IsWhiteSpace(runes[i])) runes[i] = new Rune(' ');
            }
            // Controls are removed in place, keeping indices aligned with runes: "a", a tab and
            // "b" become three runes with a space between, while a bell character between them is
            // dropped, leaving two.
            var keptRunes = 0;
            for (var i = 0; i < runes.Count; i++)
            {
                if (!Rune.IsControl(runes[i]))
                {
                    runes[keptRunes] = runes[i];
                    indices[keptRunes++] = indices[i];
                }
            }
            runes.RemoveRange(keptRunes, runes.Count - keptRunes);
            // The run is trimmed to what the page may still show before it is laid out.
            var allowed = Math.Max(_options.MaxGlyphsPerPage - _codeCount, 0);
            var trimmed = runes.Count > allowed;
            if (trimmed) runes.RemoveRange(allowed, runes.Count - allowed);
            _codeCount += runes.Count;
            var glyphsFromRunes = SpreadGlyphs(runes, glyphs, mode, visibility, direction);
            if (masterOrder != null)
            {
                for (var i = 0; i < glyphsFromRunes.Count; i++)
                {
                    glyphsFromRunes[i].Replacement = masterOrder;
                    glyphsFromRunes[i].LogicalIndex = indices[i];
                }
            }
            _output.Glyphs.AddRange(glyphsFromRunes);
            if (trimmed) Halt($"The page shows more than {_options.MaxGlyphsPerPage} character codes; the rest was skipped.");
            return;
        }

        // Text inserted between the glyphs, which spell the rest of it, is laid out at that place.
        if (Inserted(runes, glyphs) is { } insertion)
        {
            EmitInsertion(runes, glyphs, insertion, mode, visibility, direction);
            return;
        }

        // Fallback: one glyph per character, each taking the box and style of the glyph at the
        // same position; characters past the last glyph reuse it, shifted along its angle.
        for (var i = 0; i < runes.Count; i++)
        {
            var rune = runes[i];
            if (Rune.IsControl(rune)) continue;
            // Every laid-out character counts as a shown code.
            if (++_codeCount > _options.MaxGlyphsPerPage)
            {
                Halt($"The page shows more than {_options.MaxGlyphsPerPage} character codes; the rest was skipped.");
                break;
            }
            TextGlyph template;
            if (index < glyphs.Count) template = glyphs[index];
            else
            {
                // The run produced more code units than glyphs: keep reusing the last glyph but advance
                // reported coordinates so the characters do not stack.
                template = glyphs[^1];
                // Example: a last glyph with angle 0 and advance 6 gives the extra characters
                // offsets of 6, 12 and so on along x.
                var radians = template.Angle * Math.PI / 180.0;
                dx += template.Advance * Math.Cos(radians);
                dy += template.Advance * Math.Sin(radians);
            }
            index++;
            var bounds = new PdfRectangle(template.Bounds.Left + dx, template.Bounds.Bottom + dy,
                template.Bounds.Right + dx, template.Bounds.Top + dy);
            _output.Glyphs.Add(new TextGlyph(rune.ToString(), template.CharacterCode, bounds, template.X + dx,
                template.Y + dy, template.Advance, StyleOf(template, mode))
            {
                Marked = template.Marked,
                Visibility = visibility,
                BaseDirection = direction,
                Replacement = masterOrder,
                LogicalIndex = masterOrder == null ? -1 : indices[i]
            });
        }
    }

    /// <summary>
    /// Text inserted at one place between the glyphs: the leading glyphs spell the text's start and the
    /// trailing glyphs its end, and what is left between them is the insertion. The result is the index
    /// of the first trailing glyph and the range of the inserted characters; null when the glyphs do not
    /// spell the rest of the text that way.
    /// </summary>
    private static (int Glyph, int From, int To)? Inserted(List<Rune> runes, List<TextGlyph> glyphs)
    {
        // Only a text with more characters than glyphs, every glyph spelling something, can hold
        // an insertion.
        if (runes.Count <= glyphs.Count || glyphs.Exists(g => g.Text.Length == 0)) return null;
        var matched = 0;          // runes spent on glyphs
        // Example: glyphs a, b, c, d under the text "abXYcd": a and b match from the start
        // (matched 2, drawn 2), then d and c from the end (letters 4, end 2), so the result is
        // glyph 2 with characters 2 to 4, "XY".
        var drawn = 0; while (drawn < glyphs.Count && ShowsAt(glyphs[drawn].Text, runes, matched, out var length)) { matched += length; drawn++; }
        var end = glyphs.Count; var letters = runes.Count;
        while (end > drawn && ShowsBefore(glyphs[end - 1].Text, runes, matched, letters, out var length)) { letters -= length; end--; }
        // The two ends must use every glyph, the trailing part must not be empty, and at least one
        // character must be left between them.
        return end == drawn && drawn < glyphs.Count && letters > matched
            ? (drawn, matched, letters)
            : null;
    }

    /// <summary>True when the text is spelled at that place of the runes, with how many runes it took.</summary>
    private static bool ShowsAt(string text, List<Rune> runes, int at, out int length)
    {
        // A glyph of several characters must match that many runes in a row; an empty text matches
        // nothing.
        length = 0;
        foreach (var symbol in text.EnumerateRunes())
        {
            if (at + length >= runes.Count || runes[at + length] != symbol) return false;
            length++;
        }
        return length > 0;
    }

    /// <summary>True when the text is spelled right before the end, no earlier than the start, with how many runes it took.</summary>
    private static bool ShowsBefore(string text, List<Rune> runes, int start, int end, out int length)
    {
        // Counts the text's characters to find where it must start to end at end: "ab" before end
        // 6 is tested at 4, and only when 4 is not before start.
        length = text.EnumerateRunes().Count();
        return length > 0 && end - length >= start && ShowsAt(text, runes, end - length, out _);
    }

    /// <summary>The leading glyphs, the inserted characters at the first trailing glyph's position, then the trailing glyphs.</summary>
    private void EmitInsertion(List<Rune> runes, List<TextGlyph> glyphs, (int Glyph, int From, int To) insertion,
        PdfTextRenderingMode mode, TextVisibility visibility, TextDirection direction)
    {
        // Each added glyph counts against the page's code budget; once the page halts, the loops
        // below stop.
        void Add(TextGlyph glyph)
        {
            if (++_codeCount > _options.MaxGlyphsPerPage)
            {
                Halt($"The page shows more than {_options.MaxGlyphsPerPage} character codes; the rest was skipped.");
                return;
            }
            _output.Glyphs.Add(glyph);
        }

        TextGlyph Copy(TextGlyph template, string text, PdfRectangle bounds, double x, double y, double advance) =>
            new(text, template.CharacterCode, bounds, x, y, advance, StyleOf(template, mode))
            {
                Marked = template.Marked,
                Visibility = visibility,
                BaseDirection = direction
            };

        for (var i = 0; i < insertion.Glyph && !_halted; i++)
        {
            var glyph = glyphs[i];
            Add(Copy(glyph, glyph.Text, glyph.Bounds, glyph.X, glyph.Y, glyph.Advance));
        }
        var anchor = glyphs[insertion.Glyph];
        // Inside the glyph's box, on its baseline, with no width of its own.
        var at = Math.Min(Math.Max(anchor.X, anchor.Bounds.Left), anchor.Bounds.Right);
        var where = new PdfRectangle(at, anchor.Bounds.Bottom, at, anchor.Bounds.Top);
        var runAt = anchor.X;
        var y = anchor.Y;
        for (var i = insertion.From; i < insertion.To && !_halted; i++)
        {
            if (!Rune.IsControl(runes[i]))
            {
                Add(Copy(anchor, runes[i].ToString(), where, runAt, y, 0));
            }
        }
        for (var i = insertion.Glyph; i < glyphs.Count && !_halted; i++)
        {
            var glyph = glyphs[i];
            Add(Copy(glyph, glyph.Text, glyph.Bounds, glyph.X, glyph.Y, glyph.Advance));
        }
    }

    /// <summary>True when the text is to be spread evenly across the space its glyphs take.</summary>
    private static bool IsSpread(string text, List<Rune> runes, List<TextGlyph> glyphs)
    {
        // Rotated glyphs and runs spanning lines are never spread, as SpreadGlyphs lays characters
        // along one upright box.
        if (runes.Count == 0 || glyphs.Exists(g => g.Angle != 0) || HasLineBreak(glyphs)) return false;
        // More glyphs than characters means spreading, as with five glyphs under a three-letter
        // word.
        if (glyphs.Count > runes.Count) return true;
        // With no more glyphs than characters, only right-to-left text is spread.
        return text.EnumerateRunes().Any(IsRightToLeft);
    }

    /// <summary>True when a glyph starts a new line: a baseline moved by a font size, not simply on to the right.</summary>
    private static bool HasLineBreak(List<TextGlyph> glyphs)
    {
        for (var i = 1; i < glyphs.Count; i++)
        {
            // Example: at size 10, a glyph 12 lower and back to the left starts a new line; one 12
            // lower and 5 to the right does not, nor does one 8 lower anywhere.
            var size = Math.Max(Math.Abs(glyphs[i].FontSize), 1);
            var across = glyphs[i].X - glyphs[i - 1].X;
            if (Math.Abs(glyphs[i].Y - glyphs[i - 1].Y) >= size && (across <= 0 || across > 2 * size)) return true;
        }
        return false;
    }

    /// <summary>
    /// One glyph per character, laid side by side across the union of the glyphs; combining marks take
    /// no width.
    /// </summary>
    private static List<TextGlyph> SpreadGlyphs(List<Rune> runes, List<TextGlyph> glyphs, PdfTextRenderingMode mode,
        TextVisibility visibility, TextDirection direction)
    {
        var space = TextLine.Union(glyphs);
        // The glyph with the largest advance lends its code, baseline, marked content and style to
        // every laid-out character.
        var widest = glyphs.MaxBy(g => g.Advance)!;
        // marks counts the characters that take width: a box 60 wide over three characters, one a
        // combining mark, gives two of width 30, and the mark sits with zero width where the
        // previous one ends.
        var marks = runes.Count(r => !IsMark(r));
        var width = (space.Right - space.Left) / Math.Max(marks, 1);
        var at = space.Left;
        var result = new List<TextGlyph>(runes.Count);
        foreach (var symbol in runes)
        {
            var advance = IsMark(symbol) ? 0 : width;
            result.Add(new TextGlyph(symbol.ToString(), widest.CharacterCode, new PdfRectangle(at, space.Bottom, at + advance, space.Top), at, widest.Y,
                advance, StyleOf(widest, mode)) { Marked = widest.Marked, Visibility = visibility, BaseDirection = direction });
            at += advance;
        }
        return result;
    }

    /// <summary>
    /// A copy of the template's style with the rendering mode chosen for the replacement.
    /// </summary>
    private static TextGlyphStyle StyleOf(TextGlyph template, PdfTextRenderingMode mode) =>
        template.Style.With(template.Font, template.Color, mode, template.FontSize, template.Angle, template.SpaceWidth);

    private static bool IsMark(Rune rune) =>
        Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.NonSpacingMark;

    /// <summary>
    /// The characters to lay out, their positions in the text, and the base direction to draw them with.
    /// Text without right-to-left characters is laid out as decoded. Otherwise it is put in visual order,
    /// and where exactly one base direction gives an order the glyphs spell, that direction is chosen.
    /// </summary>
    private static (List<Rune> Runes, List<int> Indices, TextDirection Direction) DrawingOrder(string text, List<TextGlyph> glyphs)
    {
        var hasRightToLeft = false;
        var hasStrongLeftToRight = false;
        foreach (var rune in text.EnumerateRunes())
        {
            hasRightToLeft |= IsRightToLeft(rune);
            hasStrongLeftToRight |= UnicodeProperties.GetBidiClass(rune.Value) == BidiClass.L;
        }
        // Without right-to-left characters the text keeps its logical order, one rune per
        // character with its UTF-16 position; an unpaired surrogate still takes one position, so
        // the walk always advances.
        if (!hasRightToLeft)
        {
            var units = new List<Rune>(text.Length);
            var positions = new List<int>(text.Length);
            for (var i = 0; i < text.Length;)
            {
                Rune.DecodeFromUtf16(text.AsSpan(i), out var rune, out var width);
                units.Add(rune);
                positions.Add(i);
                i += Math.Max(width, 1);
            }
            return (units, positions, TextDirection.Auto);
        }
        // With right-to-left characters and no strong left-to-right one, the order the bidi
        // algorithm picks on its own is used.
        var reading = VisualOrder(text, TextDirection.Auto);
        if (!hasStrongLeftToRight)
        {
            return (reading.Runes, reading.Indices, TextDirection.Auto);
        }
        // Mixed text is laid out under both base directions, and a direction is chosen only when
        // exactly one of the two orders is what the glyphs spell.
        var letters = VisualOrder(text, TextDirection.LeftToRight);
        var kasha = VisualOrder(text, TextDirection.RightToLeft);
        var keptLetters = Shows(letters.Runes, glyphs);
        var keptKasha = Shows(kasha.Runes, glyphs);
        if (keptLetters != keptKasha)
        {
            return keptKasha ? (kasha.Runes, kasha.Indices, TextDirection.RightToLeft) : (letters.Runes, letters.Indices, TextDirection.LeftToRight);
        }
        // When both or neither direction match the glyphs, the automatic order is kept.
        return (reading.Runes, reading.Indices, TextDirection.Auto);
    }

    /// <summary>The characters in drawn order, with their positions in the text.</summary>
    private static (List<Rune> Runes, List<int> Indices) VisualOrder(string text, TextDirection direction)
    {
        // Resolves embedding levels under the requested base direction, then reorders by them;
        // order lists text positions in drawn order.
        var levels = new byte[text.Length];
        var maxLevel = BidiAlgorithm.ResolveLevels(text, levels, direction);
        var order = new int[text.Length];
        BidiAlgorithm.GetVisualOrder(text, levels, maxLevel, order);
        var runes = new List<Rune>(text.Length);
        var indices = new List<int>(text.Length);
        foreach (var index in order)
        {
            if (char.IsLowSurrogate(text[index]))
            {
                // A low surrogate is part of the character read at its high surrogate.
                continue;
            }
            runes.Add(Rune.GetRuneAt(text, index));
            indices.Add(index);
        }
        return (runes, indices);
    }

    /// <summary>The earliest text position of the characters each glyph spells.</summary>
    private static int[] LogicalIndices(List<Rune> runes, List<int> indices, List<TextGlyph> glyphs)
    {
        // Walks the runes in drawn order alongside the glyphs, each ordinary character of a glyph
        // taking the next unused rune; the glyph's index is the smallest text position among the
        // runes it took.
        var logical = new int[glyphs.Count];
        var taken = new bool[runes.Count];
        var took = 0; var first = 0;
        for (var i = 0; i < glyphs.Count; i++)
        {
            var symbols = glyphs[i].Text.EnumerateRunes().ToList();
            // A cluster that starts with a right-to-left character is read from its end.
            if (symbols.Count > 1 && IsRightToLeft(symbols[0])) symbols.Reverse();
            // Example: glyphs "a" and "bc" over runes a, b, c at positions 0, 1, 2 get indices 0
            // and 1.
            var start = int.MaxValue;
            foreach (var symbol in symbols)
            {
                if (!IsFormat(symbol))
                {
                    while (took < runes.Count && IsFormat(runes[took])) took++;
                    if (took >= runes.Count) continue;
                    start = Math.Min(start, indices[took]);
                    took++;
                    continue;
                }
                // A formatting character the glyph spells takes the first unused one of its kind in the text.
                var at = runes.FindIndex(r => r == symbol);
                while (at >= 0 && taken[at]) at = runes.FindIndex(at + 1, r => r == symbol);
                if (at < 0) continue;
                taken[at] = true;
                start = Math.Min(start, indices[at]);
            }
            // A glyph that took no rune, as when the runes ran out, keeps the index of the glyph
            // before it, or zero for the first glyph.
            first = logical[i] = start == int.MaxValue ? first : start;
        }
        return logical;
    }

    /// <summary>True when the glyphs spell the text's characters, whitespace and controls aside.</summary>
    private static bool Shows(List<Rune> runes, List<TextGlyph> glyphs) =>
        Matches(runes, glyphs, false, false) || Matches(runes, glyphs, true, false);

    /// <summary>True when the glyphs spell the text's characters, space for space and all.</summary>
    private static bool ReadsAsDrawn(List<Rune> runes, List<TextGlyph> glyphs) =>
        !glyphs.Exists(g => g.Text.Length == 0) && Matches(runes, glyphs, true, true);

    /// <summary>
    /// Glyph clusters that start right-to-left are reversed when reverseClusters is set; Shows
    /// tries them as stored first, while ReadsAsDrawn compares with clusters reversed and spaces
    /// counted, and rejects glyphs with empty text.
    /// </summary>
    private static bool Matches(List<Rune> runes, List<TextGlyph> glyphs, bool reverseClusters, bool spaces)
    {
        // Formatting characters are ignored on both sides, and whitespace and controls too unless
        // spaces are compared.
        bool Ignored(Rune rune) => IsFormat(rune) || (!spaces && (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)));
        // Two whitespace characters of different kinds count as the same.
        static bool Same(Rune a, Rune b) => a == b || (Rune.IsWhiteSpace(a) && Rune.IsWhiteSpace(b));
        // center is the position in runes; each glyph character must match the next rune not
        // ignored, and every rune must be used. Example: glyphs "a" and "b" match runes a, space,
        // b when spaces are ignored, but not when they are compared.
        var center = 0;
        foreach (var glyph in glyphs)
        {
            var symbols = glyph.Text.EnumerateRunes().ToList();
            if (reverseClusters && symbols.Count > 1 && IsRightToLeft(symbols[0]))
            {
                symbols.Reverse();
            }
            foreach (var symbol in symbols)
            {
                if (Ignored(symbol)) continue;
                while (center < runes.Count && Ignored(runes[center])) center++;
                if (center == runes.Count || !Same(runes[center], symbol)) return false;
                center++;
            }
        }
        while (center < runes.Count && Ignored(runes[center])) center++;
        return center == runes.Count;
    }

    private static bool IsFormat(Rune rune) =>
        Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Format;

    /// <summary>
    /// Strong right-to-left characters: the bidi classes R and AL.
    /// </summary>
    private static bool IsRightToLeft(Rune rune)
    {
        var cls = UnicodeProperties.GetBidiClass(rune.Value);
        return cls is BidiClass.R or BidiClass.AL;
    }

    /// <summary>
    /// The operator's bytes packed into an integer, first byte lowest, so operators compare as integers.
    /// Anything longer than three bytes matches no key.
    /// </summary>
    private static int Key(ReadOnlySpan<byte> op) => op.Length switch
    {
        1 => op[0],
        2 => op[0] | (op[1] << 8),
        3 => op[0] | (op[1] << 8) | (op[2] << 16),
        _ => -1
    };

    /// <summary>
    /// Two-letter key for the operators tested outside the switches, packed like Key.
    /// </summary>
    private static int K(char first, char second) => first | second << 8;

    private void Execute(ReadOnlySpan<byte> op, PdfDictionary? resources, int depth)
    {
        // Example: "cm" packs to 'c' | 'm' << 8 = 0x6D63 and "BDC" to 0x434442; operators of four
        // or more bytes get -1 and match no case.
        var key = Key(op);
        switch (key)
        {
            // Up to 256 states are saved; a q beyond that saves nothing.
            case 'q':
                if (_stack.Count < 256)
                {
                    _stack.Push(_state.Clone());
                }
                return;
            // Q with nothing saved is ignored.
            case 'Q':
                if (_stack.Count > 0)
                {
                    _state = _stack.Pop();
                }
                return;
            case 'c' | 'm' << 8:
                if (HasNumbers(6))
                {
                    // The new matrix premultiplies the CTM, so it applies in the current user
                    // space; points already added to a path stay where they were transformed.
                    _state.Ctm = new PdfMatrix(Arg(6, 0), Arg(6, 1), Arg(6, 2), Arg(6, 3), Arg(6, 4), Arg(6, 5)) * _state.Ctm;
                }
                return;
            default:
                // Handlers are tried in order, each returning true for the operators it owns; an
                // operator no handler or later test owns is ignored, and Run clears its operands.
                if (ExecuteMarkedContent(key, resources) || ExecutePath(key) || ExecuteColor(key, resources) || ExecuteText(key, resources))
                {
                    return;
                }
                if (key == K('D', 'o') && LastName() is { } name)
                {
                    DrawXObject(name, resources, depth);
                    return;
                }
                if (key == K('g', 's') && LastName() is { } extGState)
                {
                    ApplyExtGState(extGState, resources);
                    return;
                }
                // 'sh' paints its shading over the clip, in colours not known here.
                if (key == K('s', 'h'))
                {
                    HiddenShading();
                }
                return;
        }
    }

    private bool ExecutePath(int key)
    {
        switch (key)
        {
            case 'm':
                if (HasNumbers(2))
                {
                    // Points are transformed at once, so the current point is in page space.
                    var (movedX, movedY) = _state.Ctm.Transform(Arg(2, 0), Arg(2, 1));
                    _currentX = movedX;
                    _currentY = movedY;
                    _startX = _currentX;
                    _startY = _currentY;
                    _subpathHasCurve = false;
                    PathMove(_currentX, _currentY);
                    // 'm' closes the hidden-text polygon so the point starts a new one.
                    HiddenSubpath();
                    HiddenPoint(_currentX, _currentY, false);
                }
                return true;
            case 'l':
                if (HasNumbers(2))
                {
                    var (lineX, lineY) = _state.Ctm.Transform(Arg(2, 0), Arg(2, 1));
                    AddPendingSegment(new Segment(_currentX, _currentY, lineX, lineY));
                    PathLine(_currentX, _currentY, lineX, lineY);
                    HiddenFrom(_currentX, _currentY, false);
                    HiddenPoint(lineX, lineY, true);
                    _currentX = lineX;
                    _currentY = lineY;
                }
                return true;
            case 'c':
                CurveTo(6, 'c');
                return true;
            case 'v':
            case 'y':
                CurveTo(4, (char)key);
                return true;
            case 'h':
                ClosePath();
                PathClose();
                HiddenClose();
                HiddenSubpath();
                return true;
            case 'r' | 'e' << 8:
                if (HasNumbers(4))
                {
                    var x = Arg(4, 0);
                    var y = Arg(4, 1);
                    var width = Arg(4, 2);
                    var height = Arg(4, 3);
                    var ctm = _state.Ctm;
                    // The rectangle's corners in page space, in drawing order from x y; under a
                    // rotating CTM they form a parallelogram.
                    var (x0, y0) = ctm.Transform(x, y);
                    var (x1, y1) = ctm.Transform(x + width, y);
                    var (x2, y2) = ctm.Transform(x + width, y + height);
                    var (x3, y3) = ctm.Transform(x, y + height);
                    if (_pendingRectangles.Count < _options.MaxSegmentsPerPage)
                    {
                        _pendingRectangles.Add((x0, y0, x1, y1, x2, y2, x3, y3));
                    }
                    // 're' leaves the current point and subpath start at its first corner.
                    _currentX = x0;
                    _currentY = y0;
                    _startX = x0;
                    _startY = y0;
                    _subpathHasCurve = false;
                    PathRectangle(x0, y0, x1, y1, x2, y2, x3, y3);
                    HiddenRectangle(x0, y0, x1, y1, x2, y2, x3, y3);
                }
                return true;
            case 'S':
                PathPaint(true, false, false, false);
                // Each painting operator runs in this order: the kept path first, then the
                // straight segments, then the hidden-text backdrop, which also resets the hidden
                // path state.
                Paint(false, false);
                HiddenPaint(false, true, false);
                return true;
            case 's':
                PathPaint(true, false, true, false);
                Paint(false, true);
                HiddenClose();
                HiddenPaint(false, true, false);
                return true;
            case 'f':
            case 'F':
            case 'f' | '*' << 8:
                PathPaint(false, true, true, key == ('f' | '*' << 8));
                Paint(true, true);
                HiddenPaint(true, false, key == ('f' | '*' << 8));
                return true;
            case 'B':
            case 'b':
            case 'B' | '*' << 8:
            case 'b' | '*' << 8:
            {
                var close = key is 'b' or ('b' | '*' << 8);
                var star = key is ('B' | '*' << 8) or ('b' | '*' << 8);
                PathPaint(true, true, close, star);
                Paint(true, true);
                if (close)
                {
                    HiddenClose();
                }
                HiddenPaint(true, true, star);
                return true;
            }
            // 'n' ends the path without painting: nothing is emitted, but a pending clip from W or
            // W* still takes effect through HiddenEndPath.
            case 'n':
                _pendingSegments.Clear();
                _pendingRectangles.Clear();
                PathDiscard();
                HiddenEndPath();
                return true;
            case 'w':
                if (HasNumbers(1))
                {
                    // Negative widths become zero.
                    _state.LineWidth = Math.Max(0.0, Arg(1, 0));
                }
                return true;
            case 'W':
            case 'W' | '*' << 8:
                // W or W* only marks the clip; it takes effect at the path's end, after the path
                // itself is painted.
                HiddenClip(key != 'W');
                return true;
            case 'd':
                // Only the form with exactly two operands and an array first is read, and only
                // whether the dash array is empty is kept.
                if (_operands.Count == 2 && _operands[0].Value is PdfArray dash)
                {
                    _state.Dashed = dash.Count > 0;
                }
                return true;
            case 'J':
                // Values other than 0, 1 or 2 leave the cap, and the join below, unchanged.
                if (HasNumbers(1) && Arg(1, 0) is var cap && cap is 0 or 1 or 2)
                {
                    _state.LineCap = (int)cap;
                }
                return true;
            case 'j':
                if (HasNumbers(1) && Arg(1, 0) is var join && join is 0 or 1 or 2)
                {
                    _state.LineJoin = (int)join;
                }
                return true;
            case 'M':
                if (HasNumbers(1) && Arg(1, 0) is var limit && double.IsFinite(limit) && limit >= 1)
                {
                    _state.MiterLimit = limit;
                }
                return true;
            // Flatness and rendering intent are accepted and ignored.
            case 'i':
            case 'r' | 'i' << 8:
                return true;
            default:
                return false;
        }
    }

    private void CurveTo(int count, char op)
    {
        if (HasNumbers(count))
        {
            // 'c' gives both control points and the end; 'v' uses the current point as the first
            // control point; 'y' uses the end as the second.
            PdfPoint start = new(_currentX, _currentY), control1, control2, end;
            if (CollectsPaths)
            {
                start = new PdfPoint(_currentX, _currentY);
                var c1 = Point(count, 0);
                var c2 = Point(count, 2);
                (control1, control2, end) = op switch
                {
                    'c' => (c1, c2, Point(count, 4)),
                    'v' => (start, c1, c2),
                    _ => (c1, c2, c2)
                };
                PathCurve(start, control1, control2, end);
            }
            // The hidden-text check flattens the same curve; its points are computed again from
            // the operands, which have not changed.
            if (DetectsHidden)
            {
                HiddenFrom(_currentX, _currentY, true);
                start = new PdfPoint(_currentX, _currentY);
                var c1 = Point(count, 0);
                var c2 = Point(count, 2);
                (control1, control2, end) = op switch
                {
                    'c' => (c1, c2, Point(count, 4)),
                    'v' => (start, c1, c2),
                    _ => (c1, c2, c2)
                };
                HiddenCurve(start, control1, control2, end);
            }
            // The last operand pair is the curve's end in every form and becomes the current
            // point.
            var current = _state.Ctm.Transform(Arg(count, count - 2), Arg(count, count - 1));
            _currentX = current.X;
            _currentY = current.Y;
            _subpathHasCurve = true;
        }
    }

    private PdfPoint Point(int count, int index)
    {
        var (x, y) = _state.Ctm.Transform(Arg(count, index), Arg(count, index + 1));
        return new PdfPoint(x, y);
    }

    private void ClosePath()
    {
        // A straight closing segment is added only when the subpath has no curve and does not
        // already end at its start.
        if (!_subpathHasCurve && (_currentX != _startX || _currentY != _startY))
        {
            AddPendingSegment(new Segment(_currentX, _currentY, _startX, _startY));
        }
        _currentX = _startX;
        _currentY = _startY;
    }

    private void AddPendingSegment(Segment segment)
    {
        // Segments past the page budget are not held; Emit halts the page when the output reaches
        // it.
        if (_pendingSegments.Count < _options.MaxSegmentsPerPage)
        {
            _pendingSegments.Add(segment);
        }
    }

    private void Emit(Segment segment)
    {
        // The page halts when its output already holds MaxSegmentsPerPage segments.
        if (_output.Segments.Count >= _options.MaxSegmentsPerPage)
        {
            Halt($"The page paints more than {_options.MaxSegmentsPerPage} path segments; the rest was skipped.");
            return;
        }
        _output.Segments.Add(segment);
    }

    private void Paint(bool fill, bool close)
    {
        // Closing operators add the closing segment before the held segments are emitted.
        if (close) ClosePath();
        foreach (var segment in _pendingSegments) Emit(segment);
        foreach (var rectangle in _pendingRectangles)
        {
            var left = Math.Min(Math.Min(rectangle.X0, rectangle.X1), Math.Min(rectangle.X2, rectangle.X3));
            var right = Math.Max(Math.Max(rectangle.X0, rectangle.X1), Math.Max(rectangle.X2, rectangle.X3));
            var bottom = Math.Min(Math.Min(rectangle.Y0, rectangle.Y1), Math.Min(rectangle.Y2, rectangle.Y3));
            var top = Math.Max(Math.Max(rectangle.Y0, rectangle.Y1), Math.Max(rectangle.Y2, rectangle.Y3));
            // A thin filled rectangle is a rule: it is kept as its centreline. A rectangle thin both
            // ways is a dot and adds no segment.
            if (fill && right - left <= ThinRectangle && top - bottom > ThinRectangle)
            {
                // Example: a filled rectangle 1 wide and 100 tall becomes one vertical segment at
                // its middle; a 2 by 2 one adds nothing; a stroked 1 by 100 one adds all four
                // sides.
                var mid = (left + right) / 2;
                Emit(new Segment(mid, bottom, mid, top));
            }
            else if (fill && top - bottom <= ThinRectangle && right - left > ThinRectangle)
            {
                var mid = (bottom + top) / 2;
                Emit(new Segment(left, mid, right, mid));
            }
            else if (right - left > ThinRectangle || top - bottom > ThinRectangle)
            {
                Emit(new Segment(rectangle.X0, rectangle.Y0, rectangle.X1, rectangle.Y1));
                Emit(new Segment(rectangle.X1, rectangle.Y1, rectangle.X2, rectangle.Y2));
                Emit(new Segment(rectangle.X2, rectangle.Y2, rectangle.X3, rectangle.Y3));
                Emit(new Segment(rectangle.X3, rectangle.Y3, rectangle.X0, rectangle.Y0));
            }
        }
        _pendingSegments.Clear();
        _pendingRectangles.Clear();
    }

    private bool ExecuteColor(int key, PdfDictionary? resources)
    {
        switch (key)
        {
            case 'g':
                if (HasNumbers(1))
                {
                    // 'g', 'rg' and 'k' set both the fill space and the colour; the stroke
                    // operators below do the same for stroking.
                    _state.FillSpace = ColorSpaceInfo.DeviceGray;
                    _state.FillColor = ExtractedColor.FromGray(Arg(1, 0));
                }
                return true;
            case 'r' | 'g' << 8:
                if (HasNumbers(3))
                {
                    _state.FillSpace = ColorSpaceInfo.DeviceRgb;
                    _state.FillColor = ExtractedColor.FromRgb(Arg(3, 0), Arg(3, 1), Arg(3, 2));
                }
                return true;
            case 'k':
                if (HasNumbers(4))
                {
                    _state.FillSpace = ColorSpaceInfo.DeviceCmyk;
                    _state.FillColor = ExtractedColor.FromCmyk(Arg(4, 0), Arg(4, 1), Arg(4, 2), Arg(4, 3));
                }
                return true;
            case 'c' | 's' << 8:
                if (_operands.Count > 0)
                {
                    // 'cs' selects a space by name, resolved through the resources, and resets the
                    // colour to that space's initial colour.
                    _state.FillSpace = ColorSpaceInfo.Resolve(_operands[^1].Value as PdfName, resources);
                    _state.FillColor = _state.FillSpace.InitialColor;
                }
                return true;
            case 's' | 'c' << 8:
            case 's' | 'c' << 8 | 'n' << 16:
                SetFillComponents();
                return true;
            case 'G':
                if (HasNumbers(1))
                {
                    _state.StrokeSpace = ColorSpaceInfo.DeviceGray;
                    _state.StrokeColor = ExtractedColor.FromGray(Arg(1, 0));
                }
                return true;
            case 'R' | 'G' << 8:
                if (HasNumbers(3))
                {
                    _state.StrokeSpace = ColorSpaceInfo.DeviceRgb;
                    _state.StrokeColor = ExtractedColor.FromRgb(Arg(3, 0), Arg(3, 1), Arg(3, 2));
                }
                return true;
            case 'K':
                if (HasNumbers(4))
                {
                    _state.StrokeSpace = ColorSpaceInfo.DeviceCmyk;
                    _state.StrokeColor = ExtractedColor.FromCmyk(Arg(4, 0), Arg(4, 1), Arg(4, 2), Arg(4, 3));
                }
                return true;
            case 'C' | 'S' << 8:
                if (_operands.Count > 0)
                {
                    _state.StrokeSpace = ColorSpaceInfo.Resolve(_operands[^1].Value as PdfName, resources);
                    _state.StrokeColor = _state.StrokeSpace.InitialColor;
                }
                return true;
            case 'S' | 'C' << 8:
            case 'S' | 'C' << 8 | 'N' << 16:
                SetStrokeComponents();
                return true;
            default:
                return false;
        }
    }

    private void SetStrokeComponents()
    {
        var space = _state.StrokeSpace;
        // A pattern colour is unknown, so the colour becomes null; the fill below does the same.
        if (space.Family == ColorFamily.Pattern)
        {
            _state.StrokeColor = null;
            return;
        }
        var used = 0;
        Span<double> values = stackalloc double[32];
        // All numeric operands are taken, names skipped, up to 32; fewer than the space has
        // components keep the previous colour, so 'SC' with one number in DeviceRGB changes
        // nothing.
        for (var i = 0; i < _operands.Count && used < values.Length; i++)
        {
            if (_operands[i].Value is null)
            {
                values[used++] = _operands[i].Number;
            }
        }
        _state.StrokeColor = used >= space.Components ? space.ToColor(values[..used]) : _state.StrokeColor;
    }

    private void SetFillComponents()
    {
        var space = _state.FillSpace;
        if (space.Family == ColorFamily.Pattern)
        {
            _state.FillColor = null;
            return;
        }
        var used = 0;
        Span<double> values = stackalloc double[32];
        for (var i = 0; i < _operands.Count && used < values.Length; i++)
        {
            if (_operands[i].Value is null)
            {
                values[used++] = _operands[i].Number;
            }
        }
        _state.FillColor = used >= space.Components ? space.ToColor(values[..used]) : _state.FillColor;
    }

    private bool ExecuteText(int key, PdfDictionary? resources)
    {
        switch (key)
        {
            case 'B' | 'T' << 8:
                // BT resets both text matrices to identity.
                _textMatrix = PdfMatrix.Identity;
                _lineMatrix = PdfMatrix.Identity;
                return true;
            case 'E' | 'T' << 8:
                // ET turns the boxes of glyphs drawn in clipping text modes into a clip.
                HiddenEndText();
                return true;
            case 'T' | 'c' << 8:
                if (HasNumbers(1))
                {
                    _state.CharacterSpacing = Arg(1, 0);
                }
                return true;
            case 'T' | 'w' << 8:
                if (HasNumbers(1))
                {
                    _state.WordSpacing = Arg(1, 0);
                }
                return true;
            case 'T' | 'z' << 8:
                if (HasNumbers(1))
                {
                    // Tz is a percentage: 50 becomes 0.5.
                    _state.HorizontalScaling = Arg(1, 0) / 100.0;
                }
                return true;
            case 'T' | 'L' << 8:
                if (HasNumbers(1))
                {
                    _state.Leading = Arg(1, 0);
                }
                return true;
            case 'T' | 's' << 8:
                if (HasNumbers(1))
                {
                    _state.Rise = Arg(1, 0);
                }
                return true;
            case 'T' | 'r' << 8:
                if (HasNumbers(1))
                {
                    // Modes are clamped into 0 to 7, so 9 becomes 7 and -1 becomes 0.
                    _state.RenderingMode = (PdfTextRenderingMode)Math.Clamp((int)Arg(1, 0), 0, 7);
                }
                return true;
            case 'T' | 'f' << 8:
                // The font name is the second to last operand and the size the last; a name
                // missing from the resources leaves no font selected.
                if (_operands.Count >= 2 && _operands[^2].Value is PdfName fontName)
                {
                    _state.Font = LoadFont(PdfValue.Dictionary(PdfValue.Dictionary(resources?.Get(FontKey))?.Get(fontName)));
                    _state.FontSize = _operands[^1].Number;
                }
                return true;
            case 'T' | 'd' << 8:
                if (HasNumbers(2))
                {
                    MoveText(Arg(2, 0), Arg(2, 1));
                }
                return true;
            case 'T' | 'D' << 8:
                if (HasNumbers(2))
                {
                    // TD sets the leading to the negative of its y offset before moving: TD 0 -14
                    // gives a leading of 14.
                    _state.Leading = -Arg(2, 1);
                    MoveText(Arg(2, 0), Arg(2, 1));
                }
                return true;
            case 'T' | 'm' << 8:
                if (HasNumbers(6))
                {
                    // Tm replaces both matrices rather than combining with them.
                    _lineMatrix = new PdfMatrix(Arg(6, 0), Arg(6, 1), Arg(6, 2), Arg(6, 3), Arg(6, 4), Arg(6, 5));
                    _textMatrix = _lineMatrix;
                }
                return true;
            case 'T' | '*' << 8:
                MoveText(0.0, -_state.Leading);
                return true;
            case 'T' | 'j' << 8:
                if (_operands.Count > 0 && _operands[^1].Value is byte[] shown)
                {
                    Show(shown);
                }
                return true;
            case '\'':
                MoveText(0.0, -_state.Leading);
                if (_operands.Count > 0 && _operands[^1].Value is byte[] apostrophe)
                {
                    Show(apostrophe);
                }
                return true;
            case '"':
                if (_operands.Count >= 3 && _operands[^1].Value is byte[] doubleQuoted)
                {
                    // " takes word spacing, character spacing and a string: it sets both spacings,
                    // moves to the next line and shows the string.
                    _state.WordSpacing = _operands[^3].Number;
                    _state.CharacterSpacing = _operands[^2].Number;
                    MoveText(0.0, -_state.Leading);
                    Show(doubleQuoted);
                }
                return true;
            case 'T' | 'J' << 8:
                if (_operands.Count > 0 && _operands[^1].Value is PdfArray array)
                {
                    ShowArray(array);
                }
                return true;
            default:
                return false;
        }
    }

    private TextFont? LoadFont(PdfDictionary? dictionary)
    {
        if (dictionary is null)
        {
            return null;
        }
        // The shared cache is read first; on a miss the font is loaded, and GetOrAdd keeps
        // whichever instance was stored first, so workers that race end up with the same font.
        if (!_fonts.TryGetValue(dictionary, out var font))
        {
            try
            {
                font = TextFont.Load(dictionary, _output.Warnings);
            }
            catch (Exception exception) when (PdfValue.IsRecoverable(exception))
            {
                // A font that fails to load is reported and replaced by the fallback, which is
                // then cached for that dictionary.
                _output.Warnings.Add("A font could not be read: " + exception.Message);
                font = TextFont.Fallback;
            }
            // Concurrent workers of the same document share one font per dictionary.
            font = _fonts.GetOrAdd(dictionary, font);
        }
        return font;
    }

    private void MoveText(double tx, double ty)
    {
        // The translation applies in the line's space: Td 10 0 after Tm 2 0 0 2 0 0 moves 20 units
        // in page space.
        _lineMatrix = PdfMatrix.Translation(tx, ty) * _lineMatrix;
        _textMatrix = _lineMatrix;
    }

    private void ShowArray(PdfArray items)
    {
        // A number in the array moves the pen back by thousandths of the font size, along the font's
        // writing direction.
        var font = _state.Font ?? TextFont.Fallback;
        foreach (var item in items)
        {
            if (item is PdfString shown)
            {
                Show(shown.Bytes);
                continue;
            }
            // Anything other than strings and numbers is skipped.
            if (item is not (PdfInteger or PdfReal))
            {
                continue;
            }
            // Example: 250 at font size 12 gives an offset of -3, moving the next horizontal glyph
            // 3 units left, scaled by horizontal scaling.
            var offset = -PdfValue.Number(item, 0) / 1000.0 * _state.FontSize;
            if (font.IsVertical)
            {
                _textMatrix = PdfMatrix.Translation(0, offset) * _textMatrix;
            }
            else
            {
                _textMatrix = PdfMatrix.Translation(offset * _state.HorizontalScaling, 0) * _textMatrix;
            }
        }
    }

    private void Show(ReadOnlySpan<byte> bytes)
    {
        var font = _state.Font;
        if (font is null)
        {
            if (!_missingFontReported)
            {
                _missingFontReported = true;
                _output.Warnings.Add("Text is shown without a font selected; a fallback font is used for positions.");
            }
            font = TextFont.Fallback;
        }
        var fontSize = _state.FontSize;
        var horizontalScaling = _state.HorizontalScaling;
        // Invisible text is not recorded unless the options ask for it; its codes still count and
        // still advance the pen.
        var visible = _state.RenderingMode != PdfTextRenderingMode.Invisible || _options.IncludeInvisibleText;
        var offset = 0;
        while (offset < bytes.Length)
        {
            // Every code counts against the page's budget, whether or not a glyph is recorded.
            if (++_codeCount > _options.MaxGlyphsPerPage)
            {
                Halt($"The page shows more than {_options.MaxGlyphsPerPage} character codes; the rest was skipped.");
                return;
            }
            var code = font.ReadCode(bytes, offset, out var byteLength);
            // Word spacing applies only to the single-byte code 32, not to a space reached through
            // a multi-byte code.
            var isSpaceCode = byteLength == 1 && bytes[offset] == 0x20;
            offset += byteLength;
            var width = font.GetWidth(code);
            // Text space maps to user space through the text rise, the text matrix, then the CTM.
            var trm = new PdfMatrix(fontSize * horizontalScaling, 0, 0, fontSize, 0, _state.Rise) * _textMatrix * _state.Ctm;
            if (visible)
            {
                // A glyph with no text is recorded only inside /ActualText.
                if (font.GetText(code) is { Length: > 0 } text)
                {
                    AddGlyph(font, code, text, width, trm);
                }
                else if (_actualText is not null)
                {
                    // With /ActualText in effect, the drawn text holds the replacement, not this
                    // glyph; keep an empty glyph so the shape still occupies its advance.
                    AddGlyph(font, code, string.Empty, width, trm);
                }
            }
            if (font.IsVertical)
            {
                var adjustment = font.VerticalAdvance * fontSize + _state.CharacterSpacing +
                                 (isSpaceCode ? _state.WordSpacing : 0);
                _textMatrix = PdfMatrix.Translation(0, adjustment) * _textMatrix;
            }
            else
            {
                // Example: width 0.5, size 12, character spacing 1, no word spacing and horizontal
                // scaling 1 move the pen by 7.
                var shift = (width * fontSize + _state.CharacterSpacing + (isSpaceCode ? _state.WordSpacing : 0)) * horizontalScaling;
                _textMatrix = PdfMatrix.Translation(shift, 0) * _textMatrix;
            }
        }
    }

    private void AddGlyph(TextFont font, int code, string text, double width, PdfMatrix trm)
    {
        // The glyph's box in text space runs from 0 to its width along the baseline and from
        // descent to ascent, or, for vertical fonts, centred on the origin across the vertical
        // advance; its four corners are mapped and bounded.
        var (originX, originY) = trm.Transform(0, 0);
        double low, high;
        if (font.IsVertical)
        {
            low = -width / 2.0;
            high = width / 2.0;
        }
        else
        {
            low = 0.0;
            high = width;
        }
        var ceiling = font.IsVertical ? 0.0 : font.Ascent;
        var floor = font.IsVertical ? font.VerticalAdvance : font.Descent;
        var (x0, y0) = trm.Transform(low, floor);
        var (x1, y1) = trm.Transform(high, floor);
        var (x2, y2) = trm.Transform(high, ceiling);
        var (x3, y3) = trm.Transform(low, ceiling);
        var bounds = new PdfRectangle(Math.Min(Math.Min(x0, x1), Math.Min(x2, x3)), Math.Min(Math.Min(y0, y1), Math.Min(y2, y3)),
            Math.Max(Math.Max(x0, x1), Math.Max(x2, x3)), Math.Max(Math.Max(y0, y1), Math.Max(y2, y3)));
        // The advance is the length of the advance vector mapped into page space, so it includes
        // font size, scaling and rotation.
        var (advanceX, advanceY) = font.IsVertical ? trm.Transform(0, font.VerticalAdvance) : trm.Transform(width, 0.0);
        var advance = Math.Sqrt((advanceX - originX) * (advanceX - originX) + (advanceY - originY) * (advanceY - originY));
        // The lengths of the text space axes in user space: along the writing direction and across it.
        var lengthAlongText = Math.Sqrt(trm.A * trm.A + trm.B * trm.B);
        var lengthAcross = Math.Sqrt(trm.C * trm.C + trm.D * trm.D);
        var fontSize = font.IsVertical ? lengthAcross : lengthAlongText;
        // The angle of the writing direction in degrees, from 0 to 360; for vertical fonts it is
        // measured along the negative y axis of text space.
        var angle = font.IsVertical ? Math.Atan2(-trm.D, -trm.C) * 180.0 / Math.PI : Math.Atan2(trm.B, trm.A) * 180.0 / Math.PI;
        if (angle < 0) angle += 360.0;
        // A glyph without finite bounds or size cannot be placed and is left out.
        if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top) || !double.IsFinite(lengthAcross)) return;
        // Text drawn outside the box of the form that draws it is not shown; when hidden text is
        // detected, such glyphs are kept and judged by their clip.
        if (!DetectsHidden && _state.FormBoxes is { } boxed &&
            OutsideFormBox(boxed, trm.Transform((low + high) / 2, (floor + ceiling) / 2)))
        {
            return;
        }
        // Heights above and below the baseline, measured across the glyph's direction from its origin.
        var (sin, cos) = Math.SinCos(angle * Math.PI / 180.0);
        double Across(double px, double py) => -(px - originX) * sin + (py - originY) * cos;
        var aboveBaseline = Math.Max(Math.Max(Across(x0, y0), Across(x1, y1)), Math.Max(Across(x2, y2), Across(x3, y3)));
        var belowBaseline = Math.Min(Math.Min(Across(x0, y0), Across(x1, y1)), Math.Min(Across(x2, y2), Across(x3, y3)));
        // Glyphs of a style share one object: a glyph keeps the reference instead of a copy of what
        // does not change from glyph to glyph.
        var space = font.SpaceWidth * fontSize;
        // The previous style object is reused through With when possible, otherwise a new one is
        // made.
        _glyphStyle = _glyphStyle?.With(font.Info, _state.FillColor, _state.RenderingMode, lengthAcross, angle, space)
            ?? new TextGlyphStyle(font.Info, _state.FillColor, _state.RenderingMode, lengthAcross, angle, space);
        // Visibility is judged with the smaller of the two text axis lengths as the readable size.
        var glyph = new TextGlyph(text, code, bounds, originX, originY, advance, _glyphStyle)
        {
            Visibility = GlyphVisibility(bounds, Math.Min(lengthAcross, lengthAlongText)),
            BelowBaseline = belowBaseline,
            AboveBaseline = aboveBaseline
        };
        // In a clipping text mode the glyph's box joins the text clip even if the glyph itself is
        // invisible.
        HiddenTextClipGlyph(bounds);
        if (DetectsHidden)
        {
            // The characters the glyph is drawn as, where the font tells them for certain.
            glyph.ShapeText = font.GetShapeText(code);
            // Inside /ActualText the shapes are compared for the whole run when the frame closes
            // instead.
            if (_actualText is null) CheckGlyphShape(glyph);
        }

        // The glyph is marked before being held, so replacements built from it take its marked
        // content.
        Mark(glyph);
        if (!CollectForActualText(glyph)) _output.Glyphs.Add(glyph);
    }

    /// <summary>True when the point lies outside any of the given form boxes.</summary>
    private static bool OutsideFormBox((PdfMatrix Matrix, PdfRectangle Box)[] boxes, (double X, double Y) point)
    {
        // A point outside any one of the nested form boxes is outside; each box is tested in its
        // own form space.
        foreach (var (matrix, box) in boxes)
        {
            var (x, y) = matrix.Transform(point.X, point.Y);
            if (x < box.Left || x > box.Right || y < box.Bottom || y > box.Top) return true;
        }
        return false;
    }

    private TextGlyph Mark(TextGlyph glyph)
    {
        glyph.Marked = CurrentMarked();
        return glyph;
    }

    private MarkedContentInfo? CurrentMarked()
    {
        // No open frames means no marked content.
        if (_markedFrames.Count == 0) return null;
        if (_markedInfo is null)
        {
            int? mcid = null;
            PdfStream? owner = null;
            string? language = null;
            MarkedFrame? artifact = null;
            // Walks from the innermost frame out: the innermost MCID with its stream, the
            // innermost language and the innermost artifact win, and the tag is the innermost
            // frame's.
            for (var i = _markedFrames.Count - 1; i >= 0; i--)
            {
                var frame = _markedFrames[i];
                if (mcid is null && frame.Mcid is int value)
                {
                    mcid = value;
                    owner = frame.Owner;
                }
                if (language is null) language = frame.Language;
                if (artifact is null && frame.ArtifactType is not null) artifact = frame;
            }
            _markedInfo = new MarkedContentInfo(
                _markedFrames[^1].Tag,
                mcid,
                language,
                artifact is not null,
                artifact?.ArtifactType is { Length: > 0 } type ? type : null,
                artifact?.ArtifactSubtype)
            {
                Stream = owner
            };
        }
        return _markedInfo;
    }

    private void PushMarked(string? actualText, MarkedFrame info)
    {
        // Frames past MaxMarkedDepth are only counted, and PopMarked consumes that count before
        // popping real frames.
        if (_marked.Count >= MaxMarkedDepth)
        {
            _markedOverflow++;
            return;
        }
        // Only the outermost /ActualText collects glyphs; nested ones are part of its text.
        ActualTextFrame? frame = null;
        if (actualText is not null && _actualText is null)
        {
            frame = new ActualTextFrame(actualText);
            _actualText = frame;
        }
        _marked.Add(frame);
        _markedFrames.Add(info);
        _optionalContentOff += info.OptionalContentOff ? 1 : 0;
        // The cached marked-content info is rebuilt on next use.
        _markedInfo = null;
    }

    private void PopMarked()
    {
        if (_markedOverflow > 0)
        {
            _markedOverflow--;
            return;
        }
        if (_marked.Count == 0) return;
        var frame = _marked[^1];
        _marked.RemoveAt(_marked.Count - 1);
        _optionalContentOff -= _markedFrames[^1].OptionalContentOff ? 1 : 0;
        _markedFrames.RemoveAt(_markedFrames.Count - 1);
        _markedInfo = null;
        // A frame whose entry is not the outermost replacement is simply removed.
        if (frame is null || !ReferenceEquals(frame, _actualText)) return;
        // _actualText is cleared before emitting, so the replacement's glyphs go to the output and
        // not back into the frame.
        _actualText = null;
        EmitActualText(frame);
    }

    private bool CollectForActualText(TextGlyph glyph)
    {
        var frame = _actualText;
        if (frame is null) return false;
        // Past 4096 glyphs the frame stops keeping them, but they are still swallowed and never
        // reach the page.
        if (frame.Glyphs.Count < 4096) frame.Glyphs.Add(glyph);
        return true;
    }

    private string? ActualText(PdfDictionary? resources)
    {
        if (_operands.Count == 0) return null;
        // The properties operand is an inline dictionary or a name looked up under /Properties in
        // the resources.
        var properties = _operands[^1].Value switch
        {
            PdfDictionary inline => inline,
            PdfName name => PdfValue.Dictionary(PdfValue.Dictionary(resources?.Get(PropertiesKey))?.Get(name)),
            _ => null
        };
        if (properties?.Get(ActualTextKey) is not PdfString raw) return null;
        // The same string is often met again and again, so one already decoded is not decoded again.
        if (!ReferenceEquals(raw, _actualTextSource))
        {
            _actualTextSource = raw;
            _actualTextDecoded = raw.ToText();
        }
        return _actualTextDecoded;
    }

    /// <summary>The operands of BMC/BDC: tag, optional MCID property and language.</summary>
    private MarkedFrame Frame(PdfDictionary? resources)
    {
        // The tag is the first operand, empty when that is not a name; properties are read only
        // when there are two or more operands.
        var tag = _operands.Count > 0 && _operands[0].Value is PdfName tagName ? tagName.ToString() : string.Empty;
        var properties = _operands.Count >= 2 ? _operands[^1].Value switch
        {
            PdfDictionary inline => inline,
            PdfName name => PdfValue.Dictionary(PdfValue.Dictionary(resources?.Get(PropertiesKey))?.Get(name)),
            _ => null
        } : null;
        // The MCID is an integer: anything else, or one outside the range of any int, names nothing.
        int? mcid = properties?.Get(McidKey) is PdfInteger { Value: >= 0 and <= int.MaxValue } id
            ? (int)id.Value : null;
        // The language is the decoded /Lang string, when present.
        var language = properties?.Get(LangKey) is PdfString lang ? lang.ToText() : null;
        // /Artifact marked content groups page elements outside the logical structure (PDF 32000-1
        // 14.8.2.2).
        string? artifactType = null;
        string? artifactSubtype = null;
        if (tag == "Artifact")
        {
            // An artifact without /Type gets an empty type, which still marks it as an artifact
            // while CurrentMarked reports no type name for it.
            artifactType = PdfValue.Name(properties?.Get(TypeKey)) ?? string.Empty;
            artifactSubtype = PdfValue.Name(properties?.Get(SubtypeKey));
        }
        // Optional content that is off draws nothing a reader sees (PDF 32000-1 8.11.4). It is
        // resolved only when hidden text is detected.
        var offOptional = tag == "OC" && DetectsHidden &&
            IsOptionalContentOff(_operands.Count >= 2 ? _operands[^1].Value switch
            {
                PdfName name => PdfValue.Dictionary(resources?.Get(PropertiesKey))?.Get(name),
                PdfDictionary inline => inline,
                _ => null
            } : null);
        // A frame with an MCID records the stream whose /StructParents is in effect.
        return new MarkedFrame(tag, mcid, language, artifactType, artifactSubtype, offOptional, mcid is null ? null : _structOwner);
    }

    private bool ExecuteMarkedContent(int key, PdfDictionary? resources)
    {
        switch (key)
        {
            case 'B' | 'M' << 8 | 'C' << 16:
                // BMC has no properties, so it is read without resources.
                PushMarked(null, Frame(null));
                return true;
            case 'B' | 'D' << 8 | 'C' << 16:
                // BDC reads the replacement text and the frame from the same properties operand.
                PushMarked(ActualText(resources), Frame(resources));
                return true;
            case 'E' | 'M' << 8 | 'C' << 16:
                PopMarked();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Applies a graphics state parameter dictionary: its font, line width, dash, cap, join and miter
    /// limit, and, when hidden text is detected, its transparency.
    /// </summary>
    private void ApplyExtGState(PdfName name, PdfDictionary? resources)
    {
        var state = PdfValue.Dictionary(PdfValue.Dictionary(resources?.Get(ExtGStateKey))?.Get(name));
        // /Font is an array of a font dictionary and a size.
        if (state?.Get(FontKey) is PdfArray fontArray && fontArray.Count == 2)
        {
            _state.Font = LoadFont(PdfValue.Dictionary(fontArray.Get(0)));
            _state.FontSize = PdfValue.Number(fontArray[1], 0.0);
        }
        if (state?.Get(LineWidthKey) is { } lineWidth)
        {
            var value = PdfValue.Number(lineWidth, 0.0);
            if (double.IsFinite(value) && value >= 0)
            {
                _state.LineWidth = value;
            }
        }
        // /D is an array of a dash array and a phase; only whether the dash array is empty is
        // kept.
        if (state?.Get(DashKey)?.Resolve() is PdfArray { Count: 2 } dashState &&
            dashState[0].Resolve() is PdfArray dashPattern)
        {
            _state.Dashed = dashPattern.Count > 0;
        }
        if (state?.Get(LineCapKey) is { } lineCap)
        {
            var value = PdfValue.Number(lineCap, 0.0);
            if (value is 0 or 1 or 2)
            {
                _state.LineCap = (int)value;
            }
        }
        if (state?.Get(LineJoinKey) is { } lineJoin)
        {
            var value = PdfValue.Number(lineJoin, 0.0);
            if (value is 0 or 1 or 2)
            {
                _state.LineJoin = (int)value;
            }
        }
        if (state?.Get(MiterLimitKey) is { } miterLimit)
        {
            var value = PdfValue.Number(miterLimit, 0.0);
            if (double.IsFinite(value) && value >= 1)
            {
                _state.MiterLimit = value;
            }
        }
        // Transparency is read only when hidden text is detected.
        if (state is not null && DetectsHidden) HiddenExtGState(state);
    }

    private void DrawXObject(PdfName name, PdfDictionary? resources, int depth)
    {
        // A name not found among the XObjects draws nothing.
        if (PdfValue.Dictionary(resources?.Get(PdfName.XObject))?.Get(name) is not PdfStream stream)
        {
            return;
        }
        // An XObject with optional content that is off raises the off count for what it draws, and
        // the count is lowered again afterwards.
        var offOptional = DetectsHidden && IsOptionalContentOff(stream.Dictionary.Get(OptionalContentKey));
        _optionalContentOff += offOptional ? 1 : 0;
        switch (PdfValue.Name(stream.Dictionary.Get(PdfName.Subtype)))
        {
            case "Image":
                // Image XObjects are kept with their raw data and decoder; form XObjects are run.
                AddImage(stream.Dictionary, stream.RawData, ColorSpaceInfo.Resolve(stream.Dictionary.Get(PdfName.Of("ColorSpace")), resources), name.ToString(), false, stream.Decoder);
                break;
            case "Form":
                RunForm(stream, resources, depth);
                break;
        }
        _optionalContentOff -= offOptional ? 1 : 0;
    }

    private void RunForm(PdfStream stream, PdfDictionary? resources, int depth)
    {
        // Too deep nesting marks the page incomplete and skips the form.
        if (depth >= _options.MaxFormDepth)
        {
            _output.Warnings.Add($"Form XObjects nest deeper than {_options.MaxFormDepth} levels; the rest was skipped.");
            _page.Incomplete = true;
            return;
        }
        // A form reentered while it is still running is a loop and is not run again.
        if (!_activeForms.Add(stream))
        {
            _output.Warnings.Add("A form XObject draws itself; the loop was cut.");
            return;
        }
        var warnings = _output.Warnings;
        var decodedHere = false;
        // decodedHere is set only when the decode ran in this call, with this output's warnings
        // passed to it.
        var data = _forms.GetOrAdd(stream, form => new Lazy<byte[]?>(() =>
        {
            decodedHere = true;
            return PdfValue.Decode(form, warnings);
        })).Value;
        // A form decoded by another worker reported its failure there; this page says it too.
        if (data is null && !decodedHere)
        {
            _output.Warnings.Add("A form XObject stream could not be decoded.");
        }
        if (data is not null)
        {
            // State, save stack depth, text matrices and the outer form are restored after the
            // form, so its drawing leaves the caller's state as it was.
            var savedState = _state.Clone();
            var savedStackCount = _stack.Count;
            var savedTextMatrix = _textMatrix;
            var savedLineMatrix = _lineMatrix;
            var previousOuterForm = _outerForm;
            // Only the outermost form is recorded, and only while paths are collected.
            if (_options.IncludePaths && _outerForm is null)
            {
                _outerForm = new ExtractedFormUse(stream, _state.Ctm);
            }
            if (PdfValue.Matrix(stream.Dictionary.Get(MatrixKey)) is { } formMatrix)
            {
                // The form's matrix premultiplies the CTM.
                _state.Ctm = formMatrix * _state.Ctm;
            }
            // The box the form is confined to, kept with the matrix into the form's space, so text
            // drawn outside it can be told.
            var formBox = PdfValue.Rectangle(stream.Dictionary.Get(BBoxKey));
            HiddenFormBox(formBox);
            // A box is kept only when the CTM can be inverted, since text is tested against it in
            // form space.
            if (formBox is { } formArea && _state.Ctm.TryInvert(out var toForm))
            {
                _state.FormBoxes = [..(_state.FormBoxes ?? []), (toForm, formArea)];
            }
            // A form without /Resources uses the resources of its caller.
            var resourcesHere = (PdfValue.Dictionary(stream.Dictionary.Get(PdfName.Resources)) ?? resources);
            var owner = _structOwner;
            // A form with an integer /StructParents becomes the owner of the MCIDs inside it.
            if (stream.Dictionary.Get(StructParentsKey) is PdfInteger)
            {
                _structOwner = stream;
            }
            try
            {
                Run(data, resourcesHere, depth + 1);
            }
            finally
            {
                _structOwner = owner;
                _outerForm = previousOuterForm;
            }
            while (_stack.Count > savedStackCount)
            {
                _stack.Pop();
            }
            _state = savedState;
            _textMatrix = savedTextMatrix;
            _lineMatrix = savedLineMatrix;
        }
        // Removed here also when the form failed to decode, so it can be drawn again later.
        _activeForms.Remove(stream);
    }

    private void AddImage(PdfDictionary dictionary, ReadOnlyMemory<byte> data, ColorSpaceInfo colorSpace, string? name, bool inline, PdfStreamDecoder? decoder = null)
    {
        // Past MaxImagesPerPage the page halts.
        if (_output.Images.Count >= _options.MaxImagesPerPage)
        {
            Halt($"The page draws more than {_options.MaxImagesPerPage} images; the rest was skipped.");
            return;
        }
        var ctm = _state.Ctm;
        // An image fills the unit square of its CTM; its bounds are the box around the four mapped
        // corners.
        var (bx, by) = ctm.Transform(0, 0);
        var (wx, wy) = ctm.Transform(1, 0);
        var (wxy, wyy) = ctm.Transform(1, 1);
        var (hx, hy) = ctm.Transform(0, 1);
        var bounds = new PdfRectangle(Math.Min(Math.Min(bx, wx), Math.Min(wxy, hx)), Math.Min(Math.Min(by, wy), Math.Min(wyy, hy)),
            Math.Max(Math.Max(bx, wx), Math.Max(wxy, hx)), Math.Max(Math.Max(by, wy), Math.Max(wyy, hy)));
        HiddenImage(dictionary, bounds, ctm);
        // When hidden text is detected, the visible part is the clip bounds within the crop box,
        // or the crop box without a clip.
        _output.Images.Add(new ExtractedImage(_output.PageNumber, _output.Images.Count, bounds, ctm, dictionary, data, colorSpace, name, inline, decoder)
        {
            VisibleBounds = DetectsHidden ? Intersect(_state.ClipBounds ?? _cropBox, _cropBox) : null,
            ClipShapes = DetectsHidden ? _state.ClipShapes : null,
            Marked = CurrentMarked()
        });
    }

    private void ReadInlineImage(ref PdfLexer lexer, PdfDictionary? resources)
    {
        var dictionary = new PdfDictionary();
        PdfName? pending = null;
        while (true)
        {
            // An inline image without ID is dropped when the input ends.
            if (lexer.Next() == PdfTokenKind.EndOfInput)
            {
                return;
            }
            if (lexer.Kind == PdfTokenKind.Keyword && lexer.TokenBytes.SequenceEqual("ID"u8))
            {
                break;
            }
            if (pending is null)
            {
                pending = lexer.Kind == PdfTokenKind.Name ? lexer.NameValue! : null;
                continue;
            }
            if (ReadValue(ref lexer, 0) is { } value)
            {
                // Abbreviated keys and values of inline images are expanded, so the dictionary
                // reads like an image XObject's.
                dictionary[InlineImages.ExpandKey(pending)] = InlineImages.ExpandValue(pending, value);
            }
            pending = null;
        }
        var data = lexer.Data;
        var start = lexer.Position;
        // One whitespace byte after ID separates it from the data and is skipped.
        if (start < data.Length && PdfLexer.IsWhitespace(data[start])) start++;
        var colorSpace = ColorSpaceInfo.Resolve(dictionary.Get(PdfName.Of("ColorSpace")), resources);
        // The end is found from the dictionary and colour space; the lexer resumes after the
        // image's end marker.
        var (end, afterEnd) = InlineImages.FindEnd(data, start, dictionary, colorSpace);
        var bytes = data[start..end].ToArray();
        lexer.Position = afterEnd;
        AddImage(dictionary, bytes, colorSpace, null, true);
    }

    /// <summary>
    /// Ends the open hidden-text polygon; the next point starts a new one.
    /// </summary>
    private void HiddenSubpath() => _hidPolygonOpen = false;

    private void HiddenClose()
    {
        // Marks the polygon being built as closed.
        if (DetectsHidden && _hidPolygonOpen) _hidClosed.Add(_hidPolygons.Count - 1);
    }

    /// <summary>A point the current path passes through before drawing a segment.</summary>
    private void HiddenFrom(double x, double y, bool curve)
    {
        if (!DetectsHidden) return;
        _hidCurves |= curve;
        // Before a segment, its start point opens a polygon when none is open, as after 'h' or
        // 're'.
        if (!_hidPolygonOpen) HiddenPoint(x, y, true);
    }

    private void HiddenPoint(double x, double y, bool shape)
    {
        if (!DetectsHidden) return;
        // Bounds grow with every point, even past the point cap.
        _hidLeft = Math.Min(_hidLeft, x);
        _hidBottom = Math.Min(_hidBottom, y);
        _hidRight = Math.Max(_hidRight, x);
        _hidTop = Math.Max(_hidTop, y);
        _hidOtherShapes |= shape;
        if (!_hidPolygonOpen)
        {
            _hidPolygons.Add([]);
            _hidPolygonOpen = true;
        }
        // Points beyond MaxHiddenTextPoints are counted but not stored, and the count past the cap
        // tells PathShape and HiddenEndPath to use bounds only.
        if (++_hidPointCount <= MaxHiddenTextPoints) _hidPolygons[^1].Add(new PdfPoint(x, y));
    }

    private void HiddenCurve(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3)
    {
        // The curve is flattened deep enough that its chords stay within a quarter of a point of it.
        static double Square(double v) => v * v;
        // d2 and d3 measure how far the control polygon bends; with d2 at 4, needed is sqrt(0.75 ×
        // 4 / 0.25), about 3.46, so 4 steps.
        var d2 = Math.Sqrt(Square(p0.X - 2 * p1.X + p2.X) + Square(p0.Y - 2 * p1.Y + p2.Y));
        var d3 = Math.Sqrt(Square(p1.X - 2 * p2.X + p3.X) + Square(p1.Y - 2 * p2.Y + p3.Y));
        var needed = Math.Sqrt(0.75 * Math.Max(d2, d3) / CurveFlatness);
        var spaceLeft = MaxHiddenTextPoints - _hidPointCount;
        if (!double.IsFinite(needed) || needed > MaxCurveSegments || needed > spaceLeft)
        {
            // Too many points to flatten: the path is judged by its bounds only.
            if (DetectsHidden) _hidPointCount = Math.Max(_hidPointCount, MaxHiddenTextPoints);
            // Raising the count to the cap makes these points exceed it, so the path is judged by
            // bounds, which the control points keep around the curve.
            HiddenPoint(p1.X, p1.Y, true);
            HiddenPoint(p2.X, p2.Y, true);
            HiddenPoint(p3.X, p3.Y, true);
            return;
        }
        var steps = (int)Math.Clamp(Math.Ceiling(needed), 1, MaxCurveSegments);
        // Intermediate Bézier points at equal t steps; the end point is added last.
        for (var i = 1; i < steps; i++)
        {
            var t = i / (double)steps;
            var u = 1 - t;
            var b0 = u * u * u;
            var b1 = 3 * u * u * t;
            var b2 = 3 * u * t * t;
            var b3 = t * t * t;
            HiddenPoint(b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X, b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y, true);
        }
        HiddenPoint(p3.X, p3.Y, true);
    }

    /// <summary>A rectangle alone on its path.</summary>
    private void HiddenRectangle(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
    {
        if (!DetectsHidden) return;
        // The rectangle is its own polygon.
        _hidPolygonOpen = false;
        HiddenPoint(x0, y0, false);
        HiddenPoint(x1, y1, false);
        HiddenPoint(x2, y2, false);
        HiddenPoint(x3, y3, false);
        // A rectangle is closed by its own ends, not by a following 'h', which it rarely has.
        _hidClosed.Add(_hidPolygons.Count - 1);
        _hidPolygonOpen = false;
        _hidRectangles++;
        // Axis-aligned when its sides run along the axes, in either corner order.
        var axisAligned = (Near(x0, x3) && Near(x1, x2) && Near(y0, y1) && Near(y2, y3)) ||
                          (Near(x0, x1) && Near(x2, x3) && Near(y0, y3) && Near(y1, y2));
        _hidSkewed |= !axisAligned;
    }

    private void HiddenPaint(bool fill, bool stroke, bool evenOdd = false)
    {
        if (!DetectsHidden) return;
        // A path with no points records no backdrop, but the hidden path state is still reset
        // below.
        if (double.IsFinite(_hidLeft) && double.IsFinite(_hidBottom) && double.IsFinite(_hidRight) && double.IsFinite(_hidTop))
        {
            var bounds = new PdfRectangle(_hidLeft, _hidBottom, _hidRight, _hidTop);
            var rectangle = PathIsPlainRectangle();
            if (fill)
            {
                // A shape whose points would take the page past its budget of shape points is kept by
                // its bounds, in no colour.
                var tooLarge = !rectangle && _hidPointCount <= MaxHiddenTextPoints && _backdropShapePoints + _hidPointCount > MaxBackdropShapePointsPerPage;
                if (tooLarge) HiddenLimit(BackdropPointsLimit);
                var shape = rectangle || tooLarge ? null : PathShape(evenOdd);
                AddBackdrop(bounds, rectangle || shape is not null ? _state.FillColor : null, shape);
                // Only an opaque, unblended fill of known colour and shape covers earlier glyphs.
                if ((rectangle || shape is not null) && _state.FillColor is not null &&
                    _state.FillAlpha >= OpaqueAlpha && !_state.Blended)
                {
                    Cover(bounds, shape);
                }
            }
            if (stroke)
            {
                HiddenStroke(bounds, rectangle);
            }
        }
        // After any painting the hidden path state is reset, and a pending clip takes effect.
        HiddenEndPath();
    }

    /// <summary>Strokes no wider than this are ignored.</summary>
    private const double StrokeBackdropWidth = 2;

    /// <summary>Strokes with more points than this are boxed whole.</summary>
    private const int MaxStrokeBandSegments = 256;

    /// <summary>
    /// Segments of the stroke as band shapes: one band per straight segment, as wide as the stroke.
    /// Null for a path with curves or too many points.
    /// </summary>
    private ClipRegion? StrokeBands(double half)
    {
        if (_hidCurves || _hidPointCount > MaxStrokeBandSegments) return null;
        var regions = new List<PdfPoint[]>();
        for (var polygon = 0; polygon < _hidPolygons.Count; polygon++)
        {
            var points = _hidPolygons[polygon];
            // A closed polygon adds the segment from its last point back to its first.
            var count = _hidClosed.Contains(polygon) && points.Count > 2 ? points.Count + 1 : points.Count;
            for (var i = 1; i < count; i++)
            {
                var from = points[i - 1];
                var to = points[i % points.Count];
                var length = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
                if (length <= 0) continue;
                // nx, ny is the segment's unit normal scaled to half the width: a segment from 0 0
                // to 10 0 with half 2 gives a band from y -2 to y 2.
                var nx = -(to.Y - from.Y) / length * half;
                var ny = (to.X - from.X) / length * half;
                regions.Add([
                    new PdfPoint(from.X - nx, from.Y - ny),
                    new PdfPoint(to.X - nx, to.Y - ny),
                    new PdfPoint(to.X + nx, to.Y + ny),
                    new PdfPoint(from.X + nx, from.Y + ny)
                ]);
            }
        }
        return regions.Count > 0 ? new ClipRegion([.. regions], false) : null;
    }

    private void HiddenStroke(PdfRectangle bounds, bool plainRectangle)
    {
        var ctm = _state.Ctm;
        // Width in page space, scaled as in PathPaint.
        var width = _state.LineWidth * Math.Sqrt(Math.Abs(ctm.A * ctm.D - ctm.B * ctm.C));
        // Thin lines, dividers and underlines, hide nothing.
        if (width <= StrokeBackdropWidth) return;
        // The stroke's colour is known only when it is opaque, unblended and solid; a dashed
        // stroke leaves gaps.
        var color = _state.StrokeColor is { } stroke && _state.StrokeAlpha >= OpaqueAlpha && !_state.Blended && !_state.Dashed
            ? stroke : (ExtractedColor?)null;
        var half = width / 2;
        var wide = new PdfRectangle(bounds.Left - half, bounds.Bottom - half, bounds.Right + half, bounds.Top + half);
        // Example: a 100 by 50 rectangle stroked 4 wide gives four boxes: full-width strips from y
        // -2 to 2 and from 48 to 52, and side strips between them from x -2 to 2 and from 98 to
        // 102.
        if (plainRectangle && bounds.Right - bounds.Left > width && bounds.Top - bounds.Bottom > width)
        {
            // The stroke of a rectangle is its four sides: four boxes around the inner area, which
            // the stroke does not paint.
            var center = new PdfRectangle(bounds.Left + half, bounds.Bottom + half, bounds.Right - half, bounds.Top - half);
            AddBackdrop(new PdfRectangle(wide.Left, wide.Bottom, wide.Right, center.Bottom), color);
            AddBackdrop(new PdfRectangle(wide.Left, center.Top, wide.Right, wide.Top), color);
            AddBackdrop(new PdfRectangle(wide.Left, center.Bottom, center.Left, center.Top), color);
            AddBackdrop(new PdfRectangle(center.Right, center.Bottom, wide.Right, center.Top), color);
        }
        else
        {
            // Other strokes are boxed whole; the box keeps the colour only for a rectangle no
            // wider or taller than the stroke, which the stroke fills entirely.
            AddBackdrop(wide, plainRectangle ? color : null);
            if (!plainRectangle && color is not null)
            {
                // The bands of the stroke carry its colour where the box alone cannot.
                if (StrokeBands(half) is { } bands) AddBackdrop(wide, color, bands);
            }
        }
    }

    private void HiddenEndPath()
    {
        // A pending clip takes the path's bounds, intersected with the current clip bounds.
        if (_clipPending)
        {
            _clipPending = false;
            var box = double.IsFinite(_hidLeft)
                ? new PdfRectangle(_hidLeft, _hidBottom, _hidRight, _hidTop)
                // An empty clip path leaves nothing visible.
                : new PdfRectangle(0, 0, 0, 0);
            _state.ClipBounds = Intersect(_state.ClipBounds ?? box, box);
            // A rectangular clip is fully described by its bounds; other shapes also stack their
            // polygons as a clip shape.
            if (!PathIsPlainRectangle())
            {
                if (_hidPointCount > MaxHiddenTextPoints)
                {
                    HiddenLimit($"A clipping path has more than {MaxHiddenTextPoints} points, or a curve too large to flatten within a quarter point, and is judged by its bounds only; text outside its shape but inside its bounds is not detected as clipped.");
                }
                else
                {
                    // Every subpath of the clipping path is part of one region, under the clip's fill rule.
                    var shape = _hidPolygons.Where(p => p.Count >= 3).Select(p => p.ToArray()).ToArray();
                    if (shape.Length > 0)
                    {
                        AddClipShape(new ClipRegion(shape, _clipEvenOdd));
                    }
                }
            }
        }
        // Every path end resets the hidden path state.
        _hidLeft = _hidBottom = double.PositiveInfinity;
        _hidRight = _hidTop = double.NegativeInfinity;
        _hidRectangles = 0;
        _hidPointCount = 0;
        _hidPolygons.Clear();
        _hidClosed.Clear();
        _hidPolygonOpen = false;
        _hidOtherShapes = false;
        _hidSkewed = false;
        _hidCurves = false;
    }

    /// <summary>The current path is one upright rectangle.</summary>
    private bool PathIsPlainRectangle()
    {
        // Besides a single 're', four points joined by horizontal and vertical sides, perhaps with the
        // first repeated at the end, are a rectangle too.
        if (_hidRectangles == 1 && !_hidOtherShapes && !_hidSkewed) return true;
        // Apart from one 're', a path counts only as one polygon made of 'm' and 'l' points, all
        // of them stored.
        if (_hidRectangles != 0 || _hidCurves || _hidPolygons.Count != 1 || _hidPolygons[0].Count != _hidPointCount) return false;
        var points = _hidPolygons[0];
        var count = points.Count;
        // Example: points 0 0, 10 0, 10 5, 0 5, 0 0 drop the repeated end and alternate horizontal
        // and vertical sides, so they form a rectangle.
        if (count == 5 && Near(points[4].X, points[0].X) && Near(points[4].Y, points[0].Y)) count = 4;
        if (count != 4) return false;
        bool Horizontal(PdfPoint a, PdfPoint b) => Near(a.Y, b.Y) && !Near(a.X, b.X);
        bool Vertical(PdfPoint a, PdfPoint b) => Near(a.X, b.X) && !Near(a.Y, b.Y);
        var first = Horizontal(points[0], points[1]);
        for (var i = 0; i < 4; i++)
        {
            var (a, b) = (points[i], points[(i + 1) % 4]);
            if (!(i % 2 == 0 == first ? Horizontal(a, b) : Vertical(a, b))) return false;
        }
        return true;
    }

    /// <summary>The shape of the current path: every one of its subpaths, with the fill rule.</summary>
    private ClipRegion? PathShape(bool evenOdd)
    {
        // A path whose points were not all stored has no shape; polygons of fewer than three
        // points are dropped.
        if (_hidPointCount > MaxHiddenTextPoints) return null;
        var shape = _hidPolygons.Where(p => p.Count >= 3).Select(p => p.ToArray()).ToArray();
        return shape.Length > 0 ? new ClipRegion(shape, evenOdd) : null;
    }

    /// <summary>
    /// Stacks a clip over the current ones, unless they would hold more shapes or points than one page
    /// may spend judging them.
    /// </summary>
    private void AddClipShape(ClipRegion region)
    {
        var stacked = _state.ClipShapes ?? [];
        // Stacked clip shapes all apply; a new one is dropped when it would pass 32 shapes or
        // 16384 points in total.
        if (stacked.Length >= MaxClipShapes || stacked.Sum(s => s.PointCount) + region.PointCount > MaxClipShapePoints)
        {
            HiddenLimit($"The page nests more than {MaxClipShapes} clipping paths that are not rectangles, or more than {MaxClipShapePoints} points of them; the rest are judged by their bounds only, and text outside their shape but inside their bounds is not detected as clipped.");
            return;
        }
        _state.ClipShapes = [..stacked, region];
    }

    /// <summary>Reports a limit of the hidden-text detection, once per page and kind.</summary>
    private void HiddenLimit(string warning, bool incomplete = false)
    {
        // An incomplete limit marks the page even when its warning is already listed.
        if (incomplete) _page.Incomplete = true;
        if (_page.HiddenTextLimits.Contains(warning)) return;
        _page.Warnings.Add(warning);
        _page.HiddenTextLimits.Add(warning);
    }

    /// <summary>A clip the next path end installs.</summary>
    private void HiddenClip(bool evenOdd)
    {
        if (DetectsHidden)
        {
            _clipPending = true;
            _clipEvenOdd = evenOdd;
        }
    }

    /// <summary>A glyph drawn in a clipping text mode adds its box to the text clip.</summary>
    private void HiddenTextClipGlyph(PdfRectangle bounds)
    {
        // Rendering modes from FillClip on, 4 to 7, add to the clip.
        if (!DetectsHidden || _state.RenderingMode < PdfTextRenderingMode.FillClip) return;
        if (_textClipBoxes.Count < MaxVisibilityTerms) _textClipBoxes.Add(bounds);
        else _textClipOverflow = true;
    }

    /// <summary>The glyph boxes of the text object's clipping modes become the new clip.</summary>
    private void HiddenEndText()
    {
        // A text clip with too many glyphs is not applied at all.
        if (_textClipOverflow)
        {
            _textClipOverflow = false;
            _textClipBoxes.Clear();
            HiddenLimit($"A text clip has more than {MaxVisibilityTerms} glyphs; it is not judged, and text outside it is not detected as clipped.");
            return;
        }
        if (_textClipBoxes.Count == 0) return;
        // The union of the glyph boxes narrows the clip bounds, and each box becomes one polygon
        // of the clip shape.
        var box = new PdfRectangle(_textClipBoxes.Min(b => b.Left), _textClipBoxes.Min(b => b.Bottom),
            _textClipBoxes.Max(b => b.Right), _textClipBoxes.Max(b => b.Top));
        _state.ClipBounds = Intersect(_state.ClipBounds ?? box, box);
        AddClipShape(new ClipRegion(_textClipBoxes.Select(b =>
            new[] { new PdfPoint(b.Left, b.Bottom), new PdfPoint(b.Right, b.Bottom), new PdfPoint(b.Right, b.Top), new PdfPoint(b.Left, b.Top) }).ToArray(), false));
        _textClipBoxes.Clear();
    }

    /// <summary>A form's box clips what the form draws.</summary>
    private void HiddenFormBox(PdfRectangle? box)
    {
        if (DetectsHidden && box is { } area)
        {
            // The form's box in page space narrows the clip bounds.
            var converted = Transform(area, _state.Ctm);
            _state.ClipBounds = Intersect(_state.ClipBounds ?? converted, converted);
        }
    }

    /// <summary>The transparency state a graphics state dictionary establishes, when present.</summary>
    private void HiddenExtGState(PdfDictionary state)
    {
        // Alphas are clamped to 0 to 1; non-numbers leave them unchanged.
        if (state.Get(FillAlphaKey) is { } fillAlpha && PdfValue.IsNumber(fillAlpha))
            _state.FillAlpha = Math.Clamp(PdfValue.Number(fillAlpha, 1), 0, 1);
        if (state.Get(StrokeAlphaKey) is { } strokeAlpha && PdfValue.IsNumber(strokeAlpha))
            _state.StrokeAlpha = Math.Clamp(PdfValue.Number(strokeAlpha, 1), 0, 1);
        if (state.Get(BlendModeKey) is { } mode)
        {
            // Any blend mode other than Normal or Compatible counts as blending; an array gives
            // its first name.
            var name = mode is PdfArray { Count: > 0 } list ? PdfValue.Name(list[0]) : PdfValue.Name(mode);
            _state.BlendModeBlends = name is not (null or "Normal" or "Compatible");
        }
        if (state.Get(SoftMaskKey) is { } softMask)
        {
            // /SMask /None ends masking; a mask dictionary is judged for whether it hides
            // everything.
            _state.SoftMasked = PdfValue.Name(softMask) != "None";
            _state.SoftMaskHidesAll = _state.SoftMasked && PdfValue.Dictionary(softMask) is { } mask && SoftMaskHidesAll(mask);
        }
    }

    private const int MaxSoftMaskBytes = 64 * 1024;
    private const int MaxRememberedSoftMasks = 256;
    private readonly Dictionary<PdfDictionary, bool> _softMaskHides = new(ReferenceEqualityComparer.Instance);

    private bool SoftMaskHidesAll(PdfDictionary mask)
    {
        // Results are remembered per mask dictionary, up to 256.
        if (_softMaskHides.TryGetValue(mask, out var known)) return known;
        var hides = JudgeSoftMask(mask);
        if (_softMaskHides.Count < MaxRememberedSoftMasks) _softMaskHides[mask] = hides;
        return hides;
    }

    /// <summary>
    /// True when a soft mask hides everything drawn under it: its transfer function maps every value to
    /// zero, or its group leaves nothing through — a luminosity group over a black backdrop that paints
    /// only black, or an alpha group that paints nothing.
    /// </summary>
    private static bool JudgeSoftMask(PdfDictionary mask)
    {
        // Only Alpha and Luminosity masks with a group stream are judged; any other mask counts as
        // not hiding everything.
        var subtype = PdfValue.Name(mask.Get(SoftMaskSubtypeKey));
        if (subtype is not ("Alpha" or "Luminosity") || mask.Get(SoftMaskGroupKey) is not PdfStream group) return false;
        // A non-identity transfer decides alone when it zeros everything or cannot be told; only a
        // transfer that keeps zero at zero leaves the group to decide.
        if (mask.Get(TransferKey) is { } transfer && PdfValue.Name(transfer) != "Identity")
        {
            var ends = TransferEnds(transfer);
            if (ends != TransferZero.AtBlack) return ends == TransferZero.Everywhere;
        }
        var alpha = subtype == "Alpha";
        // A luminosity backdrop that is not black, or not an array, lets light through where the
        // group paints nothing.
        if (!alpha && mask.Get(BackdropColorKey) is { } backdrop &&
            (backdrop is not PdfArray array || !IsBlack(array.Select(c => PdfValue.Number(c, 1)).ToArray())))
        {
            return false;
        }
        // Groups that decode to more than MaxSoftMaskBytes are not judged.
        var data = DecodeAtMost(group, MaxSoftMaskBytes);
        return data is not null && GroupPaintsOnlyBlack(data, alpha);
    }

    /// <summary>What a transfer function does with its input, when it is simple enough to tell.</summary>
    private static TransferZero TransferEnds(PdfObject transfer)
    {
        // A missing component takes its default; a one-element array gives its number; anything
        // else is not a number.
        static double Component(PdfObject? value, double fallback) =>
            value is null ? fallback : value is PdfArray { Count: 1 } array ? PdfValue.Number(array[0], double.NaN) : double.NaN;

        var dictionary = transfer is PdfStream stream ? stream.Dictionary : PdfValue.Dictionary(transfer);
        if (dictionary is null) return TransferZero.Unknown;
        switch ((int)PdfValue.Number(dictionary.Get(PdfName.Of("FunctionType")), -1))
        {
            case 0 when transfer is PdfStream sampled: return SampledEnds(sampled);
            case 2:
            {
                // A type 2 function outputs C0 + x^N × (C1 - C0), so at input zero with a positive
                // exponent it gives C0.
                var zero = Component(dictionary.Get(PdfName.Of("C0")), 0);
                var one = Component(dictionary.Get(PdfName.Of("C1")), 1);
                var exponent = PdfValue.Number(dictionary.Get(PdfName.Of("N")), double.NaN);
                // A positive exponent keeps zero at C0; with C0 zero, C1 decides whether anything but
                // zero comes out.
                return exponent > 0 && !double.IsInfinity(exponent) && zero == 0
                    ? one != 0 ? TransferZero.AtBlack : TransferZero.Everywhere
                    : TransferZero.Unknown;
            }
            default: return TransferZero.Unknown;
        }
    }

    private enum TransferZero { Unknown, AtBlack, Everywhere }

    /// <summary>
    /// What a type-0 function with one input does: zero at its first encoded sample, and whether all of
    /// its samples are zero. Anything it does not cover is Unknown rather than a guess.
    /// </summary>
    private static TransferZero SampledEnds(PdfStream function)
    {
        var dictionary = function.Dictionary;
        var bits = (int)PdfValue.Number(dictionary.Get(PdfName.Of("BitsPerSample")), 0);
        var count = 0;
        // Only one-input functions of 1, 2, 4, 8, 16 or 32 bits, at least one sample and a
        // two-number range or decode are read.
        if (dictionary.GetArray(PdfName.Of("Size")) is not { Count: 1 } size ||
            (count = (int)PdfValue.Number(size[0], 0)) < 1 ||
            bits is not (1 or 2 or 4 or 8 or 16 or 32) ||
            (dictionary.GetArray(PdfName.Of("Range")) ?? dictionary.GetArray(PdfName.Of("Decode"))) is not { Count: 2 } range)
            return TransferZero.Unknown;
        var domain = dictionary.GetArray(PdfName.Of("Domain"));
        var domainLow = domain is { Count: 2 } d ? PdfValue.Number(d[0], double.NaN) : double.NaN;
        var encode = dictionary.GetArray(PdfName.Of("Encode"));
        var encoded = encode is null ? 0.0 : encode.Count == 2 ? PdfValue.Number(encode[0], double.NaN) : double.NaN;
        // at is the sample read for input 0: the first encoded index when the domain starts at 0
        // and that index is an integer in range, otherwise -1.
        var at = domainLow == 0 && encoded >= 0 && encoded <= count - 1 && encoded == Math.Floor(encoded) ? (int)encoded : -1;
        var decode = dictionary.GetArray(PdfName.Of("Decode")) is { Count: 2 } d2 ? d2 : range;
        var low = PdfValue.Number(decode[0], double.NaN);
        var high = PdfValue.Number(decode[1], double.NaN);
        // Example: 256 samples of 8 bits need 256 bytes.
        var needed = ((long)count * bits + 7) / 8;
        if (needed > MaxTransferSampleBytes || DecodeAtMost(function, MaxTransferSampleBytes) is not { } data || data.Length < needed)
            return TransferZero.Unknown;
        var scale = (ulong)(bits == 32 ? 0xFFFFFFFFL : (1L << bits) - 1);
        var first = double.NaN;
        var allZero = true;
        for (var sample = 0; sample < count; sample++)
        {
            ulong value = 0;
            for (var bit = 0; bit < bits; bit++)
            {
                var index = (long)sample * bits + bit;
                // Bits are read most significant first; 8 bits of 255 with decode 0 1 give 1.
                value = (value << 1) | (uint)((data[index / 8] >> (7 - (int)(index % 8))) & 1);
            }
            var output = low + value * (high - low) / scale;
            if (sample == at) first = output;
            allZero &= output == 0;
        }
        // Unknown when input 0 does not map to zero.
        if (first != 0) return TransferZero.Unknown;
        return allZero ? TransferZero.Everywhere : TransferZero.AtBlack;
    }

    /// <summary>Up to the allowance of decoded bytes; null when the filter chain gives more.</summary>
    private static byte[]? DecodeAtMost(PdfStream stream, int max)
    {
        try
        {
            using var source = stream.OpenDecoded();
            // Reading one byte more than allowed tells a stream that exceeds the allowance from
            // one that fits.
            var buffer = new byte[max + 1];
            var read = source.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return read > max ? null : buffer[..read];
        }
        catch (Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// True when the group's content paints nothing but black, in device colours and plain path
    /// operators; with <paramref name="nothing"/> set, true only when it paints nothing at all. Any
    /// operator outside that small set makes the answer false.
    /// </summary>
    private static bool GroupPaintsOnlyBlack(byte[] data, bool nothing)
    {
        var lexer = new PdfLexer(data, 0);
        // The last four numbers are kept in a ring; names are counted, so colour operators with a
        // name operand are rejected.
        Span<double> operands = stackalloc double[4];
        Span<char> letters = stackalloc char[2];
        var count = 0;
        var names = 0;
        var fillBlack = true;
        var strokeBlack = true;
        // Fill and stroke blackness are saved bit by bit on q; up to 64 levels fit in the ulong.
        ulong savedFills = 0, savedStrokes = 0;
        var depth = 0;
        while (lexer.Next() != PdfTokenKind.EndOfInput)
        {
            switch (lexer.Kind)
            {
                case PdfTokenKind.Integer:
                    operands[count++ % 4] = lexer.IntegerValue;
                    break;
                case PdfTokenKind.Real:
                    operands[count++ % 4] = lexer.RealValue;
                    break;
                case PdfTokenKind.Name:
                    count++;
                    names++;
                    break;
                case PdfTokenKind.Keyword:
                {
                    var token = lexer.TokenBytes;
                    // Operators longer than two letters, such as scn or Do, fail.
                    if (token.Length > letters.Length) return false;
                    var op = letters[..Encoding.ASCII.GetChars(token, letters)];
                    var numbers = operands[..Math.Min(count, 4)];
                    var hasName = names > 0;
                    var operandCount = count;
                    count = 0;
                    names = 0;
                    switch (op)
                    {
                        case "q":
                            if (depth == MaxSoftMaskSaveDepth) return false;
                            savedFills = (savedFills << 1) | (fillBlack ? 1UL : 0);
                            savedStrokes = (savedStrokes << 1) | (strokeBlack ? 1UL : 0);
                            depth++;
                            break;
                        case "Q":
                            if (depth <= 0) break;
                            fillBlack = (savedFills & 1) != 0;
                            strokeBlack = (savedStrokes & 1) != 0;
                            savedFills >>= 1;
                            savedStrokes >>= 1;
                            depth--;
                            break;
                        case "J": case "M": case "W": case "c": case "d": case "h": case "i": case "j":
                        case "l": case "m": case "n": case "v": case "w": case "y":
                        case "cm": case "re": case "ri": case "W*": case "gs":
                            // Geometry and line style paint nothing by themselves.
                            break;
                        case "G": case "K": case "g": case "k": case "rg": case "RG":
                        {
                            // Colour operators need exactly their operand count: 1 for g and G, 3
                            // for rg and RG, 4 for k and K.
                            if (hasName || operandCount != ColourOperands(op)) return false;
                            var black = IsBlack(numbers);
                            // Lower-case operators set the fill, upper-case ones the stroke.
                            if (char.IsLower(op[0])) fillBlack = black; else strokeBlack = black;
                            break;
                        }
                        case "F": case "f": case "f*":
                            // For an alpha mask any painting fails; for a luminosity mask only
                            // painting in a colour that is not black fails.
                            if (nothing || !fillBlack) return false;
                            break;
                        case "S": case "s":
                            if (nothing || !strokeBlack) return false;
                            break;
                        case "B": case "b": case "B*": case "b*":
                            if (nothing || !fillBlack || !strokeBlack) return false;
                            break;
                        default:
                            return false;
                    }
                    break;
                }
                // Strings, arrays and other tokens fail.
                default:
                    return false;
            }
        }
        return true;
    }

    private static int ColourOperands(ReadOnlySpan<char> op) =>
        op.SequenceEqual("g") || op.SequenceEqual("G") ? 1
        : op.SequenceEqual("rg") || op.SequenceEqual("RG") ? 3 : 4;

    private static bool IsBlack(ReadOnlySpan<double> components)
    {
        // Gray and RGB are black when every component is at most 0.001; CMYK is judged black by K
        // at or above OpaqueAlpha.
        switch (components.Length)
        {
            case 1:
            case 3:
                foreach (var component in components)
                {
                    if (component > 0.001) return false;
                }
                return true;
            case 4:
                return components[3] >= OpaqueAlpha;
            default:
                return false;
        }
    }

    /// <summary>Whether an image blanks what is behind it: a masked image covers nothing.</summary>
    private void HiddenImage(PdfDictionary image, PdfRectangle bounds, PdfMatrix ctm)
    {
        if (!DetectsHidden) return;
        // Every image is recorded as a backdrop of unknown colour.
        HiddenOpaque(bounds);
        // An image drawn skewed or rotated covers its parallelogram, not its whole bounds.
        var rotated = !(Math.Abs(ctm.B) < 1e-6 && Math.Abs(ctm.C) < 1e-6 || Math.Abs(ctm.A) < 1e-6 && Math.Abs(ctm.D) < 1e-6);
        // An image mask, a colour key or soft mask, or a soft mask in the image data leaves part of the
        // image's rectangle unpainted.
        var masked = image.Get(ImageMaskKey) is PdfBoolean { Value: true }
                     || image.Get(InlineImageMaskKey) is PdfBoolean { Value: true }
                     || image.ContainsKey(MaskKey) || image.ContainsKey(SoftMaskKey)
                     || PdfValue.Number(image.Get(SoftMaskInDataKey), 0) > 0;
        // Only unmasked, opaque, unblended images cover earlier glyphs.
        if (!masked && _state.FillAlpha >= OpaqueAlpha && !_state.Blended)
        {
            ClipRegion? shape = null;
            if (rotated)
            {
                var (ax, ay) = ctm.Transform(0, 0);
                var (bx, by) = ctm.Transform(1, 0);
                var (cx, cy) = ctm.Transform(1, 1);
                var (dx, dy) = ctm.Transform(0, 1);
                // The rotated image's parallelogram is its unit square's corners in order.
                shape = new ClipRegion([[new PdfPoint(ax, ay), new PdfPoint(bx, by), new PdfPoint(cx, cy), new PdfPoint(dx, dy)]], false);
            }
            Cover(bounds, shape);
        }
    }

    /// <summary>A painting in no known colour: text over it is not compared with its background.</summary>
    private void HiddenOpaque(PdfRectangle bounds)
    {
        if (DetectsHidden) AddBackdrop(bounds, null);
    }

    /// <summary>A shading paints the whole clip (or, without one, the whole page) in colours the shading alone knows.</summary>
    private void HiddenShading()
    {
        if (DetectsHidden) AddBackdrop(_state.ClipBounds ?? _cropBox, null);
    }

    private static bool AllOverlap(ClipRegion[] shapes, PdfRectangle bounds)
    {
        // Every clip shape must overlap the box.
        foreach (var shape in shapes)
        {
            if (!shape.Overlaps(bounds)) return false;
        }
        return true;
    }

    /// <summary>Whether a glyph being drawn can be seen, and if not, why.</summary>
    private TextVisibility GlyphVisibility(PdfRectangle bounds, double size)
    {
        var mode = _state.RenderingMode;
        // The first check that applies gives the reason: rendering mode, then optional content,
        // crop box, clip bounds, clip shapes, size, transparency and colour.
        if (mode is PdfTextRenderingMode.Invisible or PdfTextRenderingMode.Clip) return TextVisibility.Invisible;
        if (!DetectsHidden) return TextVisibility.Visible;
        if (_optionalContentOff > 0) return TextVisibility.OptionalContentOff;
        if (!Overlaps(bounds, _cropBox)) return TextVisibility.OutsideCropBox;
        if (_state.ClipBounds is { } clip && !Overlaps(bounds, clip)) return TextVisibility.Clipped;
        if (_state.ClipShapes is { } shapes && !_clipShapesFull)
        {
            // Each glyph costs two tests per clip point; once the page total passes
            // MaxClipTestsPerPage, shapes are no longer tested and only bounds clip.
            _clipTests += 2L * PointsOf(shapes);
            if (_clipTests > MaxClipTestsPerPage)
            {
                _clipShapesFull = true;
                HiddenLimit($"The text of the page lies in too many clipping paths that are not rectangles to judge them cheaply (more than {MaxClipTestsPerPage} tests); on the rest of the page they are judged by their bounds only.");
            }
            else if (!AllOverlap(shapes, bounds))
            {
                return TextVisibility.Clipped;
            }
        }
        if (size < MinReadableSize) return TextVisibility.TooSmall;
        var fills = mode is PdfTextRenderingMode.Fill or PdfTextRenderingMode.FillStroke or PdfTextRenderingMode.FillClip or PdfTextRenderingMode.FillStrokeClip;
        var strokes = mode is PdfTextRenderingMode.Stroke or PdfTextRenderingMode.FillStroke or PdfTextRenderingMode.StrokeClip or PdfTextRenderingMode.FillStrokeClip;
        // Text is transparent when neither the fill nor the stroke it draws is at least 0.05
        // opaque, or when its soft mask hides everything.
        if ((!fills || _state.FillAlpha < MinVisibleAlpha) && (!strokes || _state.StrokeAlpha < MinVisibleAlpha) || _state.SoftMaskHidesAll)
        {
            return TextVisibility.Transparent;
        }
        if (_backdropsFull) return TextVisibility.Visible;
        // The colour behind the glyph's centre; an unknown colour or an exhausted budget counts as
        // visible.
        if (Background((bounds.Left + bounds.Right) / 2, (bounds.Bottom + bounds.Top) / 2) is not { } behind || _backdropsFull)
        {
            return TextVisibility.Visible;
        }
        // Same colour as the background when every part the mode draws matches it; white text
        // where nothing was painted is reported so.
        return (!fills || Same(_state.FillColor, behind)) && (!strokes || Same(_state.StrokeColor, behind))
            ? TextVisibility.SameColorAsBackground
            : TextVisibility.Visible;
    }

    /// <summary>Marks the visible glyphs drawn earlier whose centre an opaque painting covers.</summary>
    private void Cover(PdfRectangle shape, ClipRegion? region = null)
    {
        // Nothing covers after the backdrop budget ran out, or while optional content is off.
        if (_backdropsFull || _optionalContentOff > 0) return;
        if (_state.ClipBounds is { } clip) shape = Intersect(shape, clip);
        if (shape.Right <= shape.Left || shape.Top <= shape.Bottom) return;
        RegisterGlyphs();
        // Glyphs held for /ActualText are covered too, since they are not yet among the page's
        // glyphs.
        if (_actualText is { } frame && !CoverAll(frame.Glyphs, shape, region)) return;
        var low = BandFloor(shape.Bottom);
        var high = BandFloor(shape.Top);
        // When the shape spans more bands than the page has glyph bands, or lies outside the int
        // range, only the glyph bands are walked; otherwise bands from low to high are looked up.
        if (!(high - low + 1 <= _glyphBands.Count) || low < int.MinValue / 2 || high > int.MaxValue / 2)
        {
            // A shape over more bands than hold glyphs walks the bands that do.
            foreach (var (band, glyphs) in _glyphBands)
            {
                if (band >= low && band <= high && !CoverAll(glyphs, shape, region)) return;
            }
            return;
        }
        for (var band = (int)low; band <= (int)high; band++)
        {
            if (_glyphBands.TryGetValue(band, out var glyphs) && !CoverAll(glyphs, shape, region)) return;
        }
    }

    private bool CoverAll(List<TextGlyph> glyphs, PdfRectangle shape, ClipRegion? region)
    {
        var clips = _state.ClipShapes;
        foreach (var glyph in glyphs)
        {
            // Every glyph tested counts, and running out of tests stops covering for the page.
            if (++_backdropTests > MaxBackdropTestsPerPage) return StopCovers();
            var bounds = glyph.Bounds;
            var x = (bounds.Left + bounds.Right) / 2;
            var y = (bounds.Bottom + bounds.Top) / 2;
            // A glyph is covered only when visible and its centre lies in the shape's box, its
            // region and all clip shapes.
            if (glyph.Visibility != TextVisibility.Visible || x < shape.Left || x > shape.Right || y < shape.Bottom || y > shape.Top)
            {
                continue;
            }
            if (region is not null)
            {
                _backdropTests += region.PointCount;
                if (_backdropTests > MaxBackdropTestsPerPage) return StopCovers();
                if (!region.Contains(x, y)) continue;
            }
            if (clips is not null)
            {
                _backdropTests += PointsOf(clips);
                if (_backdropTests > MaxBackdropTestsPerPage) return StopCovers();
                if (!InAll(clips, x, y)) continue;
            }
            glyph.Visibility = TextVisibility.Covered;
        }
        return true;
    }

    private bool StopCovers()
    {
        StopColours($"The page paints too many shapes over its text to judge them cheaply (more than {MaxBackdropTestsPerPage} tests); text in the colour of its background or covered by a later shape is not detected on the rest of the page.");
        return false;
    }

    /// <summary>Files the page's glyphs added since the last call into bands by their height.</summary>
    private void RegisterGlyphs()
    {
        var glyphs = _page.Glyphs;
        // Glyphs are filed once, in the order added, from where the last call stopped.
        while (_registeredGlyphs < glyphs.Count)
        {
            var glyph = glyphs[_registeredGlyphs];
            var band = Band((glyph.Bounds.Bottom + glyph.Bounds.Top) / 2);
            if (!_glyphBands.TryGetValue(band, out var list))
            {
                _glyphBands[band] = list = [];
            }
            list.Add(glyph);
            _registeredGlyphs++;
        }
    }

    /// <summary>True when an optional content group or membership dictionary is off.</summary>
    private bool IsOptionalContentOff(PdfObject? value)
    {
        // A non-dictionary means no optional content.
        if (PdfValue.Dictionary(value) is not { } dictionary) return false;
        if (PdfValue.Name(dictionary.Get(TypeKey)) != "OCMD") return IsGroupOff(dictionary);
        if (_membershipOff.TryGetValue(dictionary, out var known)) return known;
        // The term count restarts for each membership dictionary.
        _visibilityTerms = 0;
        var on = IsMembershipOn(dictionary);
        var tooLarge = VisibilityTooLarge;
        if (tooLarge)
        {
            HiddenLimit($"A visibility expression of optional content has more than {MaxVisibilityTerms} terms or is nested deeper than {MaxVisibilityDepth}; its content is treated as hidden.");
        }
        // An expression too large to judge counts as off.
        var off = tooLarge || !on;
        if (_membershipOff.Count < MaxRememberedMemberships) _membershipOff[dictionary] = off;
        return off;
    }

    /// <summary>
    /// Without a set of groups that are off, every group counts as on.
    /// </summary>
    private bool IsGroupOff(PdfDictionary group) => _groupsOff?.Contains(group) ?? false;

    private bool IsMembershipOn(PdfDictionary membership)
    {
        // /VE takes precedence over /OCGs and /P.
        if (membership.Get(PdfName.Of("VE")) is PdfArray expression) return Evaluate(expression, 1);
        var groupsValue = membership.Get(PdfName.Of("OCGs"));
        PdfDictionary[] groups = groupsValue is PdfArray array
            ? array.Select(item => PdfValue.Dictionary(item)).OfType<PdfDictionary>().ToArray()
            : PdfValue.Dictionary(groupsValue) is { } single ? [single] : [];
        // A membership with no groups is on.
        if (groups.Length == 0) return true;
        // /P defaults to AnyOn: on when any group is on.
        return PdfValue.Name(membership.Get(PdfName.Of("P"))) switch
        {
            "AllOn" => groups.All(g => !IsGroupOff(g)),
            "AllOff" => groups.All(IsGroupOff),
            "AnyOff" => groups.Any(IsGroupOff),
            _ => groups.Any(g => !IsGroupOff(g))
        };
    }

    private bool VisibilityTooLarge => _visibilityTerms > MaxVisibilityTerms;

    private bool Evaluate(PdfArray expression, int depth)
    {
        // Passing the depth limit pushes the count over its limit, which makes the caller treat
        // the content as off.
        if (depth > MaxVisibilityDepth) _visibilityTerms = MaxVisibilityTerms + 1;
        // Expressions shorter than two elements and unknown operators evaluate as on.
        if (++_visibilityTerms > MaxVisibilityTerms || expression.Count < 2) return true;
        switch (PdfValue.Name(expression[0]))
        {
            case "Not":
                return !EvaluateOperand(expression[1], depth);
            case "And":
                for (var i = 1; i < expression.Count && !VisibilityTooLarge; i++)
                {
                    if (!EvaluateOperand(expression[i], depth)) return false;
                }
                return true;
            case "Or":
                for (var i = 1; i < expression.Count && !VisibilityTooLarge; i++)
                {
                    if (EvaluateOperand(expression[i], depth)) return true;
                }
                return false;
            default:
                return true;
        }
    }

    private bool EvaluateOperand(PdfObject item, int depth)
    {
        if (++_visibilityTerms > MaxVisibilityTerms) return true;
        var resolved = item.Resolve();
        if (resolved is PdfArray nested) return Evaluate(nested, depth + 1);
        // A group operand that is not a dictionary counts as on.
        return PdfValue.Dictionary(resolved) is not { } group || !IsGroupOff(group);
    }

    /// <summary>The colour of the newest painting under the point; white when there is none, null when it is unknown.</summary>
    private ExtractedColor? Background(double x, double y)
    {
        var newest = -1;
        // Looks in the point's band, then the tall paintings, keeping the newest index found.
        if (_bands.TryGetValue(Band(y), out var band)) newest = Newest(band, x, y, newest);
        newest = Newest(_tallBackdrops, x, y, newest);
        // No painting under the point means the page's white.
        return newest < 0 ? White : _backdrops[newest].Color;
    }

    private int Newest(List<int> indexes, double x, double y, int newerThan)
    {
        // Lists are ascending, so scanning from the end meets newer paintings first, and the scan
        // stops at any index not newer than one already found: after the band gives 40, the tall
        // list stops at its first index of 40 or below.
        for (var i = indexes.Count - 1; i >= 0; i--)
        {
            var index = indexes[i];
            if (index <= newerThan) break;
            if (++_backdropTests > MaxBackdropTestsPerPage)
            {
                StopColours($"The text of the page lies over too many shapes to compare colours cheaply (more than {MaxBackdropTestsPerPage} tests); text in the colour of its background or covered by a later shape is not detected on the rest of the page.");
                return newerThan;
            }
            var (bounds, _, shapes) = _backdrops[index];
            if (x >= bounds.Left && x <= bounds.Right && y >= bounds.Bottom && y <= bounds.Top && InShapes(shapes, x, y))
            {
                return index;
            }
        }
        return newerThan;
    }

    private bool InShapes(ClipRegion[]? shapes, double x, double y)
    {
        // A painting without shapes covers its whole bounds.
        if (shapes is null) return true;
        _backdropTests += PointsOf(shapes);
        if (_backdropTests > MaxBackdropTestsPerPage)
        {
            StopColours($"The text of the page lies over too many shapes to compare colours cheaply (more than {MaxBackdropTestsPerPage} tests); text in the colour of its background or covered by a later shape is not detected on the rest of the page.");
            return false;
        }
        return InAll(shapes, x, y);
    }

    private static int PointsOf(ClipRegion[] regions)
    {
        var points = 0;
        foreach (var region in regions) points += region.PointCount;
        return points;
    }

    private static bool InAll(ClipRegion[] regions, double x, double y)
    {
        foreach (var region in regions)
        {
            if (!region.Contains(x, y)) return false;
        }
        return true;
    }

    /// <summary>Records a painting behind later text, with its colour when known, filed into bands by height.</summary>
    private void AddBackdrop(PdfRectangle bounds, ExtractedColor? color, ClipRegion? shape = null)
    {
        // Paintings under a mask that hides everything or in optional content that is off are not
        // recorded.
        if (_state.SoftMaskHidesAll || _optionalContentOff > 0) return;
        if (_state.ClipBounds is { } clip) bounds = Intersect(bounds, clip);
        if (bounds.Right <= bounds.Left || bounds.Top <= bounds.Bottom || _backdropsFull) return;
        if (_backdrops.Count >= MaxBackdrops)
        {
            StopColours($"The page paints more than {MaxBackdrops} shapes; text in the colour of its background or covered by a later shape is not detected on the rest of the page.");
            return;
        }
        var index = _backdrops.Count;
        ClipRegion[]? shapes = null;
        if (color is not null)
        {
            var clips = _state.ClipShapes ?? [];
            // A known colour applies only within its own shape and the current clip shapes; when
            // the budget refuses those shapes, the colour becomes unknown.
            shapes = shape is not null ? [shape, .. clips] : (clips.Length != 0 ? clips : null);
            if (shapes is not null && !KeepRegions(shapes))
            {
                color = null;
                shapes = null;
            }
        }
        _backdrops.Add((bounds, color, shapes));
        // Example: bounds from y 10 to 100 fall in bands 0 to 3.
        var low = BandFloor(bounds.Bottom);
        var high = BandFloor(bounds.Top);
        // Paintings over 64 bands or more, or with bands outside half the int range, go to the
        // tall list.
        if (!(high - low < MaxBandsPerBackdrop) || low < int.MinValue / 2 || high > int.MaxValue / 2)
        {
            _tallBackdrops.Add(index);
            return;
        }
        for (var band = (int)low; band <= (int)high; band++)
        {
            if (!_bands.TryGetValue(band, out var list))
            {
                _bands[band] = list = [];
            }
            list.Add(index);
        }
    }

    /// <summary>Keeps the shapes of a painting when the page's budget of shape points allows them.</summary>
    private bool KeepRegions(ClipRegion[] regions)
    {
        var added = 0;
        foreach (var region in regions)
        {
            // Regions already kept cost nothing more.
            if (!_keptRegions.Contains(region)) added += region.PointCount;
        }
        if (_backdropShapePoints + added > MaxBackdropShapePointsPerPage)
        {
            HiddenLimit(BackdropPointsLimit);
            return false;
        }
        _backdropShapePoints += added;
        foreach (var region in regions) _keptRegions.Add(region);
        return true;
    }

    private void StopColours(string warning)
    {
        // Only the first stop is reported.
        if (_backdropsFull) return;
        _backdropsFull = true;
        _page.Warnings.Add(warning);
        _page.HiddenTextLimits.Add(warning);
    }

    private static double BandFloor(double y) => Math.Floor(y / BandHeight);

    private static int Band(double y)
    {
        var band = BandFloor(y);
        // Bands outside half the int range fold into int.MinValue.
        return band >= int.MinValue / 2 && band <= int.MaxValue / 2 ? (int)band : int.MinValue;
    }

    /// <summary>
    /// Colours are compared in RGB within SameColorTolerance per component; a null text colour
    /// never matches.
    /// </summary>
    private static bool Same(ExtractedColor? text, ExtractedColor behind) =>
        text is { } color &&
        Math.Abs(color.R - behind.R) <= SameColorTolerance &&
        Math.Abs(color.G - behind.G) <= SameColorTolerance &&
        Math.Abs(color.B - behind.B) <= SameColorTolerance;

    /// <summary>
    /// Boxes that only touch do not overlap.
    /// </summary>
    private static bool Overlaps(PdfRectangle a, PdfRectangle b) =>
        a.Left < b.Right && b.Left < a.Right && a.Bottom < b.Top && b.Bottom < a.Top;

    private static PdfRectangle Intersect(PdfRectangle a, PdfRectangle b)
    {
        var left = Math.Max(a.Left, b.Left);
        var bottom = Math.Max(a.Bottom, b.Bottom);
        // The result never inverts: disjoint boxes give an empty box at the larger left and
        // bottom, so 0 0 10 10 with 20 20 30 30 gives 20 20 20 20.
        var right = Math.Max(left, Math.Min(a.Right, b.Right));
        var top = Math.Max(bottom, Math.Min(a.Top, b.Top));
        return new PdfRectangle(left, bottom, right, top);
    }

    private static PdfRectangle Transform(PdfRectangle box, PdfMatrix matrix)
    {
        // The bounding box of the four transformed corners.
        var (x0, y0) = matrix.Transform(box.Left, box.Bottom);
        var (x1, y1) = matrix.Transform(box.Right, box.Bottom);
        var (x2, y2) = matrix.Transform(box.Right, box.Top);
        var (x3, y3) = matrix.Transform(box.Left, box.Top);
        return new PdfRectangle(Math.Min(Math.Min(x0, x1), Math.Min(x2, x3)), Math.Min(Math.Min(y0, y1), Math.Min(y2, y3)),
            Math.Max(Math.Max(x0, x1), Math.Max(x2, x3)), Math.Max(Math.Max(y0, y1), Math.Max(y2, y3)));
    }

    /// <summary>
    /// Equal within a hundredth of a unit.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) <= 0.01;
}

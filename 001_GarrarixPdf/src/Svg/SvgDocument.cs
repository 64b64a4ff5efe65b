/*
 * Holds the parsed SVG tree, the parser that produced it and the root's size and viewBox, and
 * replays the tree into a PdfCanvas. Parse, Load and ParseGlyphs all go through the private Load,
 * which takes the parser's results as one tuple and keeps them for the object's lifetime. Draw
 * maps SVG user space onto a caller's rectangle and hands the tree to SvgRenderer. DrawGlyph does
 * the same into a font's em square for a single glyph id, using GlyphAncestors to find the groups
 * that lead to it. TextRuns walks the same tree plus the parser's mask, pattern and marker
 * resources to expose their text.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

// A parsed SVG vector document ready to render into a PDF content stream.
public sealed class SvgDocument
{
    private readonly SvgGroup _root;
    private readonly SvgParser _parser;
    /// <summary>
    /// Present only when the root declared a viewBox; Draw and DrawGlyph then add the viewBox
    /// transform, computed with _aspectRatio.
    /// </summary>
    private readonly (double MinX, double MinY, double Width, double Height)? _viewBox;
    private readonly string _aspectRatio;
    /// <summary>
    /// Root size in SVG user units; Width and Height divide it by 4/3 to give points, so a root 400
    /// units wide measures 300 points.
    /// </summary>
    private readonly double _userWidth;
    private readonly double _userHeight;

    private SvgDocument(SvgGroup root, SvgParser parser, double width, double height,
        (double MinX, double MinY, double Width, double Height)? viewBox, string aspectRatio)
    {
        _root = root;
        _parser = parser;
        _userWidth = width;
        _userHeight = height;
        _viewBox = viewBox;
        _aspectRatio = aspectRatio;
    }

    // The intrinsic size in points, for laying the drawing out.
    public double Width => _userWidth / 1.3333333333333333;

    public double Height => _userHeight / 1.3333333333333333;

    public static SvgDocument Parse(string svg, SvgOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(svg);

        using var reader = new StringReader(svg);
        return Load(reader, options);
    }

    public static SvgDocument Load(Stream stream, SvgOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // leaveOpen keeps the caller's stream usable after loading, and the reader picks its
        // encoding from a byte-order mark when one is present.
        using var reader = new StreamReader(stream, encoding: null, detectEncodingFromByteOrderMarks: true,
            bufferSize: -1, leaveOpen: true);
        return Load(reader, options);
    }

    internal static SvgDocument ParseGlyphs(string svg, SvgOptions? options)
    {
        ArgumentNullException.ThrowIfNull(svg);
        using var reader = new StringReader(svg);
        return Load(reader, options, glyphs: true);
    }

    private static SvgDocument Load(TextReader reader, SvgOptions? options, bool glyphs = false)
    {
        // A null options value falls back to the shared SvgOptions.Default.
        var (root, parser, width, height, viewBox, aspect) = SvgParser.Parse(reader, options ?? SvgOptions.Default, glyphs);
        return new SvgDocument(root, parser, width, height, viewBox, aspect);
    }

    // Draws the drawing with its top-left corner at (x, y) at the intrinsic size.
    public void Draw(PdfCanvas canvas, double x, double y) => Draw(canvas, x, y, Width, Height);

    public void Draw(PdfCanvas canvas, double x, double y, double width, double height) =>
        Draw(canvas, x, y, width, height, null);

    internal void Draw(PdfCanvas canvas, double x, double y, double width, double height, SvgTextFace? face)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Zero, negative, NaN or infinite sizes throw before any state is saved on the canvas.
        Positive(width, nameof(width));
        Positive(height, nameof(height));

        canvas.SaveState();
        // Scales user units into the target box and flips the y axis: user (0,0) lands at (x, y +
        // height) and (_userWidth, _userHeight) at (x + width, y). Drawing a root 400 units wide
        // into 300 points gives an x scale of 0.75. This SaveState and the RestoreState at the end
        // keep the transform and clip from leaking into later canvas operations.
        canvas.Transform(SvgRenderer.Safe(new PdfMatrix(width / _userWidth, 0, 0, -height / _userHeight, x, y + height)));
        // Drawing is clipped to the intrinsic area.
        canvas.Rectangle(0, 0, _userWidth, _userHeight).Clip().EndPath();

        var transform = PdfMatrix.Identity;
        if (_viewBox is { } view)
        {
            // The viewBox transform is applied to the canvas and also handed to the renderer
            // below; an identity result adds no operator.
            transform = SvgRenderer.Safe(SvgParser.ViewBoxTransform(view, _userWidth, _userHeight, _aspectRatio));
            if (!transform.IsIdentity) canvas.Transform(transform);
        }

        new SvgRenderer(canvas, _parser, new PdfRectangle(0, 0, _userWidth, _userHeight), transform, face)
            .Draw(_root);
        canvas.RestoreState();
    }

    // The document's text runs, including those inside masks, patterns and markers.
    internal System.Collections.Generic.IEnumerable<SvgTextRun> TextRuns()
    {
        var pending = new System.Collections.Generic.Stack<SvgNode>();
        pending.Push(_root);
        // Resource children are pushed after the root, so they pop first. The explicit stack
        // avoids recursion on deep trees.
        foreach (var resource in _parser.Masks.Values.Concat<SvgResource>(_parser.Patterns.Values).Concat(_parser.Markers.Values))
            foreach (var child in resource.Children) pending.Push(child);
        while (pending.TryPop(out var node))
        {
            // A text node yields its runs and is not descended; only groups push their children.
            if (node is SvgText text)
            {
                foreach (var run in text.Runs) yield return run;
                continue;
            }
            if (node is SvgGroup group) foreach (var child in group.Children) pending.Push(child);
        }
    }

    // One glyph, drawn in the font's own coordinates.
    internal void DrawGlyph(PdfCanvas canvas, int glyphId, double unitsPerEm,
        PdfRectangle bounds, SvgTextFace? face = null, PdfColor? textColor = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        Positive(unitsPerEm, nameof(unitsPerEm));

        canvas.SaveState();
        // Flips y for the glyph, and the viewBox is then fitted to a unitsPerEm square instead of
        // the document's own size.
        canvas.Transform(1, 0, 0, -1, 0, 0);
        var transform = PdfMatrix.Identity;
        if (_viewBox is { } view)
        {
            transform = SvgRenderer.Safe(SvgParser.ViewBoxTransform(view, unitsPerEm, unitsPerEm, _aspectRatio));
            if (!transform.IsIdentity) canvas.Transform(transform);
        }
        // The glyph box is stored y-down, the space a glyph is drawn into is
        // y-up, hence the negation.
        var area = new PdfRectangle(bounds.Left, -bounds.Top, bounds.Right, -bounds.Bottom);
        // The renderer is limited to the requested glyph id and the groups enclosing it; the
        // ancestor set is null when no node carries that id.
        new SvgRenderer(canvas, _parser, area, transform, face)
        {
            OnlyGlyph = glyphId,
            GlyphAncestors = GlyphAncestors(glyphId),
            TextColor = true,
            KnownTextColor = textColor,
        }.Draw(_root);
        canvas.RestoreState();
    }

    // The groups on the path from the root to the glyph, or null when no node carries it.
    private HashSet<SvgGroup>? GlyphAncestors(int glyphId)
    {
        var path = new List<SvgGroup>();

        // Depth-first search that leaves path holding the groups enclosing the first match; the
        // matching node itself is never added. Branches deeper than 256 count as not found.
        bool Find(SvgGroup group, int depth)
        {
            if (depth > 256) return false;
            path.Add(group);
            foreach (var child in group.Children)
            {
                if (child.GlyphId == glyphId
                    || (child is SvgGroup nested && Find(nested, depth + 1)))
                    return true;
            }
            path.RemoveAt(path.Count - 1);
            return false;
        }

        if (!Find(_root, 0)) return null;

        var ancestors = new HashSet<SvgGroup>();
        foreach (var group in path) ancestors.Add(group);
        return ancestors;
    }

    /// <summary>
    /// Returns its argument so it can validate inline, as SvgContent does for the optional width
    /// and height.
    /// </summary>
    internal static double Positive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name, value, "The value must be a positive, finite number of points.");
        return value;
    }
}

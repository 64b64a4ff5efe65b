using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// A stroke already resolved to the colour, width and dash pattern it will paint with.
/// </summary>
public sealed record DisplayStroke(PdfColor Color, double Opacity, double Width,
    PdfLineCap LineCap, PdfLineJoin LineJoin, double MiterLimit, IReadOnlyList<double> Dash, double DashPhase);

/// <summary>
/// A path that has been laid out on a page, in page coordinates.
/// </summary>
public sealed class DisplayPath : DisplayItem
{
    /// <summary>
    /// The path stays in content-area coordinates and Transform maps it to the page, so one PdfPath
    /// instance can be shared by several items with different transforms.
    /// </summary>
    internal DisplayPath(PdfPath path, PdfMatrix transform, DisplayFill fill, DisplayStroke stroke, PdfBlendMode blendMode)
    {
        Path = path;
        Transform = transform;
        Fill = fill;
        Stroke = stroke;
        BlendMode = blendMode;
    }

    /// <summary>The geometry, in the coordinate space of the content area it belongs to.</summary>
    public PdfPath Path { get; }

    /// <summary>The mapping from the content-area coordinates of <see cref="Path"/> to the page.</summary>
    public PdfMatrix Transform { get; }

    /// <summary>The fill, or <see langword="null"/> if the path is not filled.</summary>
    public DisplayFill? Fill { get; }

    /// <summary>The stroke, or <see langword="null"/> if the path is not stroked.</summary>
    public DisplayStroke? Stroke { get; }

    /// <summary>The blend mode the path is painted with.</summary>
    public PdfBlendMode BlendMode { get; }
}

/// <summary>
/// A single positioned glyph of a laid-out text run.
/// </summary>
/// <param name="Transform">The glyph origin together with the font size and any horizontal scaling.</param>
public readonly record struct DisplayGlyph(int Code, int GlyphId, string Text, PdfMatrix Transform, double Advance)
{
    /// <summary>The horizontal position of the glyph origin, in points.</summary>
    public double X => Transform.E;

    /// <summary>The baseline of the run, in points above the bottom of the page.</summary>
    public double Y => Transform.F;
}

/// <summary>
/// A run of text on one baseline, set in a single font and size.
/// </summary>
public sealed class DisplayText : DisplayItem
{
    /// <summary>
    /// The glyph list is kept by reference, so a mutable list the caller changes later changes the
    /// run as well.
    /// </summary>
    internal DisplayText(
        PdfFont font,
        double fontSize,
        PdfTextRenderingMode renderingMode,
        DisplayFill? fill,
        DisplayStroke? stroke,
        PdfBlendMode blendMode,
        IReadOnlyList<DisplayGlyph> glyphs)
    {
        Font = font;
        FontSize = fontSize;
        RenderingMode = renderingMode;
        Fill = fill;
        Stroke = stroke;
        BlendMode = blendMode;
        Glyphs = glyphs;
    }

    /// <summary>The font the run is set in.</summary>
    public PdfFont Font { get; }

    /// <summary>The underlying outline font, or <see langword="null"/> for other kinds of font.</summary>
    public OpenTypeFont? OpenTypeFont => Font switch
    {
        PdfEmbeddedFont embedded => embedded.Font,
        PdfColorFont color => color.Font,
        _ => null,
    };

    /// <summary>The size the glyphs are drawn at, in points.</summary>
    public double FontSize { get; }

    /// <summary>How the glyphs are painted.</summary>
    public PdfTextRenderingMode RenderingMode { get; }

    /// <summary>The fill, or <see langword="null"/> if the glyphs are not filled.</summary>
    public DisplayFill? Fill { get; }

    /// <summary>The stroke, or <see langword="null"/> if the glyphs are not stroked.</summary>
    public DisplayStroke? Stroke { get; }

    /// <summary>The blend mode the glyphs are painted with.</summary>
    public PdfBlendMode BlendMode { get; }

    /// <summary>The positioned glyphs.</summary>
    public IReadOnlyList<DisplayGlyph> Glyphs { get; }

    /// <summary>
    /// Gets the outline of a glyph, laid out the way the glyph is drawn.
    /// Returns <see langword="null"/> for fonts whose glyphs are not outlines.
    /// </summary>
    /// <param name="glyph">A glyph of <see cref="Glyphs"/>.</param>
    public PdfPath? GetOutline(DisplayGlyph glyph)
    {
        var font = OpenTypeFont;
        // Glyph ids outside zero to GlyphCount - 1 give null before any glyph data is read. Fonts
        // that are neither embedded nor colour fonts have no OpenTypeFont and give null too.
        if (font is null || glyph.GlyphId < 0 || glyph.GlyphId >= font.GlyphCount)
        {
            return null;
        }

        // Malformed glyph data surfaces as one of the exception types filtered below and turns
        // into null, the same answer as for a font without outlines; any other exception type
        // still propagates to the caller.
        try
        {
            // Font units are converted to text units, which are thousandths of the font size.
            const double toTextUnits = 1000.0;
            // Example: with 2048 units per em the scale is 1000 / 2048 ≈ 0.488, so an advance of
            // 1024 font units becomes 500 text units, half the font size. The result stays in text
            // units; the glyph's Transform, which carries the font size, is not applied here.
            var scale = toTextUnits / font.UnitsPerEm;
            return GlyphPaths.Read(font, glyph.GlyphId, null).Transform(new PdfMatrix(scale, 0, 0, scale, 0, 0));
        }
        catch (Exception e) when (
            e is InvalidDataException or InvalidOperationException
                or IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            return null;
        }
    }
}

/// <summary>
/// An image that has been laid out on a page.
/// </summary>
public sealed class DisplayImage : DisplayItem
{
    /// <summary>
    /// Opacity is stored without clamping, so the zero-to-one range rests with the caller; a
    /// non-null StencilColor is what marks the image as a stencil.
    /// </summary>
    internal DisplayImage(PdfImageXObject image, PdfMatrix transform, double opacity, PdfColor? stencilColor, PdfBlendMode blendMode)
    {
        Image = image;
        Transform = transform;
        Opacity = opacity;
        StencilColor = stencilColor;
        BlendMode = blendMode;
    }

    /// <summary>The decoded image.</summary>
    public PdfImageXObject Image { get; }

    /// <summary>The mapping to the page, which places the image's unit square; PDF images are drawn bottom-up.</summary>
    public PdfMatrix Transform { get; }

    /// <summary>The opacity of the image, in the range of zero to one.</summary>
    public double Opacity { get; }

    /// <summary>The colour a stencil image is painted in, or <see langword="null"/> for an image that is not a stencil.</summary>
    public PdfColor? StencilColor { get; }

    /// <summary>The blend mode the image is painted with.</summary>
    public PdfBlendMode BlendMode { get; }
}

/// <summary>
/// A smooth-shading that has been laid out on a page.
/// </summary>
public sealed class DisplayShading : DisplayItem
{
    internal DisplayShading(PdfShading shading, PdfMatrix transform, double opacity, PdfBlendMode blendMode)
    {
        Shading = shading;
        Transform = transform;
        Opacity = opacity;
        BlendMode = blendMode;
    }

    /// <summary>The shading pattern.</summary>
    public PdfShading Shading { get; }

    /// <summary>The mapping from pattern space to the page.</summary>
    public PdfMatrix Transform { get; }

    /// <summary>The opacity of the shading, in the range of zero to one.</summary>
    public double Opacity { get; }

    /// <summary>The blend mode the shading is painted with.</summary>
    public PdfBlendMode BlendMode { get; }
}

/// <summary>
/// A page imported from an existing PDF document, painted at a given size and position.
/// </summary>
public sealed class DisplayImportedPage : DisplayItem
{
    /// <summary>
    /// PageNumber is stored as given and is not checked here against the pages of Source.
    /// </summary>
    internal DisplayImportedPage(string source, int pageNumber, PdfMatrix transform)
    {
        Source = source;
        PageNumber = pageNumber;
        Transform = transform;
    }

    /// <summary>The path of the document being imported.</summary>
    public string Source { get; }

    /// <summary>The one-based number of the imported page.</summary>
    public int PageNumber { get; }

    /// <summary>The mapping from the imported page's media box to the page it is imported on.</summary>
    public PdfMatrix Transform { get; }
}

/// <summary>
/// Starts a clipping region; subsequent items are drawn only where the path lies.
/// Every <see cref="DisplayPushClip"/> is matched by a <see cref="DisplayPopClip"/>.
/// </summary>
public sealed class DisplayPushClip : DisplayItem
{
    /// <summary>
    /// Items up to the matching DisplayPopClip are clipped by Path mapped through Transform; the
    /// pop restores the region in force before this push.
    /// </summary>
    internal DisplayPushClip(PdfPath path, PdfMatrix transform, PdfFillRule rule)
    {
        Path = path;
        Transform = transform;
        Rule = rule;
    }

    /// <summary>The geometry the clipping region follows, in the coordinate space of its content area.</summary>
    public PdfPath Path { get; }

    /// <summary>The mapping from the content-area coordinates of <see cref="Path"/> to the page.</summary>
    public PdfMatrix Transform { get; }

    /// <summary>How the interior of the path is decided.</summary>
    public PdfFillRule Rule { get; }
}

/// <summary>
/// Ends the innermost clipping region of a <see cref="DisplayPushClip"/>.
/// </summary>
public sealed class DisplayPopClip : DisplayItem
{
    /// <summary>
    /// Carries no data; which region it ends follows only from its position in the item sequence,
    /// so the relative order of items must be kept whenever lists are merged or reordered.
    /// </summary>
    internal DisplayPopClip()
    {
    }
}

/// <summary>
/// Starts a transparency group; subsequent items are composited as one object with the group's
/// opacity, blend mode and soft mask. Every <see cref="DisplayPushGroup"/> is matched by a <see cref="DisplayPopGroup"/>.
/// </summary>
public sealed class DisplayPushGroup : DisplayItem
{
    /// <summary>
    /// Opacity applies once to the composited group, so two overlapping opaque items inside a group
    /// of 0.5 show as one half-transparent shape rather than a darker patch where they overlap.
    /// </summary>
    internal DisplayPushGroup(double opacity, PdfBlendMode blendMode, bool isolated, bool knockout)
    {
        Opacity = opacity;
        BlendMode = blendMode;
        Isolated = isolated;
        Knockout = knockout;
    }

    /// <summary>The constant opacity of the whole group, in the range of zero to one.</summary>
    public double Opacity { get; }

    /// <summary>The blend mode the finished group is combined with the area below it.</summary>
    public PdfBlendMode BlendMode { get; }

    /// <summary>Whether items of the group composite only against what the group itself draws.</summary>
    public bool Isolated { get; }

    /// <summary>Whether items of the group composite against the original backdrop rather than the group's own progress.</summary>
    public bool Knockout { get; }
}

/// <summary>
/// Ends the innermost transparency group of a <see cref="DisplayPushGroup"/>.
/// </summary>
public sealed class DisplayPopGroup : DisplayItem
{
    /// <summary>
    /// Closes the most recent DisplayPushGroup still open; like the other pop markers, it relies
    /// solely on its place in the sequence.
    /// </summary>
    internal DisplayPopGroup()
    {
    }
}

/// <summary>
/// Starts masking; subsequent items are seen only where the mask lets light through.
/// Every <see cref="DisplayPushSoftMask"/> is matched by a <see cref="DisplayPopSoftMask"/>.
/// </summary>
public sealed class DisplayPushSoftMask : DisplayItem
{
    /// <summary>
    /// Transform is captured when the mask is pushed, so content drawn later under a different
    /// transform does not move the mask.
    /// </summary>
    internal DisplayPushSoftMask(PdfSoftMask mask, PdfMatrix transform)
    {
        Mask = mask;
        Transform = transform;
    }

    /// <summary>The mask whose form gives the amount of light let through.</summary>
    public PdfSoftMask Mask { get; }

    /// <summary>The mapping from the space the mask is defined in to the page, the one in force with the mask installed.</summary>
    public PdfMatrix Transform { get; }
}

/// <summary>
/// Ends the innermost soft mask of a <see cref="DisplayPushSoftMask"/>.
/// </summary>
public sealed class DisplayPopSoftMask : DisplayItem
{
    /// <summary>
    /// Closes the most recent DisplayPushSoftMask still open; items after it are no longer masked
    /// by it.
    /// </summary>
    internal DisplayPopSoftMask()
    {
    }
}

/// <summary>
/// Starts marked content; <see cref="Tag"/> names its role and <see cref="Properties"/> its attributes.
/// Every <see cref="DisplayBeginMarked"/> is matched by a <see cref="DisplayEndMarked"/>.
/// </summary>
public sealed class DisplayBeginMarked : DisplayItem
{
    /// <summary>
    /// A blank tag still opens a section that a DisplayEndMarked must close.
    /// </summary>
    internal DisplayBeginMarked(string tag, PdfPropertyList? properties)
    {
        Tag = tag;
        Properties = properties;
    }

    /// <summary>The role the content plays; blank for content laid out outside the tagging model.</summary>
    public string Tag { get; }

    /// <summary>The attributes of the content, or <see langword="null"/> when it has none.</summary>
    public PdfPropertyList? Properties { get; }
}

/// <summary>
/// Ends the innermost marked content of a <see cref="DisplayBeginMarked"/>.
/// </summary>
public sealed class DisplayEndMarked : DisplayItem
{
    /// <summary>
    /// Closes the most recent DisplayBeginMarked still open, including one with a blank tag.
    /// </summary>
    internal DisplayEndMarked()
    {
    }
}

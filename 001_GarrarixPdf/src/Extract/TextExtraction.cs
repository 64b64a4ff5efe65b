/*
 * Public results of text extraction: glyphs, lines of glyphs in reading order, and runs of glyphs
 * within a line. Each glyph keeps its own geometry and code but delegates font, color, size, angle
 * and rendering mode to a TextGlyphStyle. TextGlyphStyle.With returns the existing instance when
 * nothing changed, so glyphs with the same style can share one object. Marked-content data (tag,
 * MCID, structure element, language, artifact details) comes from an optional MarkedContentInfo
 * and is null or default when the glyph lies outside marked content. Lines and runs compute their
 * bounds as the union of their glyphs' rectangles.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Extract;

/// <summary>One glyph emitted by text extraction.</summary>
public sealed class TextGlyph
{
    /// <summary>
    /// Convenience overload that packs the loose style values into a fresh TextGlyphStyle.
    /// </summary>
    internal TextGlyph(string text, int code, PdfRectangle bounds, double x, double y, double advance, double fontSize, double angle,
        ExtractedFont font, ExtractedColor? color, PdfTextRenderingMode renderingMode, double spaceWidth)
        : this(text, code, bounds, x, y, advance, new TextGlyphStyle(font, color, renderingMode, fontSize, angle, spaceWidth)) { }
    /// <summary>
    /// NaN marks extents that were never supplied; these init-only values default to NaN.
    /// </summary>
    internal double BelowBaseline { get; init; } = double.NaN;
    internal double AboveBaseline { get; init; } = double.NaN;
    /// <summary>
    /// -1 until a position is assigned.
    /// </summary>
    internal int LogicalIndex { get; set; } = -1;
    internal TextGlyph(string text, int code, PdfRectangle bounds, double x, double y, double advance, TextGlyphStyle style)
    { Text = text; CharacterCode = code; Bounds = bounds; X = x; Y = y; Advance = advance; Style = style; }
    public string Text { get; }
    public int CharacterCode { get; }
    public PdfRectangle Bounds { get; }
    public double X { get; }
    public double Y { get; }
    public double Advance { get; }
    internal TextGlyphStyle Style { get; }
    public double FontSize => Style.FontSize;
    public double Angle => Style.Angle;
    public ExtractedFont Font => Style.Font;
    public ExtractedColor? Color => Style.Color;
    public PdfTextRenderingMode RenderingMode => Style.RenderingMode;
    public TextVisibility Visibility { get; internal set; }
    public bool IsVisible => Visibility == TextVisibility.Visible;
    internal double SpaceWidth => Style.SpaceWidth;
    internal TextDirection BaseDirection { get; set; }
    internal object? Replacement { get; set; }
    internal MarkedContentInfo? Marked { get; set; }
    internal string? ShapeText { get; set; }
    public string? MarkedContentTag => Marked?.Tag;
    public int? MarkedContentId => Marked?.Mcid;
    public PdfStructureElement? StructureElement => Marked?.Element;
    /// <summary>
    /// -1 when the glyph carries no marked-content info.
    /// </summary>
    internal int StructureOrder => Marked?.Order ?? -1;
    public string? Language => Marked?.Language;
    /// <summary>
    /// False outside marked content, because a missing Marked means no artifact.
    /// </summary>
    public bool IsArtifact => Marked?.IsArtifact ?? false;
    public string? ArtifactType => Marked?.ArtifactType;
    public string? ArtifactSubtype => Marked?.ArtifactSubtype;
    public override string ToString() => Text;
}

/// <summary>Visual style shared by extracted glyphs.</summary>
internal sealed class TextGlyphStyle
{
    public TextGlyphStyle(ExtractedFont font, ExtractedColor? color, PdfTextRenderingMode renderingMode, double fontSize, double angle, double spaceWidth)
    { Font = font; Color = color; RenderingMode = renderingMode; FontSize = fontSize; Angle = angle; SpaceWidth = spaceWidth; }
    public ExtractedFont Font { get; }
    public ExtractedColor? Color { get; }
    public PdfTextRenderingMode RenderingMode { get; }
    public double FontSize { get; }
    public double Angle { get; }
    public double SpaceWidth { get; }
    /// <summary>
    /// The font is compared by reference and the numbers with double.Equals, so NaN matches NaN and
    /// an unchanged style returns this instead of a new object.
    /// </summary>
    public TextGlyphStyle With(ExtractedFont font, ExtractedColor? color, PdfTextRenderingMode renderingMode,
        double fontSize, double angle, double spaceWidth) =>
        ReferenceEquals(Font, font) && Color == color && RenderingMode == renderingMode && FontSize.Equals(fontSize) && Angle.Equals(angle) && SpaceWidth.Equals(spaceWidth)
            ? this : new(font, color, renderingMode, fontSize, angle, spaceWidth);
}

/// <summary>A sequence of glyphs joined into reading order.</summary>
public sealed class TextLine
{
    /// <summary>
    /// A null character map becomes an empty array, so CharacterGlyphs is never null.
    /// </summary>
    internal TextLine(string text, IReadOnlyList<TextGlyph> glyphs, IReadOnlyList<TextRun> runs, int[]? characterGlyphs = null)
    { CharacterGlyphs = characterGlyphs ?? []; Text = text; Glyphs = glyphs; Runs = runs; Bounds = Union(glyphs); }
    internal int[] CharacterGlyphs { get; }
    /// <summary>The line's reading-order string.</summary>
    public string Text { get; }
    public IReadOnlyList<TextGlyph> Glyphs { get; }
    public IReadOnlyList<TextRun> Runs { get; }
    public PdfRectangle Bounds { get; }
    public override string ToString() => Text;
    /// <summary>
    /// Takes min left/bottom and max right/top over all glyphs. For example, (0,0,5,10) and
    /// (5,-2,9,8) give (0,-2,9,10). An empty list returns the default rectangle instead of the
    /// MaxValue/MinValue sentinels.
    /// </summary>
    internal static PdfRectangle Union(IReadOnlyList<TextGlyph> glyphs)
    {
        var left = double.MaxValue; var bottom = double.MaxValue; var right = double.MinValue; var top = double.MinValue;
        foreach (var glyph in glyphs)
        {
            left = Math.Min(left, glyph.Bounds.Left); bottom = Math.Min(bottom, glyph.Bounds.Bottom);
            right = Math.Max(right, glyph.Bounds.Right); top = Math.Max(top, glyph.Bounds.Top);
        }
        return glyphs.Count == 0 ? default : new(left, bottom, right, top);
    }
}

/// <summary>Adjacent glyphs with one visible style run.</summary>
public sealed class TextRun
{
    /// <summary>
    /// Requires at least one glyph, since the font, size, color and angle are copied from the first
    /// glyph only.
    /// </summary>
    internal TextRun(string text, IReadOnlyList<TextGlyph> glyphs)
    {
        Text = text; Glyphs = glyphs; Bounds = TextLine.Union(glyphs);
        var first = glyphs[0]; Font = first.Font; FontSize = first.FontSize; Color = first.Color; Angle = first.Angle;
    }
    /// <summary>The run's characters in reading order (see <see cref="TextLine.Text"/>).</summary>
    public string Text { get; }
    public IReadOnlyList<TextGlyph> Glyphs { get; }
    public PdfRectangle Bounds { get; }
    public ExtractedFont Font { get; }
    public double FontSize { get; }
    public ExtractedColor? Color { get; }
    public double Angle { get; }
    public override string ToString() => Text;
}

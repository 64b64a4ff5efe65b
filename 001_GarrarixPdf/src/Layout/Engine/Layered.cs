using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Where in its box a placed piece is anchored, and the signed offset from that anchor.</summary>
internal sealed record Placement(Anchor Anchor, double OffsetX, double OffsetY, bool IsPosition, double? Width)
{
    /// <summary>How tall a placed piece may grow.</summary>
    public double? MaxHeight { get; init; }

    /// <summary>What happens when the wrapped text would be taller than <see cref="MaxHeight"/>.</summary>
    public Overflow Overflow { get; init; } = Overflow.Clip;

    /// <summary>What is being placed, for naming the object that could not fit its box.</summary>
    public string? What { get; init; }

    /// <summary>How far to turn the piece, in degrees.</summary>
    public double Rotate { get; init; }

    /// <summary>Where the anchor point lands, as <see cref="Length"/>s rather than numbers — resolved against the
    /// element's own box, once that box is known (<see cref="Resolve"/>).</summary>
    internal (Length X, Length Y, Length? Width)? Lengths { get; init; }

    /// <summary>Whether a placement's offset is measured from the page's body area.</summary>
    public bool InBody { get; init; }

    /// <summary>Whether a placement's offset is measured from the physical page.</summary>
    public bool OnPage { get; init; }

    /// <summary>This same decision with its lengths worked out against the element's own box and font size (<see cref="Lengths"/>).</summary>
    public Placement Resolve(Rect box, double fontSize)
    {
        // Copied once so the nullable tuple is read a single time.
        var l = Lengths;
        // With no lengths, the offsets and width are already in points and nothing depends on the
        // box or font size.
        if (l is null) return this;
        // A width that is absent or zero resolves to null, so no width is set. Any other width is
        // kept at 0.000001 points or more, so a width that works out to zero or less still stays
        // positive. Lengths is cleared so that resolving the result again returns it unchanged.
        return this with
        {
            OffsetX = l.Value.X.ToPoints(box.Width, fontSize),
            OffsetY = l.Value.Y.ToPoints(box.Height, fontSize),
            Width = (l.Value.Width ?? default(Length)) is var w && w != default(Length)
                ? Math.Max(0.000001, w.ToPoints(box.Width, fontSize)) : null,
            Lengths = null,
        };
    }
}

/// <summary>One thing a layered page is made of — each with its own page condition, visibility, opacity and blend.</summary>
internal abstract class LayerItem
{
    /// <summary>
    /// A null condition puts the item on every page (see AppliesTo).
    /// </summary>
    protected LayerItem(Func<PageInfo, bool>? when, Visibility visibility)
    {
        When = when;
        Visibility = visibility;
        // Starts fully opaque. An object initializer runs after this constructor, so a
        // GroupOpacity set there replaces the 1.
        GroupOpacity = 1;
    }

    /// <summary>The pages it applies to — null is all of them.</summary>
    public Func<PageInfo, bool>? When { get; }

    /// <summary>Where and when the item is shown.</summary>
    public Visibility Visibility { get; }

    /// <summary>The opacity the whole element is painted at (default 1).</summary>
    public double GroupOpacity { get; init; }

    /// <summary>The blend mode the element is composed with (default null — normal).</summary>
    public PdfBlendMode? GroupBlend { get; init; }

    /// <summary>The artifact kind the item is marked as, or null.</summary>
    public LayerArtifact? Artifact { get; set; }

    /// <summary>The element's layer name, or null.</summary>
    public string? Layer { get; set; }

    /// <summary>The element's alternative text, or null.</summary>
    public string? Alt { get; set; }

    /// <summary>
    /// The short name this item is reported by, for example when it cannot be placed.
    /// </summary>
    public abstract string Describe();

    /// <summary>Whether the item should be painted on this page when it is reached.</summary>
    public bool AppliesTo(PageInfo page) => When is null || When(page);
}

/// <summary>A block placed on a layered page.</summary>
internal sealed class PlaceLayerItem(Placement placement, IReadOnlyList<Node> content, bool avoid, Func<PageInfo, bool>? when, Visibility visibility) : LayerItem(when, visibility)
{
    /// <summary>Where the block lands.</summary>
    public Placement Placement { get; } = placement;

    /// <summary>The block's content.</summary>
    public IReadOnlyList<Node> Content { get; } = content;

    /// <summary>Whether the body's text avoids the block.</summary>
    public bool Avoid { get; } = avoid;

    /// <summary>How the body's text wraps around the block.</summary>
    public TextWrap? Wrap { get; set; }

    /// <summary>The area the block's own text is set inside.</summary>
    public FloatShape? Shape { get; set; }

    /// <summary>The wrap outline, one run per row, relative to the block's top-left.</summary>
    public IReadOnlyList<(double Width, double Height)>? Outline { get; set; }

    /// <summary>The references the place's blocks were laid out to.</summary>
    public List<ElementRef> Refs { get; } = [];

    /// <summary>
    /// Every placed block reports the same name. Its content and placement are not part of it.
    /// </summary>
    public override string Describe() => "Place";
}

/// <summary>Art drawn with the full graphics on a layered page: the draw action receives the canvas and the content area's size.</summary>
internal sealed class CanvasLayerItem(Action<PdfCanvas, Size> draw, Func<PageInfo, bool>? when, Visibility visibility) : LayerItem(when, visibility)
{
    /// <summary>Paints into the page at its content area's size.</summary>
    public Action<PdfCanvas, Size> Draw { get; } = draw;

    /// <summary>The draw action that is also told which part it is being laid on; null on a one part canvas.</summary>
    public Action<PdfCanvas, Size, PartPosition>? PartDraw { get; init; }

    /// <summary>
    /// The draw action cannot be described, so every canvas item reports the same name.
    /// </summary>
    public override string Describe() => "Canvas";
}

/// <summary>Rotated text drawn across a page, at a constant opacity.</summary>
internal sealed class WatermarkLayerItem(string text, double size, double opacity, double rotate, PdfColor color,
    Func<PageInfo, bool>? when, Visibility visibility)
    : LayerItem(when, visibility)
{
    /// <summary>What is printed.</summary>
    public string Text { get; } = text;

    /// <summary>The font size.</summary>
    public double Size { get; } = size;

    /// <summary>The constant alpha it is drawn at.</summary>
    public double Opacity { get; } = opacity;

    /// <summary>Degrees of rotation.</summary>
    public double Rotate { get; } = rotate;

    /// <summary>The ink's solid colour.</summary>
    public PdfColor Color { get; } = color;

    /// <summary>
    /// Only an excerpt of the text is shown, so a long watermark keeps the description short.
    /// </summary>
    public override string Describe() => $"Watermark(\"{Node.Excerpt(Text)}\")";
}

/// <summary>A page of an embedded document drawn on a layered page.</summary>
internal sealed class ImportLayerItem(ImportSource source, int page, Func<PageInfo, bool>? when, Visibility visibility)
    : LayerItem(when, visibility)
{
    /// <summary>The imported document.</summary>
    public ImportSource Source { get; } = source;

    /// <summary>The one-based page inside the document.</summary>
    public int Page { get; } = page;

    /// <summary>
    /// The page number is shown as given, one-based, not as an index.
    /// </summary>
    public override string Describe() => $"Import({Source.Name}, page: {Page})";
}

/// <summary>A painted background area on a layered page.</summary>
internal sealed class PaintLayerItem(string name, BackgroundArea area, double bleed, double opacity, PdfBlendMode? blend,
    Action<PdfCanvas, PdfRectangle> paint, Func<PageInfo, bool>? when, Visibility visibility)
    : LayerItem(when, visibility)
{
    /// <summary>
    /// Kept only for Describe. The area, bleed and paint action say nothing about which background
    /// this is.
    /// </summary>
    private readonly string itemName = name;

    /// <summary>The area this stands for.</summary>
    public BackgroundArea Area { get; } = area;

    /// <summary>Extra points every way.</summary>
    public double Bleed { get; } = bleed;

    /// <summary>The opacity it is painted at.</summary>
    public double Opacity { get; } = opacity;

    /// <summary>The blend mode it is painted with, else null.</summary>
    public PdfBlendMode? Blend { get; } = blend;

    /// <summary>What draws the placed rectangle's own content.</summary>
    public Action<PdfCanvas, PdfRectangle> Paint { get; } = paint;

    /// <summary>Whether the item's painted rectangle is a picture.</summary>
    public bool IsPicture { get; init; }

    /// <summary>
    /// Returns the name passed to the constructor, so two paint items can be told apart.
    /// </summary>
    public override string Describe() => itemName;
}

using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Records an element's drawn geometry so it can be resolved to page space once every
/// fragment has been laid out; it carries no ink of its own. When drawn, it registers
/// the link areas of its source node.
/// </summary>
internal sealed class AnchorMark : Drawn
{
    public AnchorMark(IReadOnlyList<ElementRef> refs, Rect border, Rect content, double? firstBaseline = null,
        double? lastBaseline = null, object? source = null)
    {
        Refs = refs;
        Source = source;
        Border = border;
        Content = content;
        FirstBaseline = firstBaseline;
        LastBaseline = lastBaseline;
    }

    public IReadOnlyList<ElementRef> Refs { get; }

    /// <summary>The layout object whose links this mark registers; only a node
    /// contributes any.</summary>
    public object? Source { get; }
    /// <summary>The border box; a hyperlink's area covers it.</summary>
    public Rect Border { get; }
    /// <summary>The content box.</summary>
    public Rect Content { get; }
    public double? FirstBaseline { get; }
    public double? LastBaseline { get; }

    /// <summary>Whether the first text line carries its indentation; null while no
    /// text line has been drawn.</summary>
    public bool? FirstLineIndented { get; set; }

    /// <summary>The paragraph's own fitting record.</summary>
    public TextFitting? Fitted { get; set; }

    internal override bool IsMark => true;

    /// <summary>
    /// Builds a fragment's geometry in page space, with the baselines mapped at the
    /// content box's horizontal centre.
    /// </summary>
    public LayoutFragment Fragment(ElementRef element, int pageNumber, PageSize size, LayoutAffine at)
    {
        // Each baseline's y is mapped at the content box's centre, so a transform that mixes x
        // into y gives one consistent value.
        var center = Content.X + Content.Width / 2;
        // A missing baseline stays null rather than being mapped.
        var first = FirstBaseline is { } fb ? at.Map(center, fb).Y : (double?)null;
        var last = LastBaseline is { } lb ? at.Map(center, lb).Y : (double?)null;
        return new LayoutFragment(element, pageNumber, size,
            at.Bounds(Border), at.Bounds(Content), first, last)
        {
            FirstLineIndented = FirstLineIndented,
            Fitted = Fitted
        };
    }

    public override void Draw(RenderContext context)
    {
        // Each area link is offset by the border box's origin; the node's own
        // hyperlink covers the whole border box.
        if (Source is Node source && source.AreaLinks is { } areas)
            foreach (var area in areas)
            {
                // The description falls back from the text to the URI, then the attachment, then
                // the target's name.
                var description = area.Link.Description ?? area.Link.Uri ?? area.Link.Attachment ??
                    area.Link.Target.Name;
                // Area rectangles are relative to the border box, so they are shifted by its
                // origin here.
                var origin = new Rect(Border.X + area.Area.X, Border.Y + area.Area.Y,
                    area.Area.Width, area.Area.Height);
                context.Renderer.AddLinkArea(area.Link, description, area,
                    LinkAreas.Quad(context, origin), Tag);
            }
        // A node's own hyperlink is added as well as any area links, not instead of them.
        if (Source is Node { Hyperlink: { } link } node)
        {
            // Alt text comes before the URI here, unlike in the area links.
            var description = link.Description ?? node.AltText ?? link.Uri ??
                link.Attachment ?? link.Target.Name;
            // An existing Link structure element takes the area: the one that links
            // this tag, or its parent when that is a Link.
            var linkTag = Tag switch
            {
                { LinkedBy: { } linkedBy } => linkedBy,
                { Role: not "Link", Parent: { Role: "Link" } parent } => parent,
                _ => Tag
            };
            // The whole border box becomes the link's area.
            context.Renderer.AddLinkArea(link, description, node,
                LinkAreas.Quad(context, Border), linkTag);
        }
    }
}

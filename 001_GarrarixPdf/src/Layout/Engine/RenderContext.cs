using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// What <see cref="Drawn.Draw"/> needs: the canvas, the page height (coordinates
/// come out of the layouter as an origin at the top left, the page's the other
/// way up), the page (margins, size), and the renderer behind the canvas.
/// </summary>
internal sealed class RenderContext
{
    public RenderContext(PdfCanvas canvas, double pageHeight, PageInfo page, Renderer renderer,
        PdfDictionary resources)
    {
        // The canvas learns the page it draws on.
        Canvas = Bound(canvas, page);
        // Pass the sheet height in points: Y and OnPage flip every y against it.
        PageHeight = pageHeight;
        Page = page;
        Renderer = renderer;
        Resources = resources;
        // The identity origin leaves layout coordinates unchanged until a content body sets its
        // own.
        Origin = (0, 0, 1);
    }

    public PdfCanvas Canvas { get; }

    public double PageHeight { get; }

    public PageInfo Page { get; }

    /// <summary>
    /// The placed part being drawn, null outside one.
    /// </summary>
    public PartPosition? Part { get; init; }

    public Renderer Renderer { get; }

    /// <summary>
    /// The placement's /Resources: what scoped xobjects and scoped fonts
    /// resolve against.
    /// </summary>
    public PdfDictionary? Resources { get; }

    /// <summary>
    /// A layout y, measured down from the top, as the canvas's y, measured up
    /// from the bottom.
    /// </summary>
    public double Y(double layoutY) => PageHeight - layoutY;

    private static PdfCanvas Bound(PdfCanvas canvas, PageInfo page)
    {
        // Set in the constructor so the canvas knows its page before any item draws.
        canvas.LayoutPage = page;
        return canvas;
    }

    /// <summary>
    /// The placed part's position on the sheet, in points from the top-left
    /// and growing downward — the element's layout coordinates map by
    /// multiplying with the scale and adding it. 0, 0, 1 outside a content
    /// body's.
    /// </summary>
    public (double X, double Y, double Scale) Origin { get; set; }

    /// <summary>
    /// The whole sheet, in the canvas's coordinates.
    /// </summary>
    public PdfRectangle Sheet => new(0, 0, Page.Size.Width, PageHeight);

    /// <summary>
    /// A layout rectangle mapped through <see cref="Origin"/> onto the sheet, in
    /// the canvas's coordinates.
    /// </summary>
    public PdfRectangle OnPage(Rect rect)
    {
        var (x, y, scale) = Origin;

        // The y axis flips, so the layout Bottom becomes the lower canvas y. With Origin (20, 30,
        // 0.5), PageHeight 800 and rect (10, 40, 100, 60), the result is (25, 720, 70, 750).
        return new PdfRectangle(x + scale * rect.X, PageHeight - (y + scale * rect.Bottom),
            x + scale * rect.Right, PageHeight - (y + scale * rect.Y));
    }

    /// <summary>
    /// Whether the draw pass reports bookmarks on this page.
    /// </summary>
    public bool CollectBookmarks { get; set; }

    /// <summary>
    /// The perspective transform the canvas is drawing under, or null.
    /// </summary>
    public PdfMatrix3D? Perspective { get; set; }

    /// <summary>
    /// Nesting depth of open perspective transforms — 0 outside them.
    /// </summary>
    public int TransformDepth { get; set; }

    /// <summary>
    /// The items deferred to the end of the draw pass, or null.
    /// </summary>
    public HashSet<Drawn>? Deferred { get; set; }

    /// <summary>
    /// The structure tags the canvas draws under in a tagged document, or
    /// null in an untagged one — the decision made once, so the drawn
    /// items don't know about marking.
    /// </summary>
    public TagWriter? Tags { get; init; }

    /// <summary>
    /// Whether the canvas reports the element stream — decided once for the
    /// draw pass.
    /// </summary>
    public bool TracksElements { get; init; }

    /// <summary>
    /// The declared elements currently drawing, outermost first — threaded
    /// down the draw so an item only announces a change.
    /// </summary>
    public IReadOnlyList<ElementRef> Elements { get; set; }

    /// <summary>
    /// Draws one laid-out item; when elements are tracked and the item has an
    /// owner, the owner's elements are announced to the canvas for the
    /// duration of the drawing.
    /// </summary>
    public void DrawItem(Drawn item)
    {
        if (TracksElements && item.Owner is { } owner)
        {
            // The outer chain is kept so it can be restored once this owner's drawing ends.
            var outer = Elements;

            Elements = owner.Chain(outer);
            Canvas.MarkOwner(Elements);

            // Restored in finally, so a failing draw never leaves later items announced under this
            // owner.
            try
            {
                Draw(item);
            }
            finally
            {
                Elements = outer;
                Canvas.MarkOwner(outer);
            }

            // Return here so the item is not drawn a second time below.
            return;
        }

        Draw(item);
    }

    /// <summary>
    /// Draws an item, through the structure tags in a tagged document.
    /// </summary>
    private void Draw(Drawn item)
    {
        // In a tagged document the TagWriter draws the item, so the drawing falls inside the
        // item's tag.
        if (Tags is { } tags)
        {
            tags.Draw(item, this);
            return;
        }

        item.Draw(this);
    }
}

using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// One laid-out item that draws itself onto a page.
/// </summary>
internal abstract class Drawn
{
    /// <summary>
    /// The structure tag this item's drawing falls under, or null — recorded
    /// where the item is created, drawn where the canvas knows the content
    /// stream (RenderContext.Draw).
    /// </summary>
    public StructNode? Tag { get; set; } = TagScope.Current;

    /// <summary>
    /// Whether the item is a mark: it draws nothing of its own.
    /// </summary>
    internal virtual bool IsMark => false;

    /// <summary>
    /// Draws the item onto the page.
    /// </summary>
    public abstract void Draw(RenderContext context);

    /// <summary>
    /// The element that owns this item's drawing, or null outside one.
    /// </summary>
    public DrawnOwner? Owner { get; set; }
}

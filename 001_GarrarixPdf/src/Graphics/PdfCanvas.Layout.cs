using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// What the layout engine notes on a canvas while it draws a page: the page, and where in the content the
/// elements change that the following operators are drawn on behalf of, which the display list reads back.
/// </summary>
public sealed partial class PdfCanvas
{
    /// <summary>The laid-out page being drawn, or null on a canvas the layout does not draw.</summary>
    internal PageInfo? LayoutPage { get; set; }

    /// <summary>The content offsets at which the owning elements change, with the elements from there on; null until one is marked.</summary>
    internal List<(int Offset, object Element)>? OwnerMarks { get; private set; }

    /// <summary>Notes that what is drawn from here on is drawn on behalf of <paramref name="elements"/> (null: of none).</summary>
    internal void MarkOwner(IReadOnlyList<ElementRef>? elements) => (OwnerMarks ??= []).Add((Content.Length, elements!));
}

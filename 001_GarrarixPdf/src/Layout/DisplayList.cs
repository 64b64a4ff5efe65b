using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// A document's pages carrying the items a renderer is to draw, together with the layout
/// that determined where they are: the display list
/// <see cref="ComposedDocument.DisplayList" /> returns, so that a caller
/// can draw the items into its own display structure.
/// </summary>
/// <remarks>
/// This exposes the same arrangement as the document a <see cref="ComposedDocument" />
/// produces and <see cref="Layout" />, so a caller need not read the document it has
/// just drawn in order to locate its items.
/// </remarks>
public sealed class DisplayList
{
    internal DisplayList(LayoutResult layout, IReadOnlyList<DisplayPage> pages)
    {
        // Both values come from one layout run in ComposedDocument.DisplayList, so Pages matches
        // the pages of Layout one for one.
        Layout = layout;
        Pages = pages;
    }

    /// <summary>Gets where each of the document's blocks went, the record <see cref="ComposedDocument.Layout">ComposedDocument.Layout</see> returns.</summary>
    public LayoutResult Layout { get; }

    /// <summary>Gets the document's pages in order, each with its items.</summary>
    public IReadOnlyList<DisplayPage> Pages { get; }

    /// <summary>Interprets the content of a canvas into display items.</summary>
    /// <param name="canvas">The content to interpret.</param>
    /// <param name="transform">The transformation mapping the content's coordinates into the target document's display space.</param>
    /// <returns>The items the content draws.</returns>
    public static IReadOnlyList<DisplayItem> FromCanvas(Graphics.PdfCanvas canvas, Graphics.PdfMatrix transform)
    {
        // A null canvas is rejected here, before any interpretation starts.
        if (canvas == null)
        {
            throw new ArgumentNullException(nameof(canvas));
        }

        return Engine.DisplayInterpreter.Read(canvas, null, null, transform);
    }
}

/// <summary>
/// One page of a <see cref="DisplayList" />: its items, as a renderer is to draw them.
/// </summary>
public sealed class DisplayPage
{
    internal DisplayPage(int pageNumber, PageSize size, IReadOnlyList<DisplayItem> items)
    {
        // PageNumber counts from 1 and PageIndex is one less: the third page has number 3 and
        // index 2.
        PageNumber = pageNumber;
        Size = size;
        Items = items;
    }

    /// <summary>Gets the page number, from 1.</summary>
    public int PageNumber { get; }

    /// <summary>Gets the page's index, from 0.</summary>
    public int PageIndex => PageNumber - 1;

    /// <summary>Gets the page's size.</summary>
    public PageSize Size { get; }

    /// <summary>
    /// Gets the items to draw on this page, in the order they are drawn.
    /// </summary>
    public IReadOnlyList<DisplayItem> Items { get; }
}

/// <summary>
/// One item a <see cref="DisplayList" /> directs a renderer to draw.
/// </summary>
/// <remarks>
/// Every item carries the content elements it was drawn on behalf of, so that a caller
/// can find the element of an item after the page has been drawn. An item no element
/// owns has no <see cref="Element" />.
/// </remarks>
public abstract class DisplayItem
{
    /// <summary>
    /// A private protected constructor lets only types in this assembly derive from the class, so
    /// callers can read items but cannot add item kinds.
    /// </summary>
    private protected DisplayItem()
    {
    }

    /// <summary>Gets the content element the item came from, or <see langword="null" /> when no element owns it.</summary>
    public ElementRef? Element => Owners is { Count: > 0 } owners ? owners[0] : null;

    /// <summary>
    /// Gets every content element the item has been drawn on behalf of, or an empty list
    /// when no element owns it.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ElementRef> Elements => Owners ?? System.Array.Empty<ElementRef>();

    // the elements the item was drawn on behalf of, or null when none owns it
    internal IReadOnlyList<ElementRef>? Owners { get; set; }
}

/// <summary>One interpreted fill.</summary>
/// <param name="Color">Gets the colour painted.</param>
/// <param name="Opacity">Gets the opacity: a translucent fill does not cover what it is drawn over.</param>
/// <param name="Rule">Gets the rule deciding where the path is filled, which decides what a self-intersecting path covers.</param>
public sealed record DisplayFill(PdfColor Color, double Opacity, PdfFillRule Rule);

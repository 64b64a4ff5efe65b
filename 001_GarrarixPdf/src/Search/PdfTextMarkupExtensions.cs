using System;
using System.Collections.Generic;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Review;

namespace Garrarix.Pdf.Search;

/// <summary>
/// Turns a search result into marked-up text: highlights, underlines and redaction
/// marks. Every one of them annotates the page the range was found on, so the
/// <see cref="PdfPageComments"/> collection is the natural place to call them from.
/// </summary>
public static class PdfTextMarkupExtensions
{
    /// <summary>
    /// Highlights the ranges.
    /// </summary>
    /// <remarks>Parts of the ranges that lie on another page are ignored.</remarks>
    public static PdfComment AddHighlight(this PdfPageComments comments, IEnumerable<PdfTextRange> ranges,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("Highlight", RangeQuads(comments.Page, ranges), color, author, text);

    /// <summary>Underlines the ranges.</summary>
    public static PdfComment AddUnderline(this PdfPageComments comments, IEnumerable<PdfTextRange> ranges,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("Underline", RangeQuads(comments.Page, ranges), color, author, text);

    /// <summary>Strikes the ranges through.</summary>
    public static PdfComment AddStrikeOut(this PdfPageComments comments, IEnumerable<PdfTextRange> ranges,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("StrikeOut", RangeQuads(comments.Page, ranges), color, author, text);

    /// <summary>Underlines the ranges with a wavy line, the way a spell checker would.</summary>
    public static PdfComment AddSquiggly(this PdfPageComments comments, IEnumerable<PdfTextRange> ranges,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("Squiggly", RangeQuads(comments.Page, ranges), color, author, text);

    /// <summary>
    /// Marks the ranges for redaction. <paramref name="overlayText"/> is the text
    /// shown over each redacted area.
    /// </summary>
    public static PdfComment AddRedactionMark(this PdfPageComments comments, IEnumerable<PdfTextRange> ranges,
        string? overlayText = null, PdfColor? fill = null, string? author = null, string? text = null)
        => comments.AddRedactionMarkup(RangeQuads(comments.Page, ranges), overlayText, fill, author, text);

    /// <summary>Highlights the quadrilaterals.</summary>
    public static PdfComment AddHighlight(this PdfPageComments comments, IEnumerable<PdfTextQuad> quads,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("Highlight", QuadPoints(quads), color, author, text);

    /// <summary>Underlines the quadrilaterals.</summary>
    public static PdfComment AddUnderline(this PdfPageComments comments, IEnumerable<PdfTextQuad> quads,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("Underline", QuadPoints(quads), color, author, text);

    /// <summary>Strikes the quadrilaterals through.</summary>
    public static PdfComment AddStrikeOut(this PdfPageComments comments, IEnumerable<PdfTextQuad> quads,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("StrikeOut", QuadPoints(quads), color, author, text);

    /// <summary>Underlines the quadrilaterals with a wavy line.</summary>
    public static PdfComment AddSquiggly(this PdfPageComments comments, IEnumerable<PdfTextQuad> quads,
        PdfColor? color = null, string? author = null, string? text = null)
        => comments.AddTextMarkup("Squiggly", QuadPoints(quads), color, author, text);

    /// <summary>Marks the quadrilaterals for redaction.</summary>
    public static PdfComment AddRedactionMark(this PdfPageComments comments, IEnumerable<PdfTextQuad> quads,
        string? overlayText = null, PdfColor? fill = null, string? author = null, string? text = null)
        => comments.AddRedactionMarkup(QuadPoints(quads), overlayText, fill, author, text);

    // The quadrilaterals the search found on this page.
    internal static List<double> RangeQuads(PdfPage page, IEnumerable<PdfTextRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        var pageIndex = page.Index;
        var quads = new List<PdfTextQuad>();
        foreach (var range in ranges)
        {
            // A null element is reported against the whole collection, since that is the argument
            // the caller passed.
            ArgumentNullException.ThrowIfNull(range, nameof(ranges));
            // The document object's identity is compared, not its contents. Page indices in a
            // range only mean something in the document that was searched, so a range from another
            // open copy of the same file is rejected too.
            if (!ReferenceEquals(range.Index.Document, page.Document))
                throw new ArgumentException("Every range must come from a search of this page's document.", nameof(ranges));
            // Boxes on other pages, and quads that fail IsUsable, are dropped without error here,
            // whereas QuadPoints throws on an unusable quad.
            foreach (var box in range.Boxes)
                if (box.PageIndex == pageIndex && IsUsable(box.Quad))
                    quads.Add(box.Quad);
        }
        // Only an empty result is an error, so ranges that lie mostly on other pages still mark
        // what they have here.
        if (quads.Count == 0)
            throw new ArgumentException("None of the ranges has text on this page.", nameof(ranges));
        return QuadPoints(quads);
    }

    // Quadrilaterals flattened the way /QuadPoints is stored.
    internal static List<double> QuadPoints(IEnumerable<PdfTextQuad> quads)
    {
        ArgumentNullException.ThrowIfNull(quads);
        var points = new List<double>();
        foreach (var q in quads)
        {
            // A bad quad passed in directly is an error rather than skipped, so the caller hears
            // about it.
            if (!IsUsable(q))
                throw new ArgumentException("Every quadrilateral must be finite and have a width and a height.", nameof(quads));
            // Eight numbers per quad in corner order, so two quads give a list of 16.
            points.AddRange([q.X1, q.Y1, q.X2, q.Y2, q.X3, q.Y3, q.X4, q.Y4]);
        }
        if (points.Count == 0)
            throw new ArgumentException("Text markup needs at least one area.", nameof(quads));
        return points;
    }

    // Each edge must have a length for the markup to have a direction along the line.
    internal static bool IsUsable(this PdfTextQuad q)
    {
        // Each coordinate must be finite: a NaN would make the length test below compare false,
        // but an infinity would pass it.
        if (!double.IsFinite(q.X1) || !double.IsFinite(q.Y1) || !double.IsFinite(q.X2) || !double.IsFinite(q.Y2)
            || !double.IsFinite(q.X3) || !double.IsFinite(q.Y3) || !double.IsFinite(q.X4) || !double.IsFinite(q.Y4))
            return false;
        // Only the edges from corner 1 to 2 and from 1 to 3 are measured, as summed absolute
        // differences. With (0,0),(0,0) as corners 1 and 2 the quad fails; with (0,0),(10,0),(0,5)
        // as corners 1 to 3 it passes, whatever corner 4 is.
        return Math.Abs(q.X2 - q.X1) + Math.Abs(q.Y2 - q.Y1) > 0 && Math.Abs(q.X3 - q.X1) + Math.Abs(q.Y3 - q.Y1) > 0;
    }
}

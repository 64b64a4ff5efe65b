using System;
using System.Collections.Generic;

using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Search;

/// <summary>
/// The part of a page that text was found on, in the page's own coordinates.
/// Render it to picture the result without the page around it.
/// </summary>
/// <param name="PageIndex">Zero-based page index; the first page is 0.</param>
/// <param name="Rectangle">Where the text is, in the page's own coordinates.</param>
/// <param name="CropBox">The page's visible box, in the same coordinates.</param>
/// <param name="Rotation">The page's rotation in degrees: 0, 90, 180 or 270.</param>
public readonly record struct PdfTextCrop(int PageIndex, PdfRectangle Rectangle, PdfRectangle CropBox, int Rotation)
{
    /// <summary>The human number: the first page is 1.</summary>
    public int PageNumber => PageIndex + 1;

    /// <summary>
    /// Where the crop falls within the whole page rendered at a resolution: the
    /// rectangle to cut from the rendered page.
    /// </summary>
    /// <remarks>
    /// The rectangle is clamped to the whole page, and its edges are rounded
    /// outwards so that no pixel touching the found text is lost.
    /// </remarks>
    public PdfPixelArea ToPixels(double dpi)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dpi);
        // 72 points to the inch: at 144 dpi one point is two pixels.
        var scale = dpi / 72;  // points to pixels
        var (w, h) = (CropBox.Width, CropBox.Height);

        // The page as drawn, after its rotation: width along the top.
        var sideways = Rotation is 90 or 270;
        // A quarter-turned page swaps width and height, and a partial pixel counts as a whole one.
        var pageWidth = (int)Math.Ceiling((sideways ? h : w) * scale);
        var pageHeight = (int)Math.Ceiling((sideways ? w : h) * scale);

        // The rectangle in the crop box's own space.
        var x1 = Rectangle.Left - CropBox.Left;
        var x2 = Rectangle.Right - CropBox.Left;
        var y1 = CropBox.Top - Rectangle.Top;    // distance down the page
        var y2 = CropBox.Top - Rectangle.Bottom;

        // And into the drawn space: a render's origin is its top left corner and y
        // runs down. Rotation 90 turns the page a quarter-turn clockwise, so the page's
        // top edge becomes the drawn picture's right one.
        var (drx1, dry1, drx2, dry2) = Rotation switch {
            90  => (h - y2, x1, h - y1, x2),
            180 => (w - x2, h - y2, w - x1, h - y1),
            270 => (y1, w - x2, y2, w - x1),
            _   => (x1, y1, x2, y2),
        };

        // Floor on left and top and ceiling on right and bottom round outwards. Right and bottom
        // are clamped from left and top, so an area off the page comes out zero-sized rather than
        // negative.
        var left = Math.Clamp((int)Math.Floor(Math.Min(drx1, drx2) * scale), 0, pageWidth);
        var top = Math.Clamp((int)Math.Floor(Math.Min(dry1, dry2) * scale), 0, pageHeight);
        var right = Math.Clamp((int)Math.Ceiling(Math.Max(drx1, drx2) * scale), left, pageWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(Math.Max(dry1, dry2) * scale), top, pageHeight);
        return new PdfPixelArea(left, top, right - left, bottom - top, pageWidth, pageHeight);
    }

    // The rectangle around the boxes on this page, widened by the margin and clamped
    // to the page.
    internal static PdfTextCrop? From(int pageIndex, IEnumerable<PdfTextBox> boxes, double margin, PdfRectangle cropBox, int rotation)
    {
        var (left, bottom, right, top) = (double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
        foreach (var box in boxes)
        {
            if (box.PageIndex != pageIndex) continue;
            var r = box.Rectangle;
            // Taking the Min and Max of both sides accepts rectangles stored either way round.
            left = Math.Min(left, Math.Min(r.Left, r.Right));
            right = Math.Max(right, Math.Max(r.Left, r.Right));
            bottom = Math.Min(bottom, Math.Min(r.Bottom, r.Top));
            top = Math.Max(top, Math.Max(r.Bottom, r.Top));
        }
        // Left is still infinite only when no box lay on this page.
        if (double.IsInfinity(left)) return null;

        // Ordered the same way, so each Math.Clamp below gets a min no greater than its max, which
        // it requires.
        var (pageLeft, pageRight) = (Math.Min(cropBox.Left, cropBox.Right), Math.Max(cropBox.Left, cropBox.Right));
        var (pageBottom, pageTop) = (Math.Min(cropBox.Bottom, cropBox.Top), Math.Max(cropBox.Bottom, cropBox.Top));
        var rect = new PdfRectangle(
            Math.Clamp(left - margin, pageLeft, pageRight),
            Math.Clamp(bottom - margin, pageBottom, pageTop),
            Math.Clamp(right + margin, pageLeft, pageRight),
            Math.Clamp(top + margin, pageBottom, pageTop));
        // Text wholly outside the crop box clamps onto one edge and has no area.
        if (rect.Width <= 0 || rect.Height <= 0) return null;

        // Brings any integer into 0..359, so -90 becomes 270. Rounding down to a multiple of 90
        // then turns 100 into 90, so ToPixels sees only 0, 90, 180 or 270.
        var normalised = ((rotation % 360) + 360) % 360;
        return new PdfTextCrop(pageIndex, rect, new PdfRectangle(pageLeft, pageBottom, pageRight, pageTop), normalised - normalised % 90);
    }
}

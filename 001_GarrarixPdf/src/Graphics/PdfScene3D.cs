/*
 * Keeps a list of planes, each a 3D transform, a non-empty 2D rectangle and a drawing callback. It
 * hands them back sorted by the depth of each rectangle's centre, lowest first, with ties kept in
 * the order they were added.
 */
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Flat painter for small faceted scenes such as simple cardboard or box mockups.
/// </summary>
public sealed class PdfScene3D
{
    private readonly List<ScenePlane> _planes = [];

    internal PdfScene3D()
    {
    }

    public int Count => _planes.Count;

    public PdfScene3D Plane(
        PdfMatrix3D transform,
        PdfRectangle bounds,
        Action<PdfCanvas> draw,
        bool backfaceVisible = true)
    {
        ArgumentNullException.ThrowIfNull(draw);
        // The negated comparison also rejects NaN widths and heights, which a plain "<= 0" test
        // would let through.
        if (!(bounds.Width > 0) || !(bounds.Height > 0))
            throw new ArgumentException("The bounds of a plane must not be empty.", nameof(bounds));

        // The count before adding is the plane's insertion index, used to break ties between equal
        // depths.
        _planes.Add(new ScenePlane(transform, bounds, draw, backfaceVisible, _planes.Count));
        return this;
    }

    internal IEnumerable<ScenePlane> InPaintOrder() =>
        _planes.OrderBy(p => p.Depth).ThenBy(p => p.Order);

    /// <summary>
    /// Immutable placement and painter for one local coordinate plane.
    /// </summary>
    internal sealed record ScenePlane(
        PdfMatrix3D Transform,
        PdfRectangle Bounds,
        Action<PdfCanvas> Draw,
        bool BackfaceVisible,
        int Order)
    {
        /// <summary>
        /// Depth is measured once, at the rectangle's centre: bounds from 0 to 100 by 0 to 50 give
        /// the point (50, 25).
        /// </summary>
        public double Depth { get; } = Transform.Depth(new PdfPoint(
            (Bounds.Left + Bounds.Right) / 2,
            (Bounds.Bottom + Bounds.Top) / 2));
    }
}

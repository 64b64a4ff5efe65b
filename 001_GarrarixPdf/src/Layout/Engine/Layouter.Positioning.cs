
/*
 * Positions a list of nodes inside a box and returns them as a Group together with their bounds.
 * The placement is resolved against the box and font size, the content is measured at a width with
 * unlimited height, and its top-left corner comes either straight from the offsets or from an
 * anchor. Content taller than MaxHeight is clipped, scaled down or rejected with an exception.
 * Rotated placements go through PlaceTurned, which measures against the side of the box the turned
 * block will lie along.
 */
namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    public static Group PlaceIn(Placement placement, IReadOnlyList<Node> content, Rect box,
        PageContext page, IEnumerable<string> path, out Measured inner, out Rect bounds, TextStyle? style = null)
    {
        placement = placement.Resolve(box, (style ?? page.Text.Root).Size);
        if (placement.Rotate != 0)
            return PlaceTurned(placement, content, box, page, path, out inner, out bounds, style);
        double width, x, y;

        if (placement.IsPosition)
        {
            // A position offsets from the box's top-left corner, and its default width is what
            // remains to the right of that offset.
            width = placement.Width ?? Math.Max(0, box.Width - placement.OffsetX);
            // Infinite height measures the content in one piece, without breaks.
            inner = Measure(content, width, double.PositiveInfinity, page, path, null, style);
            x = box.X + placement.OffsetX;
            y = box.Y + placement.OffsetY;
        }
        else
        {
            // A side offset reduces the space available to the content itself.
            var available = Math.Max(0, box.Width - Math.Abs(placement.OffsetX));
            width = placement.Width ?? available;
            inner = Measure(content, width, double.PositiveInfinity, page, path, null, style);

            // Without a set width, content narrower than the space is measured again at its used
            // width so anchoring aligns what is actually drawn: text using 250 of 400 pt centered
            // in a box at X 0 lands at x 75.
            if (placement.Width is null && inner.UsedWidth + Epsilon < width)
            {
                width = inner.UsedWidth;
                inner = Measure(content, width, double.PositiveInfinity, page, path, null, style);
            }

            (x, y) = AnchorPoint(placement, box, width, inner.Height);
        }

        bounds = new Rect(x, y, width, inner.Height);
        // Content within MaxHeight, or with no MaxHeight, is returned as a plain group.
        if (placement.MaxHeight is not { } maxHeight || inner.Height <= maxHeight + Epsilon)
            return new Group(inner.Items, x, y);
        // Past this point the bounds report MaxHeight, not the content's height.
        bounds = bounds with { Height = maxHeight };
        switch (placement.Overflow)
        {
            case Overflow.Clip:
            {
                var clip = new Rect(x, y, width, maxHeight);
                // The absolute and overlay drawings get the same clip as the content.
                inner = Contained(inner, abs => new(abs, 0, 0) { Clip = clip });
                return new Group(inner.Items, x, y) { Clip = clip };
            }
            case Overflow.ShrinkToFit:
            {
                // The scale shrinks the content to exactly MaxHeight: 200 pt in 50 pt gives 0.25.
                var scale = maxHeight / inner.Height;
                // With scale applied before offset, an offset of x minus scale times x keeps the
                // point x in place: x 100 at scale 0.25 gives 75 plus 25, which is 100.
                inner = Contained(inner, abs => new(abs, x - (scale * x), y - (scale * y)) { Scale = scale });
                return new Group(inner.Items, x, y) { Scale = scale };
            }
            default:
                // Any overflow mode other than clip or shrink throws, stating both heights.
                throw new LayoutOverflowException(
                    $"{placement.What ?? "This content"} is {inner.Height:0.##} pt tall, but it has {maxHeight:0.##} pt. " +
                    $"Shorten it, or pass overflow: Overflow.ShrinkToFit or Overflow.Clip.", string.Join(" › ", path));
        }
    }

    // An absolute drawing that the overflow must not escape: the group it would join is kept
    // clipped or scaled, so the drawings beside the content go with it rather than spilling.
    private static Measured Contained(Measured inner, Func<List<Drawn>, Group> wrap)
    {
        // Empty lists stay as they are, so no empty wrapper groups are made; all other fields are
        // copied by the with expression.
        var y = inner with
        {
            Absolute = inner.Absolute.Count == 0 ? inner.Absolute : [wrap(inner.Absolute)],
            Overlays = inner.Overlays.Count == 0 ? inner.Overlays : [wrap(inner.Overlays)],
        };
        return y;
    }

    private static Group PlaceTurned(Placement placement, IReadOnlyList<Node> content, Rect box,
        PageContext page, IEnumerable<string> path, out Measured inner, out Rect bounds, TextStyle? style)
    {
        // The pair holds the sine and cosine of the rotation.
        var (dx, dy) = RotationMath.SinCos(placement.Rotate);
        // Rotating about the start corner turns the block sideways when its sine is larger, so
        // its own width is what meets the height available rather than the other way round.
        var sideways = Math.Abs(dx) > Math.Abs(dy) + Epsilon;
        // For a sideways block the available size is measured along the box's height, less the
        // vertical offset.
        var available = placement.IsPosition
            ? (sideways ? box.Height - placement.OffsetY : box.Width - placement.OffsetX)
            : (sideways ? box.Height - Math.Abs(placement.OffsetY) : box.Width - Math.Abs(placement.OffsetX));
        var width = placement.Width ?? Math.Max(0, available);
        inner = Measure(content, width, double.PositiveInfinity, page, path, null, style);

        if (placement.Width is null && inner.UsedWidth + Epsilon < width)
        {
            width = inner.UsedWidth;
            inner = Measure(content, width, double.PositiveInfinity, page, path, null, style);
        }

        // Anchoring and the returned bounds use the rotated block's bounding box, not its
        // unrotated size.
        var (boundsWidth, boundsHeight) = RotationMath.Bounds(width, inner.Height, placement.Rotate);
        double x, y;
        if (placement.IsPosition)
            (x, y) = (box.X + placement.OffsetX, box.Y + placement.OffsetY);
        else
        {
            (x, y) = AnchorPoint(placement, box, boundsWidth, boundsHeight);
        }
        bounds = new Rect(x, y, boundsWidth, boundsHeight);

        // The rotation origin is worked out so the turned content lands inside the bounds at the
        // chosen point.
        var (originX, originY) = RotationMath.Offset(width, inner.Height, placement.Rotate, x, y);
        return new Group(inner.Items, originX, originY) { Rotation = placement.Rotate };
    }

    private static (double, double) AnchorPoint(Placement placement, Rect box, double width, double height)
    {
        // Each anchor maps to a column and row from 0 to 2; any value not listed, including
        // BottomRight, falls to (2, 2).
        int column;
        int row;
        (column, row) = placement.Anchor switch
        {
            Anchor.TopLeft => (0, 0),
            Anchor.TopCenter => (1, 0),
            Anchor.TopRight => (2, 0),
            Anchor.LeftMiddle => (0, 1),
            Anchor.Center => (1, 1),
            Anchor.RightMiddle => (2, 1),
            Anchor.BottomLeft => (0, 2),
            Anchor.BottomCenter => (1, 2),
            _ => (2, 2),
        };
        double x;
        // On the right and bottom the offsets are measured inward from the far edge: a box at X 0
        // and 500 wide, content 100 wide, TopRight with OffsetX 20 gives x 380.
        x = column switch
        {
            0 => box.X + placement.OffsetX,
            1 => box.X + ((box.Width - width) / 2) + placement.OffsetX,
            _ => box.Right - width - placement.OffsetX,
        };
        double y;
        y = row switch
        {
            0 => box.Y + placement.OffsetY,
            1 => box.Y + ((box.Height - height) / 2) + placement.OffsetY,
            _ => box.Bottom - height - placement.OffsetY,
        };
        return (x, y);
    }
}

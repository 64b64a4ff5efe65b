/*
 * Computes the connector path between two laid-out fragments and the pen that strokes it. Points
 * picks either the content or the outer box of each fragment and builds a point list for the
 * routing mode. Straight routes are clipped to the box edges, curved routes get two Bézier control
 * points, and orthogonal routes become elbowed polylines. Route flips each y by subtracting it
 * from pageHeight and emits one cubic or a polyline. Pen fills in arrow markers only where the
 * given pen has none.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

// Resolved connectors: stroke routing between the boxes of two fragments.
internal static class Connectors
{
    public static PdfPen Pen(PdfPen pen, ConnectorArrow arrow)
    {
        // A marker already set on the pen wins, and the arrow setting only fills an end that has
        // no marker.
        PdfLineMarker? startMarker = pen.StartMarker ?? (arrow is ConnectorArrow.Start or ConnectorArrow.Both ? PdfLineMarker.Arrow : null);
        PdfLineMarker? endMarker = pen.EndMarker ?? (arrow is ConnectorArrow.End or ConnectorArrow.Both ? PdfLineMarker.Arrow : null);
        // If neither marker changed, the caller's pen instance is returned as is instead of a
        // copy.
        if (ReferenceEquals(startMarker, pen.StartMarker) && ReferenceEquals(endMarker, pen.EndMarker))
        {
            return pen;
        }
        // The copy carries every listed stroke property over, so only the markers differ from the
        // original pen.
        return new PdfPen(pen.Brush, pen.Width)
        {
            LineCap = pen.LineCap,
            LineJoin = pen.LineJoin,
            MiterLimit = pen.MiterLimit,
            DashStyle = pen.DashStyle,
            DashPattern = pen.DashPattern,
            DashPhase = pen.DashPhase,
            Alignment = pen.Alignment,
            StartMarker = startMarker,
            EndMarker = endMarker
        };
    }

    // A route in PDF page space (y-up).
    public static PdfPath Route(LayoutFragment from, LayoutFragment to, ConnectSpec spec, double pageHeight)
    {
        List<(double X, double Y)> points = Points(from, to, spec);
        PdfPathBuilder builder = new PdfPathBuilder();
        // A curved route from Points is the start point, two control points and the end point,
        // drawn as one cubic segment.
        if (spec.Routing == ConnectorRouting.Curved && points.Count == 4)
        {
            builder.MoveTo(points[0].X, pageHeight - points[0].Y)
                .CubicTo(points[1].X, pageHeight - points[1].Y, points[2].X, pageHeight - points[2].Y, points[3].X, pageHeight - points[3].Y);
            return builder.ToPath();
        }
        // Distinct always leaves at least two points, so a polyline gets at least one LineTo.
        builder.MoveTo(points[0].X, pageHeight - points[0].Y);
        for (int i = 1; i < points.Count; i++)
        {
            builder.LineTo(points[i].X, pageHeight - points[i].Y);
        }
        return builder.ToPath();
    }

    internal static List<(double X, double Y)> Points(LayoutFragment from, LayoutFragment to, ConnectSpec spec)
    {
        LayoutBox fromBox = spec.Box == AnchorBox.Content ? from.ContentBounds : from.Bounds;
        LayoutBox toBox = spec.Box == AnchorBox.Content ? to.ContentBounds : to.Bounds;
        (double X, double Y) fromCentre = (fromBox.X + fromBox.Width / 2, fromBox.Y + fromBox.Height / 2);
        (double X, double Y) toCentre = (toBox.X + toBox.Width / 2, toBox.Y + toBox.Height / 2);

        // An end without an anchor is clipped to where the line from its centre towards the other
        // end leaves its box. The other end is that end's anchor or its centre.
        if (spec.Routing == ConnectorRouting.Straight)
        {
            (double X, double Y) start = spec.FromAnchor is { } fa
                ? from.Point(fa, spec.Box)
                : Clip(fromBox, fromCentre, spec.ToAnchor is { } toAnchorA ? to.Point(toAnchorA, spec.Box) : toCentre);
            (double X, double Y) end = spec.ToAnchor is { } ta
                ? to.Point(ta, spec.Box)
                : Clip(toBox, toCentre, spec.FromAnchor is { } fromAnchorA ? from.Point(fromAnchorA, spec.Box) : fromCentre);
            // If start and end coincide, Distinct turns them into a zero-length pair.
            return Distinct([start, end]);
        }

        // Orthogonal and curved connectors leave and enter through the facing
        // sides of the two boxes, their axis aligned to that side.
        var (fromPoint, fromDir, toPoint, toDir) = FacingSides(fromBox, toBox, fromCentre, toCentre);
        if (spec.FromAnchor is { } fromAnchor)
        {
            // An anchor replaces the facing-side point. Its direction is taken relative to the
            // other end's point as it stands at this step.
            fromPoint = from.Point(fromAnchor, spec.Box);
            fromDir = Direction(fromAnchor, fromPoint, toPoint);
        }
        if (spec.ToAnchor is { } toAnchor)
        {
            toPoint = to.Point(toAnchor, spec.Box);
            toDir = Direction(toAnchor, toPoint, fromPoint);
        }

        if (spec.Routing == ConnectorRouting.Curved)
        {
            // Example: ends 200 apart in x and 40 apart in y give a leg of 100, so each control
            // point lies 100 out along its side's direction.
            double leg = Math.Max(12, 0.5 *
                Math.Max(Math.Abs(toPoint.X - fromPoint.X), Math.Abs(toPoint.Y - fromPoint.Y)));
            return [
                fromPoint,
                (fromPoint.X + fromDir.X * leg, fromPoint.Y + fromDir.Y * leg),
                (toPoint.X + toDir.X * leg, toPoint.Y + toDir.Y * leg),
                toPoint];
        }

        (double X, double Y) a = fromPoint, c = toPoint;
        // Directions are unit axis vectors, so a nonzero X means the route leaves horizontally.
        bool fromHorizontal = fromDir.X != 0;
        bool toHorizontal = toDir.X != 0;
        List<(double X, double Y)> orthogonal;
        if (fromHorizontal == toHorizontal && fromHorizontal)
        {
            double midX = (a.X + c.X) / 2;
            // Example: a=(100,25) and c=(300,125) give midX 200, so the route turns vertical at
            // x=200.
            orthogonal = [a, (midX, a.Y), (midX, c.Y), c];
        }
        else if (fromHorizontal == toHorizontal)
        {
            double midY = (a.Y + c.Y) / 2;
            orthogonal = [a, (a.X, midY), (c.X, midY), c];
        }
        else if (fromHorizontal)
        {
            // Mixed directions need only one elbow, at the corner that shares a's y and c's x.
            orthogonal = [a, (c.X, a.Y), c];
        }
        else
        {
            orthogonal = [a, (a.X, c.Y), c];
        }
        // Coinciding middle points, as when a.Y equals c.Y, are dropped here.
        return Distinct(orthogonal);
    }

    /// <summary>
    /// The pair of box sides facing each other and the centres of those sides,
    /// with the outward direction of travel at each.
    /// </summary>
    private static ((double X, double Y) FromPoint, (double X, double Y) FromDirection, (double X, double Y) ToPoint, (double X, double Y) ToDirection) FacingSides(
        LayoutBox from, LayoutBox to, (double X, double Y) fromCentre, (double X, double Y) toCentre)
    {
        // A gap is positive when the boxes are apart on that axis and negative when they overlap
        // on it.
        double gapX = Math.Max(to.X - from.Right, from.X - to.Right);
        double gapY = Math.Max(to.Y - from.Bottom, from.Y - to.Bottom);
        // Left and right sides are used when the horizontal gap is at least the vertical one. For
        // overlapping boxes, the axis with the smaller overlap wins.
        if (gapX >= gapY && (gapX > 0 || gapY <= 0))
        {
            return toCentre.X >= fromCentre.X
                ? ((from.Right, fromCentre.Y), (1, 0), (to.X, toCentre.Y), (-1, 0))
                : ((from.X, fromCentre.Y), (-1, 0), (to.Right, toCentre.Y), (1, 0));
        }
        // The Bottom side pairs with a downward direction (0,1), so a target with a larger centre
        // Y lies below.
        return toCentre.Y >= fromCentre.Y
            ? ((fromCentre.X, from.Bottom), (0, 1), (toCentre.X, to.Y), (0, -1))
            : ((fromCentre.X, from.Y), (0, -1), (toCentre.X, to.Bottom), (0, 1));
    }

    /// <summary>Direction away from a box at an anchored point.</summary>
    private static (double X, double Y) Direction(AnchorPoint anchor, (double X, double Y) at, (double X, double Y) other)
    {
        // Border anchors at an edge point straight out of that edge. X is checked first, so
        // corners leave horizontally.
        if (anchor.Line == AnchorLine.Border)
        {
            if (anchor.X <= 0) return (-1, 0);
            if (anchor.X >= 1) return (1, 0);
            if (anchor.Y <= 0) return (0, -1);
            if (anchor.Y >= 1) return (0, 1);
        }
        double dx = other.X - at.X, dy = other.Y - at.Y;
        // Otherwise the direction points towards the other end along the dominant axis. Ties go
        // horizontal, and a zero dx falls back to +X.
        return Math.Abs(dx) >= Math.Abs(dy) ? (Math.Sign(dx) == 0 ? 1 : Math.Sign(dx), 0) : (0, Math.Sign(dy));
    }

    private static (double X, double Y) Clip(LayoutBox box, (double X, double Y) centre, (double X, double Y) towards)
    {
        double dx = towards.X - centre.X, dy = towards.Y - centre.Y;
        // When both points coincide there is no direction to clip along, so the centre is kept.
        if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6) return centre;
        // Example: a 100x50 box centred at (50,25) aimed at (250,25) gives scale 50/200=0.25,
        // which reaches (100,25) on its right edge.
        double scale = Math.Min(
            Math.Abs(dx) < 1e-6 ? double.PositiveInfinity : box.Width / 2 / Math.Abs(dx),
            Math.Abs(dy) < 1e-6 ? double.PositiveInfinity : box.Height / 2 / Math.Abs(dy));
        return (centre.X + dx * scale, centre.Y + dy * scale);
    }

    private static List<(double X, double Y)> Distinct(List<(double X, double Y)> points)
    {
        // Each point within 1e-6 of the last kept point is dropped.
        List<(double X, double Y)> result = [points[0]];
        for (int i = 1; i < points.Count; i++)
        {
            var last = result[^1];
            if (Math.Abs(points[i].X - last.X) > 1e-6 || Math.Abs(points[i].Y - last.Y) > 1e-6)
            {
                result.Add(points[i]);
            }
        }
        if (result.Count == 1)
        {
            // A lone point is doubled so every caller still gets a two-point path.
            result.Add(result[0]);
        }
        return result;
    }
}

using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

// Computing an owner mark's rectangles and baselines from its committed
// slice of drawn items.
internal static class DrawnBounds
{
    /// <summary>
    /// Slack for float error in mapped rects, so a child that matches the ink up to rounding still
    /// counts as containing it.
    /// </summary>
    const double Tolerance = 1e-9;

    // A mark adds no ink.
    public static bool IsMark(Drawn drawn) => drawn is
        AnchorMark or RelativeMark or HeadingMark or BoundsMark;

    // Whether the items carry anything a sequence fits to: at least one
    // content unit.
    public static bool HasContent(System.Collections.Generic.List<Drawn> items, int start = 0)
    {
        for (var i = start; i < items.Count; i++)
            if (IsContent(items[i]))
                return true;

        return false;
    }

    // A mark adds no ink, and neither does a non-empty `Group` with no content
    // descendant.
    static bool IsContent(Drawn drawn) => drawn is Group group
        && group.Items is { Count: > 0 } children
        ? System.Linq.Enumerable.Any(children, IsContent)
        : !IsMark(drawn);

    // The one place an owner mark is assembled: its border, its story bounds
    // and the first and last baselines of its items, after stamping the items
    // with the owner.
    //
    // `column`, when given, sets the border's horizontal span unless `border`
    // is given; `border` overrides the derived border. With `holdsChildren`,
    // the rects nested owners announce are held into the ink bounds.
    public static AnchorMark Mark(System.Collections.Generic.IReadOnlyList<ElementRef> refs,
        System.Collections.Generic.List<Drawn> items, int start, ContentKind kind, Rect fallback,
        System.Nullable<(double Left, double Right)> column = null, System.Nullable<Rect> border = null,
        object? source = null, bool holdsChildren = false)
    {
        System.Nullable<Rect> ink = null, box = null, children = null;
        System.Nullable<double> first = null, last = null;
        for (var i = start; i < items.Count; i++)
        {
            var drawn = items[i];
            if (TryBounds(drawn, out var bounds))
            {
                ink = Union(ink, bounds);
                // Box bounds leave out box paints and bounds marks, so a BoxInner story measures
                // only what is drawn inside the box.
                if (drawn is not BoxPaint and not BoundsMark)
                    box = Union(box, bounds);
            }

            if (holdsChildren && TryChildBounds(drawn, out var child))
                children = Union(children, child);

            // Every item from start feeds the baselines, in the mark's own coordinates, since the
            // walk starts at identity.
            Baselines(drawn, LayoutAffine.Identity, ref first, ref last);
        }

        // Nested borders can reach past the items' own ink. When a border already encloses the ink
        // within tolerance, it replaces the ink rather than being unioned with it.
        if (children is { } nested)
            ink = Hold(ink, nested);

        var frame = border ?? ink ?? fallback;
        // Only the horizontal span is replaced, keeping the vertical one; a reversed column such
        // as (10, 5) gives width 0.
        if (column is { } span && border is null)
            frame = new(span.Left, frame.Y, System.Math.Max(0, span.Right - span.Left), frame.Height);

        var story = kind switch
        {
            ContentKind.Ink => ink ?? frame,
            ContentKind.BoxInner => box ?? frame,
            _ => frame,
        };

        // Stamping comes after the measuring loop. The same copied array is held by the new owner
        // and by the returned mark.
        var seqRefs = System.Linq.Enumerable.ToArray(refs);
        DrawnOwner.Stamp(items, start, seqRefs);

        return new(seqRefs, frame, story, first, last, source);
    }

    // The child rect when it already contains everything so far, otherwise
    // the union of both.
    static Rect Hold(System.Nullable<Rect> all, Rect child)
        => all is { } u && u.X >= child.X - Tolerance
            && u.Y >= child.Y - Tolerance
            && u.X + u.Width <= child.X + child.Width + Tolerance
            && u.Y + u.Height <= child.Y + child.Height + Tolerance
            ? child
            : Union(all, child);

    // The rect a nested owner announces: an anchor mark's border, or the
    // union of what a group's items announce, mapped through the group.
    static bool TryChildBounds(Drawn drawn, out Rect rect)
    {
        switch (drawn)
        {
            case AnchorMark { Border: var announced }:
                rect = announced;
                return true;
            case Group { Items: { Count: > 0 } } group:
            {
                System.Nullable<Rect> children = null;
                var at = LayoutAffine.Of(group);
                for (var i = 0; i < group.Items.Count; i++)
                {
                    if (!TryChildBounds(group.Items[i], out var child))
                        continue;

                    var mapped = at.Bounds(child);
                    children = Union(children, new(mapped.X, mapped.Y, mapped.Width, mapped.Height));
                }

                rect = children ?? default;
                return children is not null;
            }
            default:
                rect = default;
                return false;
        }
    }

    // The topmost and bottommost text baselines among the items.
    public static (double? First, double? Last) Baselines(
        System.Collections.Generic.IReadOnlyList<Drawn> items)
    {
        System.Nullable<double> first = null, last = null;
        foreach (var drawn in items)
            Baselines(drawn, LayoutAffine.Identity, ref first, ref last);

        return (first, last);
    }

    // A block carries the text baselines of its descendants, each group a
    // baseline crosses composing its matrix before the point is mapped out.
    static void Baselines(Drawn drawn, LayoutAffine at,
        ref System.Nullable<double> first, ref System.Nullable<double> last)
    {
        switch (drawn)
        {
            case TextLine { Runs.Count: > 0 } line:
            {
                // Under a skewing transform the baseline is taken at the
                // line's horizontal centre.
                var centre = 0.0;
                // Mapped y depends on x only through B, so the centre is measured only then;
                // otherwise x = 0 gives the same y.
                if (at.B != 0)
                {
                    var box = TextBounds(line);
                    centre = box.X + box.Width / 2;
                }

                var (_, y) = at.Map(centre, line.Baseline);
                // Smaller y is higher, as TextBounds puts the top at baseline minus ascent; first
                // keeps the minimum and last the maximum.
                first = first is { } a ? System.Math.Min(a, y) : y;
                last = last is { } b ? System.Math.Max(b, y) : y;
                return;
            }
            case Group group:
                // `at * Of(group)` applies the group's own matrix first, then the enclosing ones
                // already composed.
                for (var i = 0; i < group.Items.Count; i++)
                    Baselines(group.Items[i], at * LayoutAffine.Of(group), ref first, ref last);

                return;
        }
    }

    // One drawn item's own rectangle, in its own coordinates. False for a
    // drawn that contributes none: a line without runs, a group whose items
    // have no bounds, and the marks other than `BoundsMark`.
    public static bool TryBounds(Drawn drawn, out Rect rect)
    {
        switch (drawn)
        {
            case TextLine { Runs.Count: > 0 } line:
                rect = TextBounds(line);
                return true;
            case BoxPaint box:
                rect = box.Bounds;
                return true;
            case ShapePaint shape:
                rect = shape.Bounds;
                return true;
            case BackdropPaint backdrop:
                rect = backdrop.Bounds;
                return true;
            case BoundsMark mark:
                rect = mark.Bounds;
                return true;
            case ElementPaint element:
                rect = element.Bounds;
                return true;
            // Stroke width is not included, so a horizontal rule has zero height: (10, 5) to (2,
            // 5) gives (2, 5, 8, 0).
            case RulePaint rule:
                // Normalized, whichever way the segment runs.
                rect = new(System.Math.Min(rule.X1, rule.X2), System.Math.Min(rule.Y1, rule.Y2),
                    System.Math.Abs(rule.X2 - rule.X1), System.Math.Abs(rule.Y2 - rule.Y1));
                return true;
            case Group group:
            {
                // Mapped per item through the group's own matrix.
                System.Nullable<Rect> all = null;
                var at = LayoutAffine.Of(group);
                for (var i = 0; i < group.Items.Count; i++)
                {
                    if (TryBounds(group.Items[i], out var child))
                    {
                        var mapped = at.Bounds(child);
                        all = Union(all, new(mapped.X, mapped.Y, mapped.Width, mapped.Height));
                    }
                }

                // A group clip narrows the bounds to the clip.
                if (all is { } inner && group.Clip is { } restrict)
                    all = Intersect(inner, restrict);

                // A disjoint clip still yields a zero-size rect that counts as bounds; when no
                // item had bounds, the clip is never applied.
                rect = all ?? default;
                return all is not null;
            }
            default:
                // Connector and reference-draw units, like any other unlisted drawn type, land
                // here and add no bounds.
                rect = default;
                return false;
        }
    }

    // A line's extent: the tallest ascent and deepest descent among its
    // runs, and the wider of its runs' reach and its own width.
    public static Rect TextBounds(TextLine line)
    {
        double ascent = 0, descent = 0, width = 0;
        foreach (var run in line.Runs)
        {
            // Metrics are per 1000 units of size: ascent 800 and descent −200 at size 10 give 8
            // and −2. That is a height of 10 with the top 8 above the baseline.
            ascent = System.Math.Max(ascent, run.Ascent * run.Size / 1000);
            descent = System.Math.Min(descent, run.Descent * run.Size / 1000);
            width = System.Math.Max(width, run.X + run.Advance);
        }

        return new(line.X, line.Baseline - ascent, System.Math.Max(width, line.Width), ascent - descent);
    }

    public static Rect Union(System.Nullable<Rect> a, Rect b)
    {
        if (a is not { } first)
            return b;

        var x = System.Math.Min(first.X, b.X);
        var y = System.Math.Min(first.Y, b.Y);
        return new(x, y, System.Math.Max(first.Right, b.Right) - x, System.Math.Max(first.Bottom, b.Bottom) - y);
    }

    // The overlap of two rects, clamped to zero size when they are disjoint.
    static Rect Intersect(Rect a, Rect b)
    {
        var x = System.Math.Max(a.X, b.X);
        var y = System.Math.Max(a.Y, b.Y);
        return new(x, y, System.Math.Max(0, System.Math.Min(a.Right, b.Right) - x),
            System.Math.Max(0, System.Math.Min(a.Bottom, b.Bottom) - y));
    }
}

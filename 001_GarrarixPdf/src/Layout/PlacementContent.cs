using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// Settings for the element last placed on a layout document: text wrapping,
/// drawing behind the text, and positioning from the page edge.
/// </summary>
public static class PlacementContent
{
    /// <summary>
    /// Makes the running text wrap around the element, keeping
    /// <paramref name="gap"/> (4 points by default) between them. Another
    /// call replaces the rule.
    /// </summary>
    public static IContent WrapText(this IContent content, TextWrap wrap = TextWrap.Largest,
                                    FloatShape shape = FloatShape.Rectangle,
                                    IReadOnlyList<(double X, double Y)>? outline = null,
                                    Length? gap = null)
    {
        // Finding the placed element comes first, so content without one throws before any
        // argument is checked.
        PlaceNode node = Last(content, nameof(WrapText));

        // Enum.IsDefined also refuses integers cast to the enum that name no member.
        if (!Enum.IsDefined(wrap))
        {
            throw new ArgumentOutOfRangeException(
                nameof(wrap), wrap, "The text runs on the larger side, the left, the right, both sides, or above and below only.");
        }

        if (!Enum.IsDefined(shape))
        {
            throw new ArgumentOutOfRangeException(
                nameof(shape), shape, "The outline is a rectangle, an ellipse or a polygon.");
        }

        // Only a polygon requires an outline; one given with another shape is still checked and
        // kept.
        if (shape == FloatShape.Polygon && outline == null)
        {
            throw new ArgumentException(
                "A polygon outline needs its corners: pass outline:, such as FloatOutline.FromAlpha(image).",
                nameof(outline));
        }

        // A null gap means the 4-point default, which skips the unit check.
        double points = gap is { } distance
            ? distance.Check(nameof(gap), false).ToPoints(0, 10)
            : 4;

        // Checked again after conversion, so a negative or non-finite result in points is refused
        // too.
        if (points < 0 || !double.IsFinite(points))
        {
            throw new ArgumentOutOfRangeException(
                nameof(gap), gap, "The gap is 0 or more, in absolute units.");
        }

        node.Wrap = new FlowWrap(wrap, shape,
            outline == null ? null : ContentBuilder.CheckOutline(outline, nameof(outline)),
            points);
        return content;
    }

    /// <summary>
    /// Draws the element behind the text.
    /// </summary>
    public static IContent BehindText(this IContent content)
    {
        Last(content, nameof(BehindText)).Behind = true;
        return content;
    }

    /// <summary>
    /// Positions the element from the page's edges rather than its margins.
    /// </summary>
    public static IContent FromPageEdge(this IContent content)
    {
        PlaceNode node = Last(content, nameof(FromPageEdge));
        // The with expression keeps the rest of the placement and changes only OnPage.
        node.Placement = node.Placement with { OnPage = true };
        return content;
    }

    /// <summary>The last placed <see cref="PlaceNode"/> of the content, or the refusal when it has none.</summary>
    private static PlaceNode Last(IContent content, string method)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Only a ContentBuilder records placed elements; any other IContent is refused with the
        // method's name in the message.
        if (content is not ContentBuilder builder)
        {
            throw new NotSupportedException(
                method + " sets placed content of a layout document; "
                + content.GetType().Name + " has none.");
        }

        return builder.LastPlace(method + "(…)");
    }
}

namespace Garrarix.Pdf.Layout.Engine;

using Garrarix.Pdf.Text;

/// <summary>
/// A paragraph of vertical text, with the style, orientation and break
/// opportunity of each code unit.
/// </summary>
/// <param name="text">The text.</param>
/// <param name="styleOf">How each code unit is shown.</param>
/// <param name="orientationOf">How each code unit lies in its column.</param>
/// <param name="breaks">Where a break is allowed, by code unit.</param>
/// <param name="paragraph">The style of the paragraph.</param>
internal sealed class VerticalParagraph(
    string text, TextStyle[] styleOf, VerticalOrientation[] orientationOf,
    BreakOpportunity[] breaks, TextStyle paragraph)
{
    public string Text { get; } = text;

    /// <summary>
    /// StyleOf, OrientationOf and Breaks are indexed by code unit of Text, so each is as long as
    /// Text.
    /// </summary>
    public TextStyle[] StyleOf { get; } = styleOf;

    public VerticalOrientation[] OrientationOf { get; } = orientationOf;

    public BreakOpportunity[] Breaks { get; } = breaks;

    /// <summary>
    /// Size 10 and line height 1.5 give a BasePitch of 15.
    /// </summary>
    public TextStyle Paragraph { get; } = paragraph;

    /// <summary>The size of the paragraph's type times its line height.</summary>
    public double BasePitch => Paragraph.Size * Paragraph.LineHeight;
}

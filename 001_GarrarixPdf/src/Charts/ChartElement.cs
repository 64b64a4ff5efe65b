using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A chart as an element: its height follows from its <see cref="ChartSize"/> and the available width, it follows the ambient text style,
/// and it keeps to its height when drawn.
/// </summary>
internal sealed class ChartElement : IShrinkableElement, IStyledElement
{
    /// <summary>The width the chart is drawn at when its label faces are collected.</summary>
    private const double ProbeWidth = 400d;

    /// <summary>The height the chart is drawn at when its label faces are collected.</summary>
    private const double ProbeHeight = 250d;

    private readonly Chart chart;
    private readonly ChartSize size;
    private readonly ChartTheme theme;
    private TextStyle? _style;

    /// <summary>
    /// This constructor resolves the theme now, as ChartContent does when a chart is added.
    /// </summary>
    public ChartElement(Chart chart, double height) : this(chart, ChartSize.Fixed(height), ChartTheme.Resolve(chart.Theme))
    {
    }

    public ChartElement(Chart chart, ChartSize size, ChartTheme theme)
    {
        this.chart = chart;
        this.size = size;
        this.theme = theme;
    }

    public SpacePlan Measure(Size available)
    {
        var height = size.HeightFor(available);
        // The result is Wrap when the derived height is zero, infinite or taller than the space;
        // an aspect chart in an unbounded width has an infinite height.
        return available.Width <= 0 || height <= 0 || !double.IsFinite(height) || height > available.Height
            ? SpacePlan.Wrap() : SpacePlan.Full(available.Width, height);
    }

    // Keeps the aspect ratio: a width-limited placement shrinks the whole chart, it does not squash it.
    public SpacePlan MeasureShrunk(Size available)
    {
        var height = size.HeightFor(available);
        // The negated comparison also sends a NaN height to Wrap.
        if (available.Width <= 0 || height <= 0 || !double.IsFinite(height) || !(available.Height > 0))
        {
            return SpacePlan.Wrap();
        }

        // When the height is too tall, the width is cut in the same proportion. At 400 wide with a
        // required height of 250 and 125 available, the chart becomes 200 by 125.
        return height <= available.Height ? SpacePlan.Full(available.Width, height)
            : SpacePlan.Full(available.Width * available.Height / height, available.Height);
    }

    /// <summary>
    /// This returns a new element and leaves this one unstyled.
    /// </summary>
    public IElement Styled(TextStyle style)
    {
        // A chart is one object: the ambient run's weight, italic and underline do not draw onto it.
        var withoutMarks = style with
        {
            Bold = false,
            Italic = false,
            LineHeight = 1,
            Underline = false,
            Strike = false,
            Rise = 0,
            LetterSpacing = 0,
            Features = string.Empty,
            Inline = null,
            Object = null,
            Pinned = null,
        };

        // The theme's own faces win over the ambient ones.
        var family = theme.FontFamily;
        if (family is { Length: > 0 })
        {
            var (families, chain) = FontFamilies.ParseList(family);
            withoutMarks = withoutMarks with { Family = families, Chain = chain };
        }

        _ = withoutMarks.Embedded;

        // Drawing the chart once onto a scratch canvas collects the faces its labels are painted with.
        chart.Draw(new PdfCanvas(), 0, 0, ProbeWidth, ProbeHeight, theme with { TextFaces = new ChartTextFaces(withoutMarks, null) });
        // The cleaned style travels with the copy, so Draw can paint labels with the collected
        // faces.
        return new ChartElement(chart, size, theme) { _style = withoutMarks };
    }

    public void Draw(IDrawContext context, Size space)
    {
        var height = size.HeightFor(space);
        var width = space.Width;

        // Never taller than the space it is drawn in: a height-limited placement draws the chart smaller, at the same aspect ratio.
        if (height > space.Height && space.Height > 0)
        {
            // This is the same scaling as MeasureShrunk, so drawing matches the measured size.
            width *= space.Height / height;
            height = space.Height;
        }

        // Layout faces are used only on a styled element drawn through an ElementDrawContext;
        // otherwise the theme draws as it is.
        var textFaces = _style is { } style && context is ElementDrawContext drawContext ? new ChartTextFaces(style, drawContext.Render) : null;
        chart.Draw(context.Canvas, 0, space.Height - height, width, height, textFaces is null ? theme : theme with { TextFaces = textFaces });
    }

    public override string ToString() => "Chart";
}

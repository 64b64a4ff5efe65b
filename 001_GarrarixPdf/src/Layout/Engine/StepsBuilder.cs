/*
 * Turns each added step into a kept-together grid row: a circular number badge, the step body and
 * an optional picture column, tagged as a list item. StepsBuilder collects the rows in Nodes and
 * advances its counter on each Add. StepBadge asks for a fixed square height and draws a dark
 * circle with a white centred number. It uses a typeset line once styled, and a standard font
 * otherwise.
 */
using System.Globalization;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Builds a numbered sequence of steps.</summary>
internal sealed class StepsBuilder : ISteps
{
    /// <summary>
    /// Badge diameter in points, given to every StepBadge; it fits inside the 26pt first column.
    /// </summary>
    private const double Badge = 18;

    private readonly double? pictureWidth;
    /// <summary>
    /// Next label to hand out: with start 1, the first Add shows "1" and leaves 2 for the next.
    /// </summary>
    private int number;

    /// <summary>Initializes a new instance of the <see cref="StepsBuilder"/> class.</summary>
    public StepsBuilder(int start, double? pictureWidth) { this.pictureWidth = pictureWidth; this.number = start; Nodes = []; }

    public List<Node> Nodes { get; }

    /// <inheritdoc />
    public ISteps Add(string text, Action<IContent>? picture = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Add(c => c.Text(text), picture);
    }

    /// <inheritdoc />
    public ISteps Add(Action<IContent> content, Action<IContent>? picture = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        var label = number.ToString(CultureInfo.InvariantCulture);
        number++;
        // With a picture, a pictureWidth of 40 gives "26pt 1fr 40pt"; without a width the picture
        // column takes half the body's share.
        var columns = picture is null
            ? "26pt 1fr"
            : $"26pt 1fr {(pictureWidth is { } width ? width.ToString(CultureInfo.InvariantCulture) + "pt" : "0.5fr")}";
        // One key shared by the body and picture cells, so both read as the same LBody.
        var body = new object();
        Nodes.AddRange(ContentBuilder.Build(c => c.KeepTogether(k =>
        {
            k.Grid(columns, g =>
            {
                g.Cell(b => Hint(b.Add(new StepBadge(label, Badge)).Alt(label), "Lbl", label))
                    .Cell(s => Hint(s.Box(content, spaceAfter: 0, cls: "step"), "LBody", body));
                if (picture is not null)
                    g.Cell(p => Hint(p.Indent(0, picture), "LBody", body));
            }, columnGap: 6);
            // The grid is tagged as an LI under a Decimal L keyed on this builder only when k is a
            // ContentBuilder that has a last node.
            if (k is ContentBuilder builder && builder.LastNode is { } last)
                last.Structure = new StructureHint([
                    new StructureStep("L", this, "Decimal"),
                    new StructureStep("LI", last)]);
        }).Space(8)));
        return this;
    }

    /// <summary>Sets the structure role and key on the last element a cell added.</summary>
    /// <param name="content">The cell.</param>
    /// <param name="role">The role.</param>
    /// <param name="key">The group key, so a step split across pages stays one item.</param>
    private static void Hint(IContent content, string role, object key)
    {
        if (content is ContentBuilder b && b.LastNode is { } last)
            last.Structure = StructureHint.Of(role, key);
    }
}

/// <summary>Draws a numbered step badge: a dark circle with its number centred in it.</summary>
/// <param name="label">The number, as the reader sees it.</param>
/// <param name="diameter">The circle's width and height, in points.</param>
internal sealed class StepBadge(string label, double diameter) : IStyledElement
{
    private ComposedLine? _line;
    /// <summary>
    /// Labels longer than two characters, such as "100", drop to 7pt to stay inside the circle.
    /// </summary>
    private double FontSize => label.Length > 2 ? 7 : 10;

    /// <summary>
    /// The 1e-6 tolerance keeps a height equal to the diameter, apart from rounding, from wrapping.
    /// </summary>
    public SpacePlan Measure(Size available) =>
        available.Height + 1e-6 < diameter
            ? SpacePlan.Wrap()
            : SpacePlan.Full(available.Width, diameter);

    /// <summary>
    /// The inherited style is kept but forced to white, bold, upright text with decorations and
    /// offsets cleared.
    /// </summary>
    public IElement Styled(TextStyle style) =>
        new StepBadge(label, diameter)
        {
            _line = Typesetter.Line(label, style with
            {
                Size = FontSize,
                Bold = true,
                Italic = false,
                Color = DeviceGray.White,
                LineHeight = 1,
                Underline = false,
                Strike = false,
                Rise = 0,
                LetterSpacing = 0,
                Inline = null,
                Object = null
            })
        };

    public void Draw(IDrawContext context, Size size)
    {
        var canvas = context.Canvas;
        var radius = diameter / 2;
        // The circle touches the top of the area, centred at radius from the left and from the top
        // edge.
        canvas.SaveState().SetFillColor(DeviceGray.Of(0.15)).Circle(radius, size.Height - radius, radius).Fill();
        // The baseline sits 0.36 of the font size below the centre: a 10pt label in an 18pt badge
        // goes 9 + 3.6 below the top.
        if (_line is { } line && context is ElementDrawContext text)
            TextLine.DrawAt(text.Render, line, radius - line.Width / 2, size.Height - radius - FontSize * 0.36);
        else
        {
            // Used when the badge was never styled or the context is not an ElementDrawContext.
            var font = PdfStandardFont.HelveticaBold;
            var width = Fonts.PdfStandardFontMetrics.For(font).MeasureText(label, FontSize);
            canvas.SetFillColor(DeviceGray.White).BeginText().SetFont(font, FontSize)
                .SetTextMatrix(1, 0, 0, 1, radius - width / 2, size.Height - radius - FontSize * 0.36).ShowText(label).EndText();
        }
        canvas.RestoreState();
    }

    /// <inheritdoc />
    public override string ToString() => "StepBadge";
}

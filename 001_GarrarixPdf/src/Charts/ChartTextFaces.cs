/*
 * Chart labels are measured and drawn through an abstract face with two kinds: one shows text
 * directly in a standard font after replacing characters it cannot encode, and one typesets text
 * through the layout engine. The layout face caches each composed line by text and size, so
 * measuring a label and then drawing it share one result. ChartTextFaces builds a regular and a
 * bold layout face from one style and render context.
 */
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Charts;

internal abstract class ChartFace
{
    public abstract double Width(string text, double size);
    public abstract void Draw(PdfCanvas canvas, string text, double left, double baseline, double size, PdfColor color);
}

internal sealed class StandardChartFace : ChartFace
{
    private PdfStandardFont _font;
    public StandardChartFace(PdfStandardFont font) => _font = font;
    public override double Width(string text, double size)
        => _font.MeasureText(_font.ReplaceUnencodable(text), size);
    public override void Draw(PdfCanvas canvas, string text, double left, double baseline, double size, PdfColor color)
        => canvas.SaveState().SetFillColor(color).BeginText().SetFont(_font, size)
            .MoveText(left, baseline).ShowText(_font.ReplaceUnencodable(text)).EndText().RestoreState();
}

internal sealed class LayoutChartFace : ChartFace
{
    private TextStyle _style;
    private RenderContext _render;
    private readonly Dictionary<(string Text, double Size), ComposedLine> _lines = new();
    public LayoutChartFace(TextStyle style, RenderContext render) => (_style, _render) = (style, render);
    public override double Width(string text, double size)
        => Line(text, size).Width;
    public override void Draw(PdfCanvas canvas, string text, double left, double baseline, double size, PdfColor color)
    {
        var line = Line(text, size);
        // Without a render context nothing is drawn, but the line is still composed and cached.
        if (_render is null) return;
        // The runs are copied with the requested color, so the cached line keeps its own colors.
        var runs = line.Runs.Select(r => r with { Color = color }).ToList();
        canvas.SaveState();
        new TextLine(0, 0, runs, line.Width).DrawAt(_render, left, baseline);
        canvas.RestoreState();
    }
    private ComposedLine Line(string text, double size)
    {
        // The style is fixed per face, so text and size are enough to key the cache.
        if (!_lines.TryGetValue((text, size), out var line))
        {
            line = Typesetter.Line(text, _style with { Size = size });
            _lines[(text, size)] = line;
        }
        return line;
    }
}

/// <summary>Chart label faces in a given text style, regular and bold, created on first use.</summary>
internal sealed class ChartTextFaces(TextStyle style, RenderContext? render)
{
    private LayoutChartFace? _regular;
    private LayoutChartFace? _bold;
    public TextStyle Style { get; } = style;

    /// <summary>
    /// Each face is created on the first request and reused after that; the bold face is the same
    /// style with Bold set.
    /// </summary>
    public ChartFace Get(bool bold)
        => bold ? _bold ??= new LayoutChartFace(Style with { Bold = true }, render!) : _regular ??= new LayoutChartFace(Style, render!);
}

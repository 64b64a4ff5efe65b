using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Svg;

/// <summary>The shared <c>TextStyle</c> paragraphs use, behind the SVG
/// text face.
/// </summary>
/// <remarks>
/// <para>
/// Text is measured and drawn through the layout engine's typesetter,
/// from the paragraph style with the SVG element's family, weight, slant
/// and size laid over it. Composed lines and font chains are cached.
/// </para>
/// </remarks>
internal sealed class LayoutSvgFace: SvgTextFace
{
    private TextStyle _style;
    private RenderContext? _render;
    /// <summary>
    /// Keyed on every SvgStyle field Line reads. The rest of the look comes from _style, which is
    /// fixed for this face.
    /// </summary>
    private readonly Dictionary<(string, string, bool, bool, double), ComposedLine> _lines;
    /// <summary>
    /// The chain does not depend on size, so one entry serves every size of a family list and
    /// weight.
    /// </summary>
    private readonly Dictionary<(string, bool, bool), string?> _chains;

    public LayoutSvgFace(TextStyle style, RenderContext render)
    {
        _style = style;
        _render = render;
        _lines = [];
        _chains = [];
    }

    /// <summary>
    /// The paragraph's look with its face choices dropped. <paramref name="around"/>
    /// is what an SVG <c>&lt;text&gt;</c> paints with: the choices that
    /// blow a line up or down — a line height, an underline, a strike,
    /// a raise, letter spacing — are the element's, not the
    /// shared style's.
    /// </summary>
    public static TextStyle Plain(TextStyle around) => around with
    {
        LineHeight = 1,
        Underline = false,
        Strike = false,
        Rise = 0,
        LetterSpacing = 0,
        Features = "",
        Inline = null,
        Object = null,
        Pinned = null,
    };

    public override double Width(string text, SvgStyle style) => Line(text, style).Width;

    /// <summary>
    /// <paramref name="text"/> at <paramref name="textMatrix"/>. A
    /// non-null <paramref name="color"/> is the <c>&lt;text&gt;</c>'s own,
    /// and outranks the paragraph's state colour; null falls through to
    /// the state colour.
    /// </summary>
    public override void Draw(PdfCanvas canvas, string text, SvgStyle style, PdfColor? color, PdfMatrix textMatrix)
    {
        var line = Line(text, style);
        if (_render is null) return;   // no context: the engine could not choose an ink
        // An element colour replaces each run's own colour. Otherwise every run is marked to take
        // the canvas state colour instead.
        var runs = line.Runs.Select(r => color is { } c ? r with { Color = c } : r with { StateColor = true }).ToList();
        // The save and restore keep textMatrix from leaking into whatever the canvas draws next.
        canvas.SaveState();
        canvas.Transform(textMatrix);
        // The line is laid at the origin, so its placement comes only from textMatrix.
        new TextLine(0, 0, runs, line.Width).DrawAt(_render, canvas, 0, 0);
        canvas.RestoreState();
    }

    private ComposedLine Line(string text, SvgStyle svg)
    {
        var key = (text, svg.FontFamily, svg.Bold, svg.Italic, svg.FontSize);
        if (_lines.TryGetValue(key, out var hit)) return hit;
        // The standard font the SVG resolution matched gives the family;
        // the custom fonts named in the element's font-family list ride
        // in the style's chain ahead of it.
        var standard = SvgRenderer.Font(svg);
        var line = Typesetter.Line(text, _style with
        {
            Family = Family(standard),
            Bold = svg.Bold,
            Italic = svg.Italic,
            Size = svg.FontSize,
            Chain = Chain(svg, standard),
        });
        _lines[key] = line;
        return line;
    }

    /// <summary>
    /// <paramref name="svg"/>'s named custom fonts — the custom ones in
    /// its <c>font-family</c> list, order kept — then the standard name;
    /// null when the list names no custom font the document knows.
    /// </summary>
    private string? Chain(SvgStyle svg, PdfStandardFont standard)
    {
        var key = (svg.FontFamily, svg.Bold, svg.Italic);
        if (_chains.TryGetValue(key, out var hit)) return hit;
        var fonts = _style.Fonts;
        var names = new List<string>();
        foreach (var part in svg.FontFamily.Split(','))
        {
            // Empty names, such as one after a trailing comma, are skipped below.
            var name = FontFamilies.Unquote(part);
            // A standard name is the chain's own last word; only custom
            // names the document's fonts know go ahead of it.
            if (name.Length > 0
              && !FontFamilies.TryParseStandard(name, out _)
              && fonts is not null && fonts.Knows(name, svg.Bold, svg.Italic))
                names.Add(name);
        }
        // The standard name always closes a non-null chain. A list naming a known custom Brand,
        // resolved to a Times font, gives "Brand,Times".
        var chain = names.Count == 0 ? null : string.Join(',', names.Append(Family(standard) switch
        {
            FontFamily.Times => "Times",
            FontFamily.Courier => "Courier",
            _ => "Helvetica",
        }));
        _chains[key] = chain;
        return chain;
    }

    /// <summary>
    /// Matched by BaseFont prefix. "Times-Bold" gives Times, and any name not starting Times or
    /// Courier gives Helvetica.
    /// </summary>
    private static FontFamily Family(PdfStandardFont font) =>
        font.BaseFont.StartsWith("Times", StringComparison.Ordinal) ? FontFamily.Times
      : font.BaseFont.StartsWith("Courier", StringComparison.Ordinal) ? FontFamily.Courier
      : FontFamily.Helvetica;
}

using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The notice variants, drawn as framed panels.</summary>
internal static class EditorialBlocks
{
    /// <summary>
    /// The symbol square is 11 points. The grid's 15 point first column leaves a 4 point gap before
    /// the signal word.
    /// </summary>
    private const double AlertSymbol = 11;

    /// <summary>Draws a notice as a framed panel with a signal word.</summary>
    /// <param name="level">The level.</param>
    /// <param name="content">The body.</param>
    /// <param name="signalWord">The words to show, or null or blank for the level's default.</param>
    /// <param name="symbol">The symbol shown beside the body, or null.</param>
    public static IReadOnlyList<Node> Notice(NoticeLevel level, Action<IContent> content, string? signalWord, Action<IContent>? symbol)
    {
        var (panel, ink, word) = Colors(level);
        // A null, empty or whitespace word falls back to the level's default. A custom word in an
        // alert is shown as given, because only the plain notice is upper-cased.
        word = string.IsNullOrWhiteSpace(signalWord) ? word : signalWord;
        var alert = level != NoticeLevel.Notice;
        return ContentBuilder.Build(c => c.Box(frame =>
        {
            frame
                .Box(p =>
                {
                    // Every level except Notice gets the triangle. It is drawn as an artifact, so
                    // the signal word alone carries the meaning.
                    if (alert)
                        p.Grid($"{15}pt 1fr", g => g
                            .Cell(s => s.Canvas(AlertSymbol, (canvas, size) =>
                            {
                                AlertTriangle(canvas, size, panel, ink);
                            }).Artifact(), 1, 1, VerticalAlign.Middle)
                            .Cell(s => s.Text(word, bold: true, color: ink, cls: "notice-signal"), 1, 1, VerticalAlign.Middle));
                    else
                        p.Text(word.ToUpperInvariant(), bold: true, color: ink, cls: "notice-signal");
                }, padding: 3, fill: panel)
                .Box(m =>
                {
                    // With a symbol, the body moves into the second column beside a 16 mm symbol
                    // column.
                    if (symbol is null) content(m);
                    else
                        m.Grid("16mm 1fr", g => g.Cell(symbol).Cell(content), columnGap: 6);
                }, padding: 6, cls: LevelClass(level));
        }, stroke: panel, strokeWidth: 1.5, spaceBefore: 6, spaceAfter: 6, cls: "notice"));
    }

    /// <summary>The class added to a notice panel.</summary>
    /// <param name="level">The level.</param>
    /// <returns>The class.</returns>
    public static string LevelClass(NoticeLevel level) => "notice-" + level.ToString().ToLowerInvariant();

    /// <summary>Draws an alert triangle with an exclamation mark inside it.</summary>
    /// <param name="canvas">The canvas.</param>
    /// <param name="size">The symbol square.</param>
    /// <param name="panel">The filled triangle.</param>
    /// <param name="ink">The exclamation mark.</param>
    private static void AlertTriangle(PdfCanvas canvas, Size size, PdfColor panel, PdfColor ink)
    {
        // 0.87 is the height-to-side ratio of an equilateral triangle, and the side is capped so
        // the triangle fits both ways. For an 11 by 11 square: side 11, height 9.57, originY 0.71.
        var side = Math.Min(size.Width, size.Height / 0.87);
        var height = side * 0.87;
        var originX = 0d;
        var originY = (size.Height - height) / 2;
        // The triangle is filled with the ink colour and the mark is cut out in the panel colour,
        // so the colours are inverted against the panel.
        canvas.SaveState()
            .SetFillColor(ink)
            .MoveTo(originX, originY)
            .LineTo(originX + side, originY)
            .LineTo(originX + side / 2, originY + height)
            .ClosePath()
            .Fill();
        var mark = side / 2 + originX;
        // The bar is 12% of the side. The stem runs from 36% to 74% of the height, and the dot is
        // a bar-sized square at 14%, leaving a gap below the stem. For side 11, the bar is 1.32.
        var bar = side * 0.12;
        canvas
            .SetFillColor(panel)
            .Rectangle(mark - bar / 2, originY + height * 0.36, bar, height * 0.38)
            .Fill()
            .Rectangle(mark - bar / 2, originY + height * 0.14, bar, bar)
            .Fill()
            .RestoreState();
    }

    /// <summary>The signal colour of a level and the words it signals by default.</summary>
    /// <param name="level">The level.</param>
    private static (PdfColor Panel, PdfColor Ink, string Word) Colors(NoticeLevel level) => level switch
    {
        NoticeLevel.Danger => (DeviceRgb.FromHex("#c8102e"), DeviceGray.White, "DANGER"),
        NoticeLevel.Warning => (DeviceRgb.FromHex("#ff7900"), DeviceGray.Black, "WARNING"),
        NoticeLevel.Caution => (DeviceRgb.FromHex("#ffd100"), DeviceGray.Black, "CAUTION"),
        _ => (DeviceRgb.FromHex("#0057b8"), DeviceGray.White, "NOTICE")
    };
}

namespace Garrarix.Pdf.Layout.Engine;

using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Text;

/// <summary>
/// A line of vertical text, drawn downward from <see cref="Top"/> and centred on
/// <see cref="CenterX"/>.
/// </summary>
internal sealed class VerticalLine : Drawn
{
    public VerticalLine(double centerX, double top, double pitch, IReadOnlyList<VerticalPiece> pieces)
    {
        CenterX = centerX;
        Top = top;
        Pitch = pitch;
        Pieces = pieces;
    }

    /// <summary>The abscissa of the centre line.</summary>
    public double CenterX { get; }

    /// <summary>The ordinate where the line starts, from the top of the page.</summary>
    public double Top { get; }

    /// <summary>The nominal distance from one unit to the next.</summary>
    public double Pitch { get; }

    public IReadOnlyList<VerticalPiece> Pieces { get; }

    public string Text => string.Concat(Pieces.Select(p => p.Text));

    /// <summary>The distance from the start of the line to the end of the last piece.</summary>
    public double Length => Pieces.Count == 0 ? 0 : Pieces[^1].Offset + Pieces[^1].Advance;

    /// <summary>True when at least one piece carries inline information.</summary>
    public bool HasInline
    {
        get
        {
            for (var index = 0; index < Pieces.Count; index++)
                if (Pieces[index].Style.Inline is not null) return true;
            return false;
        }
    }

    /// <summary>Draws the text, then the drawings, decorations and links of each piece.</summary>
    public override void Draw(RenderContext context)
    {
        if (Pieces.Count == 0) return;
        // Text comes first so its text object is closed before drawings, which throw if one is
        // left open.
        DrawText(context);
        for (var index = 0; index < Pieces.Count; index++)
        {
            var piece = Pieces[index];
            if (piece.Style.Object is { } drawing) DrawObjects(context, piece, drawing);
            var length = piece.Advance;
            if (piece.Style.Underline || piece.Style.Strike) DrawLines(context, piece, length);
            if (piece.Style.Inline?.Link is not { } link) continue;
            var across = Across(piece);
            var area = new Rect(CenterX - across / 2, Top + piece.Offset, across, Math.Max(0, length));
            context.Renderer.AddLinkArea(
                link, piece.Style.Inline.Description, piece.Style.Inline.Key,
                LinkAreas.Quad(context, area), Tag);
        }
    }

    /// <summary>Across the line: a drawing is as wide as it is, text as wide as its size.</summary>
    private static double Across(VerticalPiece piece) =>
        piece.Style.Object is { } drawing ? drawing.Width : piece.Style.Size;

    /// <summary>
    /// Draws every run in one text object, changing the rendering mode and the
    /// character spacing only where they differ from the run before.
    /// </summary>
    private void DrawText(RenderContext context)
    {
        var canvas = context.Canvas;
        // Saving the state keeps the stroke colour and line width set for synthetic bold from
        // outliving this line.
        var any = Pieces.Any(p => LayoutFonts.Synthetic(p.Style, p.Style.Embedded).Item1);
        if (any) canvas.SaveState();

        canvas.BeginText();
        var spacing = 0.0;
        var stroked = false;
        foreach (var piece in Pieces)
        {
            var style = piece.Style;
            if (style.Object is not null) continue;
            var face = style.Embedded;
            var (synthetic, italic) = LayoutFonts.Synthetic(style, face);
            var slant = italic ? LayoutFonts.SyntheticSlant : 0;
            // stroked starts false on the basis that plain fill is in effect when the text object
            // begins; the mode changes only on a switch, while every synthetic run sets its own
            // stroke colour and width.
            if (synthetic != stroked)
            {
                canvas.SetTextRenderingMode(synthetic ? PdfTextRenderingMode.FillStroke : PdfTextRenderingMode.Fill);
                stroked = synthetic;
            }
            if (synthetic)
                canvas.SetStrokeColor(style.Color).SetLineWidth(style.Size * LayoutFonts.SyntheticBoldStroke);
            // In vertical writing mode glyphs move down by a negative displacement, so runs set
            // with the vertical font need the spacing negated to widen the gaps.
            var positive = piece.Orientation is not VerticalOrientation.Upright
                || face is null || face.IsColor
                ? style.LetterSpacing + piece.Extra
                : -(style.LetterSpacing + piece.Extra);
            // A combined run fills one cell, so spacing would only widen it across the line.
            if (piece.Orientation is VerticalOrientation.Combined) positive = 0;
            if (positive != spacing)
            {
                canvas.SetCharacterSpacing(positive);
                spacing = positive;
            }
            canvas.SetFillColor(style.Color);

            var top = Top + piece.Offset;
            switch (piece.Orientation)
            {
                case VerticalOrientation.Upright when face is not null && !face.IsColor:
                    canvas.SetFont(context.Renderer.VerticalFont(face), style.Size)
                        .SetTextMatrix(1, -slant,  0, 1, CenterX, context.Y(top))
                        .ShowShapedText(face.ShapeVertical(Typesetter.Shown(piece.Text.AsSpan(), face), style.Features));
                    break;
                // Colour faces and faces without an embedding are laid out cell by cell with a
                // horizontal font.
                case VerticalOrientation.Upright:
                    DrawUpright(context, piece, top, slant);
                    break;
                case VerticalOrientation.Sideways:
                    // Rotated a quarter turn clockwise.
                    SetHorizontalFont(context, style);
                    // The baseline moves left by Middle so the sideways glyphs centre on the line.
                    canvas.SetTextMatrix(0, -1, 1, -slant, CenterX - Middle(style), context.Y(top));
                    Show(canvas, piece.Text, style);
                    break;
                default:
                    DrawCombined(context, piece, top, stroked, slant);
                    break;
            }
        }
        // The reset is needed because the restore below runs only when some run is synthetic.
        if (spacing != 0) canvas.SetCharacterSpacing(0);
        canvas.EndText();
        if (any) canvas.RestoreState();
    }

    /// <summary>
    /// One character per cell, centred on the line, with a horizontal font.
    /// </summary>
    private void DrawUpright(RenderContext context, VerticalPiece piece, double y, double slant)
    {
        var style = piece.Style;
        SetHorizontalFont(context, style);
        var height = VerticalTypesetter.EmHeight(style);
        var text = piece.Text;
        for (var index = 0; index < text.Length; index += char.IsSurrogatePair(text, index) ? 2 : 1)
        {
            // Skipped before the advance, so an invisible character takes no cell.
            if (UnicodeProperties.IsInvisible(text[index])) continue; // no ink and no advance
            var grapheme = text.Substring(index, char.IsSurrogatePair(text, index) ? 2 : 1);
            var width = VerticalTypesetter.CharWidth(text, index, style);
            // Half a cell down, then Middle lower, centres the ink in the cell: ascent plus
            // descent of 600 at size 10 puts the baseline 3 below the centre.
            var cell = y + height / 2 + Middle(style);
            context.Canvas.SetTextMatrix(1, -slant, 0, 1, CenterX - width / 2, context.Y(cell));
            Show(context.Canvas, grapheme, style);
            // Letter spacing and Extra are added once per character.
            y += height + style.LetterSpacing + piece.Extra;
        }
    }

    /// <summary>
    /// Sets the run horizontally across the line, squeezed to the size of the type
    /// when it is wider. With an embedded face, an invisible vertical copy carries
    /// the text for extraction.
    /// </summary>
    private void DrawCombined(RenderContext context, VerticalPiece piece, double y, bool stroked, double slant)
    {
        var canvas = context.Canvas;
        var style = piece.Style;
        var width = Width(piece.Text, style);
        // Squeezed to one em across: a width of 15 at size 10 gives a scale of about 0.67.
        var scale = width > style.Size ? style.Size / width : 1;
        var advance = y + style.Size / 2 + Middle(style);
        var face = style.Embedded is { IsColor: false } plain ? plain : null;
        var shown = face is null ? string.Empty : Typesetter.Shown(piece.Text.AsSpan(), face);
        var depth = face?.MeasureVertical(shown, style.Features).Item1 ?? 0;
        // The check on depth keeps the font size below from dividing by zero.
        var hidden = face is not null && depth > 0;
        // An empty ActualText makes extraction skip the squeezed horizontal glyphs; the invisible
        // vertical copy below carries the text instead.
        if (hidden) canvas.BeginMarkedContent("Span", new PdfDictionary
        {
            [PdfName.Of("ActualText")] = new PdfString(string.Empty),
        });
        SetHorizontalFont(context, style);
        canvas.SetTextMatrix(scale, 0, slant, 1, CenterX - scale * width / 2, context.Y(advance));
        Show(canvas, piece.Text, style);
        if (!hidden) return;

        canvas.EndMarkedContent();
        // The size sets the copy's depth along the line to one em, the cell the visible run fills:
        // a depth of 2000 at size 10 gives size 5. The last call puts back the mode DrawText
        // tracks in stroked.
        canvas.SetTextRenderingMode(PdfTextRenderingMode.Invisible)
            .SetFont(context.Renderer.VerticalFont(face), style.Size * 1000 / depth)
            .SetTextMatrix(1, 0, 0, 1, CenterX, context.Y(y))
            .ShowShapedText(face.ShapeVertical(shown, style.Features))
            .SetTextRenderingMode(stroked ? PdfTextRenderingMode.FillStroke : PdfTextRenderingMode.Fill);
    }

    /// <summary>Draws the drawing once per code unit, centred on the line.</summary>
    private void DrawObjects(RenderContext context, VerticalPiece piece, InlineObject drawing)
    {
        var canvas = context.Canvas;
        for (var index = 0; index < piece.Text.Length; index++)
        {
            // Each drawing takes its height along the line; the origin is its bottom edge.
            var ink = Top + piece.Offset + index * (drawing.Height + piece.Extra) + drawing.Height;
            // Depths are taken first so an unbalanced drawing is caught before RestoreState hides
            // it.
            var depth = canvas.SavedStateDepth;
            var marks = canvas.MarkedContentDepth;
            canvas.SaveState().Translate(CenterX - drawing.Width / 2, context.Y(ink));
            drawing.Draw(canvas, new Size(drawing.Width, drawing.Height));
            if (canvas.SavedStateDepth != depth + 1
                || canvas.IsInTextObject || canvas.HasOpenPath || canvas.MarkedContentDepth != marks)
                throw new InvalidOperationException(
                    "A drawing inside a line of text (Rich.Inline) left the canvas unbalanced: every "
                    + "SaveState needs a RestoreState, and text objects, paths and marked content must be closed.");
            canvas.RestoreState();
        }
    }

    /// <summary>An underline on the right of the line; a line-through along its middle.</summary>
    private void DrawLines(RenderContext context, VerticalPiece piece, double length)
    {
        // A zero or negative length draws nothing.
        if (length <= 0) return;
        var style = piece.Style;
        var thick = style.Size / 20;
        var canvas = context.Canvas;
        var start = context.Y(Top + piece.Offset);
        canvas.SaveState().SetFillColor(style.Color);
        if (style.Underline)
        {
            // Size 10 gives a bar 0.5 thick, 0.5 right of the text.
            var right = CenterX + Across(piece) / 2 + style.Size * 0.05;
            canvas.Rectangle(right, start - length, thick, length);
        }
        if (style.Strike)
        {
            // Sideways glyphs are struck through at half the x-height above their baseline.
            var middle = piece.Orientation is VerticalOrientation.Sideways
                ? CenterX - Middle(style) + Typesetter.XHeight(style) * style.Size / 2000
                : CenterX;
            canvas.Rectangle(middle - thick / 2, start - length, thick, length);
        }
        canvas.Fill().RestoreState();
    }

    /// <summary>The measure of the text, in user units.</summary>
    private static double Width(string text, TextStyle style)
    {
        var face = style.Embedded;
        if (face is { IsColor: false })
            return face.Measure(
                Typesetter.Shown(text.AsSpan(), face),
                rightToLeft: false,
                style.Features,
                Typesetter.ShapingLanguage(style)) * style.Size / 1000;
        var total = 0.0;
        for (var index = 0; index < text.Length; index += char.IsSurrogatePair(text, index) ? 2 : 1)
            total += UnicodeProperties.IsInvisible(text[index]) ? 0 : VerticalTypesetter.CharWidth(text, index, style);
        return total;
    }

    /// <summary>Half the sum of ascent and descent, in user units.</summary>
    private static double Middle(TextStyle style) =>
        (Typesetter.Ascent(style) + Typesetter.Descent(style)) / 2 * style.Size / 1000;

    private static void SetHorizontalFont(RenderContext context, TextStyle style)
    {
        if (style.Embedded is { } face) context.Canvas.SetFont(context.Renderer.Font(face), style.Size);
        else context.Canvas.SetFont(style.Font, style.Size);
    }

    private static void Show(PdfCanvas canvas, string text, TextStyle style)
    {
        if (style.Embedded is not { } face) canvas.ShowText(VerticalTypesetter.StandardText(text, style.Font));
        else if (face.IsColor) canvas.ShowText(text);
        else canvas.ShowShapedText(face.Shape(Typesetter.Shown(text.AsSpan(), face), rightToLeft: false, style.Features, Typesetter.ShapingLanguage(style)));
    }
}

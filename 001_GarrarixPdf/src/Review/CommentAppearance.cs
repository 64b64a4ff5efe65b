/*
 * Builds the form XObjects that viewers paint for review annotations, and installs them on the
 * annotation with SetAppearance. Update is the entry point: it skips empty rectangles, opens a
 * saved graphics state through Begin (with optional opacity and multiply blending), hands the
 * canvas to one drawing helper per comment type, then restores the state before installing the
 * form. The helpers read geometry and style from the annotation dictionary through Quads,
 * PointList, Width, Interior and Inner, which skip or default any entry that is not a finite
 * number instead of failing. Free-text and stamp drawing size their text from standard Helvetica
 * metrics, and ParseDefaultAppearance reads the Tf size and g/rg/k colour that DefaultAppearance
 * writes.
 */
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Review;

/// <summary>
/// Generates appearance streams (/AP) for annotations that carry a markup's visual
/// identity.
/// </summary>
internal static class CommentAppearance
{
    /// <summary>
    /// Side of the square box that note and file-attachment icons are drawn in, in points; their
    /// glyph coordinates assume this 20-unit box.
    /// </summary>
    private const double IconSize = 20;

    /// <summary>/DA for a free-text annotation, in the canvas' exact number format.</summary>
    public static string DefaultAppearance(PdfColor color, double size)
        => "/Helv " + N(size)
           + " Tf "
           + string.Join(' ', Enumerable.Range(0, color.ComponentCount).Select(i => N(color[i])))
           + ' ' + (color.ComponentCount == 1 ? "g" : color.ComponentCount == 4 ? "k" : "rg");

    /// <summary>
    /// The ink of a standard rubber stamp kind. Approval stamps are green, negative
    /// ones red, the rest blue.
    /// </summary>
    public static PdfColor StampColor(PdfStampKind kind) => kind switch
    {
        PdfStampKind.Approved or PdfStampKind.Final or PdfStampKind.ForPublicRelease
            => DeviceRgb.Of(0.13, 0.55, 0.13),
        PdfStampKind.NotApproved or PdfStampKind.Expired or PdfStampKind.NotForPublicRelease
            or PdfStampKind.Confidential or PdfStampKind.TopSecret
            => DeviceRgb.Of(0.8, 0.1, 0.1),
        _ => DeviceRgb.Of(0.12, 0.3, 0.7),
    };

    /// <summary>
    /// Makes this comment display itself: an appearance stream sized to the annotation
    /// rectangle. Unless <paramref name="fillMissing"/> is set, replies, links and
    /// redactions are left as they are.
    /// </summary>
    public static void Update(PdfComment comment, bool fillMissing = false)
    {
        // Types excluded here are still drawn when fillMissing is set: links fall to the default
        // case and draw nothing, and redactions get an outline.
        if (!fillMissing && comment.Type is PdfCommentType.Reply or PdfCommentType.Link or PdfCommentType.Redact)
        {
            return;
        }

        var rect = comment.Rectangle;
        // A zero or negative width or height gives a degenerate form, so the annotation keeps
        // whatever appearance it already has.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var color = comment.Color;
        var opacity = comment.Opacity;
        var dictionary = comment.Dictionary;
        PdfFormXObject form;
        switch (comment.Type)
        {
            // An icon: one fixed glyph per /Name.
            case PdfCommentType.Note:
            {
                // Icons use a fixed 20x20 box with its origin at 0,0, unlike the other kinds,
                // whose form box is the annotation rectangle itself.
                form = new PdfFormXObject(new PdfRectangle(0, 0, IconSize, IconSize));
                Begin(form.Canvas, opacity, false);
                // A note with no /C colour falls back to a yellow fill.
                Note(form.Canvas, comment.Icon, color ?? DeviceRgb.Of(1.0, 0.82, 0.2));
                break;
            }
            case PdfCommentType.Highlight or PdfCommentType.Underline
                or PdfCommentType.StrikeOut or PdfCommentType.Squiggly:
            {
                form = new PdfFormXObject(rect);
                // Only highlights multiply-blend, so the text under the fill stays readable.
                Begin(form.Canvas, opacity, comment.Type == PdfCommentType.Highlight);
                Markup(form.Canvas, comment.Type,
                    Quads(dictionary.GetArray(ReviewNames.QuadPoints)), color ?? DeviceRgb.Of(1.0, 0.93, 0.3));
                break;
            }
            case PdfCommentType.Square or PdfCommentType.Circle:
            {
                form = new PdfFormXObject(rect);
                Begin(form.Canvas, opacity, false);
                // /C is the stroke colour and /IC the optional fill; Shape draws nothing when both
                // are absent.
                Shape(form.Canvas, comment.Type == PdfCommentType.Circle, rect, color, Interior(dictionary),
                    Width(dictionary));
                break;
            }
            case PdfCommentType.Line or PdfCommentType.Polygon or PdfCommentType.PolyLine
                or PdfCommentType.Ink:
            {
                form = new PdfFormXObject(rect);
                Begin(form.Canvas, opacity, false);
                Paths(form.Canvas, comment.Type, dictionary, color, Interior(dictionary), Width(dictionary));
                break;
            }
            case PdfCommentType.FreeText:
            {
                form = new PdfFormXObject(rect);
                Begin(form.Canvas, opacity, false);
                // A missing /Contents text still draws the fill and border, with no text lines.
                FreeText(form.Canvas, rect, comment.Text ?? string.Empty, dictionary, color, Width(dictionary));
                break;
            }
            case PdfCommentType.Stamp:
            {
                form = new PdfFormXObject(rect);
                Begin(form.Canvas, opacity, false);
                Stamp(form.Canvas, rect, StampLabel(dictionary), color ?? DeviceRgb.Of(0.12, 0.3, 0.7));
                break;
            }
            case PdfCommentType.FileAttachment:
            {
                form = new PdfFormXObject(new PdfRectangle(0, 0, IconSize, IconSize));
                Begin(form.Canvas, opacity, false);
                // The file-attachment glyph comes as raw content-stream operators from
                // PdfPage.IconPath, chosen by /Name, and is written unchanged into the form.
                form.Canvas.Raw(Encoding.ASCII.GetBytes(
                    PdfPage.IconPath(dictionary.GetName(ReviewNames.Name)?.ToString())));
                break;
            }
            case PdfCommentType.Caret:
            {
                form = new PdfFormXObject(rect);
                Begin(form.Canvas, opacity, false);
                // The caret is drawn inside the rectangle less its /RD margins, when those are
                // valid.
                Caret(form.Canvas, Inner(rect, dictionary), color ?? DeviceRgb.Of(0.12, 0.3, 0.7));
                break;
            }
            case PdfCommentType.Redact:
            {
                form = new PdfFormXObject(rect);
                Begin(form.Canvas, opacity, false);
                RedactOutline(form.Canvas, rect, Quads(dictionary.GetArray(ReviewNames.QuadPoints)),
                    color ?? DeviceRgb.Of(0.8, 0.1, 0.1));
                break;
            }
            // Audio gets no appearance here.
            case PdfCommentType.Sound:
            default:
                // No form is built for these, so the existing appearance is left alone.
                return;
        }

        // Balances the SaveState that Begin issued in every case above, so the opacity state and
        // colours do not leak past the form.
        form.Canvas.RestoreState();
        comment.Annotation.SetAppearance(form);
    }

    /// <summary>
    /// A reply is visually inert: an empty form, sized to the reply's rectangle.
    /// </summary>
    public static void Blank(PdfComment reply)
    {
        var rect = reply.Rectangle;
        if (rect.Width > 0 && rect.Height > 0)
        {
            // The empty form has the rectangle's size but an origin of 0,0, and holds no content.
            reply.Annotation.SetAppearance(new PdfFormXObject(new PdfRectangle(0, 0, rect.Width, rect.Height)));
        }
    }

    /// <summary>
    /// A QuadPoints array as quads, each in /QuadPoints order: top-left, top-right,
    /// bottom-left, bottom-right. Truncates at the last complete quad.
    /// </summary>
    internal static List<(double X, double Y)[]> Quads(PdfArray? array)
    {
        var quads = new List<(double X, double Y)[]>();
        if (array is null)
        {
            return quads;
        }

        // Steps eight numbers at a time and stops when fewer than eight remain: with 17 entries it
        // reads quads at 0 and 8 and drops the last entry.
        for (var i = 0; i + 7 < array.Count; i += 8)
        {
            var quad = new (double X, double Y)[4];
            var ok = true;
            for (var p = 0; p < 4 && ok; p++)
            {
                ok = Number(array.Get(i + 2 * p), out quad[p].X) && Number(array.Get(i + 2 * p + 1), out quad[p].Y);
            }

            // A quad with any non-numeric coordinate is dropped on its own; later quads are still
            // read.
            if (ok)
            {
                quads.Add(quad);
            }
        }

        return quads;
    }

    /// <summary>
    /// A point array (/L, /Vertices, an /InkList member) as points. Truncates at the
    /// last complete pair.
    /// </summary>
    internal static List<(double X, double Y)> PointList(PdfArray? array)
    {
        var points = new List<(double X, double Y)>();
        if (array is null)
        {
            return points;
        }

        // With 5 entries this reads pairs at 0 and 2 and ignores the fifth; a pair with a
        // non-number is skipped.
        for (var i = 0; i + 1 < array.Count; i += 2)
        {
            if (Number(array.Get(i), out var x) && Number(array.Get(i + 1), out var y))
            {
                points.Add((x, y));
            }
        }

        return points;
    }

    /// <summary>The border width from /BS /W, or 1 when it is absent or invalid.</summary>
    internal static double Width(PdfDictionary dictionary)
        => dictionary.GetDictionary(ReviewNames.BS)?.Get(ReviewNames.W) is { } value
           && Number(value, out var width) && width >= 0
            ? width
            : 1;

    /// <summary>
    /// Accepts an integer or a finite real after resolving the object; anything else, including
    /// null, NaN or infinity, yields false with number set to 0.
    /// </summary>
    internal static bool Number(PdfObject? value, out double number)
    {
        switch (value?.Resolve())
        {
            case PdfInteger integer:
                number = integer.Value;
                return true;
            case PdfReal real when double.IsFinite(real.Value):
                number = real.Value;
                return true;
            default:
                number = 0;
                return false;
        }
    }

    /// <summary>/IC, where present, is an interior fill with /C's colour space.</summary>
    private static PdfColor? Interior(PdfDictionary dictionary)
    {
        var array = dictionary.GetArray(ReviewNames.IC);
        // An empty /IC array means no interior, the same as an absent one.
        return array is not null && array.Count > 0 ? ColorOf(array) : null;
    }

    /// <summary>An array of 1, 3 or 4 numbers in /G, /RGB or /CMYK, or null.</summary>
    private static PdfColor? ColorOf(PdfArray array)
    {
        // Four slots cover the largest colour; arrays longer than four are read only as far as
        // needed to fail the count check below.
        Span<double> values = stackalloc double[4];
        for (var i = 0; i < array.Count && i < 4; i++)
        {
            if (!Number(array.Get(i), out values[i]))
            {
                return null;
            }

            // Components outside 0..1 are clamped, so [1.5, -2, 0.5] becomes RGB 1, 0, 0.5.
            values[i] = Math.Clamp(values[i], 0, 1);
        }

        // Two components, or more than four, match no device space and give null, so the caller
        // draws without that colour.
        return array.Count switch
        {
            1 => DeviceGray.Of(values[0]),
            3 => DeviceRgb.Of(values[0], values[1], values[2]),
            4 => DeviceCmyk.Of(values[0], values[1], values[2], values[3]),
            _ => null,
        };
    }

    /// <summary>Saves the state and applies /CA and, for highlights, /Multiply.</summary>
    private static void Begin(PdfCanvas canvas, double opacity, bool multiply)
    {
        canvas.SaveState();
        // With full opacity and no blend the graphics state is left as is, so no ExtGState is
        // added to the form.
        if (opacity < 1 || multiply)
        {
            canvas.SetExtGState(new PdfExtGState
            {
                FillAlpha = opacity < 1 ? opacity : null,
                StrokeAlpha = opacity < 1 ? opacity : null,
                BlendMode = multiply ? PdfBlendMode.Multiply : null,
            });
        }
    }

    /// <summary>The rectangle inset by /RD, or the whole rectangle when /RD is absent or invalid.</summary>
    private static PdfRectangle Inner(PdfRectangle rect, PdfDictionary dictionary)
    {
        var rd = dictionary.GetArray(ReviewNames.RD);
        // Each inset must be a non-negative number and the pair on each axis must leave room: a
        // 20-wide rectangle with /RD [2 0 2 0] insets to 16 wide, while [10 0 10 0] keeps the
        // whole rectangle.
        return rd is not null && rd.Count == 4
            && Number(rd.Get(0), out var left) && Number(rd.Get(1), out var bottom)
            && Number(rd.Get(2), out var right) && Number(rd.Get(3), out var top)
            && left >= 0 && bottom >= 0 && right >= 0 && top >= 0
            && left + right < rect.Width && bottom + top < rect.Height
            ? new PdfRectangle(rect.Left + left, rect.Bottom + bottom, rect.Right - right, rect.Top - top)
            : rect;
    }

    /// <summary>The caret proper: a curved peak standing on the box's bottom edge.</summary>
    private static void Caret(PdfCanvas canvas, PdfRectangle box, PdfColor color)
    {
        // Both curves start and end on the bottom edge and meet at the apex above its midpoint, so
        // the filled outline is a peak whose sides bow inward.
        var (x, y) = (box.Left, box.Bottom);
        var (width, height) = (box.Width, box.Height);
        const double CurvatureFactor = 0.15;
        const double OvershootFactor = 0.05;
        const double TopRatio = 0.3;
        const double DipRatio = 0.2;

        var vertex = x + width / 2;
        var apex = y + height;
        canvas.SetFillColor(color)
            .MoveTo(x, y)
            .CurveTo(vertex - width * CurvatureFactor, y + height * DipRatio,
                vertex - width * OvershootFactor, apex - height * TopRatio, vertex, apex)
            .CurveTo(vertex + width * OvershootFactor, apex - height * TopRatio,
                vertex + width * CurvatureFactor, y + height * DipRatio, x + width, y)
            .ClosePath()
            .Fill();
    }

    /// <summary>A redaction's marked area, outlined.</summary>
    private static void RedactOutline(PdfCanvas canvas, PdfRectangle rect,
        List<(double X, double Y)[]> quads, PdfColor color)
    {
        // Every outline uses a 1-point mitred line, whatever the annotation's border width.
        canvas.SetStrokeColor(color).SetLineWidth(1).SetLineJoin(PdfLineJoin.Miter);
        if (quads.Count == 0)
        {
            // Without quads the whole rectangle is outlined, inset half the line width so the
            // 1-point stroke lies inside it; Math.Max keeps a rectangle thinner than 1 point from
            // having a negative size.
            canvas.Rectangle(rect.Left + 0.5, rect.Bottom + 0.5,
                Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1)).Stroke();
            return;
        }

        foreach (var q in quads)
        {
            // Visits the corners in 0, 1, 3, 2 order (top-left, top-right, bottom-right,
            // bottom-left), which walks around the quad instead of crossing it.
            canvas.MoveTo(q[0].X, q[0].Y).LineTo(q[1].X, q[1].Y).LineTo(q[3].X, q[3].Y)
                .LineTo(q[2].X, q[2].Y).ClosePath();
        }

        // One Stroke paints every quad's subpath at once.
        canvas.Stroke();
    }

    /// <summary>One glyph of the standard icon set, drawn in the icon box with y up.</summary>
    private static void Note(PdfCanvas canvas, PdfNoteIcon icon, PdfColor color)
    {
        var outline = DeviceGray.Of(0.2);
        // Fill takes the annotation colour and strokes take the dark grey outline; the Help and
        // Paragraph cases later switch the fill to the outline colour for their marks.
        canvas.SetFillColor(color).SetStrokeColor(outline).SetLineWidth(1).SetLineJoin(PdfLineJoin.Round);

        switch (icon)
        {
            case PdfNoteIcon.Comment:
                // A rounded speech bubble with a tail at the lower left, filled and outlined, then
                // three text lines, the last one shorter.
                canvas.MoveTo(3, 18.5).LineTo(17, 18.5).CurveTo(18.1, 18.5, 18.5, 18.1, 18.5, 17)
                    .LineTo(18.5, 8).CurveTo(18.5, 6.9, 18.1, 6.5, 17, 6.5).LineTo(9, 6.5)
                    .LineTo(4.5, 2).LineTo(5, 6.5).LineTo(3, 6.5).CurveTo(1.9, 6.5, 1.5, 6.9, 1.5, 8)
                    .LineTo(1.5, 17).CurveTo(1.5, 18.1, 1.9, 18.5, 3, 18.5).ClosePath().FillAndStroke();
                canvas.MoveTo(4.5, 15).LineTo(15.5, 15).MoveTo(4.5, 12.5).LineTo(15.5, 12.5)
                    .MoveTo(4.5, 10).LineTo(12, 10).Stroke();
                break;
            case PdfNoteIcon.Help:
                // A filled circle with a question mark in the outline colour.
                canvas.Circle(10, 10, 8.5).FillAndStroke();
                // The question mark is stroked with the outline colour at width 2 with round caps,
                // and its dot is a small filled circle below.
                canvas.SetLineWidth(2).SetLineCap(PdfLineCap.Round)
                    .MoveTo(7, 12.5).CurveTo(7, 16, 13, 16, 13, 12.5).CurveTo(13, 10.5, 10, 10.5, 10, 8.5).Stroke();
                canvas.SetFillColor(outline).Circle(10, 5, 1.2).Fill();
                break;
            case PdfNoteIcon.Insert:
                canvas.MoveTo(10, 17).LineTo(18, 3).LineTo(2, 3).ClosePath().FillAndStroke();
                break;
            case PdfNoteIcon.Key:
                // A ring for the bow, then a thick shaft running to the lower right with two
                // teeth.
                canvas.Circle(6.5, 13.5, 4.5).FillAndStroke();
                canvas.SetLineWidth(2).MoveTo(9.5, 10.5).LineTo(17.5, 2.5)
                    .MoveTo(14.5, 5.5).LineTo(17, 8).MoveTo(12.5, 7.5).LineTo(14.5, 9.5).Stroke();
                break;
            case PdfNoteIcon.NewParagraph or PdfNoteIcon.Paragraph:
                // NewParagraph and Paragraph share the square and pilcrow; only NewParagraph adds
                // the arrow at the lower left.
                canvas.Rectangle(1.5, 1.5, 17, 17).FillAndStroke();
                // A stemmed reversed P.
                canvas.SetFillColor(outline)
                    .MoveTo(8, 16).LineTo(15, 16).LineTo(15, 14.6).LineTo(13.7, 14.6).LineTo(13.7, 4)
                    .LineTo(12.3, 4).LineTo(12.3, 14.6).LineTo(10.9, 14.6).LineTo(10.9, 4)
                    .LineTo(9.5, 4).LineTo(9.5, 10).CurveTo(6.5, 10, 5, 11.5, 5, 13)
                    .CurveTo(5, 14.5, 6.5, 16, 8, 16).ClosePath().Fill();
                if (icon == PdfNoteIcon.NewParagraph)
                {
                    canvas.MoveTo(3, 6).LineTo(7, 6).LineTo(7, 4).LineTo(9, 7)
                        .LineTo(7, 10).LineTo(7, 8).LineTo(3, 8).ClosePath().Fill();
                }
                break;
            default:
                // Every other icon, including Note, draws a page with a folded top-right corner
                // and three text lines.
                canvas.MoveTo(3.5, 18.5).LineTo(13, 18.5).LineTo(16.5, 15).LineTo(16.5, 1.5).LineTo(3.5, 1.5)
                    .ClosePath().FillAndStroke();
                canvas.MoveTo(13, 18.5).LineTo(13, 15).LineTo(16.5, 15).Stroke();
                canvas.MoveTo(6, 12).LineTo(14, 12).MoveTo(6, 9).LineTo(14, 9)
                    .MoveTo(6, 6).LineTo(14, 6).Stroke();
                break;
        }
    }

    /// <summary>Fills each quad for a highlight; otherwise strokes an underline, strike-out or squiggle along it.</summary>
    private static void Markup(PdfCanvas canvas, PdfCommentType type,
        List<(double X, double Y)[]> quads, PdfColor color)
    {
        if (type == PdfCommentType.Highlight)
        {
            canvas.SetFillColor(color);
            // Fill is emitted only if at least one subpath was added, so an empty quad list paints
            // nothing.
            var highlighted = false;
            foreach (var q in quads)
            {
                canvas.MoveTo(q[0].X, q[0].Y).LineTo(q[1].X, q[1].Y).LineTo(q[3].X, q[3].Y)
                    .LineTo(q[2].X, q[2].Y).ClosePath();
                highlighted = true;
            }

            if (highlighted)
            {
                canvas.Fill();
            }

            return;
        }

        canvas.SetStrokeColor(color);
        foreach (var q in quads)
        {
            // q2 -> q3 runs along the baseline, q2 -> q0 up the quad's left edge.
            var (baseX, baseY) = q[2];
            // Following the comment above, width is measured along the left edge (the text height)
            // and height along the baseline, and the marks below scale from those.
            var (dx, dy) = (q[3].X - baseX, q[3].Y - baseY);
            var (vx, vy) = (q[0].X - baseX, q[0].Y - baseY);
            var width = Math.Sqrt(vx * vx + vy * vy);
            var height = Math.Sqrt(dx * dx + dy * dy);
            // Quads with a zero-length or non-finite edge are skipped, which also keeps the
            // division into a unit vector below from producing NaN.
            if (width > 0 && height > 0 && double.IsFinite(width) && double.IsFinite(height))
            {
                // A unit vector pointing from the baseline towards the top of the quad, used to
                // raise each mark off the baseline.
                var (ux, uy) = (vx / width, vy / width);
                // Line weight follows the text height, with a 0.5 minimum: a 14-point left edge
                // gives a 1-point line.
                canvas.SetLineWidth(Math.Max(0.5, width / 14));
                switch (type)
                {
                    case PdfCommentType.Underline:
                    {
                        // The underline sits 8% of the text height above the baseline; for a
                        // 12-point left edge, 0.96 points.
                        var inset = width * 0.08;
                        canvas.MoveTo(baseX + ux * inset, baseY + uy * inset)
                            .LineTo(baseX + dx + ux * inset, baseY + dy + uy * inset).Stroke();
                        break;
                    }
                    case PdfCommentType.StrikeOut:
                    {
                        // The strike-out line runs 42% of the way up the left edge, near the
                        // middle of lowercase letters.
                        const double Offset = 0.42;
                        canvas.MoveTo(baseX + ux * width * Offset, baseY + uy * width * Offset)
                            .LineTo(baseX + dx + ux * width * Offset, baseY + dy + uy * width * Offset).Stroke();
                        break;
                    }
                    default: // Squiggly
                        // Passes width, the left-edge length, into Squiggly's height parameter and
                        // height, the baseline length, into its width; inside Squiggly, height is
                        // the text height and width the run along the baseline.
                        Squiggly(canvas, baseX, baseY, ux, uy, dx, dy, width, height);
                        break;
                }
            }
        }
    }

    /// <summary>The most steps a squiggle is drawn with, so the appearance stays finite on a tall quad.</summary>
    internal const int MaxSquigglySteps = 4096;

    /// <summary>A zigzag along the baseline; its step scales with the quad and its count is capped.</summary>
    private static void Squiggly(PdfCanvas canvas, double baseX, double baseY,
        double ux, double uy, double dx, double dy, double height, double width)
    {
        // The step is a quarter of the text height, at least 1, but grows when needed to keep the
        // point count under the cap. Height 12 and run 100 give a step of 3; a run of 100000 gives
        // 2 * 100000 / 4096, about 48.8.
        var step = Math.Max(Math.Max(height / 4, 1), 2 * width / MaxSquigglySteps);
        var amplitude = height * 0.05;
        // Points sit half a step apart: run 100 with step 3 gives ceil(100 / 1.5) = 67 steps. Once
        // the step has grown to its cap-based size, the count comes out at exactly 4096.
        var steps = (int)Math.Clamp(Math.Ceiling(width / (step / 2)), 2, MaxSquigglySteps);
        // Unit vector along the baseline, from q2 towards q3.
        var (nx, ny) = (dx / width, dy / width);

        // A sawtooth along the baseline, raised just above it.
        for (var i = 0; i <= steps; i++)
        {
            // Clamped so the last point lands on the baseline's end and never past it: with step
            // 3, i = 67 would reach 100.5, which becomes 100.
            var travelled = Math.Min(width, i * step / 2);
            // Even points sit 8% of the text height above the baseline and odd points a further
            // 10% higher; at height 12 that alternates between 0.96 and 2.16.
            var bump = height * 0.08 + (i % 2 == 0 ? 0 : amplitude * 2);
            var x = baseX + nx * travelled + ux * bump;
            var y = baseY + ny * travelled + uy * bump;
            if (i == 0)
            {
                canvas.MoveTo(x, y);
            }
            else
            {
                canvas.LineTo(x, y);
            }
        }

        canvas.Stroke();
    }

    /// <summary>A square or an ellipse, inset by half the border width so the stroke stays inside /Rect.</summary>
    private static void Shape(PdfCanvas canvas, bool ellipse, PdfRectangle rect,
        PdfColor? stroke, PdfColor? fill, double width)
    {
        var inset = width / 2;
        // w and h are the rectangle less one full border width. A 50x30 rectangle with a 2-point
        // border gives a 48x28 box inset by 1; a border as wide as the rectangle leaves nothing to
        // draw.
        var (w, h) = (rect.Width - width, rect.Height - width);
        if (w <= 0 || h <= 0 || (stroke is null && fill is null))
        {
            return;
        }

        if (fill is { } f)
        {
            canvas.SetFillColor(f);
        }

        if (stroke is { } s)
        {
            canvas.SetStrokeColor(s).SetLineWidth(width);
        }

        if (ellipse)
        {
            // The ellipse is centred on the rectangle with radii half of w and h, so its stroke
            // stays inside as the rectangle's does.
            canvas.Ellipse(rect.Left + rect.Width / 2, rect.Bottom + rect.Height / 2, w / 2, h / 2);
        }
        else
        {
            canvas.Rectangle(rect.Left + inset, rect.Bottom + inset, w, h);
        }

        // A zero border width draws no stroke even when a colour is set; if that leaves no paint,
        // Paint ends the path without painting.
        Paint(canvas, strokeToo: stroke is not null && width > 0, fillToo: fill is not null);
    }

    /// <summary>All contours of a line/polyline/polygon/ink: /Vertices contours, or /L and the /InkList members.</summary>
    private static void Paths(PdfCanvas canvas, PdfCommentType type, PdfDictionary dictionary,
        PdfColor? stroke, PdfColor? fill, double width)
    {
        // Line reads /L, Ink reads every /InkList member, and Polygon and PolyLine read /Vertices.
        // An /InkList member that is not an array becomes an empty contour and is skipped below.
        List<List<(double X, double Y)>> contours = type switch
        {
            PdfCommentType.Line => [PointList(dictionary.GetArray(ReviewNames.L))],
            PdfCommentType.Ink => dictionary.GetArray(ReviewNames.InkList)
                                    ?.Select(item => PointList(item.Resolve() as PdfArray)).ToList()
                                ?? [],
            _ => [PointList(dictionary.GetArray(ReviewNames.Vertices))],
        };

        var closed = type == PdfCommentType.Polygon;
        // Only polygons take the /IC fill; lines, polylines and ink are stroked only.
        var fills = closed && fill is not null;
        // With no stroke colour and no polygon fill there is nothing to paint, so no path is
        // built.
        if (stroke is null && !fills)
        {
            return;
        }

        canvas.SetLineCap(PdfLineCap.Round).SetLineJoin(PdfLineJoin.Round).SetLineWidth(width);
        if (stroke is { } s)
        {
            canvas.SetStrokeColor(s);
        }

        if (fill is { } f)
        {
            canvas.SetFillColor(f);
        }

        var painted = false;
        foreach (var contour in contours)
        {
            if (contour.Count == 0)
            {
                continue;
            }

            canvas.MoveTo(contour[0].X, contour[0].Y);

            // One vertex paints as a round dot.
            if (contour.Count == 1)
            {
                // A zero-length segment with round caps (set above) strokes as a dot the width of
                // the line.
                canvas.LineTo(contour[0].X, contour[0].Y);
            }

            for (var i = 1; i < contour.Count; i++)
            {
                canvas.LineTo(contour[i].X, contour[i].Y);
            }

            // Closing adds the edge from the last vertex back to the first, which the fill needs
            // and which is stroked as well.
            if (closed)
            {
                canvas.ClosePath();
            }

            painted = true;
        }

        // No paint operator is emitted when every contour was empty.
        if (painted)
        {
            Paint(canvas, strokeToo: stroke is not null && width > 0, fillToo: fills);
        }
    }

    /// <summary>Applies a path's paint operator: stroke, fill, both, or end and discard.</summary>
    private static void Paint(PdfCanvas canvas, bool strokeToo, bool fillToo)
    {
        if (strokeToo && fillToo)
        {
            canvas.FillAndStroke();
        }
        else if (fillToo)
        {
            canvas.Fill();
        }
        else if (strokeToo)
        {
            canvas.Stroke();
        }
        else
        {
            // With neither stroke nor fill the path is still ended, so it is not left open in the
            // content stream.
            canvas.EndPath();
        }
    }

    /// <summary>Default appearance, fill and border, with /DA's font size clipped into the box.</summary>
    private static void FreeText(PdfCanvas canvas, PdfRectangle rect, string text,
        PdfDictionary dictionary, PdfColor? fill, double border)
    {
        var da = dictionary.Get(ReviewNames.DA)?.Resolve() as PdfString;
        // A missing or unreadable /DA still gives size 12 and black text.
        var (size, textColor) = ParseDefaultAppearance(da?.ToText());
        if (fill is { } f)
        {
            // The fill covers the whole rectangle, under the border and text.
            canvas.SetFillColor(f).Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height).Fill();
        }

        if (border > 0)
        {
            // The border is stroked in the text colour from /DA, not the /C colour, and inset by
            // half its width to stay inside the rectangle.
            canvas.SetStrokeColor(textColor).SetLineWidth(border)
                .Rectangle(rect.Left + border / 2, rect.Bottom + border / 2,
                    rect.Width - border, rect.Height - border).Stroke();
        }

        PdfStandardFont Font = PdfStandardFont.Helvetica;
        var metrics = Font.GetMetrics();
        // Text starts 2 points inside the border on each side; when the border and padding leave
        // no width, the fill and border stay but no text is drawn.
        var inset = border + 2;
        var usable = rect.Width - 2 * inset;
        if (usable <= 0)
        {
            return;
        }

        var lines = Wrap(text, usable, size, metrics);

        // 1.15em leading; the first baseline sits so the ascender, not the baseline,
        // lands under the top border.
        var leading = size * 1.15;
        // Metrics are in thousandths of the em: an ascent of 718 at size 12 puts the first
        // baseline about 8.6 points below the padded top.
        var baseline = rect.Top - inset - metrics.Ascent / 1000.0 * size;
        // Text is clipped to the rectangle, so lines that overflow at the bottom are cut off
        // instead of drawn outside; the inner SaveState and RestoreState scope that clip to the
        // text.
        canvas.SaveState().Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height).Clip().EndPath();
        canvas.SetFillColor(textColor).BeginText().SetFont(Font, size).MoveText(rect.Left + inset, baseline);
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                // Each later line moves down by the leading, 13.8 points at size 12.
                canvas.MoveText(0, -leading);
            }

            canvas.ShowText(lines[i]);
        }

        canvas.EndText().RestoreState();
    }

    /// <summary>Greedy word wrap against the given font metrics.</summary>
    internal static List<string> Wrap(string text, double width, double size, PdfStandardFontMetrics metrics)
    {
        var lines = new List<string>();
        // Each line break starts a paragraph, and each paragraph ends with at least one line, so
        // empty text still gives one empty line.
        foreach (var paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = string.Empty;
            // Splits on single spaces, so runs of spaces leave empty words that keep their spacing
            // in the joined line.
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (metrics.MeasureText(candidate.AsSpan(), size) <= width)
                {
                    line = candidate;
                    continue;
                }

                // The line so far is flushed before the word that did not fit is placed.
                if (line.Length > 0)
                {
                    lines.Add(line);
                }

                // A word wider than the line breaks where it has to.
                var start = 0;
                while (true)
                {
                    var end = start;
                    var measured = 0.0;
                    for (; end < word.Length; end++)
                    {
                        var glyph = metrics.MeasureText(word.AsSpan(end, 1), size);
                        // The end > start test takes at least one character per piece even when
                        // that character alone is wider than the line, so the loop always moves
                        // forward.
                        if (end > start && measured + glyph > width)
                        {
                            break;
                        }

                        measured += glyph;
                    }

                    if (end >= word.Length)
                    {
                        // The word's last piece starts the new line, and following words may join
                        // it. If four characters fit, "abcdefghij" gives "abcd" and "efgh", and
                        // "ij" carries on.
                        line = word[start..];
                        break;
                    }

                    lines.Add(word[start..end]);
                    start = end;
                }
            }

            lines.Add(line);
        }

        return lines;
    }

    /// <summary>
    /// /DA's font size (Tf) and fill colour (g, rg or k). A missing or invalid size
    /// leaves 12, no colour operator leaves black; colour operands are clamped to 0..1
    /// and unreadable ones read as 0.
    /// </summary>
    internal static (double Size, PdfColor Color) ParseDefaultAppearance(string? da)
    {
        double size = 12;
        PdfColor color = DeviceGray.Black;
        if (string.IsNullOrEmpty(da))
        {
            return (size, color);
        }

        // Tokens are split on whitespace only, so operands must be separated from their operators;
        // "/Helv 10 Tf 0 0 1 rg" gives size 10 and blue.
        var tokens = da.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // Reads one colour operand, clamped to 0..1; a negative index or an unparsable or
        // non-finite token reads as 0.
        double Arg(int at) => at < 0
                                  || !double.TryParse(tokens[at], NumberStyles.Float, CultureInfo.InvariantCulture,
                                      out var value)
                                  || !double.IsFinite(value)
                ? 0
                : Math.Clamp(value, 0, 1);
        for (var i = 0; i < tokens.Length; i++)
        {
            switch (tokens[i])
            {
                case "Tf":
                    // A size outside the open range 0..1000 or an unparsable one leaves the size
                    // already in effect, and a later Tf overrides an earlier one.
                    if (i >= 1 && double.TryParse(tokens[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture,
                            out var candidate) && candidate is > 0 and < 1000)
                    {
                        size = candidate;
                    }
                    break;
                // The index guards keep operators without enough preceding tokens from being read;
                // when several colour operators appear, the last one wins.
                case "g" when i >= 1:
                    color = DeviceGray.Of(Arg(i - 1));
                    break;
                case "rg" when i >= 3:
                    color = DeviceRgb.Of(Arg(i - 3), Arg(i - 2), Arg(i - 1));
                    break;
                case "k" when i >= 4:
                    color = DeviceCmyk.Of(Arg(i - 4), Arg(i - 3), Arg(i - 2), Arg(i - 1));
                    break;
            }
        }

        return (size, color);
    }

    /// <summary>
    /// What a stamp shows, most to least authoritative: the label of its standard
    /// /Name, its /Subj, then the raw /Name for a custom one.
    /// </summary>
    private static string StampLabel(PdfDictionary dictionary)
    {
        var name = dictionary.GetName(ReviewNames.Name)?.ToString();
        // A /Name that maps to a standard stamp kind uses that kind's label, whatever /Subj says.
        if (CommentKinds.StampFrom(name) is { } kind)
        {
            return CommentKinds.StampLabel(kind);
        }

        if (dictionary.Get(ReviewNames.Subj)?.Resolve() is PdfString subject
            && subject.ToText() is { Length: > 0 } label)
        {
            return label.ToUpperInvariant();
        }

        // A custom /Name shows as itself; with none, the stamp reads DRAFT.
        return string.IsNullOrEmpty(name) ? "DRAFT" : name.TrimStart('#').ToUpperInvariant();
    }

    /// <summary>Bordered label filling the rectangle, the way a stamp annotation normally looks.</summary>
    private static void Stamp(PdfCanvas canvas, PdfRectangle rect, string label, PdfColor color)
    {
        // The border width is 6% of the shorter side, at least 1.5: a 200x60 stamp gets 3.6. The
        // same value insets the rounded border, and the corner radius is 15% of the shorter side.
        var inset = Math.Max(1.5, Math.Min(rect.Width, rect.Height) * 0.06);

        canvas.SetStrokeColor(color).SetLineWidth(inset)
            .RoundedRectangle(rect.Left + inset, rect.Bottom + inset,
                rect.Width - 2 * inset, rect.Height - 2 * inset,
                Math.Min(rect.Width, rect.Height) * 0.15)
            .Stroke();

        PdfStandardFont Font = PdfStandardFont.HelveticaBold;
        var metrics = Font.GetMetrics();
        var pad = 3 * inset;
        // The label width is measured at size 1, so multiplying by the font size below gives its
        // width in points.
        var width = metrics.MeasureText(label.AsSpan(), 1);
        if (width <= 0)
        {
            return;
        }

        // Text height is at most 70% of the height inside the padding, and shrinks further if the
        // label would run wider than the padded width. For 200x60 the padding is 10.8 and the
        // height limit 26.88.
        var size = Math.Min((rect.Height - 2 * pad) * 0.7, (rect.Width - 2 * pad) / width);
        if (size <= 0)
        {
            return;
        }

        // Centred, with the cap height standing in for the label's height.
        var x = rect.Left + (rect.Width - width * size) / 2;
        // CapHeight is in thousandths of the em, like Ascent above, so this centres the capitals
        // vertically.
        var y = rect.Bottom + (rect.Height - metrics.CapHeight / 1000 * size) / 2;
        canvas.SetFillColor(color).BeginText().SetFont(Font, size).MoveText(x, y).ShowText(label).EndText();
    }

    /// <summary>
    /// Up to four decimals, trailing zeros dropped, invariant culture: 12.0 becomes "12" and
    /// 0.123456 becomes "0.1235".
    /// </summary>
    private static string N(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);
}

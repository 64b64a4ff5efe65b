using System;
using System.Collections.Generic;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The page's boundary boxes and, for a print job, the marks printed in the margin
/// (ISO 32000-2, 14.11.2). The trim box is the content area; the bleed extends past
/// it; everything beyond is margin.
/// </summary>
internal static class PrintMarks
{
    /// <summary>
    /// A hairline width used for every stroked mark.
    /// </summary>
    private const double LineWidth = 0.25;

    // The registration colour: the separation "All" paints on every plate.
    private static readonly PdfColor Registration =
        new SeparationColorSpace("All", DeviceCmyk.Of(1, 1, 1, 1)).Tint(1);
    /// <summary>
    /// The full and then half tint of each process ink, drawn left to right in this order.
    /// </summary>
    private static readonly PdfColor[] Patches =
    [
        DeviceCmyk.Of(1, 0, 0, 0), DeviceCmyk.Of(0, 1, 0, 0),
        DeviceCmyk.Of(0, 0, 1, 0), DeviceCmyk.Of(0, 0, 0, 1),
        DeviceCmyk.Of(0.5, 0, 0, 0), DeviceCmyk.Of(0, 0.5, 0, 0),
        DeviceCmyk.Of(0, 0, 0.5, 0), DeviceCmyk.Of(0, 0, 0, 0.5)
    ];

    /// <summary>The largest media box side PDF readers support
    /// (ISO 32000-2, Annex C).</summary>
    public const double MaxMediaExtent = 3600 * 4;

    /// <summary>The four boxes: Media and Crop at the trim plus the margin, Trim at
    /// the trim, Bleed in between. A gutter edge carries no margin at all.
    /// Throws when the media box would exceed <see cref="MaxMediaExtent"/>.</summary>
    public static void SetBoxes(PdfDictionary dictionary, PageSize size, PrintMarksSpec marks)
    {
        var margin = marks.Margin;
        // The check counts the margin on both sides, even when a gutter edge carries none.
        if (size.Width + 2 * margin > MaxMediaExtent
            || size.Height + 2 * margin > MaxMediaExtent)
        {
            throw new InvalidOperationException(
                $"With a bleed of {marks.Bleed:0.##} pt and its marks, the media box of a " +
                $"{size.Width:0.##} x {size.Height:0.##} pt page is wider or taller than " +
                $"{MaxMediaExtent} pt, the largest page size PDF readers support (ISO 32000-2, Annex C). " +
                "Use a smaller bleed in Boxes(...).");
        }

        // These multipliers scale the margin and bleed per side; 0 removes them at the gutter. For
        // a 500 pt wide page with a 30 pt margin and a left gutter, the media box runs from 0 to
        // 530.
        var (left, right) = marks.Gutter switch
        {
            GutterEdge.Left => (0d, 1d),
            GutterEdge.Right => (1d, 0d),
            _ => (1d, 1d)
        };
        var media = new PdfRectangle(
            -margin * left, -margin, size.Width + margin * right, size.Height + margin);
        dictionary[PdfName.MediaBox] = media.ToPdfArray();
        // The crop box matches the media box, so a viewer shows the marks in the margin.
        dictionary[PdfName.Of("CropBox")] = media.ToPdfArray();
        // The bleed box follows the same gutter rule as the media box.
        dictionary[PdfName.Of("BleedBox")] = new PdfRectangle(
            -marks.Bleed * left, -marks.Bleed,
            size.Width + marks.Bleed * right, size.Height + marks.Bleed).ToPdfArray();
        dictionary[PdfName.Of("TrimBox")] = new PdfRectangle(
            0, 0, size.Width, size.Height).ToPdfArray();
    }

    /// <summary>
    /// Strokes the marks inside the media box, outside the trim box, as a page artifact:
    /// crop lines starting at the mark offset past each corner (a gutter edge gets no
    /// horizontal ones), dashed fold marks above and below each fold, registration
    /// targets centred on each edge (none beside a gutter), a CMYK eight-patch
    /// colour-bar above the top edge, and the slug below the bottom edge — the composed
    /// slug line when there is one, otherwise the plain slug text.
    /// </summary>
    public static void Draw(RenderContext context, PageSize size, PrintMarksSpec marks,
        ComposedLine? slugLine, IReadOnlyList<double>? folds = null)
    {
        var canvas = context.Canvas;
        // With no marks, nothing is written at all, not even the artifact tag.
        if (!marks.HasMarks) return;

        var width = size.Width;
        var height = size.Height;
        var offset = marks.Offset;
        var length = PrintMarksSpec.MarkLength;

        // A page artifact keeps the marks out of the structure tree and the reading order.
        canvas.BeginMarkedContent("Artifact", new PdfDictionary { [PdfName.Type] = PdfName.Of("Page") });
        canvas.SaveState().SetStrokeColor(Registration).SetFillColor(Registration).SetLineWidth(LineWidth);

        if (marks.CropMarks)
        {
            ReadOnlySpan<double> edgesX = [0, width];
            foreach (var x in edgesX)
            {
                ReadOnlySpan<double> edgesY = [0, height];
                foreach (var y in edgesY)
                {
                    // Each line runs away from the page, outward from its corner.
                    var dx = x == 0 ? -1 : 1;
                    var dy = y == 0 ? -1 : 1;
                    // Only the horizontal line beside the gutter is dropped; vertical crop lines
                    // are drawn at every corner.
                    if (!AtGutter(marks, x == 0))
                    {
                        canvas.MoveTo(x + dx * offset, y).LineTo(x + dx * (offset + length), y);
                    }
                    canvas.MoveTo(x, y + dy * offset).LineTo(x, y + dy * (offset + length));
                }
            }
            canvas.Stroke();

            if (folds is { Count: > 0 })
            {
                // Fold marks are drawn only with crop marks. The nested state keeps the dash from
                // reaching the later strokes.
                canvas.SaveState().SetDash(new double[] { 2, 1.5 }, 0);
                foreach (var fold in folds)
                {
                    // Fold positions are x values in trim space; each fold gets one dashed mark
                    // above the top edge and one below the bottom.
                    canvas.MoveTo(fold, height + offset).LineTo(fold, height + offset + length);
                    canvas.MoveTo(fold, -offset).LineTo(fold, -(offset + length));
                }
                canvas.Stroke().RestoreState();
            }
        }

        if (marks.RegistrationMarks)
        {
            // The target's centre sits halfway along the mark's length, past the offset.
            var distance = offset + length / 2;
            var radius = length * 0.3;
            ReadOnlySpan<(double X, double Y)> centres =
            [
                (width / 2, -distance), (width / 2, height + distance),
                (-distance, height / 2), (width + distance, height / 2)
            ];
            foreach (var (x, y) in centres)
            {
                // Only the side targets can sit beside a gutter; the top and bottom ones are
                // always drawn.
                if (x < 0 && AtGutter(marks, true)) continue;
                if (x > width && AtGutter(marks, false)) continue;
                canvas.Circle(x, y, radius)
                    .MoveTo(x - length / 2, y).LineTo(x + length / 2, y)
                    .MoveTo(x, y - length / 2).LineTo(x, y + length / 2);
            }
            canvas.Stroke();
        }

        if (marks.ColorBars)
        {
            var inset = Units.Mm(2);
            // The patch side is held between 1 pt and the mark length. With a mark length of 18 on
            // a 600 pt page, the raw size is (300 − 18 − 5.67) / 8 ≈ 34.5, so it is capped at 18;
            // the eight patches fill at most about half the width.
            var patch = Math.Min(length, Math.Max(1, (width / 2 - length - inset) / Patches.Length));
            var top = height + offset;
            for (var i = 0; i < Patches.Length; i++)
            {
                canvas.SetFillColor(Patches[i]).Rectangle(inset + i * patch, top, patch, patch).Fill();
            }
        }

        if (slugLine is not null)
        {
            // The slug sits below the crop marks with a 2.5 mm gap.
            TextLine.DrawAt(context, slugLine, 0, -(offset + length + Units.Mm(2.5)));
        }
        else if (marks.Slug is { } slug)
        {
            var font = PdfStandardFont.Helvetica;
            // The fill colour is set again because the colour bars leave it at the last patch.
            canvas.SetFillColor(Registration).BeginText().SetFont(font, 6)
                .SetTextMatrix(1, 0, 0, 1, 0, -(offset + length + Units.Mm(2.5)))
                .ShowText(TextSetter.Showable(slug, font).ReplaceLineEndings(" "))
                .EndText();
        }

        // State is restored before the marked content ends, so the two nest properly.
        canvas.RestoreState();
        canvas.EndMarkedContent();
    }

    /// <summary>The slug text set as one plain 6 pt line in the registration colour.</summary>
    public static ComposedLine SlugLine(string slug, TextStyle root) =>
        Typesetter.Line(slug, root with
        {
            Size = 6,
            Bold = false,
            Italic = false,
            Color = Registration,
            LineHeight = 1,
            Underline = false,
            Strike = false,
            Rise = 0,
            LetterSpacing = 0,
            Features = string.Empty
        });

    private static bool AtGutter(PrintMarksSpec marks, bool left) =>
        marks.Gutter == (left ? GutterEdge.Left : GutterEdge.Right);
}

using System.Text;

namespace Garrarix.Pdf.Graphics;

public sealed partial class PdfCanvas
{
    private sealed partial class TextCapture
    {
        /// <summary>Grows the captured extent to take in a point; a point that is not finite is ignored.</summary>
        public void Include(PdfPoint point)
        {
            // Math.Min and Math.Max pass NaN through, so one non-finite point would otherwise turn
            // the whole extent into NaN.
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            {
                return;
            }
            // The first point gives a zero-size rectangle at that point. Later points only widen
            // it.
            Extent = Extent is { } extent
                ? new PdfRectangle(Math.Min(extent.Left, point.X), Math.Min(extent.Bottom, point.Y), Math.Max(extent.Right, point.X), Math.Max(extent.Top, point.Y))
                : new PdfRectangle(point.X, point.Y, point.X, point.Y);
        }

        /// <summary>Appends shown text, starting a new line when the text origin has moved across lines by more than half the font size.</summary>
        public void AppendText(ReadOnlySpan<char> text, PdfMatrix textMatrix, double size, bool vertical)
        {
            _text ??= new StringBuilder();
            PdfPoint origin = textMatrix.Transform(PdfPoint.Origin);
            PdfPoint crossAxis = vertical ? new PdfPoint(textMatrix.A, textMatrix.B) : new PdfPoint(textMatrix.C, textMatrix.D);
            // A break is never added before the first text, nor when the cross axis has zero
            // length, as with a degenerate matrix.
            if (_lastLine is { } lastLine && _text.Length > 0 && crossAxis.Length > 0)
            {
                PdfPoint offset = origin - lastLine;
                // The left side is the offset projected onto the cross axis. With an identity
                // matrix and a size of 12, a move of more than 6 units across lines starts a new
                // line.
                if (Math.Abs((offset.X * crossAxis.X + offset.Y * crossAxis.Y) / crossAxis.Length) > size * 0.5 * crossAxis.Length)
                {
                    // This keeps two moves in a row from leaving an empty line.
                    if (_text[_text.Length - 1] != '\n')
                    {
                        _text.Append('\n');
                    }
                }
            }
            // The origin is kept after every show, so the next comparison is against the previous
            // show, not the start of the line.
            _lastLine = origin;
            _text.Append(text);
        }
    }

    /// <summary>A device-space sample grid over an image's footprint, with the map back to the unit square.</summary>
    private readonly record struct WarpGrid(PdfPoint[] Quad, int Orientation, PdfRectangle Box, Homography Inverse, int Columns, int Rows)
    {
        /// <summary>Samples the centre of a grid cell, counting which of its four quarter points the footprint covers.</summary>
        public bool TrySample(int row, int column, int width, int height, out double sx, out double sy, out int covered)
        {
            double cellWidth = Box.Width / Columns;
            double cellHeight = Box.Height / Rows;
            // Rows count down from the top of the box, matching image rows.
            double y = Box.Top - (row + 0.5) * cellHeight;
            double x = Box.Left + (column + 0.5) * cellWidth;
            covered = 0;
            for (int i = 0; i < 4; ++i)
            {
                // Bit 0 of i picks the x side and bit 1 the y side. Each quarter point lies a
                // quarter of a cell from the centre; i = 3 gives (x + cellWidth/4, y +
                // cellHeight/4).
                if (Inside(Quad, Orientation, x + ((i & 1) - 0.5) * cellWidth / 2, y + ((i >> 1) - 0.5) * cellHeight / 2))
                {
                    ++covered;
                }
            }
            // With no quarter point covered, the outputs are zero and the cell is skipped.
            if (covered == 0)
            {
                sx = 0;
                sy = 0;
                return false;
            }
            PdfPoint mapped = Inverse.Map(x, y);
            // Clamping keeps partly covered edge cells inside the image. The -0.5 moves to
            // pixel-centre coordinates: a mapped X of 0.5 with a width of 100 gives 49.5.
            sx = Math.Clamp(mapped.X, 0d, 1d) * width - 0.5;
            // Unit-square Y grows upward while image rows grow downward, hence 1 - Y.
            sy = (1 - Math.Clamp(mapped.Y, 0d, 1d)) * height - 0.5;
            return true;
        }
    }

    /// <summary>
    /// These are bits, so one operation can be allowed in several modes at once; Mode holds the
    /// single current one.
    /// </summary>
    [Flags]
    private enum Allowed
    {
        Page = 1,
        Path = 2,
        Clip = 4,
        Text = 8,
        PageOrText = Page | Text,
    }

    private enum Mode : byte
    {
        /// <summary>No path or text object is open: the same as <see cref="Page"/>.</summary>
        None = 0,
        Page = 0,
        Path = 1,
        Clip = 2,
        Text = 3,
    }

    private struct PaintParameters
    {
        public double FillAlpha;
        public double StrokeAlpha;
        public PatternColor FillPattern;
        public PatternColor StrokePattern;
        public bool SoftMasked;
    }

    private struct StrokeParameters
    {
        public double LineWidth;
        public double[]? Dash;
        public double DashPhase;
    }

    private struct TextParameters
    {
        public double CharacterSpacing;
        public double WordSpacing;
        public double HorizontalScaling;
        public double Leading;
        public double TextRise;
        public PdfTextRenderingMode RenderingMode;
    }
}

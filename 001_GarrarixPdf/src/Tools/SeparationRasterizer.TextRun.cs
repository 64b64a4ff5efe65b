using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

internal sealed partial class SeparationRasterizer
{
    /// <summary>
    /// The glyphs of one text-showing operand in progress: the font and its metrics, the text state the
    /// glyphs advance, and the outlines and boxes collected for one paint.
    /// </summary>
    private struct TextRun
    {
        public TextState text;
        public PdfDictionary font;
        public FontWidths widths;
        public GlyphOutlineFont? outlines;
        public bool vertical;
        public double size;
        public double scale;
        public List<List<PdfPoint>> boxes;
        public List<List<PdfPoint>> shapes;
        public long shapePoints;
        public PdfDictionary resources;
        public int depth;
    }

    /// <summary>Shows one string of an operand, adding its glyphs to the operand's outlines and boxes.</summary>
    private void ShowString(byte[] bytes, TextState text, PdfDictionary font, FontWidths widths, GlyphOutlineFont? outlines,
        bool vertical, double size, double scale, List<List<PdfPoint>> boxes, List<List<PdfPoint>> shapes,
        ref long shapePoints, PdfDictionary resources, int depth)
    {
        var run = new TextRun
        {
            text = text, font = font, widths = widths, outlines = outlines, vertical = vertical, size = size, scale = scale,
            boxes = boxes, shapes = shapes, shapePoints = shapePoints, resources = resources, depth = depth,
        };
        ShowGlyphs(bytes, ref run);
        shapePoints = run.shapePoints;
        // A run that grew too large was painted and started afresh: the operand's lists take what
        // followed, so nothing is painted twice.
        if (!ReferenceEquals(run.boxes, boxes))
        {
            boxes.Clear();
            boxes.AddRange(run.boxes);
        }
        if (!ReferenceEquals(run.shapes, shapes))
        {
            shapes.Clear();
            shapes.AddRange(run.shapes);
        }
    }
}

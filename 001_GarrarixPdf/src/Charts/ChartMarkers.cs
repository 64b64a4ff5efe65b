/*
 * Draws a single series marker centred on a point, in a shape chosen from MarkerShape and sized by
 * a radius. The solid shapes are filled, while the cross and the plus are stroked as two lines.
 * Any shape without its own case is drawn as a filled circle.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>The outline shapes a series' points can be marked with on a scatter or line plot.</summary>
internal static class ChartMarkers
{
    /// <summary>Draws a filled marker of the given radius centred on a point.</summary>
    public static void Draw(PdfCanvas canvas, MarkerShape shape, double x, double y, double r, PdfColor color)
    {
        // Writing !(r > 0) rejects a NaN radius as well as a zero or negative one, so nothing is
        // drawn for them.
        if (shape == MarkerShape.None || !(r > 0)) return;
        // Each marker saves the graphics state and restores it afterwards, so its colour and line
        // width do not carry over to the caller.
        canvas.SaveState();
        switch (shape)
        {
            case MarkerShape.Square:
                canvas.SetFillColor(color).Rectangle(x - r * 0.9, y - r * 0.9, r * 1.8, r * 1.8).Fill();
                break;
            case MarkerShape.Diamond:
                canvas.SetFillColor(color).MoveTo(x, y + r * 1.25).LineTo(x + r * 1.25, y).LineTo(x, y - r * 1.25)
                    .LineTo(x - r * 1.25, y).ClosePath().Fill();
                break;
            case MarkerShape.Triangle:
                canvas.SetFillColor(color).MoveTo(x, y + r * 1.3).LineTo(x + r * 1.15, y - r * 0.75)
                    .LineTo(x - r * 1.15, y - r * 0.75).ClosePath().Fill();
                break;
            case MarkerShape.TriangleDown:
                canvas.SetFillColor(color).MoveTo(x, y - r * 1.3).LineTo(x + r * 1.15, y + r * 0.75)
                    .LineTo(x - r * 1.15, y + r * 0.75).ClosePath().Fill();
                break;
            case MarkerShape.Cross:
                canvas.SetStrokeColor(color).SetLineWidth(Math.Max(0.5, r / 2.5))
                    .MoveTo(x - r, y - r).LineTo(x + r, y + r).MoveTo(x - r, y + r).LineTo(x + r, y - r).Stroke();
                break;
            case MarkerShape.Plus:
                canvas.SetStrokeColor(color).SetLineWidth(Math.Max(0.5, r / 2.5))
                    .MoveTo(x - r * 1.2, y).LineTo(x + r * 1.2, y).MoveTo(x, y - r * 1.2).LineTo(x, y + r * 1.2).Stroke();
                break;
            // Circle, and any shape not matched above, is drawn as a filled circle of radius r.
            default:
                canvas.SetFillColor(color).Circle(x, y, r).Fill();
                break;
        }

        canvas.RestoreState();
    }
}

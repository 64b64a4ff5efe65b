using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>Text measurement and placement used by the cartesian charts' axes, labels and legends.</summary>
internal static class ChartText
{
    /// <summary>Draws text on a baseline, anchored at its start, middle or end at the given x.</summary>
    public static void Draw(PdfCanvas canvas, string text, double x, double baseline, ChartTextAnchor anchor,
        double size, PdfColor color, ChartFace font)
    {
        // Empty text draws nothing.
        if (text.Length == 0) return;
        var width = font.Width(text, size);
        // Start, and any anchor not listed, puts the text's left edge at x.
        var left = anchor switch
        {
            ChartTextAnchor.Middle => x - width / 2,
            ChartTextAnchor.End => x - width,
            _ => x,
        };
        font.Draw(canvas, text, left, baseline, size, color);
    }

    public static double Width(ChartFace font, string text, double size) => font.Width(text, size);

    /// <summary>
    /// Returns the value unchanged, or throws for zero, negative, NaN or infinite values.
    /// </summary>
    public static double Positive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name, value, "The value must be a positive, finite number of points.");
        return value;
    }
}

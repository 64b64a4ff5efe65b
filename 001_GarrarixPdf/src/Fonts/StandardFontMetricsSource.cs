using System.Runtime.CompilerServices;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts;

// Connects the low-level font symbols to the metrics table without making those symbols depend
// on the compressed 14-font resource.
internal static class StandardFontMetricsSource
{
    /// <summary>
    /// Installs the metrics reader the first time this assembly is loaded, so a program that
    /// merely links the library pays nothing for the table.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => PdfStandardFont.MetricsSource = Read;

    /// <summary>
    /// The width is in font units; the box is the font-wide one, the same for every code.
    /// </summary>
    private static (double Width, PdfRectangle Box) Read(PdfStandardFont font, byte code)
    {
        var metrics = PdfStandardFontMetrics.For(font);
        var box = metrics.BoundingBox;
        // A code whose character the font lacks measures 0.
        return (metrics.GetWidth(font.CodeChar(code)),
            new PdfRectangle(box.XMin, box.YMin, box.XMax, box.YMax));
    }
}

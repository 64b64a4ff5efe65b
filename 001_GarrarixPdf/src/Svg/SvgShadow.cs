using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>A drop shadow: the element again, offset, in one colour or its own paints.</summary>
/// <param name="Dx">The offset along x, in the element's user space.</param>
/// <param name="Dy">The offset along y.</param>
/// <param name="Color">The shadow's colour, or <see langword="null"/> for the element's own paints.</param>
/// <param name="Opacity">The shadow's opacity.</param>
internal sealed record SvgShadow(double Dx, double Dy, PdfColor? Color, double Opacity);

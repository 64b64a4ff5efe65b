/*
 * Holds one gradient stop: its offset, RGB colour, opacity and a TextColor flag.
 */
namespace Garrarix.Pdf.Svg;

internal readonly record struct SvgStop(
    double Offset,
    double R, double G, double B,
    double Opacity)
{
    public bool TextColor { get; init; }
}

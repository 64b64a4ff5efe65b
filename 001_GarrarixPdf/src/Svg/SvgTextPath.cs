namespace Garrarix.Pdf.Svg;

/// <summary>A <c>textPath</c>: the path its characters follow and where along it they start.</summary>
/// <param name="Path">The path, in the text's user space.</param>
/// <param name="StartOffset">The distance along the path to start at, or a fraction of its length with <paramref name="Percent"/>.</param>
/// <param name="Percent">Whether the offset is a fraction of the path's length.</param>
internal sealed record SvgTextPath(SvgPath Path, double StartOffset, bool Percent);

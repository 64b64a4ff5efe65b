using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// The part of an SVG filter a PDF can carry: an opacity for the whole element, and a drop
/// shadow drawn under it.
/// </summary>
/// <param name="Opacity">The opacity the filtered element is drawn at.</param>
/// <param name="Shadow">The drop shadow, or <see langword="null"/>.</param>
internal sealed record SvgFilter(double Opacity, SvgShadow? Shadow);

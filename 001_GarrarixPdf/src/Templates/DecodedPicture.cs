using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Svg;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A picture's bytes decoded: the bitmap frame or the SVG drawing, or the error that kept it from decoding, and a
/// warning about a media type the data contradicts.
/// </summary>
internal sealed record DecodedPicture(ImageFrame? Image, SvgDocument? Svg, string? Error, string? Warning);

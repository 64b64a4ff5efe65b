using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>
/// Resolved page identity and geometry.
/// </summary>
internal sealed record PageInfo(
	PdfDictionary Dictionary,
	PdfDictionary? Resources,
	PdfRectangle MediaBox,
	PdfRectangle CropBox,
	int Rotation);

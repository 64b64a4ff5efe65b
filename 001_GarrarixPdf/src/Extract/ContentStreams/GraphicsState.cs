using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>
/// Estado gráfico y de texto interpretado.
/// </summary>
internal sealed class GraphicsState
{
	public TextFont? Font { get; set; }
	public double FontSize { get; set; }
	public double CharacterSpacing { get; set; }
	public double WordSpacing { get; set; }
	public double Leading { get; set; }
	public double Rise { get; set; }
	public PdfTextRenderingMode RenderingMode { get; set; }
	public PdfMatrix Ctm { get; set; } = PdfMatrix.Identity;
	public double HorizontalScaling { get; set; } = 1;
	public ColorSpaceInfo FillSpace { get; set; } = ColorSpaceInfo.DeviceGray;
	public ExtractedColor? FillColor { get; set; } = ExtractedColor.Black;
	public ColorSpaceInfo StrokeSpace { get; set; } = ColorSpaceInfo.DeviceGray;
	public ExtractedColor? StrokeColor { get; set; } = ExtractedColor.Black;
	public double LineWidth { get; set; } = 1;
	public double MiterLimit { get; set; } = 10;
	public bool Dashed { get; set; }
	public int LineCap { get; set; }
	public int LineJoin { get; set; }
	/// <summary>Caja que el recorte actual circunscribe.</summary>
	public PdfRectangle? ClipBounds { get; set; }
	/// <summary>Recortes que no se pueden deducir de una caja.</summary>
	public ClipRegion[]? ClipShapes { get; set; }

	/// <summary>El modo de mezcla activo no es el normal.</summary>
	public bool BlendModeBlends { get; set; }

	public bool SoftMasked { get; set; }

	/// <summary>Si la máscara activa oculta todo el interior en vez de abrirlo.</summary>
	public bool SoftMaskHidesAll { get; set; }

	/// <summary>Con un modo de mezcla o máscara blanda lo dibujado se compone con lo de detrás.</summary>
	public bool Blended => BlendModeBlends || SoftMasked;
	public double FillAlpha { get; set; } = 1;
	public double StrokeAlpha { get; set; } = 1;

	/// <summary>
	/// Zonas que los formularios en curso dejaron registradas, con la matriz
	/// del entorno en ese momento.
	/// </summary>
	public (PdfMatrix, PdfRectangle)[]? FormBoxes { get; set; }

	/// <summary>
	/// The copy is shallow, so clones share the Font and the ClipShapes and FormBoxes arrays;
	/// assign new arrays instead of changing these in place.
	/// </summary>
	public GraphicsState Clone() => (GraphicsState)MemberwiseClone();
}

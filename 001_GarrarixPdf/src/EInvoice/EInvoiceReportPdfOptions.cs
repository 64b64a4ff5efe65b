using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Options of <see cref="EInvoiceReport.ComposePdf"/> and <see cref="EInvoiceReport.ToPdf"/>: the
/// fonts of the text and the conformance of the composition.
/// </summary>
/// <remarks>The report is written PDF/A-2a by default.</remarks>
public sealed record EInvoiceReportPdfOptions
{
	/// <summary>The font of the text, or <see langword="null"/> for the default.</summary>
	public OpenTypeFont? Font { get; init; }

	/// <summary>The bold font of the text, or <see langword="null"/> for the default.</summary>
	public OpenTypeFont? BoldFont { get; init; }

	/// <summary>Resolves the font of a request, or <see langword="null"/> for the default.</summary>
	public Func<PdfFontRequest, OpenTypeFont>? FontResolver { get; init; }

	/// <summary>The conformance of the composition; <see cref="PdfA.A2a"/> by default.</summary>
	public PdfAConformance Conformance { get; init; } = PdfA.A2a;
}

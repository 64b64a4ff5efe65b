using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
namespace Garrarix.Pdf.Templates;

/// <summary>
/// A template's output-target requirements: the PDF/A level, the
/// PDF/UA part, the PDF/X level, the EU e-invoice profile (the
/// <see cref="EInvoiceProfileDefinition"/>, or a built-in
/// <see cref="EInvoiceDataProfile"/>), and the PDF/VT level it may
/// require.
/// </summary>
internal readonly record struct OutputTargets(
    PdfAConformance? Level,
    PdfUaConformance? Part,
    PdfXConformance? Print,
    EInvoiceProfile? Profile,
    PdfVtConformance? VariableData = null,
    EInvoiceProfileDefinition? Definition = null,
    EInvoiceDataProfile FromData = EInvoiceDataProfile.None);

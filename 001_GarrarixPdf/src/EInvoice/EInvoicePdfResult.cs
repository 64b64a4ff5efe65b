/*
 * Holds the output of e-invoice PDF production: the PDF bytes, the embedded XML, the semantic
 * validation result and the PDF/A conversion result. When no profile definition is passed, the
 * constructor looks one up by profile in the default registry.
 */
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

public sealed class EInvoicePdfResult
{
    internal EInvoicePdfResult(
        EInvoiceProfile profile,
        ReadOnlyMemory<byte> data,
        ReadOnlyMemory<byte> xml,
        EInvoiceValidationResult validation,
        PdfAConversionResult conversion,
        VisibleCheckResult? visibleCheck = null,
        EInvoiceProfileDefinition? definition = null)
    {
        VisibleCheck = visibleCheck;

        Profile = profile; ProfileDefinition = definition ?? EInvoiceProfileRegistry.Default.Get(profile); Data = data; Xml = xml; Validation = validation; Conversion = conversion;
    }

    public EInvoiceProfile Profile { get; }
    public EInvoiceProfileDefinition ProfileDefinition { get; }
    public ReadOnlyMemory<byte> Data { get; }
    public ReadOnlyMemory<byte> Xml { get; }
    public EInvoiceValidationResult Validation { get; }
    public PdfAConversionResult Conversion { get; }
    /// <summary>Append-only drawing result, present only when requested.</summary>
    public VisibleCheckResult? VisibleCheck { get; }
    /// <summary>
    /// True only when the e-invoice validation passed and the conversion reports PDF/A conformance.
    /// </summary>
    public bool IsValid => Validation.IsValid && Conversion.IsConformant;
}

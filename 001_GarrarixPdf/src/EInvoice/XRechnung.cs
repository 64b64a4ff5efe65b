using Garrarix.Pdf.Licensing;

using DocumentProfile = Garrarix.Pdf.Document.EInvoiceProfile;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Builds the document the XRechnung profile demands, and checks an invoice against its rule set.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class XRechnung
{
    /// <summary>
    /// Writes an XRechnung invoice.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="syntax">UBL or Cross Industry Invoice.</param>
    /// <returns>The XML document as UTF-8.</returns>
    public static byte[] Write(Invoice invoice, EInvoiceSyntax syntax = EInvoiceSyntax.Ubl)
        => EInvoiceXml.Write(invoice, DocumentProfile.XRechnung, syntax);

    /// <summary>
    /// Writes an XRechnung invoice to a stream.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="output">The output stream.</param>
    /// <param name="syntax">UBL or Cross Industry Invoice.</param>
    /// <param name="cancellationToken">Cancels the write; the result then must not be used.</param>
    public static System.Threading.Tasks.Task WriteAsync(Invoice invoice, System.IO.Stream output, EInvoiceSyntax syntax = EInvoiceSyntax.Ubl, System.Threading.CancellationToken cancellationToken = default)
        => EInvoiceXml.WriteAsync(invoice, DocumentProfile.XRechnung, output, syntax, cancellationToken: cancellationToken);

    /// <summary>
    /// Checks an invoice against the XRechnung rules, in both directions.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <returns>The result.</returns>
    public static EInvoiceValidationResult Validate(Invoice invoice) => EInvoiceValidator.Validate(invoice, DocumentProfile.XRechnung);
}

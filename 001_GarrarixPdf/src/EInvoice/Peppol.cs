using Garrarix.Pdf.Licensing;

using DocumentProfile = Garrarix.Pdf.Document.EInvoiceProfile;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Builds the document the Peppol profile demands, and checks an invoice against its rule set.
/// </summary>
/// <remarks>
/// The document a Peppol BIS Billing 3 party transmits is UBL: this writes exactly that and checks exactly that. Cross
/// Industry Invoice has no Peppol binding and is refused.
/// </remarks>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class Peppol
{
    /// <summary>
    /// Writes a Peppol BIS Billing 3 invoice.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <returns>The UBL document as UTF-8.</returns>
    public static byte[] Write(Invoice invoice)
        => EInvoiceXml.Write(invoice, DocumentProfile.Peppol, EInvoiceSyntax.Ubl);

    /// <summary>
    /// Writes a Peppol BIS Billing 3 invoice to a stream.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="output">The output stream.</param>
    /// <param name="cancellationToken">Cancels the write; the result then must not be used.</param>
    public static System.Threading.Tasks.Task WriteAsync(Invoice invoice, System.IO.Stream output, System.Threading.CancellationToken cancellationToken = default)
        => EInvoiceXml.WriteAsync(invoice, DocumentProfile.Peppol, output, EInvoiceSyntax.Ubl, cancellationToken: cancellationToken);

    /// <summary>
    /// Checks an invoice against the Peppol rules, in both directions.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <returns>The result.</returns>
    public static EInvoiceValidationResult Validate(Invoice invoice) => EInvoiceValidator.Validate(invoice, DocumentProfile.Peppol);
}

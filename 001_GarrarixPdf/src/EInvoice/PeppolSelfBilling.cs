using Garrarix.Pdf.Licensing;

using DocumentProfile = Garrarix.Pdf.Document.EInvoiceProfile;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Builds and checks the Peppol self-billing invoice: the Peppol BIS Billing 3 document issued by the buyer for a supply
/// it receives, under the Peppol self-billing agreement between the two parties.
/// </summary>
/// <remarks>
/// The document is the Peppol BIS Billing 3 UBL invoice in which BT-23 carries the self-billing process identifier rather
/// than the billing one.
/// </remarks>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class PeppolSelfBilling
{
    /// <summary>The identifier of the built-in profile.</summary>
    public const string ProfileId = "peppol-selfbilling";

    /// <summary>
    /// The built-in Peppol self-billing profile.
    /// </summary>
    public static EInvoiceProfileDefinition Profile => EInvoiceProfileRegistry.Default.Get(ProfileId);

    /// <summary>
    /// Writes a self-billing invoice.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <returns>The UBL document as UTF-8.</returns>
    public static byte[] Write(Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        // Prepare runs first so the definition's check at the write sees the self-billing value
        // rather than an unset one.
        return EInvoiceXml.Write(Prepare(invoice), Profile, EInvoiceSyntax.Ubl);
    }

    /// <summary>
    /// Writes a self-billing invoice to a stream.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="output">The output stream.</param>
    /// <param name="cancellationToken">Cancels the write; the result then must not be used.</param>
    public static System.Threading.Tasks.Task WriteAsync(Invoice invoice, System.IO.Stream output, System.Threading.CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(output);
        // Write runs synchronously while the task is being created. A missing license, a bad BT-23
        // or a failed validation throws from WriteAsync itself, not from the returned task.
        return output.WriteAsync(Write(invoice), cancellationToken).AsTask();
    }

    /// <summary>
    /// Checks a self-billing invoice against the Peppol self-billing rules, in both directions.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <returns>The result.</returns>
    public static EInvoiceValidationResult Validate(Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        // Validates the prepared copy against Peppol, so an unset BT-23 is checked as the
        // self-billing process.
        return EInvoiceValidator.Validate(Prepare(invoice), DocumentProfile.Peppol);
    }

    private static Invoice Prepare(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        // BT-23 has one Peppol value here; anything else declared is a mistake to surface rather than to overwrite.
        if (invoice.BusinessProcess is null)
        {
            // Returns a copy with BT-23 set, and the caller's invoice keeps its null.
            return invoice with { BusinessProcess = "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0" };
        }
        // The check is trimmed, so a padded self-billing value passes and is returned unchanged.
        // Any other value throws instead of being overwritten.
        if (!string.Equals(invoice.BusinessProcess.Trim(), "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"A Peppol self-billed invoice has the business process (BT-23) urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0, not '{invoice.BusinessProcess}'; leave it unset.",
                nameof(invoice));
        }
        return invoice;
    }
}

using System.IO;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The CrossDomainAcknowledgementAndResponse XML of the status messages of an invoice, as French platforms exchange them (<see cref="FranceStatus" />).</summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class FranceCdar
{
    /// <summary>Namespace of the root element of a CDV (BR-FR-CDV-01).</summary>
    public const string Namespace = "urn:un:unece:uncefact:data:standard:CrossDomainAcknowledgementAndResponse:100";

    /// <summary>BT-24 of the CDV of an invoice (BR-FR-CDV-12).</summary>
    public const string GuidelineId = "urn.cpro.gouv.fr:1p0:CDV:invoice";

    /// <summary>BT-24 of the CDV of an invoice on the portal of public entities.</summary>
    public const string PublicPortalGuidelineId = "urn.cpro.gouv.fr:1p0:CDV:einvoicingF2";

    /// <summary>BT-3 of a CDV (BR-FR-CDV-13).</summary>
    public const string TransmissionTypeCode = "305";

    /// <summary>BT-7 of a CDV (BR-FR-CDV-16).</summary>
    public const string ProcessingTypeCode = "23";

    /// <summary>The one code BT-5 takes on a CDV (BR-FR-CDV-17).</summary>
    public const string CollectedAmountCode = "MEN";

    /// <summary>Rule id of the syntax checks of a CDV of an invoice.</summary>
    public const string SyntaxRule = "GARRARIX-FR-CDV-SYNTAX";

    /// <summary>Rule id of BR-FR-CDV-02 (the profile identifier belongs to the statuses of an invoice).</summary>
    public const string ProfileRule = "BR-FR-CDV-02";

    /// <summary>Writes a CrossDomainAcknowledgementAndResponse document of a status message.</summary>
    public static byte[] Write(FranceStatusMessage message)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);

        // ToArray copies what was written, so the returned array stays valid after the stream is
        // disposed.
        using var buffer = new MemoryStream();
        FranceCdarXml.Write(message, buffer);
        return buffer.ToArray();
    }

    /// <summary>Writes a CrossDomainAcknowledgementAndResponse document of a status message to a stream.</summary>
    public static void Write(FranceStatusMessage message, Stream output)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(output);

        FranceCdarXml.Write(message, output);
    }

    /// <summary>Reads a CrossDomainAcknowledgementAndResponse document whose profile identifier is that of the statuses of an invoice (BR-FR-CDV-02). Throws <see cref="EInvoiceFormatException" /> when the document is not one of them.</summary>
    public static FranceStatusMessage Read(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);

        (var message, var violations) = FranceCdarXml.Read(xml, options);
        // The profile identifier is only checked when the document was read without violations.
        // Otherwise the reading violations are reported instead.
        if (message is not null && violations.Count == 0 && !FranceCdarXml.IsReadable(message.GuidelineId))
        {
            violations = [new EInvoiceRuleViolation(ProfileRule, EInvoiceSeverity.Fatal, $"The profile identifier '{message.GuidelineId}' is not that of the statuses of an invoice ({GuidelineId}).")];
        }

        // A null message also throws, even with no violations, and then the exception message is
        // empty.
        if (violations.Count != 0 || message is null)
        {
            throw new EInvoiceFormatException(string.Join(" ", violations.Select(p => p.Message)));
        }

        return message;
    }

    /// <summary>Validates a CrossDomainAcknowledgementAndResponse document: the violations found on reading it and, when a status was read, the checks of <see cref="FranceStatus.Check" />.</summary>
    public static IReadOnlyList<EInvoiceRuleViolation> Validate(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);

        (var message, var violations) = FranceCdarXml.ReadForCheck(xml, options);
        // Reading violations come first. FranceStatus.Check runs only on a message that could be
        // read.
        return message is null ? violations : [.. violations, .. FranceStatus.Check(message)];
    }

    /// <summary>The status of an invoice of the shared model (<see cref="InvoiceStatusCodes" />) for a French status message. Throws <see cref="ArgumentException" /> when the code has no status of the shared model.</summary>
    public static InvoiceStatusMessage ToInvoiceStatus(FranceStatusMessage message)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);

        // An unmapped code is rejected here with ArgumentException, before the round trip through
        // XML.
        if (InvoiceStatusCodes.FromFrance(message.StatusCode) is null)
        {
            throw new ArgumentException($"The French status code {message.StatusCode} has no status of the shared model.", nameof(message));
        }

        // The conversion is a round trip: the message is written as a CDAR document and read back
        // by the shared status reader, with default options.
        return InvoiceStatusXml.Read(Write(message), null).Message;
    }

    /// <summary>The French status message of a status of the shared model. Throws <see cref="ArgumentException" /> when the issue date of the invoice is missing or the status has no French form.</summary>
    public static FranceStatusMessage FromInvoiceStatus(InvoiceStatusMessage message)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);
        // The issue date is checked up front because the French form needs it.
        if (message.InvoiceIssueDate is null)
        {
            throw new ArgumentException("A French status needs the issue date of the invoice (InvoiceIssueDate).", nameof(message));
        }

        (var result, var violations) = FranceCdarXml.Read(InvoiceStatusXml.Write(message, InvoiceStatusSyntax.Cdar), null);
        // Any violation from reading the written CDAR fails the conversion, whatever its severity,
        // and its messages become the exception text.
        if (violations.Count != 0 || result is null)
        {
            throw new ArgumentException(string.Join(" ", violations.Select(p => p.Message)), nameof(message));
        }

        return result;
    }
}

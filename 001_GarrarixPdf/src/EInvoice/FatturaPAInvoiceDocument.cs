namespace Garrarix.Pdf.EInvoice;

/// <summary>An invoice read from a FatturaPA document.</summary>
public sealed class FatturaPAInvoiceDocument
{
    /// <summary>
    /// The header's fields are copied onto the document; the header itself is not kept.
    /// </summary>
    internal FatturaPAInvoiceDocument(
        Invoice invoice,
        IReadOnlyList<Invoice> additionalInvoices,
        FatturaPAHeader header,
        bool isSigned,
        IReadOnlyList<EInvoiceTermLoss> unreadElements,
        IReadOnlyList<EInvoiceRuleViolation> sdiViolations)
    {
        // Invoice holds the first body of a batch, and AdditionalInvoices holds the rest.
        Invoice = invoice;
        AdditionalInvoices = additionalInvoices;
        FormatCode = header.FormatCode;
        TransmitterId = header.TransmitterId;
        ProgressiveNumber = header.ProgressiveNumber;
        RecipientCode = header.RecipientCode;
        RecipientPec = header.RecipientPec;
        TaxRegime = header.TaxRegime;
        StampDuty = header.StampDuty;
        // IsSigned only records that a .p7m envelope or an enveloped Signature was present.
        // Nothing was verified; VerifySignature does that.
        IsSigned = isSigned;
        UnreadElements = unreadElements;
        // These are found in the file as read, so they can be reported whether or not the file is
        // signed.
        SdiViolations = sdiViolations;
    }

    /// <summary>The first invoice.</summary>
    public Invoice Invoice { get; }

    /// <summary>The others, when the file bears a batch.</summary>
    public IReadOnlyList<Invoice> AdditionalInvoices { get; }

    /// <summary>The file's format code.</summary>
    public string FormatCode { get; }

    /// <summary>The sender's own id on the transmitting system.</summary>
    public string TransmitterId { get; }

    /// <summary>The file's progressive number.</summary>
    public string ProgressiveNumber { get; }

    /// <summary>The recipient's code.</summary>
    public string RecipientCode { get; }

    /// <summary>The recipient's Posta Elettronica Certificata address.</summary>
    public string RecipientPec { get; }

    /// <summary>The file's tax regime.</summary>
    public string TaxRegime { get; }

    /// <summary>The invoice's stamp duty.</summary>
    public decimal? StampDuty { get; }

    /// <summary>Whether the file is signed.</summary>
    public bool IsSigned { get; }

    /// <summary>Elements that were not read.</summary>
    public IReadOnlyList<EInvoiceTermLoss> UnreadElements { get; }

    /// <summary>
    /// The violations of the SDI's own checks found in the file.
    /// </summary>
    public IReadOnlyList<EInvoiceRuleViolation> SdiViolations { get; }
}

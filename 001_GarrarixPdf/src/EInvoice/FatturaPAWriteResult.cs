namespace Garrarix.Pdf.EInvoice;

/// <summary>The FatturaPA document written from an invoice, and what did not survive it.</summary>
public sealed class FatturaPAWriteResult
{
    /// <summary>
    /// Validation holds the model check even when Validate was off, so a caller can inspect it
    /// without an exception.
    /// </summary>
    internal FatturaPAWriteResult(
        byte[] xml,
        IReadOnlyList<EInvoiceTermLoss> lostTerms,
        EInvoiceValidationResult validation,
        IReadOnlyList<EInvoiceRuleViolation> sdiViolations)
    {
        // The lists are stored as given.
        Xml = xml;
        LostTerms = lostTerms;
        Validation = validation;
        // Kept apart from Validation, which covers the common model only.
        SdiViolations = sdiViolations;
    }

    /// <summary>The document's bytes.</summary>
    public byte[] Xml { get; }

    /// <summary>Terms of the invoice that the document does not carry.</summary>
    public IReadOnlyList<EInvoiceTermLoss> LostTerms { get; }

    /// <summary>The check against the common model, which passes when <see cref="EInvoiceValidationResult.IsValid"/>.</summary>
    public EInvoiceValidationResult Validation { get; }

    /// <summary>
    /// The violations of the SDI's own checks found in the written document.
    /// </summary>
    public IReadOnlyList<EInvoiceRuleViolation> SdiViolations { get; }

    /// <summary>
    /// <c>true</c> when the document carries everything, and <c>false</c> when it leaves something out.
    /// </summary>
    public bool IsLossless => LostTerms.Count == 0;
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>How an invoice is written as FatturaPA and what is checked before.</summary>
public sealed record FatturaPAWriteOptions
{
    /// <summary><c>true</c> to check the invoice's rules, FatturaPA's included, and throw when it breaks one.</summary>
    public bool Validate { get; init; } = true;

    /// <summary>
    /// <c>true</c> to refuse any content Garrarix.Pdf cannot express in FatturaPA instead of leaving it out and
    /// reporting it.
    /// </summary>
    public bool FailOnLoss { get; init; }

    /// <summary>
    /// The format code of the file: <see cref="FatturaPAInvoice.PrivateFormat"/> for an invoice to a private
    /// customer or <see cref="FatturaPAInvoice.PublicAdministrationFormat"/> for one to a public
    /// administration.
    /// </summary>
    public string? FormatCode { get; init; }

    /// <summary>An exact recipient code, used instead of the buyer's <see cref="Party.Id"/>.</summary>
    public string? RecipientCode { get; init; }

    /// <summary>
    /// The sender's own id on the transmitting system, or <c>null</c> for the default.
    /// </summary>
    public string? TransmitterId { get; init; }

    /// <summary>
    /// The file's progressive number.
    /// </summary>
    public string? ProgressiveNumber { get; init; }

    /// <summary>The regime the invoice's tax is under; <c>RF01</c>, ordinary trading, when left unset.</summary>
    public string TaxRegime
    {
        get;
        // A null, empty or blank value falls back to RF01, so TaxRegime is never blank.
        init => field = string.IsNullOrWhiteSpace(value) ? "RF01" : value;
    } = "RF01";

    /// <summary>The stamp duty on the invoice, or <c>null</c> for none.</summary>
    public decimal? StampDuty { get; init; }

    /// <summary>The default options.</summary>
    public static FatturaPAWriteOptions Default { get; } = new();
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>FatturaPA file header.</summary>
internal sealed record FatturaPAHeader(
    string FormatCode,
    string TransmitterId,
    string ProgressiveNumber,
    string RecipientCode,
    string RecipientPec,
    string TaxRegime,
    decimal? StampDuty);

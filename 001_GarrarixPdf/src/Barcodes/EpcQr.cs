using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// An EPC QR code, the European payment QR code in version 002 of the
/// standard (the "GiroCode" printed on invoices): a credit transfer in
/// euros to an IBAN, read by banking apps.
/// <para>
/// Build one with <see cref="Create" />; the <see cref="Transliterate" />
/// helper turns free text into the Latin the encoding needs.
/// </para>
/// </summary>
public sealed class EpcQr : IQrPayload
{
    /// <summary>
    /// Private so that every instance comes from Create and its properties hold only values that
    /// passed its checks.
    /// </summary>
    private EpcQr(string name, string iban, string? bic, decimal? amount,
        string? purpose, string? reference, string? remittance,
        string? information)
    {
        this.Name = name;
        this.Iban = iban;
        this.Bic = bic;
        this.Amount = amount;
        this.Purpose = purpose;
        this.Reference = reference;
        this.Remittance = remittance;
        this.Information = information;
    }

    /// <summary>The recipient's name, at most 70 characters.</summary>
    public string Name { get; }

    /// <summary>The recipient's IBAN, without spacing.</summary>
    public string Iban { get; }

    /// <summary>
    /// The recipient's bank (its BIC), 8 or 11 letters and digits; unset
    /// when none was given.
    /// </summary>
    public string? Bic { get; }

    /// <summary>The amount in euros, to the cent; unset when the payer enters it.</summary>
    public decimal? Amount { get; }

    /// <summary>An optional purpose code, four upper-case letters such as GDDS.</summary>
    public string? Purpose { get; }

    /// <summary>A creditor reference (ISO 11649), at most 25 characters; not with <see cref="Remittance" />.</summary>
    public string? Reference { get; }

    /// <summary>An optional payment reference in free text, at most 140 characters; not with <see cref="Reference" />.</summary>
    public string? Remittance { get; }

    /// <summary>An optional note addressed to the payer, at most 70 characters.</summary>
    public string? Information { get; }

    public QrErrorCorrection ErrorCorrection => QrErrorCorrection.Medium;

    // Version 13 at medium error correction holds the 331 bytes the EPC
    // guideline allows, which Create enforces.
    public int MaxVersion => 13;

    /// <summary>
    /// Builds the code from the payment data, checked against the rules of
    /// the EPC guideline version 002 so that a bank's scanner can read it:
    /// a name of 1 to 70 characters, an IBAN whose check digits add up, and
    /// at most one of a structured reference and remittance text.
    /// </summary>
    /// <param name="name">The recipient's name, 1 to 70 characters.</param>
    /// <param name="iban">The recipient's IBAN, with or without spaces.</param>
    /// <param name="amount">The amount in euros, at most two decimals; unset lets the payer enter it.</param>
    /// <param name="remittance">Payment reference in free text, at most 140 characters; mutually exclusive with <paramref name="reference" />.</param>
    /// <param name="bic">The recipient's bank, 8 or 11 letters and digits.</param>
    /// <param name="reference">A creditor reference (ISO 11649); mutually exclusive with <paramref name="remittance" />.</param>
    /// <param name="purpose">A purpose code, four upper-case letters such as GDDS.</param>
    /// <param name="information">A note addressed to the payer, at most 70 characters.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="name" /> or <paramref name="iban" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException">Thrown if a value breaks the guideline: an empty or over-long name, a short or mistyped IBAN, a bad BIC, purpose or reference, or both a reference and remittance text.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="amount" /> is outside 0.01 to 999 999 999.99, the range the standard allows, or holds more than two decimals.</exception>
    public static EpcQr Create(string name, string iban, decimal? amount = null,
        string? remittance = null, string? bic = null, string? reference = null,
        string? purpose = null, string? information = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(iban);

        // Trimmed before the length check, so "  Ann " counts as 3 characters and is stored
        // trimmed; remittance and information are not trimmed.
        name = name.Trim();
        if (name.Length is > 70 or 0)
            throw new ArgumentException("The payee name must be 1 to 70 characters long.", nameof(name));
        // The single-line checks run before the Latin checks, so a line break or control character
        // gets the line-break message rather than the character-set one.
        PaymentChecks.SingleLine(name, nameof(name));
        PaymentChecks.SingleLine(remittance, nameof(remittance));
        PaymentChecks.SingleLine(information, nameof(information));
        LatinOnly(name, @"payee name", nameof(name));
        LatinOnly(remittance, @"remittance text", nameof(remittance));
        LatinOnly(information, @"note to the payer", nameof(information));
        // The IBAN is checked only after all the free-text fields, so a bad name is reported
        // before a bad IBAN.
        var compactIban = PaymentChecks.CompactIban(iban, nameof(iban));

        string? compactBic = null;
        // A null, empty or whitespace-only BIC counts as absent and leaves its line empty.
        if (!string.IsNullOrWhiteSpace(bic))
        {
            // Upper-cased before the checks, so a lower-case BIC is accepted and stored
            // upper-case.
            compactBic = bic.Replace(" ", string.Empty, StringComparison.Ordinal)
                .ToUpperInvariant();
            if (compactBic.Length is not (8 or 11)
                || !compactBic.All(char.IsAsciiLetterOrDigit)
                || !compactBic[..6].All(char.IsAsciiLetter))
                throw new ArgumentException($"'{bic}' is not a BIC: it has 8 or 11 letters and digits, the first six of them letters.", nameof(bic));
        }

        if (amount is { } value)
        {
            // Rounding to two places changes 12.345m but not 12.50m, so only extra decimals are
            // rejected; trailing zeros pass.
            if (value is < 0.01m or > 999999999.99m || decimal.Round(value, 2) != value)
                throw new ArgumentOutOfRangeException(nameof(amount), amount, "An EPC QR amount is between 0.01 and 999 999 999.99 euros, with at most two decimals.");
        }

        // This test runs before the reference is validated, so passing both gives this error even
        // when the reference is malformed; empty strings count as absent.
        if (!string.IsNullOrEmpty(reference) && !string.IsNullOrEmpty(remittance))
            throw new ArgumentException("An EPC QR code holds either a structured reference or remittance text, not both.", nameof(reference));

        string? compactReference = null;
        if (!string.IsNullOrEmpty(reference))
            compactReference = PaymentChecks.CreditorReference(reference, nameof(reference));

        if (remittance is { Length: > 140 })
            throw new ArgumentException("The remittance text may be up to 140 characters long.", nameof(remittance));

        if (!string.IsNullOrEmpty(purpose))
        {
            // Four upper-case letters: the standard's "a" is an upper-case
            // alphabetic character, and .NET's IsAsciiLetterUpper is exactly
            // the ASCII A-Z, where IsAsciiLetter would admit the lower case
            // again.
            if (purpose.Length != 4 || !purpose.All(char.IsAsciiLetterUpper))
                throw new ArgumentException($"'{purpose}' is not a purpose code: it is four upper-case letters, such as GDDS.", nameof(purpose));
        }

        if (information is { Length: > 70 })
            throw new ArgumentException("The note to the payer may be up to 70 characters long.", nameof(information));

        // Empty optional strings become null, so properties and payload treat "" and null alike.
        var code = new EpcQr(name, compactIban, compactBic, amount, NullIfEmpty(purpose),
            compactReference, NullIfEmpty(remittance), NullIfEmpty(information));

        // The finished payload, in bytes, set against the 331 the EPC guideline
        // allows, so that an over-long one is this exception instead of the
        // encoder's.
        if (Encoding.UTF8.GetByteCount(code.ToPayload()) > EpcQrLimit)
            throw new ArgumentException("The payment data takes more than the 331 bytes the EPC guideline allows; shorten the name, remittance or note.", nameof(remittance));

        return code;
    }

    /// <summary>The EPC guideline's limit on the data of an EPC QR code, in bytes.</summary>
    private const int EpcQrLimit = 331;

    /// <summary>
    /// Replaces characters the EPC payload cannot hold (accents, ligatures,
    /// the euro sign and the like) with Latin it can, for the name,
    /// remittance text and note.
    /// </summary>
    public static string Transliterate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return PaymentCharacters.Transliterate(text);
    }

    /// <summary>
    /// Lays the data out in the standard's own structure: service tag and
    /// version, character set, identification "SCT", BIC, name, IBAN,
    /// amount, purpose, reference, remittance, note, with the tail trimmed
    /// when nothing follows it.
    /// </summary>
    /// <returns>The lines of the payload, to be encoded as one text.</returns>
    public string ToPayload()
    {
        var lines = new[]
        {
            "BCD",                                   // service tag
            "002",                                   // version
            "1",                                     // character set
            "SCT",                                   // identification code
            Bic ?? string.Empty,
            Name,
            Iban,
            Amount is { } value
                ? "EUR" + value.ToString("0.00", CultureInfo.InvariantCulture)
                : string.Empty,
            Purpose ?? string.Empty,
            Reference ?? string.Empty,
            Remittance ?? string.Empty,
            Information ?? string.Empty,
        };

        var last = lines.Length - 1;
        // Name and IBAN are never empty, so the loop stops at the IBAN line at the latest and
        // cannot run below index 0. With no optional field set, the payload ends after the IBAN, 7
        // lines in all.
        while (lines[last].Length == 0)
            last--;

        // Lines are joined with a bare LF. The trimmed tail leaves no trailing separator.
        return string.Join('\n', lines, 0, last + 1);
    }

    private static void LatinOnly(string? text, string what, string parameter)
    {
        // The message names the field and points to Transliterate; it is thrown against the
        // caller's parameter name.
        if (PaymentCharacters.Problem(text, what, "EPC QR code",
            "EpcQr.Transliterate replaces it.") is { } problem)
            throw new ArgumentException(problem, parameter);
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;
}

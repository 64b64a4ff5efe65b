using System;

namespace Garrarix.Pdf.EInvoice;

/// <summary>A VAT category together with its codes.</summary>
/// <remarks>
/// <para>
/// The rate and the codes travel together in UBL (<c>cac:TaxCategory</c>), so they do here. The
/// factory methods encode the combinations the scheme expects; the constructor and <c>with</c>
/// remain available for unusual cases.
/// </para>
/// </remarks>
public sealed record VatCategory(VatCategoryCode Code, decimal? Rate)
{
    /// <summary>The exemption reason text (<c>cbc:TaxExemptionReason</c>).</summary>
    public string? ExemptionReason { get; init; }

    /// <summary>The VATEX-EU reason code (<c>cbc:TaxExemptionReasonCode</c>), e.g. <c>VATEX-EU-IC</c>.</summary>
    public string? ExemptionReasonCode { get; init; }

    /// <summary>The single-letter UNCL 5305 identifier for this category.</summary>
    public string Letter => VatCategories.ToLetter(Code);

    /// <summary>Standard-rated VAT at <paramref name="rate"/> per cent.</summary>
    public static VatCategory Standard(decimal rate) => new(VatCategoryCode.StandardRate, rate);

    /// <summary>Zero-rated VAT (0% with a right to deduct input VAT).</summary>
    public static VatCategory Zero() => new(VatCategoryCode.ZeroRated, 0m);

    /// <summary>Exempt from VAT. The reason is required by the scheme (BR-E-10).</summary>
    public static VatCategory Exempt(string reason, string? reasonCode = null) =>
        new(VatCategoryCode.Exempt, 0m) { ExemptionReason = reason, ExemptionReasonCode = reasonCode };

    /// <summary>Reverse charge (<c>VATEX-EU-AE</c>): the VAT is the customer's obligation.</summary>
    public static VatCategory ReverseCharge(string? reason = null) =>
        new(VatCategoryCode.ReverseCharge, 0m)
        {
            ExemptionReason = reason ?? "Reverse charge",
            ExemptionReasonCode = "VATEX-EU-AE"
        };

    /// <summary>Intra-community supply (<c>VATEX-EU-IC</c>).</summary>
    public static VatCategory IntraCommunity(string? reason = null) =>
        new(VatCategoryCode.IntraCommunity, 0m)
        {
            ExemptionReason = reason ?? "Intra-community supply",
            ExemptionReasonCode = "VATEX-EU-IC"
        };

    /// <summary>Export outside the EU (<c>VATEX-EU-G</c>).</summary>
    public static VatCategory Export(string? reason = null) =>
        new(VatCategoryCode.Export, 0m)
        {
            ExemptionReason = reason ?? "Export outside the EU",
            ExemptionReasonCode = "VATEX-EU-G"
        };

    /// <summary>Not subject to VAT (<c>VATEX-EU-O</c>); no rate at all.</summary>
    public static VatCategory OutsideScope(string? reason = null) =>
        new(VatCategoryCode.OutsideScope, null)
        {
            ExemptionReason = reason ?? "Not subject to VAT",
            ExemptionReasonCode = "VATEX-EU-O"
        };

    /// <summary>Supply covered by the public-sector split-payment mechanism.</summary>
    public static VatCategory SplitPayment(decimal rate) => new(VatCategoryCode.SplitPayment, rate);
}

/// <summary>Helpers for VAT categories and their codes.</summary>
public static class VatCategories
{
    /// <summary>The single-letter UNCL 5305 code for <paramref name="code"/>.</summary>
    public static string ToLetter(VatCategoryCode code) => code switch
    {
        VatCategoryCode.StandardRate => "S",
        VatCategoryCode.ZeroRated => "Z",
        VatCategoryCode.Exempt => "E",
        VatCategoryCode.ReverseCharge => "AE",
        VatCategoryCode.IntraCommunity => "K",
        VatCategoryCode.Export => "G",
        VatCategoryCode.OutsideScope => "O",
        VatCategoryCode.CanaryIslands => "L",
        VatCategoryCode.CeutaMelilla => "M",
        VatCategoryCode.SplitPayment => "B",
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown VAT category.")
    };

    /// <summary>Parses a single-letter UNCL 5305 code.</summary>
    public static bool TryParse(string? letter, out VatCategoryCode code)
    {
        // Surrounding whitespace is trimmed, but the match is case-sensitive, so "s" fails. A null
        // letter falls to the default branch and fails. Keep these cases in step with ToLetter so
        // that any letter it returns parses back to the same code.
        switch (letter?.Trim())
        {
            case "S":
                code = VatCategoryCode.StandardRate;
                return true;
            case "Z":
                code = VatCategoryCode.ZeroRated;
                return true;
            case "E":
                code = VatCategoryCode.Exempt;
                return true;
            // This is the only two-letter code, and it must match exactly: "A" alone is rejected.
            case "AE":
                code = VatCategoryCode.ReverseCharge;
                return true;
            case "K":
                code = VatCategoryCode.IntraCommunity;
                return true;
            case "G":
                code = VatCategoryCode.Export;
                return true;
            case "O":
                code = VatCategoryCode.OutsideScope;
                return true;
            // CanaryIslands and CeutaMelilla have no factory on VatCategory, so parsing is one of
            // the few paths that yields them.
            case "L":
                code = VatCategoryCode.CanaryIslands;
                return true;
            case "M":
                code = VatCategoryCode.CeutaMelilla;
                return true;
            case "B":
                code = VatCategoryCode.SplitPayment;
                return true;
            // The out parameter must be assigned, so failure leaves StandardRate. Callers must
            // check the return value, because StandardRate here does not mean "S" was read.
            default:
                code = VatCategoryCode.StandardRate;
                return false;
        }
    }
}

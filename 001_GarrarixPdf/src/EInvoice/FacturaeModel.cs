using System;
using System.Collections.Generic;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>A discount granted for payment by a given date.</summary>
/// <param name="EndDate">The last date the discount is available.</param>
/// <param name="Percent">The discount as a percentage.</param>
/// <param name="Amount">The discount as an amount.</param>
public sealed record CashDiscount(
    DateOnly EndDate,
    decimal? Percent = null,
    decimal? Amount = null);

/// <summary>Late payment interest for overdue payments.</summary>
/// <param name="StartDate">The day late payment interest starts.</param>
/// <param name="YearlyPercent">The annual rate, as a percentage.</param>
/// <param name="Amount">The interest amount.</param>
public sealed record LatePaymentInterest(
    DateOnly StartDate,
    decimal? YearlyPercent = null,
    decimal? Amount = null);

/// <summary>A charge passed through from a third party.</summary>
/// <param name="Amount">The charged amount.</param>
/// <param name="Description">What the charge is for — free text.</param>
public sealed record ThirdPartyCharge(
    decimal Amount,
    string? Description = null);

/// <summary>Writes, validates and reads Facturae 3.2.x documents for a structured <see cref="Invoice"/>.</summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class Facturae
{
    /// <summary>The Facturae 3.2.2 namespace.</summary>
    public const string Namespace322 = "http://www.facturae.gob.es/formato/Versiones/Facturaev3_2_2.xml";

    /// <summary>The Facturae 3.2.1 namespace.</summary>
    public const string Namespace321 = "http://www.facturae.es/Facturae/2014/v3.2.1/Facturae";

    /// <summary>The Facturae 3.2 namespace.</summary>
    public const string Namespace32 = "http://www.facturae.es/Facturae/2009/v3.2/Facturae";

    /// <summary>The rule id reported for a length violation.</summary>
    public const string LengthRule = "GARRARIX-FACTURAE-LENGTH";

    /// <summary>The rule id reported for a malformed value.</summary>
    public const string FormatRule = "GARRARIX-FACTURAE-FORMAT";

    /// <summary>The rule id reported for a missing required element.</summary>
    public const string RequiredRule = "GARRARIX-FACTURAE-REQUIRED";

    /// <summary>The rule id reported when a value cannot be carried in a Facturae document.</summary>
    public const string NotCarriedRule = "GARRARIX-FACTURAE-NOT-CARRIED";

    /// <summary>Builds a Facturae 3.2.x document for <paramref name="invoice"/> and validates it.</summary>
    /// <param name="invoice">The invoice to write. Not <c>null</c>.</param>
    /// <param name="options">The render options. Defaults to <see cref="FacturaeOptions.Default"/>.</param>
    /// <returns>The document bytes.</returns>
    /// <exception cref="EInvoiceValidationException">The invoice fails validation; every violation is
    /// reported.</exception>
    public static byte[] Write(Invoice invoice, FacturaeOptions? options = null)
    {
        // The licence check runs before the null check, so an unlicensed caller gets the licence
        // failure even when invoice is null.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        // Defaulting once here means Validate and the writer both see the same options instance.
        options ??= FacturaeOptions.Default;

        // Write never skips validation. Every violation is collected before anything is written,
        // so the writer only ever receives an invoice that passed both the EN 16931 and the
        // Facturae checks.
        var validation = Validate(invoice, options);
        if (!validation.IsValid)
            throw new EInvoiceValidationException(validation);

        return FacturaeWriter.Write(invoice, options);
    }

    /// <summary>
    /// Checks an <see cref="Invoice"/> for Facturae 3.2.x conformance without writing anything.
    /// </summary>
    /// <param name="invoice">The invoice to check. Not <c>null</c>.</param>
    /// <param name="options">The render options. Defaults to <see cref="FacturaeOptions.Default"/>.</param>
    /// <returns>The profile checked and every violation found.</returns>
    public static EInvoiceValidationResult Validate(Invoice invoice, FacturaeOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);

        // The EN 16931 rules apply, plus Facturae's own checks.
        var baseline = EInvoiceValidator.Validate(invoice, EInvoiceProfile.EN16931);
        // Validate is public and can be called directly, so it applies the same default as Write
        // instead of relying on the caller.
        var extra = FacturaeRules.Check(invoice, options ?? FacturaeOptions.Default);
        // With no Facturae-specific violations, the EN 16931 result is returned as it is,
        // including its profile and rule-pack details.
        if (extra.Count == 0)
            return baseline;

        // EN 16931 violations come first, followed by the Facturae ones, each group in the order
        // it was produced.
        EInvoiceRuleViolation[] combined = [.. baseline.Violations, .. extra];
        // The combined result keeps the EN 16931 profile and rule-pack information. The Facturae
        // checks add violations but no rule packs.
        return new EInvoiceValidationResult(
            baseline.Profile, combined, baseline.RulePacks, baseline.UncoveredRulePacks, baseline.RulePackNotice);
    }

    /// <summary>
    /// Reads a Facturae 3.2.x document into a <see cref="FacturaeDocument"/>.
    /// </summary>
    /// <param name="xml">The Facturae document to read.</param>
    /// <param name="options">The read limits.</param>
    public static FacturaeDocument Read(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        // xml is a struct and cannot be null, so only the licence is checked here. An empty buffer
        // and a null options value are passed on unchanged.
        return FacturaeReader.Read(xml, options);
    }
}

/// <summary>An administrative centre code and which role it holds.</summary>
/// <param name="Code">The centre code.</param>
/// <param name="Role">The role the centre holds.</param>
public sealed record FacturaeCentre(string Code, FacturaeCentreRole Role)
{
    /// <summary>The centre's name, if any.</summary>
    public string? Name { get; init; }
}

/// <summary>A withheld tax — retention (IRPF) or equalisation surcharge.</summary>
/// <param name="TaxTypeCode">The tax type code.</param>
/// <param name="Rate">The rate, as a percentage.</param>
/// <param name="TaxableBase">The amount the tax is computed on.</param>
/// <param name="Amount">The computed tax amount.</param>
public sealed record FacturaeTax(
    string TaxTypeCode,
    decimal Rate,
    decimal TaxableBase,
    decimal Amount);

/// <summary>
/// Facturae render options.
/// </summary>
public sealed record FacturaeOptions
{
    /// <summary>
    /// These empty defaults cover options where the property is never set, including Default.
    /// </summary>
    private readonly IReadOnlyList<FacturaeCentre> _buyerCentres = Array.Empty<FacturaeCentre>();
    private readonly IReadOnlyList<FacturaeTax> _withheldTaxes = Array.Empty<FacturaeTax>();

    /// <summary>The document language code. Default <c>es</c>.</summary>
    public string Language { get; init; } = "es";

    /// <summary>The invoice series code.</summary>
    public string? SeriesCode { get; init; }

    /// <summary>Administrative buyer centre codes. Never <c>null</c>.</summary>
    public IReadOnlyList<FacturaeCentre> BuyerCentres
    {
        get => _buyerCentres;
        // Setting the property to null falls back to an empty list, so the getter never returns
        // null.
        init => _buyerCentres = value ?? Array.Empty<FacturaeCentre>();
    }

    /// <summary>Withheld taxes — IRPF retention, equalisation surcharge. Never <c>null</c>.</summary>
    public IReadOnlyList<FacturaeTax> WithheldTaxes
    {
        get => _withheldTaxes;
        // Same fallback as BuyerCentres: null becomes an empty list.
        init => _withheldTaxes = value ?? Array.Empty<FacturaeTax>();
    }

    /// <summary>The correction reason code. Default <c>16</c>.</summary>
    public string CorrectionReasonCode { get; init; } = "16";

    /// <summary>The exchange rate's reference date.</summary>
    public DateOnly? ExchangeRateDate { get; init; }

    /// <summary>The default options.</summary>
    public static FacturaeOptions Default { get; } = new();
}

/*
 * Record types hold the optional Italy-specific data of an e-invoice: withholding taxes, pension
 * funds, header discounts, codes, transport, instalments and payments. ItalyInvoiceData aggregates
 * them and reports through IsEmpty whether anything was supplied, while each pension fund can turn
 * itself into an AllowanceCharge.
 */
namespace Garrarix.Pdf.EInvoice;

public sealed record ItalyInvoiceData
{
    public string? DocumentType { get; init; }

    public IReadOnlyList<ItalyWithholdingTax> WithholdingTaxes { get; init; } = [];

    /// <summary>
    /// Null counts as not supplied in IsEmpty, but an empty list counts as supplied.
    /// </summary>
    public IReadOnlyList<string>? WithholdingLineIds { get; init; }

    public IReadOnlyList<ItalyPensionFund> PensionFunds { get; init; } = [];

    public IReadOnlyList<ItalyDocumentDiscount> DocumentDiscounts { get; init; } = [];

    public string? ProjectCode { get; init; }

    public string? TenderCode { get; init; }

    public string? FrameworkAgreement { get; init; }

    public IReadOnlyList<int> WorkProgressPhases { get; init; } = [];

    public ItalyTransport? Transport { get; init; }

    public ItalyVehicle? Vehicle { get; init; }

    public IReadOnlyList<ItalyInstalment> Instalments { get; init; } = [];

    public IReadOnlyList<ItalyPaymentBlock> FurtherPayments { get; init; } = [];

    /// <summary>
    /// Only true makes IsEmpty false; false counts as not supplied.
    /// </summary>
    public bool Article73 { get; init; }

    /// <summary>
    /// Sums every withholding Amount, so 20 and 5.5 give 25.5, and an empty list gives 0.
    /// </summary>
    public decimal WithholdingTotal => WithholdingTaxes.Sum(t => t.Amount);

    /// <summary>
    /// True when nothing Italy-specific was supplied.
    /// </summary>
    internal bool IsEmpty => this is { DocumentType: null, WithholdingLineIds: null, ProjectCode: null, TenderCode: null, FrameworkAgreement: null, Transport: null, Vehicle: null, Article73: false }
        && WithholdingTaxes.Count + PensionFunds.Count + DocumentDiscounts.Count + WorkProgressPhases.Count + Instalments.Count + FurtherPayments.Count == 0;
}

/// <summary>
/// A ritenuta d'acconto.
/// </summary>
public sealed record ItalyWithholdingTax(string Type, decimal Rate, decimal Amount, string? PaymentReason);

/// <summary>
/// Cassa previdenziale, emitted as a charge.
/// </summary>
public sealed record ItalyPensionFund(string Type, decimal Rate, decimal Amount, decimal? TaxableBase, VatCategory Vat)
{
    public bool Withheld { get; init; }

    public string? AdministrationReference { get; init; }

    /// <summary>
    /// Builds a new charge on each read from Amount and Vat only, ignoring Rate and TaxableBase;
    /// type TC22 gives reason "Contributo cassa previdenziale TC22".
    /// </summary>
    public AllowanceCharge Charge => new(IsCharge: true, Amount, Vat) { Reason = ChargeReason(Type) };

    internal static string ChargeReason(string type) => $"Contributo cassa previdenziale {type}";
}

/// <summary>
/// A header-level sconto/maggiorazione (<c>ScontoMaggiorazione</c>).
/// </summary>
public sealed record ItalyDocumentDiscount(bool IsSurcharge, decimal? Percentage, decimal? Amount);

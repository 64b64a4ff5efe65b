using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A single invoice line.
/// </summary>
/// <remarks>
/// <para>
/// The four mandatory inputs are <see cref="Quantity"/>,
/// <see cref="UnitCode"/>, <see cref="NetPrice"/> and <see cref="Vat"/>.
/// </para>
/// <para>
/// <b>Every monetary value is in seller currency.</b> The only exception is
/// <see cref="StatedVatAmountInTaxCurrency"/>, which holds the tax-currency conversion of
/// a VAT amount.
/// </para>
/// <para>
/// Line <see cref="NetAmount"/> is <i>QUANTITY &#215; (NET_PRICE / BASE_QUANTITY) + CHARGES
/// - ALLOWANCES</i>.
/// </para>
/// </remarks>
public sealed record InvoiceLine
{
    /// <summary>
    /// Each list starts empty, so a line built without these lists enumerates as empty instead of
    /// null.
    /// </summary>
    private readonly IReadOnlyList<ItemClassification> classifications = [];
    private readonly IReadOnlyList<ItemProperty> attributes = [];
    private readonly IReadOnlyList<ObjectIdentifier> additionalObjectIdentifiers = [];
    private readonly IReadOnlyList<LineAllowanceCharge> allowancesAndCharges = [];

    /// <summary>
    /// This constructor supports object-initializer construction. The compiler then requires Name,
    /// Quantity, UnitCode, NetPrice and Vat to be set in the initializer.
    /// </summary>
    public InvoiceLine() { }

    /// <param name="name">Seller-side item catalogue name (BT-153)</param>
    /// <param name="quantity">Number of units to be invoiced (BT-129)</param>
    /// <param name="unitCode">UN/ECE rec 20 unit code (BT-130)</param>
    /// <param name="netPrice">Effective price excl. VAT (BT-146)</param>
    /// <param name="vat">VAT rate/category for the line</param>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public InvoiceLine(string name, decimal quantity, string unitCode, decimal netPrice, VatCategory vat)
    {
        // The SetsRequiredMembers attribute tells the compiler that these five assignments satisfy
        // every required member. All five must stay here for that claim to hold.
        Name = name;
        Quantity = quantity;
        UnitCode = unitCode;
        NetPrice = netPrice;
        Vat = vat;
    }

    /// <summary>Unique invoice line identifier within the invoice (BT-126)</summary>
    public string? Id { get; init; }

    /// <summary>General remark on this line (BT-127)</summary>
    public string? Note { get; init; }

    /// <summary>Identifier of the parent line in a line hierarchy in the document</summary>
    public string? ParentLineId { get; init; }

    /// <summary>Line status code.</summary>
    public string? StatusCode { get; init; }

    /// <summary>
    /// Line subtype. A missing subtype or a subtype of zero means the line is counted.
    /// </summary>
    public InvoiceLineSubtype? Subtype { get; init; }

    /// <summary>
    /// <c>true</c> when the line subtype is absent or zero, meaning the
    /// line is included in the invoice total.
    /// </summary>
    public bool IsCounted => Subtype is null or InvoiceLineSubtype.Detail;

    /// <summary>
    /// Marks the line as carrying no amounts.
    /// </summary>
    public bool WithoutAmounts { get; init; }

    /// <summary>Item name in the seller's catalogue (BT-153)</summary>
    public required string Name { get; init; }

    /// <summary>Line description (BT-154)</summary>
    public string? Description { get; init; }

    /// <summary>Seller's item identifier</summary>
    public string? SellerItemId { get; init; }

    /// <summary>Buyer's item identifier</summary>
    public string? BuyerItemId { get; init; }

    /// <summary>Standard item identifier, e.g. a GTIN or ISBN-13.</summary>
    public ObjectIdentifier? StandardItemId { get; init; }

    /// <summary>Commodity classifications</summary>
    public IReadOnlyList<ItemClassification> Classifications
    {
        get => classifications;
        init => classifications = value;
    }

    /// <summary>Country of origin, ISO 3166-1 alpha-2 code (BT-159)</summary>
    public string? OriginCountry { get; init; }

    /// <summary>Additional item attributes</summary>
    public IReadOnlyList<ItemProperty> Attributes
    {
        get => attributes;
        init => attributes = value;
    }

    /// <summary>
    /// Manufacturer. Optional.
    /// </summary>
    public Party? Manufacturer { get; init; }

    /// <summary>Item seller/principal, e.g. for "Drop Shipment"</summary>
    public InvoiceLineSeller? ItemSeller { get; init; }

    /// <summary>
    /// Invoice line VAT point date code. Takes precedence over the document
    /// <see cref="Invoice.TaxPointDateCode"/>.
    /// </summary>
    public TaxPointDateCode? TaxPointDateCode { get; init; }

    /// <summary>Invoice line object identifier (BT-128)</summary>
    public ObjectIdentifier? ObjectIdentifier { get; init; }

    /// <summary>
    /// Additional invoice line object identifiers, e.g. a certificate number
    /// with its own scheme identifier.
    /// </summary>
    public IReadOnlyList<ObjectIdentifier> AdditionalObjectIdentifiers
    {
        get => additionalObjectIdentifiers;
        // A null assignment becomes an empty list, so AllObjectIdentifiers can enumerate the
        // backing field without a null check.
        init => additionalObjectIdentifiers = value ?? [];
    }

    /// <summary>
    /// VAT amount for this line, stated in seller currency. May be negative
    /// for a negative line.
    /// </summary>
    public decimal? StatedVatAmount { get; init; }

    /// <summary>
    /// Invoice line VAT amount in tax currency.
    /// </summary>
    public decimal? StatedVatAmountInTaxCurrency { get; init; }

    /// <summary>
    /// Invoice line gross amount in seller currency.
    /// </summary>
    public decimal? StatedGrossAmount { get; init; }

    /// <summary>
    /// Preceding invoice reference: a back-reference to the invoice that this
    /// refund/return line corrects.
    /// </summary>
    public PrecedingInvoice? PrecedingInvoice { get; init; }

    /// <summary>
    /// Buyer's accounting reference for the line (BT-133). Unlike
    /// <see cref="OrderLineReference"/>, it does not point back into the order.
    /// </summary>
    public string? BuyerAccountingReference { get; init; }

    /// <summary>How many items of the good or service the invoice line shall be for (BT-129)</summary>
    public required decimal Quantity { get; init; }

    /// <summary>Unit of measure code (BT-130), UN/ECE recommendation 20</summary>
    public required string UnitCode { get; init; }

    /// <summary>
    /// Effective price paid for one quantity after discounts or with additional charges,
    /// excl. VAT (BT-146)
    /// </summary>
    public required decimal NetPrice { get; init; }

    /// <summary>How many units apply to the stated <see cref="NetPrice">price</see> (BT-149)</summary>
    public decimal? BaseQuantity { get; init; }

    /// <summary>Gross price before the net price is calculated (BT-148)</summary>
    public decimal? GrossPrice { get; init; }

    /// <remarks>
    /// In seller currency and is <i>already deducted</i> from <see cref="GrossPrice"/> or
    /// <see cref="NetPrice"/>.
    /// </remarks>
    public decimal? PriceDiscount { get; init; }

    /// <summary>Line allowances and charges (BG-27/BG-28)</summary>
    public IReadOnlyList<LineAllowanceCharge> AllowancesAndCharges
    {
        get => allowancesAndCharges;
        // The value is stored as given, so CalculateNetAmount enumerates whatever list was
        // assigned.
        init => allowancesAndCharges = value;
    }

    /// <summary>VAT rate and category for the line</summary>
    /// <remarks>
    /// Mandatory, an explicit category is required.
    /// </remarks>
    public required VatCategory Vat { get; init; }

    /// <summary>
    /// Invoice line period (BG-26). Optional.
    /// </summary>
    public InvoicePeriod? Period { get; init; }

    /// <summary>Delivery information</summary>
    public DeliveryParty? DeliverTo { get; init; }

    /// <summary>Actual delivery date for this line</summary>
    public DateOnly? DeliveryDate { get; init; }

    /// <summary>
    /// BT-132: Line-level pointer into a referenced purchase order / order confirmation doc.
    /// </summary>
    /// <remarks>
    /// Without it a validator cannot tell whether a buyer<br />
    /// referenced a single-line framework agreement or an individual order line.
    /// </remarks>
    public string? OrderLineReference { get; init; }

    /// <summary>
    /// BT-131: Invoice line net amount, stated in seller currency.
    /// </summary>
    /// <remarks>
    /// EN16931 rule BR-CO-4 requires it to equal
    /// <c>(Quantity / BaseQuantity factor) &#215; NetPrice + ΣCharges &#8722; ΣAllowances</c>.
    /// Populate the settled value when you need explicit control;
    /// leave <c>null</c> to derive it from the other line terms.
    /// </remarks>
    public decimal? StatedNetAmount { get; init; }

    /// <summary>Invoice line net amount (BT-131) in seller currency</summary>
    /// <remarks>
    /// Returns <see cref="StatedNetAmount">BT-131</see> when present (the seller-stated
    /// value); otherwise <see cref="CalculateNetAmount()">derives</see> it from
    /// <see cref="Quantity"/>, <see cref="BaseQuantity"/>, <see cref="NetPrice"/> and the
    /// per-line <see cref="AllowancesAndCharges">allowances and charges</see> (a charge is
    /// added, an allowance is subtracted) - see also <see cref="CalculateNetAmount()"/>.
    /// </remarks>
    public decimal NetAmount => StatedNetAmount ?? CalculateNetAmount();

    /// <summary>
    /// Invoice line net amount (BT-131), derived with the invoice's number of amount decimals.
    /// </summary>
    /// <remarks>
    /// Returns <see cref="StatedNetAmount"/> when present; otherwise the calculated net amount
    /// rounded to <c>invoice.AmountDecimals</c> decimal places.
    /// </remarks>
    public decimal NetAmountFor(Invoice invoice)
    {
        // The null check runs before AmountDecimals is read, so a missing invoice fails with
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(invoice);
        return NetAmountIn(invoice.AmountDecimals);
    }

    /// <summary>Calculates the net amount (BT-131) for this line in seller currency</summary>
    /// <remarks>
    /// <para>
    /// <c>netAmount = Quantity * (NetPrice / BaseQuantity) + ΣCharges &#8722; ΣAllowances</c>
    /// </para>
    /// <para>
    /// The result is rounded to 2 decimal places. When <see cref="BaseQuantity"/> is <c>null</c> or
    /// zero it is treated as 1. A charge is added according to its
    /// <see cref="LineAllowanceCharge.IsCharge"/> flag and an allowance is subtracted.
    /// </para>
    /// </remarks>
    public decimal CalculateNetAmount()
    {
        // This always rounds to 2 decimals, whatever the invoice's AmountDecimals. NetAmount goes
        // through this overload, so NetAmountFor is the one that honours the invoice setting.
        return CalculateNetAmount(2);
    }

    internal decimal CalculateNetAmount(int decimals)
    {
        // Multiplying before dividing by the base quantity keeps the division to one step and
        // applies no intermediate rounding. For example, Quantity 3, NetPrice 10 and BaseQuantity
        // 2 give 30 / 2 = 15.
        var lineTotal = Quantity * NetPrice;
        // A null or zero base quantity falls back to 1, so the division never throws
        // DivideByZeroException. A negative base quantity is used as given.
        var bq = (BaseQuantity is not null and not 0m) ? BaseQuantity.Value : 1m;
        var netAmount = lineTotal / bq;

        foreach (var ac in AllowancesAndCharges)
        {
            // Each amount is applied with its own sign, flipped only for allowances. Continuing
            // the example, a 1.50 charge and a 0.25 allowance give 15 + 1.50 - 0.25 = 16.25.
            netAmount += ac.IsCharge ? ac.Amount : -ac.Amount;
        }

        // Rounding happens once, after every allowance and charge is applied, so the individual
        // amounts are never rounded on their own.
        return InvoiceCalculator.Round(netAmount, decimals);
    }

    internal decimal NetAmountIn(int decimals)
    {
        // A stated amount always wins, even when it disagrees with the line terms, and it is
        // returned without rounding to the given decimals.
        return StatedNetAmount ?? CalculateNetAmount(decimals);
    }

    /// <summary>
    /// The single ObjectIdentifier comes first, followed by the additional ones in their stored
    /// order. When ObjectIdentifier is null, only the additional identifiers are yielded. The
    /// sequence is rebuilt lazily on every enumeration.
    /// </summary>
    internal IEnumerable<ObjectIdentifier> AllObjectIdentifiers =>
        ObjectIdentifier is { } first ? additionalObjectIdentifiers.Prepend(first) : additionalObjectIdentifiers;
}

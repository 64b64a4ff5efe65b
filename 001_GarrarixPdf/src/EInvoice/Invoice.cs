namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A single 16931 invoice. <see cref="Edition"/> chooses the vocabulary
/// and the amount display precision; <see cref="UsesEdition2026Terms"/>
/// tells whether any item of the 2026 Edition is used.
/// </summary>
public sealed record Invoice
{
    /// <summary>BT-1. One invoice, one number.</summary>
    public required string Number { get; init; }

    /// <summary>BT-2.</summary>
    public required DateOnly IssueDate { get; init; }

    /// <summary>
    /// Time of issue. Setting it makes the invoice use 2026 terms.
    /// </summary>
    public TimeOnly? IssueTime { get; init; }

    /// <summary>
    /// Which language spoken: the 2026 names and numbers, or the 2017
    /// ones. It decides <see cref="AmountDecimals"/>.
    /// </summary>
    public En16931Edition Edition { get; init; }

    /// <summary>BT-3, the invoice type code.</summary>
    public InvoiceTypeCode TypeCode { get; init; } = InvoiceTypeCode.Commercial;

    /// <summary>BT-5. ISO 4217 alphabetic code.</summary>
    public string Currency { get; init; } = "EUR";

    /// <summary>
    /// BT-6. When VAT must be paid in a different currency from the one
    /// invoicing happens in.
    /// </summary>
    public string? TaxCurrency { get; init; }

    /// <summary>BT-111. Required when <see cref="TaxCurrency"/> is set.</summary>
    public decimal? VatTotalInTaxCurrency { get; init; }

    /// <summary>
    /// Rate from BT-5 into BT-6. 2026 only.
    /// </summary>
    public decimal? TaxCurrencyExchangeRate { get; init; }

    /// <summary>
    /// BT-7. Otherwise BT-8 carries the date.
    /// </summary>
    public DateOnly? TaxPointDate { get; init; }

    /// <summary>BT-8. Used instead of <see cref="TaxPointDate"/>.</summary>
    public TaxPointDateCode? TaxPointDateCode { get; init; }

    /// <summary>BT-9. When payment has to arrive.</summary>
    public DateOnly? DueDate { get; init; }

    /// <summary>
    /// BT-10. The Leitweg-ID wherever a German buyer uses XRechnung.
    /// </summary>
    public string? BuyerReference { get; init; }

    /// <summary>
    /// BT-767, second buyer reference. 2026 only.
    /// </summary>
    public IReadOnlyList<string> AdditionalBuyerReferences
    {
        get => field;
        // A null assigned here, in an object initializer or a with expression, is stored as an
        // empty list, so UsesEdition2026Terms can read Count without a null check. Any entry marks
        // the invoice as using 2026 terms.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();

    /// <summary>BT-11.</summary>
    public string? ProjectReference { get; init; }

    /// <summary>BT-12. Whole-document, unlike BT-128.</summary>
    public string? ContractReference { get; init; }

    /// <summary>BT-13.</summary>
    public string? PurchaseOrderReference { get; init; }

    /// <summary>BT-769, second buyer order reference. 2026 only.</summary>
    public IReadOnlyList<string> AdditionalPurchaseOrderReferences
    {
        get => field;
        // Null becomes empty as above. One or more entries count as a 2026 item whatever Edition
        // says.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();

    /// <summary>BT-14.</summary>
    public string? SalesOrderReference { get; init; }

    /// <summary>BT-15.</summary>
    public string? ReceivingAdviceReference { get; init; }

    /// <summary>BT-765, second receiving advice. 2026 only.</summary>
    public IReadOnlyList<string> AdditionalReceivingAdviceReferences
    {
        get => field;
        // Same null-to-empty rule. A non-empty list makes UsesEdition2026Terms true.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();

    /// <summary>BT-16.</summary>
    public string? DespatchAdviceReference { get; init; }

    /// <summary>BT-766, second despatch advice. 2026 only.</summary>
    public IReadOnlyList<string> AdditionalDespatchAdviceReferences
    {
        get => field;
        // Null is stored as empty. Entries here are enough on their own to mark the invoice as
        // using 2026 terms.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();

    /// <summary>BT-17.</summary>
    public string? TenderOrLotReference { get; init; }

    /// <summary>BT-18.</summary>
    public ObjectIdentifier? InvoicedObject { get; init; }

    /// <summary>BT-122 to BT-125.</summary>
    public IReadOnlyList<SupportingDocument> SupportingDocuments
    {
        get => field;
        init => field = value;
    } = Array.Empty<SupportingDocument>();

    /// <summary>
    /// BT-19. Whole-document, unlike the line's BT-133.
    /// </summary>
    public string? BuyerAccountingReference { get; init; }

    /// <summary>
    /// BT-20. The conditions, for example "payment within 14 days
    /// with a 2% cash discount".
    /// </summary>
    public string? PaymentTerms { get; init; }

    /// <summary>BT-788, second payment terms. 2026 only.</summary>
    public IReadOnlyList<string> AdditionalPaymentTerms
    {
        get => field;
        // A null or empty assignment leaves this list out of the 2026 check, and one entry is
        // enough to count.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();

    /// <summary>
    /// Cash discounts. Using any makes the invoice use 2026 terms.
    /// </summary>
    public IReadOnlyList<CashDiscount> CashDiscounts
    {
        get => field;
        // Null becomes empty, so only an actual discount entry marks 2026 terms.
        init => field = value ?? Array.Empty<CashDiscount>();
    } = Array.Empty<CashDiscount>();

    /// <summary>
    /// Interest for late payment. Using any makes the invoice use 2026
    /// terms.
    /// </summary>
    public IReadOnlyList<LatePaymentInterest> LateInterests
    {
        get => field;
        // Null becomes empty. The 2026 check counts entries, not their contents, so even an entry
        // with no values set counts.
        init => field = value ?? Array.Empty<LatePaymentInterest>();
    } = Array.Empty<LatePaymentInterest>();

    /// <summary>
    /// Third-party charges. 2026 only.
    /// </summary>
    public IReadOnlyList<ThirdPartyCharge> ThirdPartyCharges
    {
        get => field;
        // Null becomes empty. With no entries, this list never marks 2026 terms.
        init => field = value ?? Array.Empty<ThirdPartyCharge>();
    } = Array.Empty<ThirdPartyCharge>();

    /// <summary>
    /// Digits of the monetary amounts on screen and in the PDF. The 2017
    /// Edition keeps two; the 2026 Edition uses the currency's own minor
    /// unit. No amount of the model is rounded, this is a rule on display
    /// only.
    /// </summary>
    public int AmountDecimals => Edition == En16931Edition.V2026
        ? EInvoiceCodeLists.MinorUnit(Currency)
        : 2;

    /// <summary>
    /// Whether the invoice uses any item of the 2026 Edition vocabulary,
    /// whatever <see cref="Edition"/> is declared.
    /// </summary>
    internal bool UsesEdition2026Terms =>
        IssueTime is not null ||
        TaxCurrencyExchangeRate is not null ||
        AdditionalBuyerReferences.Count > 0 ||
        AdditionalPurchaseOrderReferences.Count > 0 ||
        AdditionalReceivingAdviceReferences.Count > 0 ||
        AdditionalDespatchAdviceReferences.Count > 0 ||
        AdditionalPaymentTerms.Count > 0 ||
        CashDiscounts.Count > 0 ||
        LateInterests.Count > 0 ||
        ThirdPartyCharges.Count > 0 ||
        PrecedingInvoices.Any(precedingInvoice => precedingInvoice.TypeCode is not null) ||
        Lines.Any(line => line.DeliverTo is not null || line.DeliveryDate is not null);

    /// <summary>BT-22, BT-21, BT-104, BT-105 and BT-133.</summary>
    public IReadOnlyList<InvoiceNote> Notes
    {
        get => field;
        init => field = value;
    } = Array.Empty<InvoiceNote>();

    /// <summary>
    /// The identifier of the business process the invoice runs on. The
    /// library only transfers the value.
    /// </summary>
    public string? BusinessProcess { get; init; }

    /// <summary>
    /// The specification identifier the invoice conforms to.
    /// </summary>
    public string? SpecificationId { get; init; }

    /// <summary>BG-3. Required for credit, debit and corrected-invoice cases.</summary>
    public IReadOnlyList<PrecedingInvoice> PrecedingInvoices
    {
        get => field;
        // UsesEdition2026Terms counts only entries whose TypeCode is set, so a preceding invoice
        // without one is not a 2026 item.
        init => field = value;
    } = Array.Empty<PrecedingInvoice>();

    /// <summary>BG-4 and BG-5 overlap by demand (BR-35, BR-45). One Party serves both.</summary>
    public required Party Seller { get; init; }

    /// <summary>BG-7.</summary>
    public required Party Buyer { get; init; }

    /// <summary>BG-10. Only when the payee differs from the seller.</summary>
    public Payee? Payee { get; init; }

    /// <summary>BG-11. Where VAT is registered when the supplier is not established in the country.</summary>
    public TaxRepresentative? SellerTaxRepresentative { get; init; }

    /// <summary>BG-15. When goods or services are delivered to another place.</summary>
    public DeliveryParty? DeliverTo { get; init; }

    /// <summary>
    /// BT-72. Single date only here; ranges belong to
    /// <see cref="Period"/>.
    /// </summary>
    public DateOnly? DeliveryDate { get; init; }

    /// <summary>BG-14.</summary>
    public InvoicePeriod? Period { get; init; }

    /// <summary>BG-16.</summary>
    public PaymentInstructions? Payment { get; init; }

    /// <summary>BG-20 and BG-21.</summary>
    public IReadOnlyList<AllowanceCharge> AllowancesAndCharges
    {
        get => field;
        // Document-level charges feed the calculated breakdown along with the lines. Stated BG-22
        // or BG-23 values are returned as they are and are not compared with them here.
        init => field = value;
    } = Array.Empty<AllowanceCharge>();

    /// <summary>BT-113.</summary>
    public decimal PrepaidAmount { get; init; }

    /// <summary>BT-114, positive subtracts, negative adds.</summary>
    public decimal RoundingAmount { get; init; }

    /// <summary>
    /// BT-115 and BT-116.
    /// </summary>
    public IReadOnlyList<FinancialAdjustment> FinancialAdjustments
    {
        get => field;
        init => field = value;
    } = Array.Empty<FinancialAdjustment>();

    /// <summary>BG-25.</summary>
    public IReadOnlyList<InvoiceLine> Lines
    {
        get => field;
        // Lines drive both the 2026 check, through their delivery, and
        // InvoiceCalculator.Breakdown. Totals and VatBreakdown follow them unless StatedTotals or
        // StatedVatBreakdown is set.
        init => field = value;
    } = Array.Empty<InvoiceLine>();

    /// <summary>Country rules only.</summary>
    public ItalyInvoiceData? Italy { get; init; }

    /// <summary>Country rules only.</summary>
    public PolandInvoiceData? Poland { get; init; }

    /// <summary>
    /// BG-22 as stated. When set, <see cref="Totals"/> returns it instead
    /// of the numbers <see cref="CalculateTotals"/> reaches.
    /// </summary>
    public InvoiceTotals? StatedTotals { get; init; }

    /// <summary>
    /// BG-23 as stated. When set, <see cref="VatBreakdown"/> returns it
    /// instead of the calculated breakdown.
    /// </summary>
    public IReadOnlyList<VatBreakdown>? StatedVatBreakdown
    {
        get => field;
        // There is no initializer, so the default is null and VatBreakdown falls back to
        // CalculateVatBreakdown. A stated empty list is not null, so VatBreakdown returns it empty
        // and nothing is calculated.
        init => field = value;
    }

    /// <summary>
    /// The stated totals when given, otherwise the ones
    /// <see cref="CalculateTotals"/> works out.
    /// </summary>
    public InvoiceTotals Totals => StatedTotals ?? CalculateTotals();

    /// <summary>
    /// BG-23, the stated breakdown when given; every other case takes it
    /// from <see cref="InvoiceCalculator.Breakdown"/>.
    /// </summary>
    public IReadOnlyList<VatBreakdown> VatBreakdown =>
        StatedVatBreakdown ?? CalculateVatBreakdown();

    /// <summary>
    /// The totals worked out from the calculated VAT breakdown; see
    /// <see cref="InvoiceCalculator.Totals"/> for how each one is
    /// worked out. Stated by BG-22 instead? This method still works the
    /// numbers out; use <see cref="Totals"/> to get the ones that will be
    /// written.
    /// </summary>
    public InvoiceTotals CalculateTotals() =>
        InvoiceCalculator.Totals(this, CalculateVatBreakdown());

    /// <summary>
    /// The VAT breakdown worked out from the lines and the document-level
    /// charges (see <see cref="InvoiceCalculator.Breakdown"/>), whether or
    /// not BG-23 is stated.
    /// </summary>
    public IReadOnlyList<VatBreakdown> CalculateVatBreakdown() =>
        InvoiceCalculator.Breakdown(this);
}

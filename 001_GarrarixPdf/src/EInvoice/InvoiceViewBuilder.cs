/*
 * Turns an invoice, an optional parsed XML document and view options into an InvoiceViewModel: a
 * localized title and subtitle, an ordered flat list of labeled sections, a line-item table and a
 * list of attachments. Build creates a fresh builder that holds the language, its culture and the
 * invoice currency, and Model appends sections in a fixed order. Absent data drops out at every
 * level: F returns null for a blank value, Section returns null when no field is left, and Add
 * skips nulls. Helpers at the end format dates, quantities, percentages, amounts and coded values
 * with the culture chosen for the language.
 */
using System.Globalization;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Keeps per-invoice state (_decimals is overwritten in Model), so Build makes a new instance for
/// each call instead of sharing one.
/// </summary>
internal sealed class InvoiceViewBuilder
{
    private readonly InvoiceViewLanguage _language;
    private readonly CultureInfo _culture;
    private readonly string _currency;
    /// <summary>
    /// Starts at 2, but Model replaces it with the invoice's AmountDecimals before any line is
    /// processed. It only sets the precision passed to NetAmountIn; Amount formatting does not read
    /// it.
    /// </summary>
    private int _decimals = 2;

    private InvoiceViewBuilder(InvoiceViewLanguage language, string currency)
    {
        _language = language;
        // This culture drives every number and date the builder formats, including the attachment
        // size text.
        _culture = InvoiceViewText.Culture(language);
        _currency = currency;
    }

    /// <summary>
    /// The currency comes from the invoice, not the options, and is appended to every amount shown
    /// with a currency.
    /// </summary>
    public static InvoiceViewModel Build(Invoice invoice, EInvoiceXmlDocument? document, InvoiceViewOptions options)
    {
        var builder = new InvoiceViewBuilder(options.Language, invoice.Currency);
        return builder.Model(invoice, document, options);
    }

    /// <summary>
    /// Term codes such as "BT-1" also serve as text keys, so the two-argument F can label a field
    /// with T(term).
    /// </summary>
    private string T(string key) => InvoiceViewText.Get(key, _language);

    /// <summary>
    /// Section order here is the order of the finished view: document, notes, preceding invoices,
    /// seller, buyer, payee, tax representative, delivery, period, payment, allowances and charges,
    /// adjustments, totals, VAT breakdown, supporting documents, lines, conversion notes, source,
    /// validation.
    /// </summary>
    private InvoiceViewModel Model(Invoice invoice, EInvoiceXmlDocument? document, InvoiceViewOptions options)
    {
        // This must run before the line loop, because both the table rows and LineSection compute
        // net amounts with _decimals.
        _decimals = invoice.AmountDecimals;
        var sections = new List<InvoiceViewSection>();
        Add(sections, DocumentSection(invoice, document));
        foreach (var note in invoice.Notes)
        {
            // Each note becomes its own section. A note whose subject code and text are both blank
            // adds nothing.
            Add(sections, Section("BG-1", T("BG-1"), F("BT-21", note.SubjectCode), F("BT-22", note.Text)));
        }
        foreach (var preceding in invoice.PrecedingInvoices)
        {
            // The type code is shown as its localized title with the number in parentheses. If no
            // "title." entry exists for that number, only the number is shown.
            Add(sections, Section("BG-3", T("BG-3"), F("BT-25", preceding.Number), F("BT-26", Date(preceding.IssueDate)), F("BT-202", preceding.TypeCode is { } c ? Code(InvoiceViewText.Find("title." + ((int)c).ToString(CultureInfo.InvariantCulture), _language), ((int)c).ToString(CultureInfo.InvariantCulture)) : null)));
        }
        // PartySection never returns null, so seller and buyer sections are always present, even
        // with no fields.
        Add(sections, PartySection(invoice.Seller, true));
        Add(sections, PartySection(invoice.Buyer, false));
        if (invoice.Payee is { } payee)
        {
            // Payee fields use shared party labels rather than term-based ones. The section
            // disappears when all three values are blank.
            Add(sections, Section("BG-10", T("BG-10"),
                F("BT-59", T("party.name"), payee.Name),
                F("BT-60", T("party.identifier"), Id(payee.Identifier)),
                F("BT-61", T("party.legalId"), Id(payee.LegalRegistrationId))));
        }
        if (invoice.SellerTaxRepresentative is { } tax)
        {
            Add(sections, Nest(Section("BG-11", T("BG-11"),
                F("BT-62", T("party.name"), tax.Name),
                F("BT-63", T("party.vatId"), tax.VatId)),
                Some(AddressSection("BG-12", tax.Address, "BT-64", "BT-65", "BT-164", "BT-66", "BT-67", "BT-68", "BT-69"))));
        }
        // Null when the invoice has neither a delivery party nor a delivery date.
        Add(sections, DeliverySection(invoice));
        if (invoice.Period is { } period)
        {
            Add(sections, Section("BG-14", T("BG-14"),
                F("BT-73", T("period.start"), Date(period.Start)),
                F("BT-74", T("period.end"), Date(period.End))));
        }
        Add(sections, PaymentSection(invoice));
        foreach (var adjustment in invoice.AllowancesAndCharges)
        {
            // Charges and allowances share labels but map to separate term sets: charges to BG-21
            // with BT-99 to BT-105, allowances to BG-20 with BT-92 to BT-98.
            Add(sections, adjustment.IsCharge
                ? Section("BG-21", T("BG-21"), F("BT-99", T("ac.amount"), Amount(adjustment.Amount)), F("BT-100", T("ac.base"), Amount(adjustment.BaseAmount)), F("BT-101", T("ac.percentage"), Percent(adjustment.Percentage)), F("BT-102", T("vat.category"), VatCategoryName(adjustment.Vat.Code)), F("BT-103", T("vat.rate"), Percent(adjustment.Vat.Rate)), F("BT-104", T("ac.reason"), adjustment.Reason), F("BT-105", T("ac.reasonCode"), adjustment.ReasonCode))
                : Section("BG-20", T("BG-20"), F("BT-92", T("ac.amount"), Amount(adjustment.Amount)), F("BT-93", T("ac.base"), Amount(adjustment.BaseAmount)), F("BT-94", T("ac.percentage"), Percent(adjustment.Percentage)), F("BT-95", T("vat.category"), VatCategoryName(adjustment.Vat.Code)), F("BT-96", T("vat.rate"), Percent(adjustment.Vat.Rate)), F("BT-97", T("ac.reason"), adjustment.Reason), F("BT-98", T("ac.reasonCode"), adjustment.ReasonCode)));
        }
        if (invoice.FinancialAdjustments.Count > 0)
        {
            // These fields have no term code. The reason text becomes the label, and the fields
            // are built directly, so a blank reason is not filtered out here.
            Add(sections, new InvoiceViewSection(null, T("section.adjustments")) { Fields = [.. invoice.FinancialAdjustments.Select(a => new InvoiceViewField(null, a.Reason, Amount(a.Amount)))] });
        }
        Add(sections, TotalsSection(invoice));
        foreach (var breakdown in invoice.VatBreakdown)
        {
            // The taxable and tax amounts are labeled by their term text, while the later fields
            // use shared VAT labels.
            Add(sections, Section("BG-23", T("BG-23"), F("BT-116", Amount(breakdown.TaxableAmount)), F("BT-117", Amount(breakdown.TaxAmount)), F("BT-118", T("vat.category"), VatCategoryName(breakdown.Category)), F("BT-119", T("vat.rate"), Percent(breakdown.Rate)), F("BT-120", T("vat.exemptionReason"), breakdown.ExemptionReason), F("BT-121", T("vat.exemptionReasonCode"), breakdown.ExemptionReasonCode)));
        }
        var attachments = new List<InvoiceViewAttachment>();
        // Each supporting document becomes a BG-24 section. An attached file is summarized into
        // the BT-125 text and, when embedding is on, also added to the attachment list.
        foreach (var reference in invoice.SupportingDocuments)
        {
            string? location = null;
            if (reference.Attachment is { } attachment)
            {
                // Produces text such as "a.pdf (application/pdf, 12,345 bytes)", with the size
                // grouped by the view culture and the unit word localized.
                location = $"{attachment.FileName} ({attachment.MimeCode}, {attachment.Content.Length.ToString("N0", _culture)} {T("attachment.bytes")})";
                if (options.EmbedAttachments)
                {
                    location += ", " + T("attachment.embedded");
                    // The description, or else the reference, names the embedded file. The final
                    // false marks it as a supporting document, unlike the source XML added later
                    // with true.
                    attachments.Add(new InvoiceViewAttachment(attachment.FileName, attachment.MimeCode, reference.Description ?? reference.Reference, attachment.Content, false));
                }
            }
            Add(sections, Section("BG-24", T("BG-24"), F("BT-122", reference.Reference), F("BT-123", reference.Description), F("BT-124", reference.ExternalLocation), F("BT-125", location)));
        }
        // Each row holds seven cells in the same order as the headers built below.
        var rows = new List<IReadOnlyList<string>>();
        var index = 0;
        foreach (var line in invoice.Lines)
        {
            index++;
            // A line without an Id is numbered by its 1-based position among all lines, so the
            // third line becomes "3". Lines that have an Id still advance the counter.
            var itemId = line.Id ?? index.ToString(CultureInfo.InvariantCulture);
            // For lines without amounts, the quantity, price and net cells are left empty, but the
            // unit and VAT cells are kept. Amounts omit the currency because the headers carry it.
            // The VAT cell is the category name, followed by the rate when one is set.
            rows.Add([itemId, line.Name, line.WithoutAmounts ? string.Empty : Quantity(line.Quantity), UnitName(line.UnitCode), line.WithoutAmounts ? string.Empty : Amount(line.NetPrice, withCurrency: false)!, VatCategoryName(line.Vat.Code) + (line.Vat.Rate is { } rate ? " " + Percent(rate) : string.Empty), line.WithoutAmounts ? string.Empty : Amount(line.NetAmountIn(_decimals), withCurrency: false)!]);
            // The same item id titles the line's detail section, so the table row and its section
            // match.
            Add(sections, LineSection(line, itemId));
        }
        Add(sections, ConversionSection(document, options));
        Add(sections, SourceSection(document));
        Add(sections, ValidationSection(options.Validation));
        // The source XML is attached only when bytes were supplied. The true flag sets it apart
        // from supporting-document attachments.
        if (!options.SourceXml.IsEmpty)
        {
            attachments.Add(new InvoiceViewAttachment(options.SourceXmlFileName, "application/xml", T("section.source"), options.SourceXml, true));
        }
        // Falls back to the generic "title" text when there is no title entry for the invoice type
        // code.
        var title = InvoiceViewText.Find("title." + ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture), _language) ?? T("title");
        var subtitle = $"{invoice.Number} · {Date(invoice.IssueDate)} · {invoice.Seller.Name}";
        // Price and net headers name the currency in parentheses because their cells are formatted
        // without it.
        string[] headers = [T("column.id"), T("column.item"), T("column.quantity"), T("column.unit"), T("column.price") + " (" + _currency + ")", T("column.vat"), T("column.net") + " (" + _currency + ")"];
        return new InvoiceViewModel(_language, invoice.Number, title, subtitle, sections, headers, rows, attachments) { IssueDate = invoice.IssueDate };
    }

    /// <summary>
    /// Builds the untitled header section. Additional references repeat their term code (BT-10,
    /// BT-13, BT-15, BT-16, BT-20) as extra fields. Cash discount and late interest groups are
    /// nested under it.
    /// </summary>
    private InvoiceViewSection DocumentSection(Invoice invoice, EInvoiceXmlDocument? document)
    {
        var fields = new List<InvoiceViewField>();
        Add(fields, F("BT-1", invoice.Number));
        Add(fields, F("BT-2", Date(invoice.IssueDate)));
        // The time is printed in invariant 24-hour form regardless of the view language.
        Add(fields, F("BT-166", invoice.IssueTime?.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
        Add(fields, F("BT-3", Code(InvoiceViewText.Find("title." + ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture), _language), ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture))));
        Add(fields, F("BT-5", invoice.Currency));
        Add(fields, F("BT-6", invoice.TaxCurrency));
        // The exchange rate uses quantity formatting, which keeps up to ten decimals and adds no
        // currency.
        Add(fields, F("BT-167", invoice.TaxCurrencyExchangeRate is { } rate ? Quantity(rate) : null));
        Add(fields, F("BT-7", Date(invoice.TaxPointDate)));
        // The tax point code is shown as its localized "taxPoint." text with the number in
        // parentheses, or the number alone.
        Add(fields, F("BT-8", invoice.TaxPointDateCode is { } c ? Code(InvoiceViewText.Find("taxPoint." + ((int)c).ToString(CultureInfo.InvariantCulture), _language), ((int)c).ToString(CultureInfo.InvariantCulture)) : null));
        Add(fields, F("BT-9", Date(invoice.DueDate)));
        Add(fields, F("BT-10", invoice.BuyerReference));
        foreach (var reference in invoice.AdditionalBuyerReferences) Add(fields, F("BT-10", reference));
        Add(fields, F("BT-11", invoice.ProjectReference));
        Add(fields, F("BT-12", invoice.ContractReference));
        Add(fields, F("BT-13", invoice.PurchaseOrderReference));
        foreach (var reference in invoice.AdditionalPurchaseOrderReferences) Add(fields, F("BT-13", reference));
        Add(fields, F("BT-14", invoice.SalesOrderReference));
        Add(fields, F("BT-15", invoice.ReceivingAdviceReference));
        foreach (var reference in invoice.AdditionalReceivingAdviceReferences) Add(fields, F("BT-15", reference));
        Add(fields, F("BT-16", invoice.DespatchAdviceReference));
        foreach (var reference in invoice.AdditionalDespatchAdviceReferences) Add(fields, F("BT-16", reference));
        Add(fields, F("BT-17", invoice.TenderOrLotReference));
        Add(fields, F("BT-18", Id(invoice.InvoicedObject)));
        Add(fields, F("BT-19", invoice.BuyerAccountingReference));
        Add(fields, F("BT-20", invoice.PaymentTerms));
        foreach (var terms in invoice.AdditionalPaymentTerms) Add(fields, F("BT-20", terms));
        Add(fields, F("BT-23", invoice.BusinessProcess));
        Add(fields, F("BT-24", document?.GuidelineId));
        // Always present, since its value is never blank. It has no term code.
        Add(fields, F(null, T("edition"), invoice.Edition == En16931Edition.V2026 ? "EN 16931-1:2026" : "EN 16931-1:2017"));
        // These deferred queries are only enumerated when they are spread into Sections below.
        var discounts = invoice.CashDiscounts.Select(d => Section("BG-35", T("BG-35"), F("BT-170", Date(d.EndDate)), F("BT-171", Percent(d.Percent)), F("BT-172", Amount(d.Amount))));
        var interests = invoice.LateInterests.Select(i => Section("BG-36", T("BG-36"), F("BT-181", Date(i.StartDate)), F("BT-182", Percent(i.YearlyPercent)), F("BT-183", Amount(i.Amount))));
        return new InvoiceViewSection(null, T("section.document")) { Fields = fields, Sections = [.. discounts, .. interests] };
    }

    /// <summary>
    /// The seller flag picks between seller and buyer term codes. Tax number and additional legal
    /// info have no buyer term, so for a buyer they appear with a null term but still carry a
    /// label.
    /// </summary>
    private InvoiceViewSection PartySection(Party party, bool seller)
    {
        var fields = new List<InvoiceViewField>();
        Add(fields, F(seller ? "BT-27" : "BT-44", T("party.name"), party.Name));
        Add(fields, F(seller ? "BT-28" : "BT-45", T("party.tradingName"), party.TradingName));
        // Each identifier in AllIdentifiers becomes a separate field under the same term.
        foreach (var identifier in party.AllIdentifiers) Add(fields, F(seller ? "BT-29" : "BT-46", T("party.identifier"), Id(identifier)));
        Add(fields, F(seller ? "BT-30" : "BT-47", T("party.legalId"), Id(party.LegalRegistrationId)));
        Add(fields, F(seller ? "BT-31" : "BT-48", T("party.vatId"), party.VatId));
        Add(fields, F(seller ? "BT-32" : null, T("party.taxNumber"), party.TaxNumber));
        Add(fields, F(seller ? "BT-33" : null, T("party.legalInfo"), party.AdditionalLegalInfo));
        // An electronic address is shown as "value (scheme)".
        Add(fields, F(seller ? "BT-34" : "BT-49", T("party.electronicAddress"), party.ElectronicAddress is { } address ? address.Value + " (" + address.Scheme + ")" : null));
        var addresses = new List<InvoiceViewSection>();
        Add(addresses, seller
            ? AddressSection("BG-5", party.Address, "BT-35", "BT-36", "BT-162", "BT-37", "BT-38", "BT-39", "BT-40")
            : AddressSection("BG-8", party.Address, "BT-50", "BT-51", "BT-163", "BT-52", "BT-53", "BT-54", "BT-55"));
        if (party.Contact is { } contact)
        {
            Add(addresses, seller
                ? Section("BG-6", T("BG-6"), F("BT-41", T("contact.name"), contact.Name), F("BT-42", T("contact.phone"), contact.Phone), F("BT-43", T("contact.email"), contact.Email))
                : Section("BG-9", T("BG-9"), F("BT-56", T("contact.name"), contact.Name), F("BT-57", T("contact.phone"), contact.Phone), F("BT-58", T("contact.email"), contact.Email)));
        }
        var group = seller ? "BG-4" : "BG-7";
        // Returns a section even when every field is empty and neither address nor contact exists.
        return new InvoiceViewSection(group, T(group)) { Fields = fields, Sections = addresses };
    }

    /// <summary>
    /// The term parameters let one method serve the seller, buyer, tax representative and delivery
    /// addresses. Returns null when there is no address or when every part is blank.
    /// </summary>
    private InvoiceViewSection? AddressSection(string group, PostalAddress? address, string line1, string line2, string line3, string city, string postCode, string subdivision, string country)
        => address is null ? null : Section(group, T(group), F(line1, T("address.line1"), address.Line1), F(line2, T("address.line2"), address.Line2), F(line3, T("address.line3"), address.Line3), F(city, T("address.city"), address.City), F(postCode, T("address.postCode"), address.PostCode), F(subdivision, T("address.subdivision"), address.CountrySubdivision), F(country, T("address.country"), address.CountryCode));

    private InvoiceViewSection? DeliverySection(Invoice invoice) => DeliverySection(invoice.DeliverTo, invoice.DeliveryDate);

    /// <summary>
    /// Returns null only when there is neither a party nor a date. Passing "BG-13" to Nest keeps a
    /// section holding just the address when BT-70 to BT-72 are all blank.
    /// </summary>
    private InvoiceViewSection? DeliverySection(DeliveryParty? to, DateOnly? date)
    {
        if (to is null && date is null) return null;
        return Nest(Section("BG-13", T("BG-13"), F("BT-70", to?.Name), F("BT-71", Id(to?.LocationId)), F("BT-72", Date(date))), Some(AddressSection("BG-15", to?.Address, "BT-75", "BT-76", "BT-165", "BT-77", "BT-78", "BT-79", "BT-80")), "BG-13");
    }

    /// <summary>
    /// Returns null without payment data. The card network, debit account name and debtor provider
    /// have no term code and use plain labels.
    /// </summary>
    private InvoiceViewSection? PaymentSection(Invoice invoice)
    {
        if (invoice.Payment is not { } payment) return null;
        var paymentSections = new List<InvoiceViewSection>();
        foreach (var transfer in payment.CreditTransfers)
        {
            Add(paymentSections, Section("BG-17", T("BG-17"), F("BT-84", transfer.AccountId), F("BT-85", transfer.AccountName), F("BT-86", transfer.ServiceProviderId)));
        }
        if (payment.Card is { } card)
        {
            Add(paymentSections, Section("BG-18", T("BG-18"), F("BT-87", card.AccountNumber), F("BT-88", card.HolderName), F(null, T("card.network"), card.Network)));
        }
        if (payment.DirectDebit is { } debit)
        {
            Add(paymentSections, Section("BG-19", T("BG-19"), F("BT-89", debit.MandateReference), F("BT-90", debit.CreditorId), F("BT-91", debit.DebitedAccountId), F(null, T("debit.accountName"), debit.DebitedAccountName), F(null, T("debit.provider"), debit.DebtorServiceProviderId)));
        }
        // The means code becomes invariant digits and the key "means." + digits. BT-81 therefore
        // always has at least the number, so the BG-16 section is never empty.
        var meansCode = ((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture);
        return Nest(Section("BG-16", T("BG-16"), F("BT-81", Code(InvoiceViewText.Find("means." + meansCode, _language), meansCode)), F("BT-82", payment.MeansText), F("BT-83", payment.RemittanceInformation)), paymentSections, "BG-16");
    }

    /// <summary>
    /// BT-107 and BT-108 appear when their total is non-zero or when a matching allowance or charge
    /// exists, so a zero total can still show. Prepaid and rounding appear only when non-zero.
    /// </summary>
    private InvoiceViewSection? TotalsSection(Invoice invoice)
    {
        var totals = invoice.Totals;
        // Third-party charges are joined with "; ", and each description follows its amount in
        // parentheses when present.
        var thirdParty = invoice.ThirdPartyCharges.Count == 0 ? null : string.Join("; ", invoice.ThirdPartyCharges.Select(c => string.IsNullOrEmpty(c.Description) ? Amount(c.Amount) : Amount(c.Amount) + " (" + c.Description + ")"));
        return Section("BG-22", T("BG-22"), F("BT-106", Amount(totals.LineNetTotal)), F("BT-107", totals.AllowanceTotal != 0 || invoice.AllowancesAndCharges.Any(a => !a.IsCharge) ? Amount(totals.AllowanceTotal) : null), F("BT-108", totals.ChargeTotal != 0 || invoice.AllowancesAndCharges.Any(a => a.IsCharge) ? Amount(totals.ChargeTotal) : null), F("BT-109", Amount(totals.TaxExclusive)), F("BT-110", Amount(totals.VatTotal)), F("BT-111", invoice.VatTotalInTaxCurrency is { } tax ? Amount(tax, withCurrency: false) + " " + invoice.TaxCurrency : null), F("BT-112", Amount(totals.TaxInclusive)), F("BT-113", totals.Prepaid != 0 ? Amount(totals.Prepaid) : null), F("BT-114", totals.Rounding != 0 ? Amount(totals.Rounding) : null), F("BT-179", thirdParty), F("BT-115", Amount(totals.Payable)));
    }

    /// <summary>
    /// The section title is the BG-25 text followed by the item id, for example "... 3". Unlike the
    /// table row, quantity and net amount are shown here even for lines without amounts.
    /// </summary>
    private InvoiceViewSection LineSection(InvoiceLine line, string id)
    {
        var fields = new List<InvoiceViewField>();
        Add(fields, F("BT-126", id));
        Add(fields, F(null, T("line.parent"), line.ParentLineId));
        Add(fields, F(null, T("line.status"), line.StatusCode));
        // The subtype value is itself translated through the "subtype." key.
        Add(fields, F(null, T("line.subtype"), line.Subtype is { } subtype ? T("subtype." + subtype) : null));
        Add(fields, F(null, T("line.withoutAmounts"), line.WithoutAmounts ? T("yes") : null));
        Add(fields, F("BT-127", line.Note));
        Add(fields, F("BT-128", Id(line.ObjectIdentifier)));
        foreach (var identifier in line.AdditionalObjectIdentifiers) Add(fields, F("BT-128", Id(identifier)));
        Add(fields, F("BT-129", Quantity(line.Quantity)));
        Add(fields, F("BT-130", UnitName(line.UnitCode)));
        // Uses the invoice's decimals, so this value matches the table's net cell.
        Add(fields, F("BT-131", Amount(line.NetAmountIn(_decimals))));
        Add(fields, F("BT-132", line.OrderLineReference));
        Add(fields, F("BT-133", line.BuyerAccountingReference));
        Add(fields, F(null, T("line.vatAmount"), Amount(line.StatedVatAmount)));
        // The VAT amount in tax currency omits the currency suffix.
        Add(fields, F(null, T("line.vatAmountInTaxCurrency"), Amount(line.StatedVatAmountInTaxCurrency, withCurrency: false)));
        Add(fields, F(null, T("line.grossAmount"), Amount(line.StatedGrossAmount)));
        var subsections = new List<InvoiceViewSection>();
        if (line.PrecedingInvoice is { } preceding)
        {
            // Same preceding-invoice layout as the invoice-level BG-3 sections, nested under this
            // line.
            Add(subsections, Section("BG-3", T("BG-3"), F("BT-25", preceding.Number), F("BT-26", Date(preceding.IssueDate)), F("BT-202", preceding.TypeCode is { } c ? Code(InvoiceViewText.Find("title." + ((int)c).ToString(CultureInfo.InvariantCulture), _language), ((int)c).ToString(CultureInfo.InvariantCulture)) : null)));
        }
        Add(subsections, LineSellerSection(line.ItemSeller));
        if (line.Period is { } period)
        {
            Add(subsections, Section("BG-26", T("BG-26"), F("BT-134", T("period.start"), Date(period.Start)), F("BT-135", T("period.end"), Date(period.End))));
        }
        foreach (var adjustment in line.AllowancesAndCharges)
        {
            Add(subsections, adjustment.IsCharge
                ? Section("BG-28", T("BG-28"), F("BT-141", T("ac.amount"), Amount(adjustment.Amount)), F("BT-142", T("ac.base"), Amount(adjustment.BaseAmount)), F("BT-143", T("ac.percentage"), Percent(adjustment.Percentage)), F("BT-144", T("ac.reason"), adjustment.Reason), F("BT-145", T("ac.reasonCode"), adjustment.ReasonCode))
                : Section("BG-27", T("BG-27"), F("BT-136", T("ac.amount"), Amount(adjustment.Amount)), F("BT-137", T("ac.base"), Amount(adjustment.BaseAmount)), F("BT-138", T("ac.percentage"), Percent(adjustment.Percentage)), F("BT-139", T("ac.reason"), adjustment.Reason), F("BT-140", T("ac.reasonCode"), adjustment.ReasonCode)));
        }
        Add(subsections, DeliverySection(line.DeliverTo, line.DeliveryDate));
        // Net price, discount and gross price carry the currency. The base quantity uses quantity
        // formatting.
        Add(subsections, Section("BG-29", T("BG-29"), F("BT-146", Amount(line.NetPrice)), F("BT-147", Amount(line.PriceDiscount)), F("BT-148", Amount(line.GrossPrice)), F("BT-149", line.BaseQuantity is { } bq ? Quantity(bq) : null)));
        Add(subsections, Section("BG-30", T("BG-30"), F("BT-151", T("vat.category"), VatCategoryName(line.Vat.Code)), F("BT-152", T("vat.rate"), Percent(line.Vat.Rate)), F(null, T("vat.exemptionReason"), line.Vat.ExemptionReason), F(null, T("vat.exemptionReasonCode"), line.Vat.ExemptionReasonCode)));
        var item = Section("BG-31", T("BG-31"), F("BT-153", line.Name), F("BT-154", line.Description), F("BT-155", line.SellerItemId), F("BT-156", line.BuyerItemId), F("BT-157", Id(line.StandardItemId)), F("BT-159", line.OriginCountry));
        // Classifications render as "code (list)" or "code (list version)". They are built
        // directly, without blank filtering.
        var classifications = line.Classifications.Select(c => new InvoiceViewField("BT-158", T("BT-158"), c.ListVersion is null ? c.Code + " (" + c.ListId + ")" : $"{c.Code} ({c.ListId} {c.ListVersion})"));
        var properties = line.Attributes.Select(a => Section("BG-32", T("BG-32"), F("BT-160", a.Name), F("BT-161", a.Value)));
        var manufacturer = line.Manufacturer is { } manufacturerParty ? PartyLike(manufacturerParty) : null;
        // Classifications are appended to the item fields, and attributes plus the manufacturer
        // become its sub-sections. This happens only when the item group has at least one field.
        Add(subsections, item is null ? null : item with
        {
            Fields = [.. item.Fields, .. classifications],
            Sections = [.. properties, .. Some(manufacturer)]
        });
        return new InvoiceViewSection("BG-25", T("BG-25") + " " + id) { Fields = fields, Sections = subsections };
    }

    /// <summary>
    /// Returns null when there is no item seller or when no field or address part has a value. No
    /// term codes are used.
    /// </summary>
    private InvoiceViewSection? LineSellerSection(InvoiceLineSeller? seller)
    {
        if (seller is null) return null;
        var fields = new List<InvoiceViewField>();
        Add(fields, F(null, T("party.name"), seller.Name));
        Add(fields, F(null, T("party.identifier"), Id(seller.Identifier)));
        Add(fields, F(null, T("party.legalId"), Id(seller.LegalRegistrationId)));
        Add(fields, F(null, T("party.vatId"), seller.VatId));
        var sections = new List<InvoiceViewSection>();
        // Section returns null when every address part is blank, and Add then skips it.
        if (seller.Address is { } address) Add(sections, Section(null, T("section.lineSellerAddress"), F(null, T("address.line1"), address.Line1), F(null, T("address.line2"), address.Line2), F(null, T("address.line3"), address.Line3), F(null, T("address.city"), address.City), F(null, T("address.postCode"), address.PostCode), F(null, T("address.subdivision"), address.CountrySubdivision), F(null, T("address.country"), address.CountryCode)));
        return fields.Count == 0 && sections.Count == 0 ? null : new InvoiceViewSection(null, T("section.lineSeller")) { Fields = fields, Sections = sections };
    }

    /// <summary>
    /// Renders the manufacturer with party labels but no term codes, and always returns a section.
    /// </summary>
    private InvoiceViewSection PartyLike(Party party)
    {
        var fields = new List<InvoiceViewField>();
        Add(fields, F(null, T("party.name"), party.Name));
        Add(fields, F(null, T("party.tradingName"), party.TradingName));
        foreach (var identifier in party.AllIdentifiers) Add(fields, F(null, T("party.identifier"), Id(identifier)));
        Add(fields, F(null, T("party.legalId"), Id(party.LegalRegistrationId)));
        Add(fields, F(null, T("party.vatId"), party.VatId));
        Add(fields, F(null, T("party.electronicAddress"), party.ElectronicAddress is { } address ? address.Value + " (" + address.Scheme + ")" : null));
        var sections = new List<InvoiceViewSection>();
        if (party.Address is { } postal) Add(sections, Section(null, T("section.manufacturerAddress"), F(null, T("address.line1"), postal.Line1), F(null, T("address.line2"), postal.Line2), F(null, T("address.line3"), postal.Line3), F(null, T("address.city"), postal.City), F(null, T("address.postCode"), postal.PostCode), F(null, T("address.subdivision"), postal.CountrySubdivision), F(null, T("address.country"), postal.CountryCode)));
        return new InvoiceViewSection(null, T("section.manufacturer")) { Fields = fields, Sections = sections };
    }

    /// <summary>
    /// Merges option notes with the document warnings (in that order), drops blank ones and removes
    /// exact duplicates while keeping first occurrences. Each note is an unlabeled field. Returns
    /// null when nothing remains.
    /// </summary>
    private InvoiceViewSection? ConversionSection(EInvoiceXmlDocument? document, InvoiceViewOptions options)
    {
        IEnumerable<string> notes = options.ConversionNotes;
        if (document is not null) notes = notes.Concat(document.Warnings);
        var fields = notes.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).Select(n => new InvoiceViewField(null, string.Empty, n)).ToList();
        return fields.Count == 0 ? null : new InvoiceViewSection(null, T("section.loss")) { Fields = fields };
    }

    /// <summary>
    /// The profile shows the profile definition id when one exists, otherwise the profile enum
    /// text. The whole section is null when there is no document.
    /// </summary>
    private InvoiceViewSection? SourceSection(EInvoiceXmlDocument? document) => document is null ? null : Section(null, T("section.source"), F(null, T("source.syntax"), document.Syntax.ToString()), F(null, T("source.standard"), document.Standard.ToString()), F(null, T("source.profile"), document.ProfileDefinition?.Id ?? document.Profile?.ToString()));

    /// <summary>
    /// The profile line is always the first field. A passed message is added only when there are no
    /// violations. Each violation uses its rule as term and its localized severity as label.
    /// </summary>
    private InvoiceViewSection? ValidationSection(EInvoiceValidationResult? validation)
    {
        if (validation is null) return null;
        var fields = new List<InvoiceViewField> { new(null, T("validation.profile"), validation.Profile.ToString()) };
        if (validation.Violations.Count == 0) fields.Add(new InvoiceViewField(null, string.Empty, T("validation.passed")));
        foreach (var violation in validation.Violations)
        {
            fields.Add(new InvoiceViewField(violation.Rule, T("severity." + violation.Severity), violation.Message));
        }
        return new InvoiceViewSection(null, T("section.validation")) { Fields = fields };
    }

    /// <summary>
    /// Lets callers pass possibly-null fields and sections straight in: a null is ignored instead
    /// of being added.
    /// </summary>
    private static void Add<T>(List<T> list, T? item) where T : class
    {
        if (item is not null) list.Add(item);
    }

    /// <summary>
    /// Attaches subsections to a non-null section. When the section is null, a bare group section
    /// holds the subsections, but only if a group code was given and there is at least one
    /// subsection; otherwise the result is null.
    /// </summary>
    private InvoiceViewSection? Nest(InvoiceViewSection? section, IReadOnlyList<InvoiceViewSection> subsections, string? group = null)
    {
        if (section is not null) return section with { Sections = subsections };
        return subsections.Count == 0 || group is null ? null : new InvoiceViewSection(group, T(group)) { Sections = subsections };
    }

    /// <summary>
    /// Adapts an optional section to the list shape that Nest and collection spreads expect.
    /// </summary>
    private static IReadOnlyList<InvoiceViewSection> Some(InvoiceViewSection? section) => section is null ? [] : [section];

    /// <summary>
    /// Keeps only non-null fields and returns null when none remain, which is what makes empty
    /// groups vanish.
    /// </summary>
    private static InvoiceViewSection? Section(string? term, string title, params ReadOnlySpan<InvoiceViewField?> fields)
    {
        var present = new List<InvoiceViewField>(fields.Length);
        foreach (var field in fields) Add(present, field);
        return present.Count == 0 ? null : new InvoiceViewSection(term, title) { Fields = present };
    }

    /// <summary>
    /// Uses the term code as the text key for its own label.
    /// </summary>
    private InvoiceViewField? F(string term, string? value) => F(term, T(term), value);

    /// <summary>
    /// Null, empty or whitespace-only values produce no field.
    /// </summary>
    private static InvoiceViewField? F(string? term, string label, string? value) => string.IsNullOrWhiteSpace(value) ? null : new InvoiceViewField(term, label, value);

    /// <summary>
    /// Uses the culture's short date pattern. A null date gives null, so the field is dropped.
    /// </summary>
    private string? Date(DateOnly? date) => date?.ToString("d", _culture);

    /// <summary>
    /// Groups thousands and keeps up to ten decimals with trailing zeros dropped; 1234.5000 gives
    /// "1,234.5" in an English culture.
    /// </summary>
    private string Quantity(decimal value) => value.ToString("#,##0.##########", _culture);

    /// <summary>
    /// Keeps up to ten decimals without grouping and adds a no-break space before the percent sign;
    /// 19.00 gives "19 %".
    /// </summary>
    private string? Percent(decimal? value) => value is { } v ? v.ToString("0.##########", _culture) + "\u00A0%" : null;

    /// <summary>
    /// Always shows at least two decimals and up to ten; 1234.5 gives "1,234.50" plus a no-break
    /// space and the currency unless withCurrency is false.
    /// </summary>
    private string? Amount(decimal? value, bool withCurrency = true) => value is { } v ? v.ToString("#,##0.00########", _culture) + (withCurrency ? "\u00A0" + _currency : string.Empty) : null;

    /// <summary>
    /// Shows "value (scheme)", or the value alone when the scheme is empty.
    /// </summary>
    private static string? Id(PartyIdentifier? identifier) => identifier is null ? null : string.IsNullOrEmpty(identifier.Scheme) ? identifier.Value : identifier.Value + " (" + identifier.Scheme + ")";

    /// <summary>
    /// Same format as the party identifier overload, for object identifiers.
    /// </summary>
    private static string? Id(ObjectIdentifier? identifier) => identifier is null ? null : string.IsNullOrEmpty(identifier.Scheme) ? identifier.Value : identifier.Value + " (" + identifier.Scheme + ")";

    /// <summary>
    /// Pairs a localized name with its code; without a name only the code is shown.
    /// </summary>
    private static string Code(string? name, string code) => name is null ? code : name + " (" + code + ")";

    /// <summary>
    /// Converts the category to its letter, looks up "vat." + letter, and falls back to the bare
    /// letter.
    /// </summary>
    private string VatCategoryName(VatCategoryCode code)
    {
        var letter = VatCategories.ToLetter(code);
        return Code(InvoiceViewText.Find("vat." + letter, _language), letter);
    }

    /// <summary>
    /// Unit codes without a "unit." text entry are shown as the raw code.
    /// </summary>
    private string UnitName(string unitCode) => Code(InvoiceViewText.Find("unit." + unitCode, _language), unitCode);
}

/*
 * Parses a Facturae XML file into a FacturaeDocument holding one or more invoices. Read checks the
 * root element and then reads the file header and the two parties once. It passes the same seller,
 * buyer and batch currency to ReadInvoice for each Invoice element, and ReadInvoice calls
 * ReadLine, Category, Adjustments, Payment and ReadParty to build the model. The small helpers
 * Text, Amount and Date turn blank elements into null and throw EInvoiceFormatException on
 * malformed numbers or dates. Required and Missing throw when a mandatory element is absent. Any
 * exception ends the whole read, so no partial document is returned.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads a Facturae 3.2, 3.2.1 or 3.2.2 invoice into
/// <see cref="FacturaeDocument"/>. An invoice whose
/// <c>&lt;TaxCurrencyCode&gt;</c> differs from its
/// <c>&lt;InvoiceCurrencyCode&gt;</c> keeps the invoice currency as the
/// document currency and the other one becomes the tax currency.
/// </summary>
internal static class FacturaeReader
{
    /// <summary>
    /// Namespace of an XML signature placed directly under the root; only its presence is recorded,
    /// and its content is not examined.
    /// </summary>
    private const string SignatureNamespace = "http://www.w3.org/2000/09/xmldsig#";

    public static FacturaeDocument Read(ReadOnlyMemory<byte> xml, EInvoiceReadOptions options)
    {
        // The stream is disposed when Read returns or throws, so the document must be fully loaded
        // before that point.
        using var stream = EInvoiceXmlReader.OpenRead(xml);
        var document = EInvoiceXmlReader.LoadDocument(stream, options);
        var root = document.Root ?? throw new EInvoiceFormatException("The XML has no root element.");
        var ns = root.Name.NamespaceName;
        // Both the local name and the namespace must match; a root called Facturae in any other
        // namespace is rejected like a foreign file.
        if (root.Name.LocalName != "Facturae" || ns is not ("http://www.facturae.gob.es/formato/Versiones/Facturaev3_2_2.xml" or "http://www.facturae.es/Facturae/2014/v3.2.1/Facturae" or "http://www.facturae.es/Facturae/2009/v3.2/Facturae"))
            throw new EInvoiceFormatException($"The root element {root.Name} is no Facturae 3.2, 3.2.1 or 3.2.2 file.");

        var header = Required(root, "FileHeader");
        // A SchemaVersion made only of whitespace counts as missing, because Text returns null for
        // it.
        var schemaVersion = Text(header.Element("SchemaVersion"))
            ?? throw Missing("FileHeader/SchemaVersion");

        var parties = Required(root, "Parties");
        var sellerElement = Required(parties, "SellerParty");
        var buyerElement = Required(parties, "BuyerParty");
        var seller = ReadParty(sellerElement, "SellerParty");
        var buyer = ReadParty(buyerElement, "BuyerParty");
        // Centres without a non-blank CentreCode are dropped. RoleTypeCode is parsed with
        // NumberStyles.None, so "01" gives 1, while "-1" or "1.0" fail and fall back to 0. Without
        // AdministrativeCentres the list is empty.
        var centres = buyerElement.Element("AdministrativeCentres")?.Elements("AdministrativeCentre")
            .Where(c => Text(c.Element("CentreCode")) is not null)
            .Select(c => new FacturaeCentre(Text(c.Element("CentreCode")), (FacturaeCentreRole)(int.TryParse(Text(c.Element("RoleTypeCode")), NumberStyles.None, CultureInfo.InvariantCulture, out var role) ? role : 0)) { Name = Text(c.Element("Name")) }).ToList()
            ?? [];

        // The batch currency is only a fallback for invoices whose own issue data lacks
        // InvoiceCurrencyCode.
        var batchCurrency = Text(header.Element("Batch")?.Element("InvoiceCurrencyCode"));
        // Every invoice receives the same seller and buyer Party instances, so they are shared
        // between invoices of one file.
        var invoices = Required(root, "Invoices").Elements("Invoice")
            .Select(i => ReadInvoice(i, seller, buyer, batchCurrency)).ToList();
        // An Invoices element with no Invoice children is rejected as if it were missing.
        if (invoices.Count == 0) throw Missing("Invoices/Invoice");

        return new FacturaeDocument(schemaVersion, invoices, centres,
            IsSigned: root.Elements(XName.Get("Signature", SignatureNamespace)).Any());
    }

    private static FacturaeInvoice ReadInvoice(XElement element, Party seller, Party buyer, string? batchCurrency)
    {
        var header = Required(element, "InvoiceHeader");
        var issueData = Required(element, "InvoiceIssueData");
        var totals = Required(element, "InvoiceTotals");

        var series = Text(header.Element("InvoiceSeriesCode"));
        var number = Text(header.Element("InvoiceNumber"))
            ?? throw Missing("InvoiceHeader/InvoiceNumber");
        var kind = Text(header.Element("InvoiceClass"));
        // Document type AF marks a self-billed invoice.
        var selfBilled = Text(header.Element("InvoiceDocumentType")) == "AF";
        // Invoice classes OR and CR are treated as corrective.
        var creditNote = kind is "OR" or "CR";
        var printedTotal = Amount(totals.Element("InvoiceTotal"))
            ?? throw Missing("InvoiceTotals/InvoiceTotal");
        // Only a corrective invoice with a negative total becomes a credit note. Its sign of -1
        // then flips every signed amount read afterwards, so an OR invoice with total -121.00
        // yields TaxInclusive 121.00. A corrective invoice with a positive total keeps sign 1.
        var credit = creditNote && printedTotal < 0;
        var sign = credit ? -1m : 1m;
        // AF with credit gives SelfBilledCreditNote and AF alone gives SelfBilled. Otherwise
        // credit gives CreditNote, a positive corrective gives Corrected, and anything else gives
        // Commercial.
        var type = selfBilled ? credit ? InvoiceTypeCode.SelfBilledCreditNote : InvoiceTypeCode.SelfBilled : credit ? InvoiceTypeCode.CreditNote : creditNote ? InvoiceTypeCode.Corrected : InvoiceTypeCode.Commercial;

        var precedingInvoices = new List<PrecedingInvoice>();
        var corrective = header.Element("Corrective");
        // A missing series makes the concatenation yield just the number. RelatedInvoice is read
        // only when Corrective is absent or has a blank InvoiceNumber.
        if (corrective is not null && Text(corrective.Element("InvoiceNumber")) is { } priorNumber)
            precedingInvoices.Add(new PrecedingInvoice(Text(corrective.Element("InvoiceSeriesCode")) + priorNumber, Date(corrective.Element("InvoiceIssueDate"))));
        // FACe carries the corrected invoice in AdditionalData/RelatedInvoice.
        else if (Text(element.Element("AdditionalData")?.Element("RelatedInvoice")) is { } related)
            precedingInvoices.Add(new PrecedingInvoice(related));

        // Blank legal references are dropped; Category uses the first remaining one as the
        // exemption reason.
        var literals = element.Element("LegalLiterals")?.Elements("LegalReference").Select(Text)
            .OfType<string>().ToList() ?? [];
        // TaxesOutputs is mandatory, but an empty element still yields an empty tax list.
        var taxes = element.Element("TaxesOutputs")?.Elements("Tax").ToList()
            ?? throw Missing("TaxesOutputs");
        // The lifted product of sign and a missing amount is null, and the trailing ?? turns it
        // into 0.
        var vat = taxes.Select(t =>
        {
            var category = Category(t, literals);
            return new VatBreakdown(category.Code, category.Rate,
                sign * Amount(t.Element("TaxableBase")?.Element("TotalAmount")) ?? 0,
                sign * Amount(t.Element("TaxAmount")?.Element("TotalAmount")) ?? 0,
                category.ExemptionReason);
        }).ToList();
        // The general discounts and charges apply to all the lines, so their
        // single VAT class is taken from the first tax.
        var documentVat = taxes.Count > 0 ? Category(taxes[0], literals) : new VatCategory(VatCategoryCode.StandardRate, null);
        // Discounts come before charges. Amounts are multiplied by the sign, but percentages are
        // kept as printed.
        var allowances = Adjustments(totals.Element("GeneralDiscounts"), "Discount", sign)
            .Select(a => new AllowanceCharge(false, a.Amount, documentVat) { Reason = a.Reason, Percentage = a.Rate })
            .Concat(Adjustments(totals.Element("GeneralSurcharges"), "Charge", sign)
                .Select(a => new AllowanceCharge(true, a.Amount, documentVat) { Reason = a.Reason, Percentage = a.Rate }))
            .ToList();
        var prepaid = sign * (Amount(totals.Element("TotalPaymentsOnAccount")) ?? 0);
        // Each stated total is taken as printed and signed, and Rounding is fixed at 0. Payable
        // comes from TotalOutstandingAmount.
        var statedTotals = new InvoiceTotals(
            LineNetTotal: sign * (Amount(totals.Element("TotalGrossAmount")) ?? 0),
            AllowanceTotal: sign * (Amount(totals.Element("TotalGeneralDiscounts")) ?? 0),
            ChargeTotal: sign * (Amount(totals.Element("TotalGeneralSurcharges")) ?? 0),
            TaxExclusive: sign * (Amount(totals.Element("TotalGrossAmountBeforeTaxes")) ?? 0),
            VatTotal: sign * (Amount(totals.Element("TotalTaxOutputs")) ?? 0),
            TaxInclusive: sign * printedTotal,
            Prepaid: prepaid,
            Rounding: 0,
            Payable: sign * (Amount(totals.Element("TotalOutstandingAmount")) ?? 0));

        // Items is mandatory. Lines are numbered from 1, and that number serves as the fallback
        // line Id and appears in error messages.
        var lines = (element.Element("Items")?.Elements("InvoiceLine")
            ?? throw Missing("Items"))
            .Select((l, index) => ReadLine(l, index + 1, sign, literals)).ToList();
        // A withholding without TaxTypeCode gets an empty code. Its rate is not signed, while its
        // base and amount are.
        var withholdings = element.Element("TaxesWithheld")?.Elements("Tax").Select(t => new FacturaeTax(
            Text(t.Element("TaxTypeCode")) ?? string.Empty,
            Amount(t.Element("TaxRate")) ?? 0,
            sign * (Amount(t.Element("TaxableBase")?.Element("TotalAmount")) ?? 0),
            sign * (Amount(t.Element("TaxAmount")?.Element("TotalAmount")) ?? 0))).ToList() ?? [];

        // Currency falls back from the invoice to the batch and then to EUR.
        var currency = Text(issueData.Element("InvoiceCurrencyCode")) ?? batchCurrency ?? "EUR";
        var taxCurrency = Text(issueData.Element("TaxCurrencyCode"));
        // The comparison ignores case, so USD with tax currency EUR counts as multi-currency,
        // while EUR with eur does not.
        var multiCurrency = taxCurrency is not null && !string.Equals(taxCurrency, currency, StringComparison.OrdinalIgnoreCase);
        var exchange = issueData.Element("ExchangeRateDetails");
        var exchangeRate = Amount(exchange?.Element("ExchangeRate"));
        // The tax-currency VAT total is built from each tax's EquivalentInEuros. It is set only
        // when every tax carries that value, and the sum is multiplied by the sign.
        var perTaxEuros = taxes.Select(t => Amount(t.Element("TaxAmount")?.Element("EquivalentInEuros"))).ToList();
        // The V2026 edition is chosen only for a multi-currency invoice with an exchange rate. Due
        // date and payment use the first Installment only. The executable amount falls back to
        // Payable when TotalExecutableAmount is absent.
        return new FacturaeInvoice(new Invoice
        {
            Number = (series ?? string.Empty) + number,
            IssueDate = Date(issueData.Element("IssueDate")) ?? throw Missing("InvoiceIssueData/IssueDate"),
            TypeCode = type,
            Currency = currency,
            TaxCurrency = multiCurrency ? taxCurrency : null,
            VatTotalInTaxCurrency = multiCurrency && perTaxEuros.Count > 0 && perTaxEuros.All(static e => e.HasValue)
                ? sign * perTaxEuros.Sum(static e => e!.Value) : null,
            TaxCurrencyExchangeRate = multiCurrency ? exchangeRate : null,
            Edition = multiCurrency && exchangeRate is not null ? En16931Edition.V2026 : En16931Edition.V2017,
            TaxPointDate = Date(issueData.Element("OperationDate")),
            Period = Period(issueData.Element("InvoicingPeriod")),
            BuyerReference = Text(issueData.Element("FileReference")),
            PurchaseOrderReference = Text(issueData.Element("ReceiverTransactionReference")),
            ContractReference = Text(issueData.Element("ReceiverContractReference")),
            Notes = Text(element.Element("AdditionalData")?.Element("InvoiceAdditionalInformation")) is { } note
                ? [new InvoiceNote(note)] : [],
            PrecedingInvoices = precedingInvoices,
            Seller = seller,
            Buyer = buyer,
            DueDate = Date(element.Element("PaymentDetails")?.Element("Installment")?.Element("InstallmentDueDate")),
            Payment = element.Element("PaymentDetails")?.Element("Installment") is { } installment
                ? Payment(installment) : null,
            AllowancesAndCharges = allowances,
            PrepaidAmount = prepaid,
            Lines = lines,
            StatedTotals = statedTotals,
            StatedVatBreakdown = vat,
        }, withholdings, sign * (Amount(totals.Element("TotalExecutableAmount")) ?? statedTotals.Payable))
        { ExchangeRateDate = Date(exchange?.Element("ExchangeRateDate")) };
    }

    /// <summary>
    /// The parameter s is the invoice sign. Quantity, allowances, charges and the line amount are
    /// multiplied by it, but NetPrice is not. Only the first line Tax sets the line VAT; without
    /// one, the standard category with no rate is used.
    /// </summary>
    private static InvoiceLine ReadLine(XElement line, int index, decimal s, IReadOnlyList<string> literals)
    {
        var description = Text(line.Element("ItemDescription"))
            ?? throw Missing($"line {index} ItemDescription");
        // The first newline splits the text, so "Widget\nBlue" gives Name "Widget" and Description
        // "Blue".
        var breakAt = description.IndexOf('\n', StringComparison.Ordinal);
        var tax = line.Element("TaxesOutputs")?.Element("Tax");
        // A numeric SequenceNumber is reformatted, so "002" and "2.0" both become "2". Non-numeric
        // text is kept as it is, and an absent value falls back to the line index.
        var sequence = Text(line.Element("SequenceNumber"));
        var stated = new InvoiceLine
        {
            Id = sequence is null ? index.ToString(CultureInfo.InvariantCulture) : decimal.TryParse(sequence, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n.ToString("0.########", CultureInfo.InvariantCulture) : sequence, Name = breakAt < 0 ? description : description[..breakAt], Description = breakAt < 0 ? null : description[(breakAt + 1)..],
            Quantity = s * (Amount(line.Element("Quantity")) ?? throw Missing($"line {index} Quantity")),
            UnitCode = FacturaeCodes.UnEce(Text(line.Element("UnitOfMeasure"))),
            NetPrice = Amount(line.Element("UnitPriceWithoutTax")) ?? throw Missing($"line {index} UnitPriceWithoutTax"),
            AllowancesAndCharges =
            [
                .. Adjustments(line.Element("DiscountsAndRebates"), "Discount", s)
                    .Select(a => new LineAllowanceCharge(false, a.Amount) { Reason = a.Reason, Percentage = a.Rate }),
                .. Adjustments(line.Element("Charges"), "Charge", s)
                    .Select(a => new LineAllowanceCharge(true, a.Amount) { Reason = a.Reason, Percentage = a.Rate }),
            ],
            StatedNetAmount = s * (Amount(line.Element("GrossAmount")) ?? throw Missing($"line {index} GrossAmount")),
            Vat = tax is null ? new VatCategory(VatCategoryCode.StandardRate, null) : Category(tax, literals),
            Period = Period(line.Element("LineItemPeriod")),
            Note = Text(line.Element("AdditionalLineItemInformation")),
            SellerItemId = Text(line.Element("ArticleCode")),
        };
        return stated;
    }

    /// <summary>
    /// TaxTypeCode 01 with a rate such as 21 gives Standard(21), while 01 with rate 0 gives Exempt
    /// with the first legal literal as reason. Code 03 maps to CanaryIslands and 02 to
    /// CeutaMelilla. Any other code, or none, gives the standard category without a rate.
    /// </summary>
    private static VatCategory Category(XElement tax, IReadOnlyList<string> literals)
    {
        var rate = Amount(tax.Element("TaxRate")) ?? 0;
        return Text(tax.Element("TaxTypeCode")) switch
        {
            "01" when rate != 0 => VatCategory.Standard(rate),
            "01" => new VatCategory(VatCategoryCode.Exempt, 0) { ExemptionReason = literals.Count > 0 ? literals[0] : null },
            "03" => new VatCategory(VatCategoryCode.CanaryIslands, rate),
            "02" => new VatCategory(VatCategoryCode.CeutaMelilla, rate),
            _ => new VatCategory(VatCategoryCode.StandardRate, null),
        };
    }

    /// <summary>
    /// Child names are built from item, so "Discount" reads DiscountReason, DiscountRate and
    /// DiscountAmount. A missing amount counts as 0, and a null list gives an empty result.
    /// </summary>
    private static List<(string? Reason, decimal? Rate, decimal Amount)> Adjustments(
        XElement? list, string item, decimal s)
        => list?.Elements(item).Select(e => (Text(e.Element(item + "Reason")), Amount(e.Element(item + "Rate")),
            s * (Amount(e.Element(item + "Amount")) ?? 0))).ToList() ?? [];

    /// <summary>
    /// A credited account becomes a single credit transfer with its BIC, and a debited account
    /// becomes a direct debit whose BIC is stored as the provider id.
    /// </summary>
    private static PaymentInstructions Payment(XElement installment)
    {
        var means = FacturaeCodes.MeansCode(Text(installment.Element("PaymentMeans")));
        var credited = installment.Element("AccountToBeCredited");
        var debited = installment.Element("AccountToBeDebited");
        return new PaymentInstructions(means)
        {
            RemittanceInformation = Text(installment.Element("PaymentReconciliationReference")),
            CreditTransfers = Account(credited) is { } account
                ? [new CreditTransfer(account, null, Text(credited!.Element("BIC")))]
                : [],
            DirectDebit = Account(debited) is { } debitAccount
                ? new DirectDebit(null, null, debitAccount) { DebtorServiceProviderId = Text(debited!.Element("BIC")) }
                : null,
        };
    }

    /// <summary>
    /// IBAN is preferred; AccountNumber is used only when IBAN is blank or absent.
    /// </summary>
    private static string? Account(XElement? account)
        => account is null ? null : Text(account.Element("IBAN")) ?? Text(account.Element("AccountNumber"));

    /// <summary>
    /// Residence R prefixes ES unless already present, so B12345678 becomes ESB12345678. U keeps
    /// the identity as VAT id. Any other or missing code leaves VatId null and stores the identity
    /// as TaxNumber instead. An individual's name joins the non-blank name parts with single
    /// spaces.
    /// </summary>
    private static Party ReadParty(XElement element, string name)
    {
        var taxIdentification = Required(element, "TaxIdentification");
        var identity = Text(taxIdentification.Element("TaxIdentificationNumber"))
            ?? throw Missing($"{name}/TaxIdentification/TaxIdentificationNumber");
        var residence = Text(taxIdentification.Element("ResidenceTypeCode"));
        var company = element.Element("LegalEntity");
        var person = element.Element("Individual");
        var body = company ?? person ?? throw Missing($"{name}/LegalEntity or Individual");
        var corporateName = company is not null
            ? Text(company.Element("CorporateName")) ?? throw Missing($"{name}/LegalEntity/CorporateName")
            : string.Join(' ', new[] { Text(person!.Element("Name")), Text(person.Element("FirstSurname")),
                Text(person.Element("SecondSurname")) }.OfType<string>());
        var contact = body.Element("ContactDetails");
        return new Party(corporateName)
        {
            TradingName = Text(company?.Element("TradeName")),
            VatId = residence switch
            {
                "R" => identity.StartsWith("ES", StringComparison.OrdinalIgnoreCase) ? identity : "ES" + identity, "U" => identity, _ => null,
            },
            TaxNumber = residence is "R" or "U" ? null : identity,
            Address = Address(body),
            Contact = contact is null ? null : new Contact(Text(contact.Element("ContactPersons")),
                Text(contact.Element("Telephone")), Text(contact.Element("ElectronicMail"))),
        };
    }

    /// <summary>
    /// AddressInSpain wins over OverseasAddress. A Spanish address without CountryCode defaults to
    /// ESP, an overseas one passes an empty code, and the overseas PostCodeAndTown goes whole into
    /// City. With neither element, the result is null.
    /// </summary>
    private static PostalAddress? Address(XElement body)
    {
        if (body.Element("AddressInSpain") is { } national)
            return new PostalAddress(FacturaeCodes.Alpha2(Text(national.Element("CountryCode")) ?? "ESP"))
            {
                Line1 = Text(national.Element("Address")),
                PostCode = Text(national.Element("PostCode")),
                City = Text(national.Element("Town")),
                CountrySubdivision = Text(national.Element("Province")),
            };
        if (body.Element("OverseasAddress") is { } overseas)
            return new PostalAddress(FacturaeCodes.Alpha2(Text(overseas.Element("CountryCode")) ?? string.Empty))
            {
                Line1 = Text(overseas.Element("Address")),
                City = Text(overseas.Element("PostCodeAndTown")),
                CountrySubdivision = Text(overseas.Element("Province")),
            };
        return null;
    }

    private static InvoicePeriod? Period(XElement? period)
        => period is null ? null : new InvoicePeriod(Date(period.Element("StartDate")), Date(period.Element("EndDate")));

    /// <summary>
    /// The exception names only the element, not its full path.
    /// </summary>
    private static XElement Required(XElement parent, string name)
        => parent.Element(name) ?? throw Missing(name);

    private static EInvoiceFormatException Missing(string what)
        => new("The Facturae file has no " + what + ".");

    /// <summary>
    /// Value joins all descendant text, and the trimmed result is null when empty, so
    /// whitespace-only elements count as absent.
    /// </summary>
    private static string? Text(XElement? element)
    {
        var value = element?.Value.Trim();
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Float accepts a sign, a point and an exponent but no
    /// thousands separator, so "12,5" or "1,234.50" throws rather than returning null.
    /// </summary>
    private static decimal? Amount(XElement? element)
    {
        var text = Text(element);
        if (text is null) return null;
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            throw new EInvoiceFormatException($"The value '{text}' of {element!.Name.LocalName} is not a number.");
        return number;
    }

    /// <summary>
    /// Only the first ten characters are parsed, so a value with a time or zone suffix keeps just
    /// its date part. Shorter or differently ordered text throws.
    /// </summary>
    private static DateOnly? Date(XElement? element)
    {
        var text = Text(element);
        if (text is null) return null;
        if (!DateOnly.TryParseExact(text.Length > 10 ? text[..10] : text, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new EInvoiceFormatException($"The value '{text}' of {element!.Name.LocalName} is not a date.");
        return date;
    }
}

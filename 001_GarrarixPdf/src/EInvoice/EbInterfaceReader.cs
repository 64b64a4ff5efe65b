/*
 * Turns an ebInterface invoice element into the invoice model and wraps it as an EN 16931 document
 * in the ebInterface syntax. The local functions inside Read share the root's namespace, the
 * header's AdditionalInformation dictionary and the recipient element. PartyOf, Address, Line, Vat
 * and Payment each build one part of the model from its element. Terms with no element of their
 * own are looked up by key in AdditionalInformation dictionaries: the header's, an address's or a
 * line's. A missing invoice number, invoice date, currency, biller or invoice recipient throws
 * EInvoiceFormatException; any other absent value becomes null, zero or an empty string or list.
 * IsEbInterface only checks the root's name and namespace and reads nothing.
 */
using System.Globalization;
using System.Xml.Linq;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads an ebInterface invoice into the invoice model: the terms <see cref="EbInterfaceWriter"/> writes, each
/// from the element or the AdditionalInformation key it writes it to.
/// </summary>
internal static class EbInterfaceReader
{
    /// <summary>Whether the root is an ebInterface Invoice of a release the schemas are embedded for.</summary>
    public static bool IsEbInterface(XElement root) =>
        root.Name.LocalName == "Invoice" && EInvoiceSchemas.EbInterfaceSetOf(root.Name.NamespaceName) is not null;

    /// <summary>Reads the invoice, as an EN 16931 invoice in the ebInterface syntax.</summary>
    /// <exception cref="EInvoiceFormatException">A term the model needs is missing or unreadable.</exception>
    public static EInvoiceXmlDocument Read(XElement root)
    {
        // Every local lookup qualifies names with the root's namespace, so a child element in any
        // other namespace is not found.
        XNamespace ns = root.Name.Namespace;
        // E and All accept a null parent, so chains such as E(E(root, "Details"), "ItemList") give
        // null or nothing instead of throwing.
        XElement? E(XElement? parent, string name) => parent?.Element(ns + name);
        IEnumerable<XElement> All(XElement? parent, string name) => parent?.Elements(ns + name) ?? [];
        // An element that is present but empty reads as null, the same as one that is absent.
        string? T(XElement? parent, string name) => E(parent, name)?.Value is { Length: > 0 } value ? value : null;
        // Entries with no Key attribute group under the empty string. For a repeated key only the
        // first value is kept: two entries keyed "K" with "a" and "b" map "K" to "a". Keys compare
        // ordinally, so case matters.
        Dictionary<string, string> Info(XElement? parent) =>
            All(parent, "AdditionalInformation").GroupBy(i => (string?)i.Attribute("Key") ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        var header = Info(root);
        var delivery = E(root, "Delivery");
        var recipient = E(root, "InvoiceRecipient");
        // OrderID sits under the recipient's OrderReference. Whether it means the buyer reference
        // depends on the purchase order reference read on the next line.
        string? orderId = T(E(recipient, "OrderReference"), "OrderID");
        // TryGetValue leaves purchaseOrder null when the header has no such key.
        header.TryGetValue(EbInterfaceKeys.PurchaseOrderReference, out var purchaseOrder);

        // An InvoiceDate that is present but not yyyy-MM-dd parses to null, so it throws as
        // missing too. A related document without a number gets an empty string rather than being
        // dropped. The period prefers the Delivery Period element and falls back to the header's
        // period text.
        var invoice = new Invoice
        {
            Number = T(root, "InvoiceNumber") ?? throw Missing("InvoiceNumber"),
            IssueDate = Date(T(root, "InvoiceDate")) ?? throw Missing("InvoiceDate"),
            TypeCode = TypeCode((string?)root.Attribute("DocumentType")),
            Currency = (string?)root.Attribute("InvoiceCurrency") ?? throw Missing("InvoiceCurrency"),
            PrecedingInvoices = [.. All(root, "RelatedDocument").Select(d =>
                new PrecedingInvoice(T(d, "InvoiceNumber") ?? string.Empty, Date(T(d, "InvoiceDate"))))],
            // The writer puts the buyer reference into OrderID, or the purchase order reference when there is none.
            BuyerReference = orderId is not null && orderId != purchaseOrder ? orderId : null,
            PurchaseOrderReference = purchaseOrder,
            SalesOrderReference = header.GetValueOrDefault(EbInterfaceKeys.SalesOrderReference),
            ProjectReference = header.GetValueOrDefault(EbInterfaceKeys.ProjectReference),
            ContractReference = header.GetValueOrDefault(EbInterfaceKeys.ContractReference),
            ReceivingAdviceReference = header.GetValueOrDefault(EbInterfaceKeys.ReceivingAdviceReference),
            DespatchAdviceReference = header.GetValueOrDefault(EbInterfaceKeys.DespatchAdviceReference),
            TenderOrLotReference = header.GetValueOrDefault(EbInterfaceKeys.TenderOrLotReference),
            BuyerAccountingReference = header.GetValueOrDefault(EbInterfaceKeys.BuyerAccountingReference),
            BusinessProcess = header.GetValueOrDefault(EbInterfaceKeys.BusinessProcess),
            InvoicedObject = Keyed(header, EbInterfaceKeys.InvoicedObject),
            DeliveryDate = Date(T(delivery, "Date")),
            Period = PeriodOf(E(delivery, "Period")) ?? PeriodText(header.GetValueOrDefault(EbInterfaceKeys.InvoicePeriod)),
            DeliverTo = E(delivery, "Address") is { } deliveryAddress
                ? new DeliveryParty { Name = T(deliveryAddress, "Name"), LocationId = AddressIdentifier(deliveryAddress), Address = Address(deliveryAddress) }
                : null,
            Seller = PartyOf(E(root, "Biller") ?? throw Missing("Biller"), "InvoiceRecipientsBillerID"),
            Buyer = PartyOf(recipient ?? throw Missing("InvoiceRecipient"), "BillersInvoiceRecipientID"),
            Lines = [.. All(E(E(root, "Details"), "ItemList"), "ListLineItem").Select(Line)],
            AllowancesAndCharges = [.. (E(root, "ReductionAndSurchargeDetails")?.Elements() ?? [])
                .Where(a => a.Name.LocalName is "Reduction" or "Surcharge")
                .Select(a => new AllowanceCharge(a.Name.LocalName == "Surcharge", Decimal(T(a, "Amount")), Vat(E(a, "TaxItem")))
                {
                    // BaseAmount and Percentage stay null when absent, while Amount reads as 0.
                    BaseAmount = NullableDecimal(T(a, "BaseAmount")),
                    Percentage = NullableDecimal(T(a, "Percentage")),
                    Reason = T(a, "Comment"),
                    ReasonCode = T(a, "Classification"),
                })],
            StatedVatBreakdown = [.. All(E(root, "Tax"), "TaxItem").Select(t =>
            {
                // The category code, rate and exemption reason come from the same Vat helper that
                // lines and allowances use; a missing taxable or tax amount reads as 0.
                var vat = Vat(t);
                return new VatBreakdown(vat.Code, vat.Rate, Decimal(T(t, "TaxableAmount")), Decimal(T(t, "TaxAmount")), vat.ExemptionReason);
            })],
            PrepaidAmount = Decimal(T(root, "PrepaidAmount")),
            RoundingAmount = Decimal(T(root, "RoundingAmount")),
            Payment = Payment(E(root, "PaymentMethod")),
            DueDate = Date(T(E(root, "PaymentConditions"), "DueDate")),
            PaymentTerms = T(E(root, "PaymentConditions"), "Comment"),
            Notes = T(root, "Comment") is { } comment ? [.. comment.Split('\n').Select(n => new InvoiceNote(n))] : [],
        };
        // The document is always labelled EN 16931 in both standard and profile, whatever the
        // source declares.
        return new EInvoiceXmlDocument(invoice, EInvoiceSyntax.EbInterface, EInvoiceStandard.En16931, EInvoiceProfile.EN16931, null);

        // schemelessId names the element holding the identifier the other party assigned:
        // InvoiceRecipientsBillerID for the biller, BillersInvoiceRecipientID for the recipient.
        // Identifiers are the FurtherIdentification entries other than legal registration and tax
        // number, in document order, then the schemeless one last. The first becomes Identifier
        // and the rest AdditionalIdentifiers. For example, one typed entry plus a schemeless "123"
        // give Identifier = the typed one and AdditionalIdentifiers = ["123"].
        Party PartyOf(XElement element, string schemelessId)
        {
            var address = E(element, "Address");
            var info = Info(address);
            var further = All(element, "FurtherIdentification")
                .Select(f => ((string?)f.Attribute("IdentificationType") ?? string.Empty, f.Value)).ToList();
            var identifiers = further.Where(f => f.Item1 is not (EbInterfaceKeys.LegalRegistration or EbInterfaceKeys.TaxNumber))
                .Select(f => new PartyIdentifier(f.Value, f.Item1)).ToList();
            if (T(element, schemelessId) is { } schemeless) identifiers.Add(new PartyIdentifier(schemeless));
            string? vatId = T(element, "VATIdentificationNumber");
            var contact = E(element, "Contact");
            // Without an Address element the party's name is empty. A VAT id equal to the writer's
            // NoVatId marker reads as none. An email becomes the electronic address with scheme
            // "EM"; otherwise an address identifier counts only if it carries a type.
            return new Party(T(address, "Name") ?? string.Empty)
            {
                TradingName = T(address, "TradingName"),
                VatId = vatId is null or EbInterfaceWriter.NoVatId ? null : vatId,
                Identifier = identifiers.FirstOrDefault(),
                AdditionalIdentifiers = [.. identifiers.Skip(1)],
                LegalRegistrationId = further.Where(f => f.Item1 == EbInterfaceKeys.LegalRegistration).Select(f => new PartyIdentifier(f.Value)).FirstOrDefault(),
                TaxNumber = further.Where(f => f.Item1 == EbInterfaceKeys.TaxNumber).Select(f => f.Value).FirstOrDefault(),
                AdditionalLegalInfo = info.GetValueOrDefault(EbInterfaceKeys.LegalInformation),
                ElectronicAddress = T(address, "Email") is { } email ? new ElectronicAddress(email, "EM")
                    : AddressIdentifier(address) is { Scheme: { } scheme } id ? new ElectronicAddress(id.Value ?? string.Empty, scheme) : null,
                Address = address is null ? null : Address(address),
                Contact = contact is null ? null : new Contact(T(contact, "Name"), T(contact, "Phone"), T(contact, "Email")),
            };
        }

        PostalAddress Address(XElement address)
        {
            var info = Info(address);
            return new PostalAddress((string?)E(address, "Country")?.Attribute("CountryCode") ?? T(address, "Country") ?? string.Empty)
            {
                Line1 = T(address, "Street"),
                Line2 = info.GetValueOrDefault(EbInterfaceKeys.AddressLine2),
                Line3 = info.GetValueOrDefault(EbInterfaceKeys.AddressLine3),
                City = T(address, "Town"),
                PostCode = T(address, "ZIP"),
                CountrySubdivision = info.GetValueOrDefault(EbInterfaceKeys.CountrySubdivision),
            };
        }

        // The type "GLN" becomes scheme "0088", any other type is kept as written, and no type
        // gives a null scheme.
        PartyIdentifier? AddressIdentifier(XElement? address) => E(address, "AddressIdentifier") is { } id
            ? new PartyIdentifier(id.Value, (string?)id.Attribute("AddressIdentifierType") is { } type ? type == "GLN" ? "0088" : type : null)
            : null;

        // The first Description is the item name and the second the description; any further ones
        // are ignored. Article numbers are picked by their ArticleNumberType. A missing quantity
        // or price reads as 0 and a missing unit as an empty string.
        InvoiceLine Line(XElement line)
        {
            var info = Info(line);
            var descriptions = All(line, "Description").Select(d => d.Value).ToList();
            string? Article(string type) => All(line, "ArticleNumber").FirstOrDefault(a => (string?)a.Attribute("ArticleNumberType") == type)?.Value;
            var quantity = E(line, "Quantity");
            var price = E(line, "UnitPrice");
            // These keys and the object identifier key map to their own line terms. Every other
            // key of the line's AdditionalInformation becomes an item attribute named by its key.
            string[] known = [EbInterfaceKeys.Note, EbInterfaceKeys.OriginCountry, EbInterfaceKeys.BuyerAccountingReference, EbInterfaceKeys.Period];
            return new InvoiceLine
            {
                Id = T(line, "PositionNumber"),
                Name = descriptions.FirstOrDefault() ?? string.Empty,
                Description = descriptions.Skip(1).FirstOrDefault(),
                SellerItemId = Article("BillersArticleNumber"),
                BuyerItemId = Article("InvoiceRecipientsArticleNumber"),
                StandardItemId = Article("GTIN") is { } gtin ? new ObjectIdentifier(gtin, EbInterfaceWriter.GtinScheme) : null,
                Quantity = Decimal(quantity?.Value),
                UnitCode = (string?)quantity?.Attribute("Unit") ?? string.Empty,
                NetPrice = Decimal(price?.Value),
                BaseQuantity = NullableDecimal((string?)price?.Attribute("BaseQuantity")),
                AllowancesAndCharges = [.. (E(line, "ReductionAndSurchargeListLineItemDetails")?.Elements() ?? [])
                    .Select(a => new LineAllowanceCharge(a.Name.LocalName == "SurchargeListLineItem", Decimal(T(a, "Amount")))
                    {
                        BaseAmount = NullableDecimal(T(a, "BaseAmount")),
                        Percentage = NullableDecimal(T(a, "Percentage")),
                        Reason = T(a, "Comment"),
                        ReasonCode = T(a, "Classification"),
                    })],
                Period = PeriodOf(E(E(line, "Delivery"), "Period")) ?? PeriodText(info.GetValueOrDefault(EbInterfaceKeys.Period)),
                OrderLineReference = T(E(line, "InvoiceRecipientsOrderReference"), "OrderPositionNumber"),
                Classifications = [.. All(line, "Classification").Select(c => new ItemClassification(c.Value, (string?)c.Attribute("ClassificationSchema") ?? string.Empty))],
                Note = info.GetValueOrDefault(EbInterfaceKeys.Note),
                OriginCountry = info.GetValueOrDefault(EbInterfaceKeys.OriginCountry),
                BuyerAccountingReference = info.GetValueOrDefault(EbInterfaceKeys.BuyerAccountingReference),
                ObjectIdentifier = Keyed(info, EbInterfaceKeys.ObjectIdentifier),
                Attributes = [.. info.Where(i => !known.Contains(i.Key) && !IsKey(i.Key, EbInterfaceKeys.ObjectIdentifier))
                    .Select(i => new ItemProperty(i.Key, i.Value))],
                Vat = Vat(E(line, "TaxItem")),
            };
        }

        // Works on a null tax item. A missing or unrecognised category code falls back to the
        // standard rate. An outside-scope category has no rate; any other reads a missing percent
        // as 0.
        VatCategory Vat(XElement? taxItem)
        {
            var percent = E(taxItem, "TaxPercent");
            var code = VatCategories.TryParse((string?)percent?.Attribute("TaxCategoryCode"), out var parsed) ? parsed : VatCategoryCode.StandardRate;
            decimal? rate = code == VatCategoryCode.OutsideScope ? null : Decimal(percent?.Value);
            return new VatCategory(code, rate) { ExemptionReason = T(taxItem, "Comment") };
        }

        // Transfer, then direct debit, then card are tried in that order, and the first present
        // wins. With none of them the method is NotDefined but keeps the comment text.
        PaymentInstructions? Payment(XElement? method)
        {
            if (method is null) return null;
            string? text = T(method, "Comment");
            if (E(method, "UniversalBankTransaction") is { } transfer)
            {
                // An IBAN is preferred over a national account number; an account with neither
                // gets an empty id.
                var accounts = All(transfer, "BeneficiaryAccount")
                    .Select(a => new CreditTransfer(T(a, "IBAN") ?? T(a, "BankAccountNr") ?? string.Empty, T(a, "BankAccountOwner"), T(a, "BIC")))
                    .ToList();
                // SEPA only when there is at least one account and every account id passes the
                // writer's IBAN check; no accounts gives a plain credit transfer.
                bool sepa = accounts.Count > 0 && accounts.All(a => EbInterfaceWriter.IsIban(a.AccountId));
                return new PaymentInstructions(sepa ? PaymentMeansCode.SepaCreditTransfer : PaymentMeansCode.CreditTransfer)
                {
                    MeansText = text,
                    CreditTransfers = accounts,
                    RemittanceInformation = T(transfer, "PaymentReference"),
                };
            }
            if (E(method, "SEPADirectDebit") is { } debit)
                return new PaymentInstructions(PaymentMeansCode.SepaDirectDebit)
                {
                    MeansText = text,
                    DirectDebit = new DirectDebit(T(debit, "MandateReference") ?? string.Empty, T(debit, "CreditorID") ?? string.Empty, T(debit, "IBAN") ?? string.Empty)
                    {
                        DebitedAccountName = T(debit, "BankAccountOwner"),
                    },
                };
            if (E(method, "PaymentCard") is { } card)
                return new PaymentInstructions(PaymentMeansCode.BankCard)
                {
                    MeansText = text,
                    Card = new PaymentCard(T(card, "PrimaryAccountNumber") ?? string.Empty, T(card, "CardHolderName")),
                };
            return new PaymentInstructions(PaymentMeansCode.NotDefined) { MeansText = text };
        }
    }

    /// <summary>
    /// A null or unlisted DocumentType reads as a commercial invoice.
    /// </summary>
    private static InvoiceTypeCode TypeCode(string? documentType) => documentType switch
    {
        "CreditMemo" => InvoiceTypeCode.CreditNote,
        "SubsequentDebit" => InvoiceTypeCode.DebitNote,
        "InvoiceForAdvancePayment" => InvoiceTypeCode.Prepayment,
        "InvoiceForPartialDelivery" => InvoiceTypeCode.Partial,
        "SelfBilling" => InvoiceTypeCode.SelfBilled,
        "FinalSettlement" => InvoiceTypeCode.FinalInvoice,
        _ => InvoiceTypeCode.Commercial,
    };

    /// <summary>An identifier written under a key, with its scheme after '#' as <see cref="EbInterfaceWriter.ObjectKey"/> writes it.</summary>
    private static ObjectIdentifier? Keyed(Dictionary<string, string> info, string name)
    {
        // Returns the first matching key in the dictionary's enumeration order. The scheme is the
        // text after the '#': with name "K", key "K#S" gives scheme "S" and key "K" gives none.
        foreach (var (key, value) in info)
            if (IsKey(key, name))
                return new ObjectIdentifier(value, key.Length > name.Length ? key[(name.Length + 1)..] : null);
        return null;
    }

    /// <summary>
    /// The '#' keeps a longer key such as "Kx" from matching name "K".
    /// </summary>
    private static bool IsKey(string key, string name) =>
        key == name || key.StartsWith(name + "#", StringComparison.Ordinal);

    /// <summary>
    /// A Period element with neither date still gives a period of two nulls, not null, which stops
    /// the caller's fallback to the period text.
    /// </summary>
    private static InvoicePeriod? PeriodOf(XElement? period)
    {
        if (period is null) return null;
        XNamespace ns = period.Name.Namespace;
        return new InvoicePeriod(Date(period.Element(ns + "FromDate")?.Value), Date(period.Element(ns + "ToDate")?.Value));
    }

    /// <summary>A period as <see cref="EbInterfaceWriter.PeriodText"/> writes it, two ISO dates joined by a slash.</summary>
    private static InvoicePeriod? PeriodText(string? text)
    {
        // Text with no slash or more than one gives null. A side that is not yyyy-MM-dd leaves
        // only that end of the period null.
        if (text is null || text.Split('/') is not [var from, var to]) return null;
        return new InvoicePeriod(Date(from), Date(to));
    }

    /// <summary>
    /// Trims, then accepts only yyyy-MM-dd in the invariant culture; anything else, null included,
    /// gives null.
    /// </summary>
    private static DateOnly? Date(string? text) =>
        DateOnly.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    /// <summary>
    /// Absent or unreadable amounts read as 0, so they cannot be told apart from a written zero.
    /// </summary>
    private static decimal Decimal(string? text) => NullableDecimal(text) ?? 0m;

    /// <summary>
    /// Parses in the invariant culture with NumberStyles.Number: '.' is the decimal point, and a
    /// sign and surrounding spaces are allowed, but no exponent. "1.5" reads as 1.5; null or
    /// unreadable text gives null.
    /// </summary>
    private static decimal? NullableDecimal(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Only builds the exception; the call sites throw it inside the invoice initializer.
    /// </summary>
    private static EInvoiceFormatException Missing(string what) => new($"The ebInterface invoice has no {what}.");
}

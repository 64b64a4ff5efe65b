/*
 * Turns one Invoice into an ebInterface 6.1 XML document through a nested writer object that holds
 * the XmlWriter and the invoice and emits every element in the ebInterface namespace. Document
 * calls the section writers in the fixed schema sequence: header, references as
 * AdditionalInformation, delivery, biller, recipient, line details, document reductions, tax
 * subtotals, totals, payment method and conditions. Data the schema has no element for goes into
 * AdditionalInformation under the keys of EbInterfaceKeys, so a reader can map it back. Small
 * public helpers give the document type, the IBAN shape test, space removal, period text and the
 * key with its scheme.
 */
using System.Globalization;
using System.Xml;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Writes an <see cref="Invoice"/> as ebInterface 6.1: one invoice per
/// document, in the element order the schema fixes.
/// </summary>
internal static class EbInterfaceWriter
{
    /// <summary>The namespace of ebInterface 6.1.</summary>
    public const string Namespace = "http://www.ebinterface.at/schema/6p1/";

    /// <summary>The dummy VAT identification number a private customer carries.</summary>
    public const string NoVatId = "00000000";

    /// <summary>The <c>GeneratingSystem</c> of the documents this writer produces.</summary>
    public const string GeneratingSystem = "Garrarix.Pdf";

    /// <summary>
    /// The identifier scheme of a GTIN.
    /// </summary>
    public const string GtinScheme = "0160";

    /// <summary>
    /// Writes <paramref name="invoice"/> as one Invoice element of
    /// <paramref name="output"/>.
    /// </summary>
    public static void Write(Invoice invoice, Stream output)
    {
        // Disposing the XmlWriter at the end of the using block flushes what Document wrote into
        // the output stream.
        using (var writer = XmlWriter.Create(output, XmlText.Settings))
            new Eb(writer, invoice).Document();
    }

    /// <summary>The DocumentType attribute of ebInterface for the document kind.</summary>
    public static string DocumentType(InvoiceTypeCode code)
    {
        // The credit note test runs before the switch, so any code that IsCreditNote accepts
        // becomes CreditMemo whatever the switch would say.
        if (EInvoiceCodeLists.IsCreditNote((int)code)) return "CreditMemo";
        return code switch
        {
            InvoiceTypeCode.DebitNote => "SubsequentDebit",
            InvoiceTypeCode.Prepayment => "InvoiceForAdvancePayment",
            InvoiceTypeCode.Partial or InvoiceTypeCode.PartialConstructionInvoice
                or InvoiceTypeCode.PartialFinalConstructionInvoice
                => "InvoiceForPartialDelivery",
            InvoiceTypeCode.SelfBilled => "SelfBilling",
            InvoiceTypeCode.FinalInvoice => "FinalSettlement",
            _ => "Invoice"
        };
    }

    /// <summary>Whether <paramref name="account"/> is shaped like an IBAN.</summary>
    public static bool IsIban(string account)
    {
        // The length test runs first, so reading indexes 0 to 3 never goes out of range; then two
        // uppercase letters and two digits, then only ASCII letters or digits anywhere. No check
        // digits are computed, and a printed IBAN with spaces fails, which is why callers pass it
        // through Compact first.
        if (account.Length is < 15 or > 34 ||
            !char.IsAsciiLetterUpper(account[0]) || !char.IsAsciiLetterUpper(account[1]) ||
            !char.IsAsciiDigit(account[2]) || !char.IsAsciiDigit(account[3])) return false;
        foreach (char c in account)
            if (!char.IsAsciiLetterOrDigit(c)) return false;
        return true;
    }

    /// <summary>An account number without the spaces that group a printed IBAN.</summary>
    public static string Compact(string account) =>
        account.Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>A billing period as two ISO dates, start and end, joined by a slash.</summary>
    public static string PeriodText(InvoicePeriod period) =>
        (period.Start is { } from ? XmlText.IsoDate(from) : string.Empty) + "/" +
        (period.End is { } to ? XmlText.IsoDate(to) : string.Empty);

    /// <summary>The key an additional information element carries, name and scheme.</summary>
    public static string ObjectKey(string name, string? scheme) =>
        scheme is null ? name : name + "#" + scheme;

    /// <summary>
    /// One instance per Write call; its primary constructor captures the XmlWriter and the invoice,
    /// which every method below uses.
    /// </summary>
    private sealed class Eb(XmlWriter x, Invoice invoice)
    {
        /// <summary>
        /// The totals are read once and reused for the gross, prepaid, rounding and payable
        /// amounts.
        /// </summary>
        private readonly InvoiceTotals _totals = invoice.Totals;

        /// <summary>The buyer reference, falling back to the purchase order reference.</summary>
        private string? OrderId => invoice.BuyerReference ?? invoice.PurchaseOrderReference;

        public void Document()
        {
            // The root attributes have to be written before any child element, so these three come
            // straight after the start tag.
            x.WriteStartDocument();
            x.WriteStartElement("Invoice", Namespace);
            x.WriteAttributeString("GeneratingSystem", GeneratingSystem);
            x.WriteAttributeString("DocumentType", DocumentType(invoice.TypeCode));
            x.WriteAttributeString("InvoiceCurrency", invoice.Currency);

            Text("InvoiceNumber", invoice.Number);
            Text("InvoiceDate", XmlText.IsoDate(invoice.IssueDate));

            // Each preceding invoice becomes a RelatedDocument with its number and, only when
            // known, its date.
            foreach (var prior in invoice.PrecedingInvoices)
            {
                Start("RelatedDocument");
                Text("InvoiceNumber", prior.Number);
                if (prior.IssueDate is { } prior_date) Text("InvoiceDate", XmlText.IsoDate(prior_date));
                End();
            }

            // The order of these calls is the element sequence of the schema; moving one moves its
            // elements out of that sequence.
            HeaderInformation();
            Delivery(invoice.DeliveryDate, invoice.Period, invoice.DeliverTo);
            Biller();
            Recipient();
            Details();
            Reductions();
            Tax();

            Text("TotalGrossAmount", XmlText.Amount(_totals.TaxInclusive));
            // Prepaid and rounding amounts appear only when they are not zero, while gross and
            // payable are always written.
            if (_totals.Prepaid != 0m) Text("PrepaidAmount", XmlText.Amount(_totals.Prepaid));
            if (_totals.Rounding != 0m) Text("RoundingAmount", XmlText.Amount(_totals.Rounding));
            Text("PayableAmount", XmlText.Amount(_totals.Payable));

            PaymentMethod();
            PaymentConditions();

            // All notes share one Comment, separated by line feeds.
            if (invoice.Notes.Count > 0)
                Text("Comment", string.Join("\n", invoice.Notes.Select(n => n.Text)));

            x.WriteEndElement();
            x.WriteEndDocument();
        }

        /// <summary>
        /// The document level references that ebInterface has no own element
        /// for; they are carried as AdditionalInformation.
        /// </summary>
        private void HeaderInformation()
        {
            // Info writes nothing for a null value, so absent references leave no element.
            Info(EbInterfaceKeys.PurchaseOrderReference, invoice.PurchaseOrderReference);
            Info(EbInterfaceKeys.SalesOrderReference, invoice.SalesOrderReference);
            Info(EbInterfaceKeys.ProjectReference, invoice.ProjectReference);
            Info(EbInterfaceKeys.ContractReference, invoice.ContractReference);
            Info(EbInterfaceKeys.ReceivingAdviceReference, invoice.ReceivingAdviceReference);
            Info(EbInterfaceKeys.DespatchAdviceReference, invoice.DespatchAdviceReference);
            Info(EbInterfaceKeys.TenderOrLotReference, invoice.TenderOrLotReference);
            Info(EbInterfaceKeys.BuyerAccountingReference, invoice.BuyerAccountingReference);
            Info(EbInterfaceKeys.BusinessProcess, invoice.BusinessProcess);
            if (invoice.InvoicedObject is { } obj) Info(ObjectKey(EbInterfaceKeys.InvoicedObject, obj.Scheme), obj.Value);
            // The period goes here exactly when Delivery does not carry it: when a delivery date
            // takes Delivery's place, or when an end is missing. A date plus a full period writes
            // the Date in Delivery and the period here; a start without an end writes no Delivery
            // and puts the start and a slash here.
            if (invoice.Period is { } period && (invoice.DeliveryDate is not null || period.Start is null || period.End is null))
                Info(EbInterfaceKeys.InvoicePeriod, EbInterfaceWriter.PeriodText(period));
        }

        /// <summary>
        /// The Delivery element: the delivery date or a whole delivery period,
        /// with the party being delivered to; left out when there is neither.
        /// </summary>
        private void Delivery(DateOnly? date, InvoicePeriod? period, DeliveryParty? deliverTo)
        {
            // Without a date and without both period ends there is no Delivery element at all,
            // even when a delivery party exists.
            if (date is null && (period?.Start is null || period.End is null)) return;
            Start("Delivery");
            if (date is { } d) Text("Date", XmlText.IsoDate(d));
            else
            {
                Start("Period");
                // The null-forgiving operators hold because the return above guarantees that both
                // ends are set whenever the date is missing.
                Text("FromDate", XmlText.IsoDate(period!.Start!.Value));
                Text("ToDate", XmlText.IsoDate(period.End!.Value));
                End();
            }
            if (deliverTo?.Address is { } where)
                Address(deliverTo.Name ?? invoice.Buyer.Name, null, where, deliverTo.LocationId, null, null);
            End();
        }

        private void Biller()
        {
            var seller = invoice.Seller;
            Start("Biller");
            // A seller without a VAT ID gets the NoVatId placeholder, because this element is
            // always written.
            Text("VATIdentificationNumber", seller.VatId ?? NoVatId);
            // Identifiers with a scheme become FurtherIdentification typed by that scheme; the
            // ones without a scheme are handled after the address.
            foreach (var identifier in seller.AllIdentifiers)
                if (identifier.Scheme is { } type) Further(type, identifier.Value);
            if (seller.LegalRegistrationId is { } registration) Further(EbInterfaceKeys.LegalRegistration, registration.Value);
            Further(EbInterfaceKeys.TaxNumber, seller.TaxNumber);
            PartyBody(seller, seller.AdditionalLegalInfo);
            // Only the first schemeless identifier is written; any further ones are dropped, which
            // EbInterfaceRules reports as a warning.
            var schemeless = seller.AllIdentifiers.FirstOrDefault(i => i.Scheme is null);
            if (schemeless is not null) Text("InvoiceRecipientsBillerID", schemeless.Value);
            End();
        }

        private void Recipient()
        {
            var buyer = invoice.Buyer;
            Start("InvoiceRecipient");
            Text("VATIdentificationNumber", buyer.VatId ?? NoVatId);
            // The buyer has a single identifier: with a scheme it becomes a FurtherIdentification
            // here, without one it becomes BillersInvoiceRecipientID near the end.
            if (buyer.Identifier is { } identifier && identifier.Scheme is { } type) Further(type, identifier.Value);
            if (buyer.LegalRegistrationId is { } registration) Further(EbInterfaceKeys.LegalRegistration, registration.Value);
            Further(EbInterfaceKeys.TaxNumber, buyer.TaxNumber);
            // The buyer reference is preferred over the purchase order reference as the OrderID.
            if (OrderId is { } order)
            {
                Start("OrderReference");
                Text("OrderID", order);
                End();
            }
            if (buyer.Address is { } address)
                Address(buyer.Name, buyer.TradingName, address, null, buyer.ElectronicAddress, buyer.AdditionalLegalInfo);
            ContactOf(buyer.Contact);
            if (buyer.Identifier is { Scheme: null } schemeless) Text("BillersInvoiceRecipientID", schemeless.Value);
            End();
        }

        /// <summary>
        /// The elements a party and its address carry once they are laid out.
        /// </summary>
        private void PartyBody(Party party, string? legalInfo)
        {
            if (party.Address is { } address)
                Address(party.Name, party.TradingName, address, null, party.ElectronicAddress, legalInfo);
            ContactOf(party.Contact);
        }

        private void Address(string name, string? tradingName, PostalAddress address, PartyIdentifier? locationId,
            ElectronicAddress? electronic, string? legalInfo)
        {
            Start("Address");
            if (locationId is not null) Identifier(locationId.Scheme, locationId.Value);
            // An electronic address with scheme EM is not written as an identifier; it becomes the
            // Email element further down.
            if (electronic is not null and { Scheme: not "EM" }) Identifier(electronic.Scheme, electronic.Value);

            Text("Name", name);
            Optional("TradingName", tradingName);
            Optional("Street", address.Line1);
            // Town and ZIP are always written, as empty text when the address lacks them.
            Text("Town", address.City ?? string.Empty);
            Text("ZIP", address.PostCode ?? string.Empty);
            // The country code is written twice, as the CountryCode attribute and as the element
            // text.
            x.WriteStartElement("Country", Namespace);
            x.WriteAttributeString("CountryCode", address.CountryCode);
            x.WriteString(address.CountryCode);
            x.WriteEndElement();

            if (electronic is { Scheme: "EM" }) Text("Email", electronic.Value);

            // Address parts with no element of their own follow as AdditionalInformation, each
            // only when present.
            Info(EbInterfaceKeys.AddressLine2, address.Line2);
            Info(EbInterfaceKeys.AddressLine3, address.Line3);
            Info(EbInterfaceKeys.CountrySubdivision, address.CountrySubdivision);
            Info(EbInterfaceKeys.LegalInformation, legalInfo);
            End();
        }

        /// <summary>An AddressIdentifier, the scheme as its type.</summary>
        private void Identifier(string? scheme, string value)
        {
            x.WriteStartElement("AddressIdentifier", Namespace);
            // Scheme 0088 is written as GLN and any other scheme unchanged; without a scheme the
            // type attribute is left out.
            if (scheme is not null) x.WriteAttributeString("AddressIdentifierType", scheme is "0088" ? "GLN" : scheme);
            x.WriteString(value);
            x.WriteEndElement();
        }

        private void ContactOf(Contact? contact)
        {
            // A contact holding no name, phone or email is skipped; one with only a phone or email
            // still gets an empty Name.
            if (contact is null || (contact.Name is null && contact.Phone is null && contact.Email is null)) return;
            Start("Contact");
            Text("Name", contact.Name ?? string.Empty);
            Optional("Phone", contact.Phone);
            Optional("Email", contact.Email);
            End();
        }

        private void Further(string type, string? value)
        {
            // Null values are skipped, so a party without a tax number gets no TaxNumber
            // identification.
            if (value is null) return;
            x.WriteStartElement("FurtherIdentification", Namespace);
            x.WriteAttributeString("IdentificationType", type);
            x.WriteString(value);
            x.WriteEndElement();
        }

        // --- lines ---------------------------------------------------------

        private void Details()
        {
            Start("Details");
            Start("ItemList");
            // Positions count only the counted lines, 1, 2, 3 and so on, the same numbering
            // EbInterfaceRules uses in its messages.
            int position = 0;
            foreach (var line in invoice.Lines)
                if (line.IsCounted) Line(line, ++position);
            End();
            End();
        }

        private void Line(InvoiceLine line, int position)
        {
            Start("ListLineItem");
            // A line identifier that is not a positive whole number is replaced by the position.
            Text("PositionNumber",
                int.TryParse(line.Id, NumberStyles.None, CultureInfo.InvariantCulture, out int id) && id > 0
                    ? id.ToString(CultureInfo.InvariantCulture)
                    : position.ToString(CultureInfo.InvariantCulture));
            Text("Description", line.Name);
            // A second Description element follows only when the line has a description besides
            // its name.
            Optional("Description", line.Description);

            Article("BillersArticleNumber", line.SellerItemId);
            Article("InvoiceRecipientsArticleNumber", line.BuyerItemId);
            // A standard item identifier is written only when its scheme is the GTIN scheme; other
            // schemes are dropped.
            if (line.StandardItemId is { Scheme: EbInterfaceWriter.GtinScheme } gtin)
                Article("GTIN", gtin.Value);

            x.WriteStartElement("Quantity", Namespace);
            x.WriteAttributeString("Unit", line.UnitCode);
            x.WriteString(XmlText.Number(line.Quantity));
            x.WriteEndElement();

            x.WriteStartElement("UnitPrice", Namespace);
            if (line.BaseQuantity is { } baseQuantity) x.WriteAttributeString("BaseQuantity", XmlText.Number(baseQuantity));
            x.WriteString(XmlText.Number(line.NetPrice));
            x.WriteEndElement();

            if (line.AllowancesAndCharges.Count > 0)
            {
                // The fallback base for line allowances is quantity times net price, divided by a
                // positive base quantity and then rounded: 10 at 2.50 with base quantity 5 gives
                // 25 / 5 = 5.00, and a missing or zero base quantity divides by 1. An item's own
                // BaseAmount takes precedence over this.
                var gross = line.Quantity * line.NetPrice;
                decimal baseAmount = InvoiceCalculator.Round(
                    gross / (line.BaseQuantity is { } b && b > 0m ? b : 1m));
                Start("ReductionAndSurchargeListLineItemDetails");
                foreach (var item in line.AllowancesAndCharges)
                {
                    Start(item.IsCharge ? "SurchargeListLineItem" : "ReductionListLineItem");
                    ReductionBody(item.BaseAmount ?? baseAmount, item.Percentage, item.Amount, item.Reason, item.ReasonCode);
                    End();
                }
                End();
            }

            // A line period with both ends goes into the line's Delivery; a period missing an end
            // is written as AdditionalInformation further down.
            if (line.Period is { Start: { } from, End: { } to })
            {
                Start("Delivery");
                Start("Period");
                Text("FromDate", XmlText.IsoDate(from));
                Text("ToDate", XmlText.IsoDate(to));
                End();
                End();
            }
            if (line.OrderLineReference is { } reference)
            {
                Start("InvoiceRecipientsOrderReference");
                // The OrderID comes from the document level, empty when neither a buyer reference
                // nor a purchase order reference exists.
                Text("OrderID", OrderId ?? string.Empty);
                Text("OrderPositionNumber", reference);
                End();
            }
            foreach (var classification in line.Classifications)
            {
                x.WriteStartElement("Classification", Namespace);
                x.WriteAttributeString("ClassificationSchema", classification.ListId);
                x.WriteString(classification.Code);
                x.WriteEndElement();
            }
            Info(EbInterfaceKeys.Note, line.Note);
            Info(EbInterfaceKeys.OriginCountry, line.OriginCountry);
            Info(EbInterfaceKeys.BuyerAccountingReference, line.BuyerAccountingReference);
            if (line.ObjectIdentifier is { } obj) Info(ObjectKey(EbInterfaceKeys.ObjectIdentifier, obj.Scheme), obj.Value);
            if (line.Period is { } period && (period.Start is null || period.End is null))
                Info(EbInterfaceKeys.Period, EbInterfaceWriter.PeriodText(period));

            // Free line attributes use their own names as keys, so a name equal to one of the
            // fixed keys cannot be told apart from it.
            foreach (var attribute in line.Attributes) Info(attribute.Name, attribute.Value);

            // Line tax items carry no tax amount; the comment is the exemption reason, falling
            // back to the exemption reason code.
            TaxItem(line.NetAmount, line.Vat, null, line.Vat.ExemptionReason ?? line.Vat.ExemptionReasonCode);
            Text("LineItemAmount", XmlText.Amount(line.NetAmount));
            End();
        }

        private void Article(string type, string? value)
        {
            if (value is null) return;
            x.WriteStartElement("ArticleNumber", Namespace);
            x.WriteAttributeString("ArticleNumberType", type);
            x.WriteString(value);
            x.WriteEndElement();
        }

        /// <summary>
        /// The elements a line, a document reduction and a document surcharge
        /// all carry; an ebInterface Reduction is both a discount and a charge.
        /// </summary>
        private void ReductionBody(decimal baseAmount, decimal? percentage, decimal amount, string? reason, string? reasonCode)
        {
            Text("BaseAmount", XmlText.Amount(baseAmount));
            if (percentage is { } p) Text("Percentage", XmlText.Number(p));
            Text("Amount", XmlText.Amount(amount));
            Optional("Comment", reason);
            Optional("Classification", reasonCode);
        }

        private void Reductions()
        {
            if (invoice.AllowancesAndCharges.Count == 0) return;
            Start("ReductionAndSurchargeDetails");
            foreach (var item in invoice.AllowancesAndCharges)
            {
                Start(item.IsCharge ? "Surcharge" : "Reduction");
                // A document allowance without a base amount uses its own amount as the base.
                ReductionBody(item.BaseAmount ?? item.Amount, item.Percentage, item.Amount, item.Reason, item.ReasonCode);
                TaxItem(item.Amount, item.Vat, null, null);
                End();
            }
            End();
        }

        // --- taxes ---------------------------------------------------------

        private void Tax()
        {
            Start("Tax");
            foreach (var vat in invoice.VatBreakdown)
            {
                // A VatCategory is built from each breakdown row, and only these tax items carry a
                // TaxAmount.
                var category = new VatCategory(vat.Category, vat.Rate);
                TaxItem(vat.TaxableAmount, category, vat.TaxAmount, vat.ExemptionReason ?? vat.ExemptionReasonCode);
            }
            End();
        }

        /// <summary>
        /// One TaxItem, on a line, a document reduction or a tax subtotal.
        /// </summary>
        private void TaxItem(decimal taxable, VatCategory vat, decimal? taxAmount, string? comment)
        {
            Start("TaxItem");
            Text("TaxableAmount", XmlText.Amount(taxable));
            x.WriteStartElement("TaxPercent", Namespace);
            x.WriteAttributeString("TaxCategoryCode", vat.Letter);
            // A missing rate is written as 0.
            x.WriteString(XmlText.Number(vat.Rate.GetValueOrDefault()));
            x.WriteEndElement();
            if (taxAmount is { } amount) Text("TaxAmount", XmlText.Amount(amount));
            Optional("Comment", comment);
            End();
        }

        private void PaymentMethod()
        {
            if (invoice.Payment is not { } payment) return;
            Start("PaymentMethod");
            Optional("Comment", payment.MeansText);

            // MethodOf returns one of four element names, and each case below matches one of them
            // exactly.
            switch (EbInterfaceKeys.MethodOf(payment.MeansCode))
            {
                case "UniversalBankTransaction":
                    Start("UniversalBankTransaction");
                    // Every credit transfer becomes its own BeneficiaryAccount; the single
                    // PaymentReference follows after all of them.
                    foreach (var transfer in payment.CreditTransfers)
                    {
                        Start("BeneficiaryAccount");
                        Optional("BIC", transfer.ServiceProviderId);
                        // An account given as printed, with the spaces of an
                        // IBAN's usual grouping, is the same account; only an
                        // account that is not an IBAN is written as one.
                        string account = EbInterfaceWriter.Compact(transfer.AccountId);
                        // When the compacted account is IBAN-shaped it is written without spaces;
                        // otherwise the original text, spaces included, goes into BankAccountNr.
                        if (EbInterfaceWriter.IsIban(account)) Text("IBAN", account);
                        else Text("BankAccountNr", transfer.AccountId);
                        Optional("BankAccountOwner", transfer.AccountName);
                        End();
                    }
                    Optional("PaymentReference", payment.RemittanceInformation);
                    End();
                    break;
                case "SEPADirectDebit":
                    var debit = payment.DirectDebit;
                    Start("SEPADirectDebit");
                    // The debited account is compacted but written as IBAN without the shape test
                    // used for transfers.
                    if (debit?.DebitedAccountId is { } debitedAccount) Text("IBAN", EbInterfaceWriter.Compact(debitedAccount));
                    Optional("BankAccountOwner", debit?.DebitedAccountName);
                    Optional("CreditorID", debit?.CreditorId);
                    Optional("MandateReference", debit?.MandateReference);
                    End();
                    break;
                case "PaymentCard":
                    Start("PaymentCard");
                    // PrimaryAccountNumber is always written, as empty text when no card is given.
                    Text("PrimaryAccountNumber", payment.Card?.AccountNumber ?? string.Empty);
                    Optional("CardHolderName", payment.Card?.HolderName);
                    End();
                    break;
                default:
                    // Other means of payment get an empty OtherPayment; only the Comment above
                    // describes them.
                    Start("OtherPayment");
                    End();
                    break;
            }
            End();
        }

        /// <summary>The due date and the terms, where there is one of either.</summary>
        private void PaymentConditions()
        {
            // Without a due date or payment terms the PaymentConditions element is left out
            // entirely.
            if (invoice.DueDate is null && invoice.PaymentTerms is null) return;
            Start("PaymentConditions");
            if (invoice.DueDate is { } date) Text("DueDate", XmlText.IsoDate(date));
            Optional("Comment", invoice.PaymentTerms);
            End();
        }

        // --- basics ----------------------------------------------------------

        /// <summary>An AdditionalInformation element, a key and free text.</summary>
        private void Info(string key, string? value)
        {
            if (value is null) return;
            x.WriteStartElement("AdditionalInformation", Namespace);
            x.WriteAttributeString("Key", key);
            x.WriteString(value);
            x.WriteEndElement();
        }

        private void Start(string name) => x.WriteStartElement(name, Namespace);
        private void End() => x.WriteEndElement();

        /// <summary>
        /// Unlike Optional and Info, Text always writes the element, even for an empty string.
        /// </summary>
        private void Text(string name, string value) => x.WriteElementString(name, Namespace, value);

        private void Optional(string name, string? value)
        {
            if (value is not null) Text(name, value);
        }
    }
}

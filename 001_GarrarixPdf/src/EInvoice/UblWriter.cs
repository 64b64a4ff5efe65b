/*
 * Serialises an invoice model into a UBL 2.1 Invoice or CreditNote XML stream. Write wraps the
 * caller's stream in an XmlWriter and hands it to a new Ubl instance. The constructor fixes the
 * profile, edition, currency, amount decimals and credit-note flag, and Document then emits every
 * element in one forward pass. Small helpers keep prefixes consistent: Start and End for cac
 * aggregates, and Text, Optional, Amount and Identifier for cbc leaves. Every Start must be
 * matched by an End. In the extended profile the net amounts of amountless group lines are
 * computed into a dictionary before any line is written, because Line reads from it.
 */
using System.Globalization;
using System.Xml;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Writes a UBL 2.1 <c>Invoice</c> or, for a credit note, a
/// <c>CreditNote</c> document.
/// </summary>
internal static partial class UblWriter
{
    /// <summary>
    /// Document picks the root namespace, either this one or CreditNoteNs, from the credit-note
    /// flag. Cac and Cbc are bound to the prefixes cac and cbc on the root element.
    /// </summary>
    public const string InvoiceNs =
        "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public const string CreditNoteNs =
        "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    public const string Cac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public const string Cbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>Business-rule identifier of the checks only the extended profile makes
    /// on the UBL serialisation rather than the invoice model.</summary>
    internal const string ExtendedRule = "GARRARIX-UBL-EXTENDED";

    /// <summary>
    /// Serialises an invoice to UBL 2.1. <paramref name="guidelineId"/> replaces the profile's
    /// <c>CustomizationID</c>, and <paramref name="businessProcess"/> stands in for the
    /// <c>ProfileID</c> when the invoice states none; both stay null for the defaults.
    /// </summary>
    public static void Write(Invoice invoice, Garrarix.Pdf.Document.EInvoiceProfile profile,
        Stream output, string? guidelineId = null, string? businessProcess = null)
    {
        // The writer is disposed when Write returns, after Document has ended the document, so its
        // buffered output is flushed to the stream at that point.
        using var xml = XmlWriter.Create(output, XmlText.Settings);
        // A Ubl instance holds all the state for a single invoice and is used for exactly one
        // Document call.
        new Ubl(xml, profile, invoice, guidelineId, businessProcess).Document();
    }

    private sealed partial class Ubl
    {
        private readonly XmlWriter xml;
        private readonly Garrarix.Pdf.Document.EInvoiceProfile profile;
        private readonly Invoice invoice;
        private readonly string? guidelineId;
        private readonly string? businessProcess;
        /// <summary>
        /// This is written where UBL needs an element but the model has no value: the order
        /// reference ID when only a sales order is known, and a card's network.
        /// </summary>
        private const string NotApplicable = "NA";
        /// <summary>Whether the extended profile applies.</summary>
        private readonly bool _extended;
        /// <summary>
        /// This flag picks the root element and namespace, the names of the type code, line and
        /// quantity elements, and where the due date, tax point date, tender reference and tax
        /// exchange rate go.
        /// </summary>
        private readonly bool _credit;
        private readonly string _currency;
        /// <summary>
        /// This flag gates the elements written only for the 2026 edition: issue time, extra
        /// despatch, receiving, order and buyer references, structured payment terms, third-party
        /// charges, the exchange rate, line delivery and the preceding invoice's type code.
        /// </summary>
        private readonly bool _edition2026;
        /// <summary>
        /// This is the precision for Amount, for line net amounts and for rounding the derived
        /// group sums. Price elements do not use it.
        /// </summary>
        private readonly int _decimals;
        /// <summary>
        /// Net amount per line identifier for an amountless line: the rounded sum of the
        /// priced lines under it.
        /// </summary>
        private Dictionary<string, decimal>? _derivedNetAmounts;

        /// <summary>
        /// The constructor only copies its arguments and derives the flags. Nothing is written
        /// until Document is called.
        /// </summary>
        public Ubl(XmlWriter xml, Garrarix.Pdf.Document.EInvoiceProfile profile, Invoice invoice,
            string? guidelineId, string? businessProcess)
        {
            this.xml = xml;
            this.profile = profile;
            this.invoice = invoice;
            this.guidelineId = guidelineId;
            this.businessProcess = businessProcess;
            // The type code is cast to its numeric value because the credit-note check and the
            // written type code both work on the number.
            _credit = EInvoiceCodeLists.IsCreditNote((int)invoice.TypeCode);
            _currency = invoice.Currency;
            _edition2026 = invoice.Edition == En16931Edition.V2026;
            _decimals = invoice.AmountDecimals;
            _extended = profile == Garrarix.Pdf.Document.EInvoiceProfile.Extended;
        }

        /// <summary>
        /// Writes the document. UBL declares a fixed order, so the sequence below is
        /// that order element by element.
        /// </summary>
        public void Document()
        {
            // The root name and its namespace must agree, so both come from the same _credit flag.
            var root = _credit ? "CreditNote" : "Invoice";
            xml.WriteStartDocument();
            xml.WriteStartElement(root, _credit ? CreditNoteNs : InvoiceNs);
            // Declaring both prefixes on the root lets every nested cac and cbc element reuse them
            // instead of redeclaring the namespace.
            xml.WriteAttributeString("xmlns", "cac", null, Cac);
            xml.WriteAttributeString("xmlns", "cbc", null, Cbc);

            // A caller-supplied guideline replaces the profile's identifier outright. Otherwise
            // the identifier depends on both the profile and the invoice edition.
            Text("CustomizationID", guidelineId ?? EInvoiceProfiles.GuidelineId(profile, invoice.Edition));
            // ProfileID is chosen in this order: the invoice's own process, then the caller's,
            // then the Peppol billing process for Peppol and XRechnung. Any other profile with
            // neither value gets null, and Optional leaves the element out.
            Optional("ProfileID", invoice.BusinessProcess ?? businessProcess
                ?? (profile is Garrarix.Pdf.Document.EInvoiceProfile.Peppol or
                    Garrarix.Pdf.Document.EInvoiceProfile.XRechnung
                    ? "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0" : null));
            Text("ID", invoice.Number);
            Text("IssueDate", XmlText.IsoDate(invoice.IssueDate));
            // The time uses a 24-hour invariant format, so a quarter past two in the afternoon is
            // written as 14:15:00.
            if (_edition2026 && invoice.IssueTime is { } issueTime)
                Text("IssueTime", issueTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            // A credit note carries its due date in the payment means instead.
            if (!_credit && invoice.DueDate is { } dueDate)
                Text("DueDate", XmlText.IsoDate(dueDate));
            // A credit note writes its tax point date before the type code.
            if (_credit && invoice.TaxPointDate is { } creditTaxPointDate)
                Text("TaxPointDate", XmlText.IsoDate(creditTaxPointDate));
            // The numeric type code is written with the invariant culture, so it never picks up
            // culture-specific formatting.
            Text(_credit ? "CreditNoteTypeCode" : "InvoiceTypeCode",
                ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture));
            // A note with subject code ABC and text Hello is written as #ABC#Hello. A note without
            // a subject code is written as its text alone.
            foreach (var note in invoice.Notes)
                Text("Note", note.SubjectCode is null ? note.Text
                    : "#" + note.SubjectCode + "#" + note.Text);
            // An invoice writes its tax point date after the notes.
            if (!_credit && invoice.TaxPointDate is { } taxPointDate)
                Text("TaxPointDate", XmlText.IsoDate(taxPointDate));
            Text("DocumentCurrencyCode", _currency);
            // Optional leaves out null and empty values, so none of these three elements is ever
            // written empty.
            Optional("TaxCurrencyCode", invoice.TaxCurrency);
            Optional("AccountingCost", invoice.BuyerAccountingReference);
            Optional("BuyerReference", invoice.BuyerReference);
            Period(invoice.Period, invoice.TaxPointDateCode);

            // The order reference is written when either reference exists. Its ID is required, so
            // NA stands in when only the sales order reference is known.
            if (invoice.PurchaseOrderReference is not null || invoice.SalesOrderReference is not null)
            {
                Start("OrderReference");
                // NA is used only when the purchase order reference is null, not when it is empty.
                Text("ID", invoice.PurchaseOrderReference ?? NotApplicable);
                Optional("SalesOrderID", invoice.SalesOrderReference);
                End();
            }

            // Each preceding invoice gets its own BillingReference wrapper holding one
            // InvoiceDocumentReference.
            foreach (var preceding in invoice.PrecedingInvoices)
            {
                Start("BillingReference");
                Start("InvoiceDocumentReference");
                Text("ID", preceding.Number);
                if (preceding.IssueDate is { } issueDate) Text("IssueDate", XmlText.IsoDate(issueDate));
                if (_edition2026 && preceding.TypeCode is { } typeCode)
                    Text("DocumentTypeCode", ((int)typeCode).ToString(CultureInfo.InvariantCulture));
                End();
                End();
            }
            // The primary reference is written first. In the 2026 edition the extra references
            // follow under the same element name, and Reference skips a null primary.
            Reference("DespatchDocumentReference", invoice.DespatchAdviceReference);
            if (_edition2026)
                foreach (var extra in invoice.AdditionalDespatchAdviceReferences)
                    Reference("DespatchDocumentReference", extra);
            // Receiving advice follows the same pattern: the primary reference, then the 2026
            // extras.
            Reference("ReceiptDocumentReference", invoice.ReceivingAdviceReference);
            if (_edition2026)
                foreach (var extra in invoice.AdditionalReceivingAdviceReferences)
                    Reference("ReceiptDocumentReference", extra);
            // A credit note writes the tender reference after the supporting documents.
            if (!_credit)
                Reference("OriginatorDocumentReference", invoice.TenderOrLotReference);
            // The contract reference is placed after the originator reference of an invoice but
            // before all additional document references.
            Reference("ContractDocumentReference", invoice.ContractReference);

            // A credit note carries the project reference as an additional document reference with
            // type code 50. An invoice writes a ProjectReference aggregate further down instead.
            if (_credit && invoice.ProjectReference is not null)
            {
                Start("AdditionalDocumentReference");
                Text("ID", invoice.ProjectReference);
                Text("DocumentTypeCode", "50");
                End();
            }

            // The invoiced object's value and scheme are reused as a PartyIdentifier, so the
            // scheme becomes the schemeID attribute, with document type code 130.
            if (invoice.InvoicedObject is { } invoicedObject)
            {
                Start("AdditionalDocumentReference");
                Identifier("ID", new PartyIdentifier(invoicedObject.Value, invoicedObject.Scheme));
                Text("DocumentTypeCode", "130");
                End();
            }
            if (_edition2026)
            {
                // Each extra purchase order reference becomes its own additional document
                // reference with type code 220.
                foreach (var purchaseOrder in invoice.AdditionalPurchaseOrderReferences)
                {
                    Start("AdditionalDocumentReference");
                    Text("ID", purchaseOrder);
                    Text("DocumentTypeCode", "220");
                    End();
                }
                // Extra buyer references are marked with a DocumentType text of BT-10 rather than
                // a type code.
                foreach (var reference in invoice.AdditionalBuyerReferences)
                {
                    Start("AdditionalDocumentReference");
                    Text("ID", reference);
                    Text("DocumentType", "BT-10");
                    End();
                }
            }

            // Supporting documents come after all the coded additional references, and each one is
            // written as another AdditionalDocumentReference.
            foreach (var document in invoice.SupportingDocuments) SupportingDocument(document);

            // This is where the two document types differ: a credit note writes its tender
            // reference here, while an invoice writes its project reference.
            if (_credit)
                Reference("OriginatorDocumentReference", invoice.TenderOrLotReference);
            else if (invoice.ProjectReference is { } projectReference)
            {
                Start("ProjectReference");
                Text("ID", projectReference);
                End();
            }

            // Both parties share PartyElement. The seller flag adds the creditor identifier, the
            // tax number and the legal form.
            Start("AccountingSupplierParty");
            PartyElement(invoice.Seller, seller: true);
            End();

            Start("AccountingCustomerParty");
            PartyElement(invoice.Buyer, seller: false);
            End();

            // The party the payment must be made to, when not the seller.
            if (invoice.Payee is { } payee)
            {
                // The payee's name is always written. Its identifier and legal registration are
                // each written only when present.
                Start("PayeeParty");
                if (payee.Identifier is { } payeeId)
                {
                    Start("PartyIdentification");
                    Identifier("ID", payeeId);
                    End();
                }
                Start("PartyName");
                Text("Name", payee.Name);
                End();
                if (payee.LegalRegistrationId is { } payeeLegal)
                {
                    Start("PartyLegalEntity");
                    Identifier("CompanyID", payeeLegal);
                    End();
                }
                End();
            }

            // The seller's tax representative: its name, address and VAT identification.
            if (invoice.SellerTaxRepresentative is { } tax)
            {
                // Only the representative's VAT number is written as a tax scheme, and TaxScheme
                // leaves it out when it is null.
                Start("TaxRepresentativeParty");
                Start("PartyName");
                Text("Name", tax.Name);
                End();
                if (tax.Address is { } taxAddress) Address("PostalAddress", taxAddress);
                TaxScheme(tax.VatId, scheme: "VAT");
                End();
            }

            // Delivery writes nothing when there is no date and the delivery party has no
            // location, address or name.
            Delivery(invoice.DeliverTo, invoice.DeliveryDate);

            if (invoice.Payment is { } payment) PaymentMeans(payment);

            // Free-text terms come before the 2026 structured groups, because UBL repeats
            // PaymentTerms in sequence.
            if (invoice.PaymentTerms is { } terms)
            {
                Start("PaymentTerms");
                Text("Note", terms);
                End();
            }
            if (_edition2026)
            {
                // Edition2026PaymentTerms writes its groups before the third-party charges, so all
                // the PaymentTerms elements stay together.
                Edition2026PaymentTerms();
                // Each third-party charge is a separate PaymentTerms group with the fixed ID
                // BT-179, an optional note and its amount.
                foreach (var charge in invoice.ThirdPartyCharges)
                {
                    Start("PaymentTerms");
                    Text("ID", "BT-179");
                    Optional("Note", charge.Description);
                    Amount("Amount", charge.Amount);
                    End();
                }
            }

            // A credit note puts the exchange rate before the document-level allowances and
            // charges, and an invoice puts it after them. TaxExchangeRate itself returns early
            // unless the 2026 edition and both values are present.
            if (_credit) TaxExchangeRate();

            foreach (var item in invoice.AllowancesAndCharges) AllowanceCharge(item);

            if (!_credit) TaxExchangeRate();

            // A VAT breakdown stated on the invoice takes precedence. Otherwise InvoiceCalculator
            // derives one, and the extended flag is passed to it.
            var totals = invoice.Totals;
            Start("TaxTotal");
            Amount("TaxAmount", totals.VatTotal);
            foreach (var band in invoice.StatedVatBreakdown
                         ?? InvoiceCalculator.Breakdown(invoice, _extended))
            {
                Start("TaxSubtotal");
                Amount("TaxableAmount", band.TaxableAmount);
                Amount("TaxAmount", band.TaxAmount);
                Category("TaxCategory", band.Category, band.Rate, band.ExemptionReasonCode,
                    band.ExemptionReason);
                End();
            }
            End();

            // A second total in the tax currency, when one was declared.
            if (invoice is { TaxCurrency: { } taxCurrency, VatTotalInTaxCurrency: { } taxTotal })
            {
                // This amount is written by hand because its currencyID must be the tax currency,
                // not the document currency. The 2026 edition uses that currency's minor unit as
                // the number of decimals, and otherwise two decimals are used.
                Start("TaxTotal");
                xml.WriteStartElement("cbc", "TaxAmount", Cbc);
                xml.WriteAttributeString("currencyID", taxCurrency);
                xml.WriteString(XmlText.Amount(taxTotal,
                    _edition2026 ? EInvoiceCodeLists.MinorUnit(taxCurrency) : 2));
                xml.WriteEndElement();
                End();
            }

            // The allowance total is written only if at least one allowance exists, and the charge
            // total only if at least one charge does. Zero prepaid and rounding amounts are left
            // out. For example, one charge and no allowances writes ChargeTotalAmount but no
            // AllowanceTotalAmount.
            Start("LegalMonetaryTotal");
            Amount("LineExtensionAmount", totals.LineNetTotal);
            Amount("TaxExclusiveAmount", totals.TaxExclusive);
            Amount("TaxInclusiveAmount", totals.TaxInclusive);
            if (invoice.AllowancesAndCharges.Any(a => !a.IsCharge))
                Amount("AllowanceTotalAmount", totals.AllowanceTotal);
            if (invoice.AllowancesAndCharges.Any(a => a.IsCharge))
                Amount("ChargeTotalAmount", totals.ChargeTotal);
            if (totals.Prepaid != 0) Amount("PrepaidAmount", totals.Prepaid);
            if (totals.Rounding != 0) Amount("PayableRoundingAmount", totals.Rounding);
            Amount("PayableAmount", totals.Payable);
            End();

            // This must run before the line loop, because Line reads _derivedNetAmounts for
            // amountless lines. Outside the extended profile no line is amountless, so the field
            // stays null.
            if (_extended)
                _derivedNetAmounts = DerivedNetAmounts();
            // The 1-based position is passed as the fallback ID for lines that have none.
            // DerivedNetAmounts uses the same fallback, so the keys match.
            for (var i = 0; i < invoice.Lines.Count; i++) Line(invoice.Lines[i], i + 1);

            // This closes the root element opened in step 81, after all the lines.
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }

        /// <summary>
        /// Writes one cac:Party in UBL order: endpoint, identifications, name, address, tax
        /// schemes, legal entity and contact.
        /// </summary>
        private void PartyElement(Party party, bool seller)
        {
            Start("Party");

            if (party.ElectronicAddress is { } endpoint)
            {
                xml.WriteStartElement("cbc", "EndpointID", Cbc);
                xml.WriteAttributeString("schemeID", endpoint.Scheme);
                xml.WriteString(endpoint.Value);
                xml.WriteEndElement();
            }
            // WrittenIdentifiers takes the role, so the party itself decides which identifiers
            // appear for a seller and which for a buyer.
            foreach (var id in party.WrittenIdentifiers(seller))
            {
                Start("PartyIdentification");
                Identifier("ID", id);
                End();
            }
            // The creditor identifier identifies the seller for direct debit.
            if (seller && invoice.Payment?.DirectDebit?.CreditorId is { } creditorIdValue)
            {
                // The SEPA creditor identifier is added after the party's own identifiers, and
                // only for the seller.
                Start("PartyIdentification");
                Identifier("ID", new PartyIdentifier(creditorIdValue, "SEPA"));
                End();
            }
            // PartyName carries only the trading name. The legal name always goes to
            // RegistrationName below.
            if (party.TradingName is not null)
            {
                Start("PartyName");
                Text("Name", party.TradingName);
                End();
            }
            if (party.Address is { } address) Address("PostalAddress", address);

            // The VAT number is written with scheme VAT; the seller's tax number with
            // scheme TAX for Peppol and FC otherwise.
            TaxScheme(party.VatId, scheme: "VAT");
            // Only the seller gets a second tax scheme. TaxScheme skips it when the tax number is
            // null.
            if (seller)
                TaxScheme(party.TaxNumber,
                    scheme: profile == Garrarix.Pdf.Document.EInvoiceProfile.Peppol ? "TAX" : "FC");

            // PartyLegalEntity is always written because RegistrationName is written
            // unconditionally. The registration ID and legal form are optional.
            Start("PartyLegalEntity");
            Text("RegistrationName", party.Name);
            if (party.LegalRegistrationId is { } registrationId)
                Identifier("CompanyID", registrationId);
            // A legal-entity property, so only the seller carries it.
            if (seller) Optional("CompanyLegalForm", party.AdditionalLegalInfo);
            End();

            // Each contact field is optional on its own, but the Contact element is written
            // whenever a contact object exists.
            if (party.Contact is { } contact)
            {
                Start("Contact");
                Optional("Name", contact.Name);
                Optional("Telephone", contact.Phone);
                Optional("ElectronicMail", contact.Email);
                End();
            }

            End();
        }

        /// <summary>
        /// The child order follows the UBL sequence. The third address line moves into an
        /// AddressLine/Line pair after the subdivision, and the country code is always written
        /// last.
        /// </summary>
        private void Address(string name, PostalAddress address)
        {
            Start(name);
            Optional("StreetName", address.Line1);
            Optional("AdditionalStreetName", address.Line2);
            Optional("CityName", address.City);
            Optional("PostalZone", address.PostCode);
            Optional("CountrySubentity", address.CountrySubdivision);
            if (address.Line3 is { } line3)
            {
                Start("AddressLine");
                Text("Line", line3);
                End();
            }
            Start("Country");
            Text("IdentificationCode", address.CountryCode);
            End();
            End();
        }

        /// <summary>Writes <c>cac:Delivery</c>: the delivery date, location and party.</summary>
        private void Delivery(DeliveryParty? deliverTo, DateOnly? date)
        {
            // When deliverTo is null, every member test here is null, so only a date can get past
            // this return.
            if (date is null && deliverTo?.LocationId is null
                && deliverTo?.Address is null && deliverTo?.Name is null)
                return;
            Start("Delivery");
            if (date is { } deliveryDate) Text("ActualDeliveryDate", XmlText.IsoDate(deliveryDate));
            // Inside this block deliverTo cannot be null, so its members are read without the
            // null-conditional operator.
            if (deliverTo?.LocationId is not null || deliverTo?.Address is not null)
            {
                Start("DeliveryLocation");
                if (deliverTo.LocationId is { } locationId) Identifier("ID", locationId);
                if (deliverTo.Address is { } address) Address("Address", address);
                End();
            }
            if (deliverTo?.Name is { } deliverToName)
            {
                Start("DeliveryParty");
                Start("PartyName");
                Text("Name", deliverToName);
                End();
                End();
            }
            End();
        }

        /// <summary>
        /// 2026-only <c>PaymentTerms</c> groups (BT-20, BT-22/23, BT-24/25), in CAC
        /// sequence order after any prose terms and before any <c>TaxExchangeRate</c>.
        /// </summary>
        private void Edition2026PaymentTerms()
        {
            // Each extra payment term text becomes its own PaymentTerms group with only a Note.
            foreach (var notePart in invoice.AdditionalPaymentTerms)
            {
                Start("PaymentTerms");
                Text("Note", notePart);
                End();
            }
            // A cash discount may state a percent, an amount or both, but its settlement end date
            // is always written.
            foreach (var discount in invoice.CashDiscounts)
            {
                Start("PaymentTerms");
                if (discount.Percent is { } discountPercent)
                    Text("SettlementDiscountPercent", XmlText.Number(discountPercent));
                if (discount.Amount is { } discountAmount)
                    Amount("SettlementDiscountAmount", discountAmount);
                Start("SettlementPeriod");
                Text("EndDate", XmlText.IsoDate(discount.EndDate));
                End();
                End();
            }
            // Late interest follows the same shape: an optional yearly percent and amount, and a
            // required penalty start date.
            foreach (var interest in invoice.LateInterests)
            {
                Start("PaymentTerms");
                if (interest.YearlyPercent is { } interestPercent)
                    Text("PenaltySurchargePercent", XmlText.Number(interestPercent));
                if (interest.Amount is { } interestAmount)
                    Amount("PenaltyAmount", interestAmount);
                Start("PenaltyPeriod");
                Text("StartDate", XmlText.IsoDate(interest.StartDate));
                End();
                End();
            }
        }

        /// <summary>
        /// Writes <c>cac:TaxExchangeRate</c>, the source (document) to target (tax)
        /// currency conversion (BT-7).
        /// </summary>
        private void TaxExchangeRate()
        {
            // Both the rate and the tax currency are required. Either one missing, or an edition
            // before 2026, writes nothing.
            if (!_edition2026 || invoice is not
                    { TaxCurrencyExchangeRate: { } rate, TaxCurrency: { } taxCurrency })
                return;
            Start("TaxExchangeRate");
            Text("SourceCurrencyCode", _currency);
            Text("TargetCurrencyCode", taxCurrency);
            // The rate goes through XmlText.Number rather than Amount, so it is not rounded to the
            // amount decimals.
            Text("CalculationRate", XmlText.Number(rate));
            End();
        }

        /// <summary>
        /// Writes a cac element with a single cbc:ID child. Null IDs are skipped, but an empty ID
        /// is still written.
        /// </summary>
        private void Reference(string name, string? id)
        {
            if (id is null) return; // each reference is optional in the profile
            Start(name);
            Text("ID", id);
            End();
        }

        /// <summary>
        /// The reference ID is always written. The Attachment wrapper appears only when there is an
        /// embedded file, an external URI or both.
        /// </summary>
        private void SupportingDocument(SupportingDocument document)
        {
            Start("AdditionalDocumentReference");
            Text("ID", document.Reference);
            Optional("DocumentDescription", document.Description);
            // An embedded file, an external link, or both.
            if (document.Attachment is not null || document.ExternalLocation is not null)
            {
                Start("Attachment");
                if (document.Attachment is { } attachment)
                {
                    xml.WriteStartElement("cbc", "EmbeddedDocumentBinaryObject", Cbc);
                    xml.WriteAttributeString("mimeCode", attachment.MimeCode);
                    xml.WriteAttributeString("filename", attachment.FileName);
                    // The attachment bytes are embedded inline as a Base64 string, with the MIME
                    // code and file name as attributes.
                    xml.WriteString(Convert.ToBase64String(attachment.Content.Span));
                    xml.WriteEndElement();
                }
                if (document.ExternalLocation is { } location)
                {
                    Start("ExternalReference");
                    Text("URI", location);
                    End();
                }
                End();
            }
            End();
        }

        /// <summary>
        /// A <c>cac:PartyTaxScheme</c>. Its <c>CompanyID</c> is the VAT number for
        /// scheme VAT and the tax number for scheme TAX or FC.
        /// </summary>
        private void TaxScheme(string? companyId, string scheme)
        {
            // A null company ID means no PartyTaxScheme at all, so callers can pass optional
            // values without checking them first.
            if (companyId is null) return;
            Start("PartyTaxScheme");
            Text("CompanyID", companyId);
            Start("TaxScheme");
            Text("ID", scheme);
            End();
            End();
        }

        /// <summary>
        /// <c>cac:PaymentMeans</c>, one per credit-transfer account, or one for the
        /// card, the direct debit, or neither.
        /// </summary>
        private void PaymentMeans(PaymentInstructions payment)
        {
            // Several accounts, several means: the same means code repeated.
            var accounts = (payment.CreditTransfers.Count > 0
                ? payment.CreditTransfers.Cast<CreditTransfer?>().ToList()
                : [null]);
            // With no credit transfers the list holds a single null entry, so exactly one
            // PaymentMeans is still written. With two accounts, two PaymentMeans are written, and
            // each repeats the means code, remittance information, card and mandate.
            foreach (var account in accounts)
            {
                Start("PaymentMeans");
                xml.WriteStartElement("cbc", "PaymentMeansCode", Cbc);
                // The free-text name of the means is an attribute on the code element, not an
                // element of its own.
                if (payment.MeansText is not null) xml.WriteAttributeString("name", payment.MeansText);
                xml.WriteString(((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture));
                xml.WriteEndElement();
                // A credit note carries its due date here as the payment due date.
                if (_credit && invoice.DueDate is { } dueDate)
                    Text("PaymentDueDate", XmlText.IsoDate(dueDate));
                // The remittance information is written as PaymentID and is left out when empty.
                Optional("PaymentID", payment.RemittanceInformation);
                if (payment.Card is { } card)
                {
                    Start("CardAccount");
                    Text("PrimaryAccountNumberID", card.AccountNumber);
                    // NA stands in for a missing card network because NetworkID is written
                    // unconditionally.
                    Text("NetworkID", card.Network ?? NotApplicable);
                    Optional("HolderName", card.HolderName);
                    End();
                }
                // This is null for the placeholder entry, so no PayeeFinancialAccount is written
                // in that case.
                if (account is { } transfer)
                {
                    Start("PayeeFinancialAccount");
                    Text("ID", transfer.AccountId);
                    Optional("Name", transfer.AccountName);
                    if (transfer.ServiceProviderId is { } serviceProvider)
                    {
                        Start("FinancialInstitutionBranch");
                        Text("ID", serviceProvider);
                        End();
                    }
                    End();
                }
                // The mandate block is repeated in each PaymentMeans. Its ID and debited account
                // are each optional inside it.
                if (payment.DirectDebit is { } debit)
                {
                    Start("PaymentMandate");
                    Optional("ID", debit.MandateReference);
                    if (debit.DebitedAccountId is { } debitedAccount)
                    {
                        Start("PayerFinancialAccount");
                        Text("ID", debitedAccount);
                        // The debited account's name is written in the extended profile only.
                        if (_extended) Optional("Name", debit.DebitedAccountName);
                        End();
                    }
                    End();
                }
                End();
            }
        }

        /// <summary>
        /// The document-level overload passes the item's VAT category through, so a TaxCategory is
        /// written for it.
        /// </summary>
        private void AllowanceCharge(AllowanceCharge item) =>
            AllowanceCharge(item.IsCharge, item.ReasonCode, item.Reason, item.Percentage,
                item.Amount, item.BaseAmount, item.Vat);

        /// <summary>
        /// Serves both document-level and line-level items. A null vat argument means no
        /// TaxCategory element is written.
        /// </summary>
        private void AllowanceCharge(bool isCharge, string? reasonCode, string? reason,
            decimal? percentage, decimal amount, decimal? baseAmount, VatCategory? vat)
        {
            Start("AllowanceCharge");
            Text("ChargeIndicator", isCharge ? "true" : "false");
            Optional("AllowanceChargeReasonCode", reasonCode);
            Optional("AllowanceChargeReason", reason);
            // The percentage goes out as MultiplierFactorNumeric through XmlText.Number, while
            // Amount and BaseAmount use the amount decimals.
            if (percentage is { } multiplier)
                Text("MultiplierFactorNumeric", XmlText.Number(multiplier));
            Amount("Amount", amount);
            if (baseAmount is { } baseValue) Amount("BaseAmount", baseValue);
            // Only a document-level allowance or charge names its VAT category; the
            // exemption reason is written in the extended profile only.
            if (vat is not null)
                Category("TaxCategory", vat.Code, vat.Rate,
                    _extended ? vat.ExemptionReasonCode : null,
                    _extended ? vat.ExemptionReason : null);
            // This closes the AllowanceCharge opened at the start of the method.
            End();
        }

        /// <summary>Writes one line, an invoice line or a credit note line.</summary>
        private void Line(InvoiceLine line, int number)
        {
            // A line without an identifier is numbered by its position.
            var id = line.Id ?? number.ToString(CultureInfo.InvariantCulture);
            // A line is amountless only in the extended profile, when it is not counted and has no
            // amounts. Such a line gets no quantity, no tax category and no price, and its net
            // amount is derived.
            var amountless = _extended && !line.IsCounted && line.WithoutAmounts;
            // A credit note uses CreditNoteLine and CreditedQuantity, and an invoice uses
            // InvoiceLine and InvoicedQuantity.
            Start(_credit ? "CreditNoteLine" : "InvoiceLine");
            Text("ID", id);
            Optional("Note", line.Note);
            // An amountless group line carries no quantity.
            if (!amountless)
            {
                xml.WriteStartElement("cbc", _credit ? "CreditedQuantity" : "InvoicedQuantity", Cbc);
                // The quantity's unit code is reused for BaseQuantity under Price.
                xml.WriteAttributeString("unitCode", line.UnitCode);
                xml.WriteString(XmlText.Number(line.Quantity));
                xml.WriteEndElement();
            }
            // For an amountless line the net amount is looked up by ID in the precomputed
            // dictionary, and 0 is used when it is absent. For any other line it is the line's own
            // net amount at the document's decimals.
            Amount("LineExtensionAmount",
                amountless ? DerivedNetAmount(id) : line.NetAmountIn(_decimals));
            Optional("AccountingCost", line.BuyerAccountingReference);
            // The tax point date code is passed to Period only in the extended profile and is null
            // otherwise.
            Period(line.Period, _extended ? line.TaxPointDateCode : null);
            if (line.OrderLineReference is not null)
            {
                Start("OrderLineReference");
                Text("LineID", line.OrderLineReference);
                End();
            }
            // Billing references come before the document references, as UBL orders them.
            if (_extended) LineBillingReferences(line);
            // Every object identifier in the extended profile, otherwise only the
            // primary one, each as document type 130.
            foreach (var objectId in _extended
                ? (IEnumerable<ObjectIdentifier>)line.AllObjectIdentifiers
                : line.ObjectIdentifier is { } identicalLine ? [identicalLine] : [])
            {
                // Each object identifier becomes a DocumentReference with type code 130, and its
                // scheme goes into schemeID.
                Start("DocumentReference");
                Identifier("ID", new PartyIdentifier(objectId.Value, objectId.Scheme));
                Text("DocumentTypeCode", "130");
                End();
            }
            // A line with its own delivery; the schema allows one per line.
            if (_edition2026)
                Delivery(line.DeliverTo, line.DeliveryDate);

            // Line-level allowances and charges pass a null VAT category, so no TaxCategory
            // appears on them.
            foreach (var item in line.AllowancesAndCharges)
                AllowanceCharge(item.IsCharge, item.ReasonCode, item.Reason, item.Percentage,
                    item.Amount, item.BaseAmount, null);

            // Line tax totals are written only in the extended profile, between the allowances and
            // the item.
            if (_extended) LineTaxTotals(line);

            // The item's name is always written. Each identification, the origin country and the
            // classifications are written only when present.
            Start("Item");
            Optional("Description", line.Description);
            Text("Name", line.Name);
            if (line.BuyerItemId is not null)
            {
                Start("BuyersItemIdentification");
                Text("ID", line.BuyerItemId);
                End();
            }
            if (line.SellerItemId is not null)
            {
                Start("SellersItemIdentification");
                Text("ID", line.SellerItemId);
                End();
            }
            // The standard item ID is wrapped as a PartyIdentifier so its scheme becomes the
            // schemeID attribute.
            if (line.StandardItemId is { } standardItem)
            {
                Start("StandardItemIdentification");
                Identifier("ID", new PartyIdentifier(standardItem.Value, standardItem.Scheme));
                End();
            }
            if (line.OriginCountry is not null)
            {
                Start("OriginCountry");
                Text("IdentificationCode", line.OriginCountry);
                End();
            }
            foreach (var classification in line.Classifications)
            {
                Start("CommodityClassification");
                xml.WriteStartElement("cbc", "ItemClassificationCode", Cbc);
                // The list ID is always written, and the list version attribute is added only when
                // it is set.
                xml.WriteAttributeString("listID", classification.ListId);
                if (classification.ListVersion is not null)
                    xml.WriteAttributeString("listVersionID", classification.ListVersion);
                xml.WriteString(classification.Code);
                xml.WriteEndElement();
                End();
            }
            // An amountless group line carries no tax category.
            if (!amountless)
                Category("ClassifiedTaxCategory", line.Vat.Code, line.Vat.Rate,
                    _extended ? line.Vat.ExemptionReasonCode : null,
                    _extended ? line.Vat.ExemptionReason : null);
            // Each property writes its name. Its value is left out only when the profile is
            // extended, the line is uncounted and the value is blank.
            foreach (var itemProperty in line.Attributes)
            {
                Start("AdditionalItemProperty");
                Text("Name", itemProperty.Name);
                // In the extended profile an uncounted line's blank value is left out.
                if (!_extended || line.IsCounted || !string.IsNullOrWhiteSpace(itemProperty.Value))
                    Text("Value", itemProperty.Value);
                End();
            }
            // The item seller is written as a ManufacturerParty, and only in the extended profile.
            if (_extended && line.ItemSeller is { } seller)
                LineVendor(seller);
            // This closes Item. An amountless line then closes itself without a Price, as the next
            // block does.
            End();

            if (amountless)
            {
                End();
                return;
            }
            // The net price, its base quantity and the gross price.
            Start("Price");
            // The net price is written at its own precision rather than rounded to the amount
            // decimals.
            PriceAmount("PriceAmount", line.NetPrice);
            // BaseQuantity is optional and carries the same unit code as the line quantity.
            if (line.BaseQuantity is { } baseQuantity)
            {
                xml.WriteStartElement("cbc", "BaseQuantity", Cbc);
                xml.WriteAttributeString("unitCode", line.UnitCode);
                xml.WriteString(XmlText.Number(baseQuantity));
                xml.WriteEndElement();
            }
            // The gross price goes together with its discount.
            if (line.GrossPrice is { } gross)
            {
                // The gross price is written as a price allowance, with the discount as Amount and
                // the gross price as BaseAmount. For example, a gross price of 10.00 with a 1.50
                // discount writes 1.50 and 10.00. When no discount is stated, 0 is written.
                Start("AllowanceCharge");
                Text("ChargeIndicator", "false");
                PriceAmount("Amount", line.PriceDiscount.GetValueOrDefault());
                PriceAmount("BaseAmount", gross);
                End();
            }
            // The first End closes Price and the second closes the line element.
            End();
            End();
        }

        /// <summary>
        /// The invoice-level group this line refines, and a quoted line's own
        /// referenced invoice.
        /// </summary>
        private void LineBillingReferences(InvoiceLine line)
        {
            // This block links a line to the current invoice's own number when the line has a
            // subtype or a non-empty parent line ID. The subtype is written as its CII status code
            // and the parent as BillingReferenceLine.
            if (line.Subtype is not null || !string.IsNullOrEmpty(line.ParentLineId))
            {
                Start("BillingReference");
                Start("InvoiceDocumentReference");
                Text("ID", invoice.Number);
                if (line.Subtype is { } subtype)
                    Text("DocumentStatusCode", LineSubtypes.ToCii(subtype));
                End();
                if (!string.IsNullOrEmpty(line.ParentLineId))
                {
                    Start("BillingReferenceLine");
                    Text("ID", line.ParentLineId);
                    End();
                }
                End();
            }
            // A line's own preceding invoice gets a separate BillingReference with its number and
            // optional issue date.
            if (line.PrecedingInvoice is { } preceding)
            {
                Start("BillingReference");
                Start("InvoiceDocumentReference");
                Text("ID", preceding.Number);
                if (preceding.IssueDate is { } issueDate) Text("IssueDate", XmlText.IsoDate(issueDate));
                End();
                End();
            }
        }

        /// <summary>
        /// The line's stated VAT amount, and the same in the tax currency when that
        /// differs from the document currency.
        /// </summary>
        private void LineTaxTotals(InvoiceLine line)
        {
            // The stated VAT amount is written in the document currency through Amount.
            if (line.StatedVatAmount is { } vatAmount)
            {
                Start("TaxTotal");
                Amount("TaxAmount", vatAmount);
                End();
            }
            // A second TaxTotal is written only when the tax currency differs from the document
            // currency and the line states an amount in it. The currencyID is then the tax
            // currency.
            if (invoice.TaxCurrency is { } taxCurrency && taxCurrency != invoice.Currency
                && line.StatedVatAmountInTaxCurrency is { } taxCurrencyAmount)
            {
                Start("TaxTotal");
                xml.WriteStartElement("cbc", "TaxAmount", Cbc);
                xml.WriteAttributeString("currencyID", taxCurrency);
                xml.WriteString(XmlText.Amount(taxCurrencyAmount));
                xml.WriteEndElement();
                End();
            }
        }

        /// <summary>The item's seller, written as the manufacturer party.</summary>
        private void LineVendor(InvoiceLineSeller vendor)
        {
            // Each part of the vendor is optional: identification, address, VAT scheme and legal
            // entity.
            Start("ManufacturerParty");
            if (vendor.Identifier is { } identifier)
            {
                Start("PartyIdentification");
                Identifier("ID", identifier);
                End();
            }
            if (vendor.Address is { } address) Address("PostalAddress", address);
            TaxScheme(vendor.VatId, scheme: "VAT");
            // The legal entity only when a name or a registration identifier is stated.
            if (!string.IsNullOrEmpty(vendor.Name) || vendor.LegalRegistrationId is not null)
            {
                // The registration name is optional inside the entity, so an entity with only a
                // company ID still gets written.
                Start("PartyLegalEntity");
                Optional("RegistrationName", vendor.Name);
                if (vendor.LegalRegistrationId is { } registration)
                    Identifier("CompanyID", registration);
                End();
            }
            End();
        }

        /// <summary>Net amount per amountless line, derived from the priced leaves under it.</summary>
        private decimal DerivedNetAmount(string id) =>
            _derivedNetAmounts?.GetValueOrDefault(id.Trim()) ?? 0m;

        /// <summary>
        /// The net amount of every amountless line, keyed by trimmed identifier: its
        /// children's sum, rounded at every level. A nested group contributes its own
        /// rounded sum.
        /// </summary>
        private Dictionary<string, decimal> DerivedNetAmounts()
        {
            // The IDs are resolved and the children grouped in one pass, so the recursive Sum can
            // work from indexes.
            var lines = invoice.Lines;
            var ids = new string[lines.Count];
            // The regular and group lines under each parent id.
            var children = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < lines.Count; i++)
            {
                // The fallback ID is the 1-based position, as in Line, and it is trimmed so that
                // keys match the trimmed parent IDs.
                ids[i] = (lines[i].Id ?? (i + 1).ToString(CultureInfo.InvariantCulture)).Trim();
                // Only Detail and Group lines with a non-blank trimmed parent id count as
                // children. Other subtypes, and lines without a parent, never add to any sum.
                if (lines[i].Subtype is InvoiceLineSubtype.Detail or InvoiceLineSubtype.Group
                    && (lines[i].ParentLineId?.Trim()) is { Length: > 0 } parent)
                {
                    // Lines that share a parent ID are collected in document order. Duplicate
                    // parent IDs merge their children under a single key.
                    if (!children.TryGetValue(parent, out var under))
                        children[parent] = under = [];
                    under.Add(i);
                }
            }

            // The amounts dictionary memoises the sums, so each parent is summed only once even
            // when it is nested under several paths or its ID is duplicated.
            var amounts = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            // Sums a parent's children recursively. A child group that is itself amountless
            // contributes its own rounded sum, and any other child contributes its net amount.
            decimal Sum(string parent)
            {
                if (amounts.TryGetValue(parent, out var known)) return known;
                // A parent that is already on the current path returns 0, which ends a cycle such
                // as A under B under A.
                if (!visiting.Add(parent))
                    return 0m; // a cycle; cut it rather than loop
                var sum = 0m;
                foreach (var index in children.GetValueOrDefault(parent) ?? [])
                {
                    var child = lines[index];
                    // A Group child that has its own amounts uses those amounts, and only an
                    // amountless Group child recurses.
                    sum += child.Subtype == InvoiceLineSubtype.Group && child.WithoutAmounts
                        ? Sum(ids[index])
                        : child.NetAmountIn(_decimals);
                }
                // Each level is rounded before it is stored, so a parent adds up its nested
                // groups' rounded figures, not their unrounded children. For example, a group
                // whose children come to 3.008 at two decimals contributes its rounded total of
                // 3.008 to its parent, not the children's raw values.
                sum = InvoiceCalculator.Round(sum, _decimals);
                amounts[parent] = sum;
                return sum;
            }
            // Every uncounted line without amounts gets an entry, which matches Line's amountless
            // test inside the extended profile. A group with no children gets 0.
            for (var i = 0; i < lines.Count; i++)
                if (!lines[i].IsCounted && lines[i].WithoutAmounts) Sum(ids[i]);
            return amounts;
        }

        /// <summary>A price, written at its own precision rather than the amount decimals.</summary>
        private void PriceAmount(string name, decimal value)
        {
            // The currency is the document currency, but the value goes through XmlText.Number
            // instead of the amount decimals.
            xml.WriteStartElement("cbc", name, Cbc);
            xml.WriteAttributeString("currencyID", _currency);
            xml.WriteString(XmlText.Number(value));
            xml.WriteEndElement();
        }

        /// <summary>
        /// The category code is converted to its letter, and the rate and exemption details are
        /// optional. The tax scheme is always VAT.
        /// </summary>
        private void Category(string name, VatCategoryCode code, decimal? rate,
            string? reasonCode, string? reason)
        {
            Start(name);
            Text("ID", VatCategories.ToLetter(code));
            if (rate is { } percent) Text("Percent", XmlText.Number(percent));
            Optional("TaxExemptionReasonCode", reasonCode);
            Optional("TaxExemptionReason", reason);
            Start("TaxScheme");
            Text("ID", "VAT");
            End();
            End();
        }

        /// <summary>
        /// schemeID is written only when the scheme is not null.
        /// </summary>
        private void Identifier(string name, PartyIdentifier id)
        {
            xml.WriteStartElement("cbc", name, Cbc);
            if (id.Scheme is not null) xml.WriteAttributeString("schemeID", id.Scheme);
            xml.WriteString(id.Value);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Every amount written here is in the document currency at _decimals. Tax-currency amounts
        /// bypass this helper.
        /// </summary>
        private void Amount(string name, decimal value)
        {
            xml.WriteStartElement("cbc", name, Cbc);
            xml.WriteAttributeString("currencyID", _currency);
            xml.WriteString(XmlText.Amount(value, _decimals));
            xml.WriteEndElement();
        }

        /// <summary>
        /// Null and empty strings are skipped, but a whitespace-only value is still written.
        /// </summary>
        private void Optional(string name, string? value)
        {
            if (!string.IsNullOrEmpty(value)) Text(name, value);
        }

        private void Text(string name, string value) =>
            xml.WriteElementString("cbc", name, Cbc, value);

        /// <summary>
        /// Aggregates always use the cac prefix, and End closes whichever element was opened last.
        /// </summary>
        private void Start(string name) => xml.WriteStartElement("cac", name, Cac);

        private void End() => xml.WriteEndElement();
    }
}

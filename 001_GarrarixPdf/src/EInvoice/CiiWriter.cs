/*
 * Turns an Invoice into Cross Industry Invoice XML on a caller-supplied stream. Write maps the
 * profile to an integer level and hands the writer, the level and the inputs to a private Cii
 * object, whose Document method emits the root, the document context, the exchanged document
 * header and the supply chain transaction in that sequence. Each section method gates its elements
 * by level and by the 2026 edition flag, so one code path serves every profile. Elements are
 * opened and closed through small Start, Text and End helpers that place them in the ram or rsm
 * namespace. Every Start must be matched by an End, because the XmlWriter tracks nesting. IsD16B
 * picks the CII draft, and that choice limits how many preceding invoices the header settlement
 * carries.
 */
using System.Globalization;
using System.Xml;

using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Writes an invoice in the Cross Industry Invoice (CII) syntax.
/// </summary>
internal static class CiiWriter
{
    /// <summary>
    /// The four namespace URIs used for prefixes: rsm for the root and its three top sections, ram
    /// for almost every data element, udt for date and indicator values, and qdt for the preceding
    /// invoice's issue date.
    /// </summary>
    public const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    public const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    public const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    public const string Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    /// <summary>
    /// Cross Industry Invoice XML, rooted at <c>rsm:CrossIndustryInvoice</c>.
    /// </summary>
    public static void Write(
        Invoice invoice,
        EInvoiceProfile profile,
        Stream output,
        string? guidelineId = null,
        string? businessProcess = null,
        string? ciiVersion = null)
    {
        // Disposing the writer when Write returns flushes the buffered XML into output. Whether
        // output itself is closed depends on the CloseOutput setting carried in XmlText.Settings.
        using var x = XmlWriter.Create(output, XmlText.Settings);
        // Every gate below compares this integer against the literals 1 to 4.
        var level = EInvoiceProfiles.Level(profile);
        // A fresh Cii is built for each call and holds the writer and the inputs for the duration
        // of one document.
        var cii = new Cii(x, level, profile, invoice, guidelineId, businessProcess, ciiVersion);
        cii.Document();
    }

    /// <summary>
    /// Whether the invoice is CII Draft D16B.
    /// </summary>
    public static bool IsD16B(Invoice invoice, EInvoiceProfile profile, string? guidelineId, string? ciiVersion = null)
    {
        // Without an explicit version the guideline's schema set decides;
        // an explicit version overrides.
        if (ciiVersion is null)
            return EInvoiceSchemas.CiiSetOf(guidelineId ?? EInvoiceProfiles.GuidelineId(profile, invoice.Edition), null) == "cii";
        // The comparison ignores case, so "d16b" also returns true. Any other explicit text
        // returns false, even when the guideline's schema set would have said "cii".
        return string.Equals(ciiVersion, "D16B", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The primary constructor parameters are captured, not copied into declared fields, so every
    /// method reads the same writer, level and invoice.
    /// </summary>
    private sealed class Cii(XmlWriter x, int level, EInvoiceProfile profile, Invoice invoice, string? guidelineId, string? businessProcess, string? ciiVersion)
    {
        /// <summary>
        /// These names match the literals the methods compare level against: 0 Minimum, 1 Basic WL,
        /// 2 Basic, 3 Comfort and 4 Extended.
        /// </summary>
        private const int Minimum = 0;
        private const int BasicWL = 1;
        private const int Basic = 2;
        private const int Comfort = 3;
        private const int Extended = 4;

        /// <summary>
        /// Derived once at construction from the invoice and read by the helpers throughout the
        /// document.
        /// </summary>
        private readonly string _currency = invoice.Currency;
        /// <summary>
        /// Gates every element that only the 2026 edition carries: issue time, additional
        /// references, line delivery, the exchange rate, third-party charges and the extra payment
        /// terms.
        /// </summary>
        private readonly bool _edition2026 = invoice.Edition == En16931Edition.V2026;
        /// <summary>
        /// Passed to the Amount helper and to NetAmountIn, so header amounts and line totals use
        /// the same number of decimals.
        /// </summary>
        private readonly int _decimals = invoice.AmountDecimals;
        /// <summary>
        /// Uses the same guidelineId and ciiVersion that Write received, so the D16B decision
        /// agrees with the guideline ID written in the context.
        /// </summary>
        private readonly bool _d16b = IsD16B(invoice, profile, guidelineId, ciiVersion);

        public void Document()
        {
            // Emits the XML declaration. It is paired with WriteEndDocument at the end of the
            // method.
            x.WriteStartDocument();
            x.WriteStartElement("rsm", "CrossIndustryInvoice", Rsm);
            // Declaring qdt, ram and udt on the root lets every descendant reuse these prefixes
            // instead of redeclaring a namespace on the element where it is first used.
            x.WriteAttributeString("xmlns", "qdt", null, Qdt);
            x.WriteAttributeString("xmlns", "ram", null, Ram);
            x.WriteAttributeString("xmlns", "udt", null, Udt);

            // rsm:ExchangedDocumentContext.
            Start("rsm", "ExchangedDocumentContext");
            // Precedence runs from the invoice's own BusinessProcess, to Write's businessProcess
            // argument, to a fixed Peppol billing process for XRechnung only. For any other
            // profile with neither value set, the result is null and no parameter is written.
            var process = invoice.BusinessProcess ?? businessProcess
                ?? (profile == EInvoiceProfile.XRechnung ? "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0" : null);
            // At level 0 the business process is never written, even when one is known.
            if (process is not null && level >= 1)
            {
                Start("BusinessProcessSpecifiedDocumentContextParameter");
                Text("ID", process);
                End();
            }
            // The guideline parameter is written at every level. An explicit guidelineId overrides
            // the one derived from profile and edition, which is the same derivation IsD16B falls
            // back to.
            Start("GuidelineSpecifiedDocumentContextParameter");
            Text("ID", guidelineId ?? EInvoiceProfiles.GuidelineId(profile, invoice.Edition));
            End();
            End();

            // rsm:ExchangedDocument.
            Start("rsm", "ExchangedDocument");
            Text("ID", invoice.Number);
            // The type code is the enum's numeric value in invariant culture, so a member whose
            // value is 380 is written as "380".
            Text("TypeCode", ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture));
            // Edition 2026 carries an issue time together with the date
            // (format 204).
            if (_edition2026 && invoice.IssueTime is { } issueTime)
            {
                // The time form wraps udt:DateTimeString in format 204. It replaces the plain
                // date, so earlier editions drop IssueTime even when it is set.
                Start("IssueDateTime");
                x.WriteStartElement("udt", "DateTimeString", Udt);
                x.WriteAttributeString("format", "204");
                // CompactDate's YYYYMMDD is followed by HHmmss. For example, 5 March 2026 at
                // 14:07:09 gives 20260305140709.
                x.WriteString(XmlText.CompactDate(invoice.IssueDate) + issueTime.ToString("HHmmss", CultureInfo.InvariantCulture));
                x.WriteEndElement();
                End();
            }
            else
                Date("IssueDateTime", invoice.IssueDate);
            // Document notes are written from level 1. Each note's subject code is added only when
            // it is non-empty.
            if (level >= 1)
            {
                foreach (var note in invoice.Notes)
                {
                    Start("IncludedNote");
                    Text("Content", note.Text);
                    Optional("SubjectCode", note.SubjectCode);
                    End();
                }
            }
            End();

            // rsm:SupplyChainTradeTransaction.
            Start("rsm", "SupplyChainTradeTransaction");
            // Line items exist only from level 2 and come before the header agreement, delivery
            // and settlement. The 1-based position is passed so that a line without its own Id
            // still gets a LineID.
            if (level >= 2)
                for (var i = 0; i < invoice.Lines.Count; i++)
                    Line(invoice.Lines[i], i + 1);
            // The header sections must stay in this order: agreement, then delivery, then
            // settlement. Moving a call reorders the sibling elements in the output.
            Agreement();
            Delivery();
            Settlement();
            End();

            // Closes the root. WriteEndDocument then finishes the document and closes any element
            // that is still open.
            x.WriteEndElement();
            x.WriteEndDocument();
        }

        /// <summary>
        /// An invoice line as <c>ram:IncludedSupplyChainTradeLineItem</c>.
        /// </summary>
        private void Line(InvoiceLine line, int number)
        {
            // A line item holds up to five parts in order: line document, product, agreement,
            // delivery and settlement. The product and settlement parts are written for every
            // line.
            Start("IncludedSupplyChainTradeLineItem");
            Start("AssociatedDocumentLineDocument");
            // Falls back to the position, so the third line with no Id gets LineID "3".
            Text("LineID", line.Id ?? number.ToString(CultureInfo.InvariantCulture));
            // Parent line, status code and the subtype's status reason code are written only at
            // level 4.
            if (level >= 4)
            {
                Optional("ParentLineID", line.ParentLineId);
                Optional("LineStatusCode", line.StatusCode);
                if (line.Subtype is { } subtype)
                    Text("LineStatusReasonCode", LineSubtypes.ToCii(subtype));
            }
            // A line note is written at every level at which lines appear.
            if (line.Note is not null)
            {
                Start("IncludedNote");
                Text("Content", line.Note);
                End();
            }
            End();

            // Product.
            Start("SpecifiedTradeProduct");
            // The standard item ID becomes GlobalID, with schemeID only when a scheme is present.
            if (line.StandardItemId is { } standard)
                Identified("GlobalID", standard.Value, standard.Scheme);
            if (level >= 3)
            {
                Optional("SellerAssignedID", line.SellerItemId);
                Optional("BuyerAssignedID", line.BuyerItemId);
            }
            // Name is written unconditionally, between the identifiers and the description.
            Text("Name", line.Name);
            if (level >= 3)
            {
                Optional("Description", line.Description);
                // On an uncounted line at level 4, only the parts actually
                // present are written.
                var countedParts = level >= 4 && !line.IsCounted;
                foreach (var property in line.Attributes)
                {
                    Start("ApplicableProductCharacteristic");
                    if (countedParts)
                    {
                        Optional("Description", string.IsNullOrWhiteSpace(property.Name) ? null : property.Name);
                        Optional("Value", string.IsNullOrWhiteSpace(property.Value) ? null : property.Value);
                    }
                    else
                    {
                        Text("Description", property.Name);
                        Text("Value", property.Value);
                    }
                    End();
                }
                foreach (var code in line.Classifications)
                {
                    Start("DesignatedProductClassification");
                    Start("ClassCode");
                    // listID is always written, and listVersionID only when present. Both
                    // attributes have to be written before WriteString adds the code text.
                    x.WriteAttributeString("listID", code.ListId);
                    if (code.ListVersion is not null)
                        x.WriteAttributeString("listVersionID", code.ListVersion);
                    x.WriteString(code.Code);
                    End();
                    End();
                }
                if (line.OriginCountry is not null)
                {
                    Start("OriginTradeCountry");
                    Text("ID", line.OriginCountry);
                    End();
                }
            }
            // The manufacturer is written as a full trade party with seller treatment, so it gets
            // additional identifiers and trading name. taxNumber false suppresses the FC
            // registration.
            if (level >= 4 && line.Manufacturer is { } manufacturer)
                TradeParty("ManufacturerTradeParty", manufacturer, seller: true, taxNumber: false);
            End();

            // Trade agreement.
            var counted = level < 4 || line.IsCounted || !line.WithoutAmounts;
            var reference = level >= 3 && line.OrderLineReference is not null;
            // The item seller is looked at only at level 4; below that it is treated as absent.
            var itemSeller = level >= 4 ? line.ItemSeller : null;
            // The agreement element is opened only when at least one child will be written, so no
            // empty SpecifiedLineTradeAgreement appears.
            if (counted || reference || itemSeller is not null)
            {
                Start("SpecifiedLineTradeAgreement");
                if (reference)
                {
                    Start("BuyerOrderReferencedDocument");
                    Text("LineID", line.OrderLineReference!);
                    End();
                }
                // Prices follow the order line reference and come before the item seller.
                if (counted)
                    Prices(line);
                if (itemSeller is not null)
                    ItemSeller(itemSeller);
                End();
            }

            // Delivery and what is billed.
            if (counted || (_edition2026 && (line.DeliverTo is not null || line.DeliveryDate is not null)))
            {
                Start("SpecifiedLineTradeDelivery");
                if (counted)
                    Quantity("BilledQuantity", line.Quantity, line.UnitCode);
                // ShipTo skips an empty party and a null date by itself, so a counted 2026 line
                // with neither gets only BilledQuantity.
                if (_edition2026)
                    ShipTo(line.DeliverTo, line.DeliveryDate);
                End();
            }

            // Settlement.
            Start("SpecifiedLineTradeSettlement");
            if (counted)
            {
                // Exemption reason, reason code and the line's tax point code are passed only at
                // level 4. Below that, the line tax has just type, category and rate.
                var lineIds = level >= 4;
                Tax(line.Vat.Code, line.Vat.Rate, null, null,
                    reason: lineIds ? line.Vat.ExemptionReason : null,
                    reasonCode: lineIds ? line.Vat.ExemptionReasonCode : null,
                    category: false,
                    lineTaxPointCode: lineIds ? line.TaxPointDateCode : null);
            }
            // Period writes nothing when the line has no period or the period has neither start
            // nor end.
            Period(line.Period);
            // Line allowances and charges pass a null VAT category, so no CategoryTradeTax is
            // written inside them.
            foreach (var allowanceCharge in line.AllowancesAndCharges)
                AllowanceCharge(allowanceCharge.IsCharge, allowanceCharge.Percentage, allowanceCharge.BaseAmount,
                    allowanceCharge.Amount, allowanceCharge.ReasonCode, allowanceCharge.Reason, null);
            decimal? statedVatAmount = level >= 4 ? line.StatedVatAmount : null;
            // The tax-currency VAT amount is written only when a tax currency is set and differs
            // from the invoice currency. With the same currency it is dropped even if the line
            // states it.
            decimal? statedVatAmountInTaxCurrency = level >= 4 && invoice.TaxCurrency is not null && invoice.TaxCurrency != invoice.Currency
                ? line.StatedVatAmountInTaxCurrency
                : null;
            decimal? statedGrossAmount = level >= 4 ? line.StatedGrossAmount : null;
            // The line summation is opened only when it will have at least one child.
            if (counted || statedVatAmount.HasValue || statedVatAmountInTaxCurrency.HasValue || statedGrossAmount.HasValue)
            {
                Start("SpecifiedTradeSettlementLineMonetarySummation");
                if (counted)
                    Amount("LineTotalAmount", line.NetAmountIn(_decimals));
                if (statedVatAmount is { } lineVatAmount)
                {
                    // Written by hand because the Amount helper adds no currencyID. This value
                    // uses the one-argument XmlText.Amount, not _decimals.
                    Start("TaxTotalAmount");
                    x.WriteAttributeString("currencyID", _currency);
                    x.WriteString(XmlText.Amount(lineVatAmount));
                    End();
                }
                if (statedVatAmountInTaxCurrency is { } lineVatAmountInTaxCurrency)
                {
                    // A second TaxTotalAmount carries the same kind of value in the tax currency
                    // and is told apart only by its currencyID.
                    Start("TaxTotalAmount");
                    x.WriteAttributeString("currencyID", invoice.TaxCurrency!);
                    x.WriteString(XmlText.Amount(lineVatAmountInTaxCurrency));
                    End();
                }
                if (statedGrossAmount is { } grossAmount)
                    Amount("GrandTotalAmount", grossAmount);
                End();
            }
            // The line's preceding invoice and its object identifiers.
            if (level >= 4 && line.PrecedingInvoice is { } linePreceding)
                ReferencedInvoice(linePreceding);
            // The object identifier becomes an additional referenced document with TypeCode 130,
            // and its scheme goes into ReferenceTypeCode.
            if (level >= 3 && line.ObjectIdentifier is { } objectIdentifier)
                ReferencedDocument(objectIdentifier.Value, null, "130", null, null, objectIdentifier.Scheme);
            if (level >= 4)
                foreach (var additional in line.AdditionalObjectIdentifiers)
                    ReferencedDocument(additional.Value, null, "130", null, null, additional.Scheme);
            // ram:ReceivableSpecifiedTradeAccountingAccount, where UBL
            // cac:AccountingCost is carried.
            if (level >= 3 && line.BuyerAccountingReference is not null)
            {
                Start("ReceivableSpecifiedTradeAccountingAccount");
                Text("ID", line.BuyerAccountingReference);
                End();
            }
            // The first End closes the line settlement and the second closes the line item opened
            // at the top.
            End();
            End();
        }

        /// <summary>
        /// A gross price with its discount, and the net price the line is
        /// billed at.
        /// </summary>
        private void Prices(InvoiceLine line)
        {
            // The gross price block appears only when a gross price is set. Its basis quantity
            // uses the line's unit code.
            if (line.GrossPrice is { } gross)
            {
                Start("GrossPriceProductTradePrice");
                Text("ChargeAmount", XmlText.Number(gross));
                if (line.BaseQuantity is { } basis)
                    Quantity("BasisQuantity", basis, line.UnitCode);
                // The price discount is written as an allowance, with the charge indicator false,
                // and XmlText.Number, so its precision does not follow _decimals.
                if (line.PriceDiscount is { } discount)
                {
                    Start("AppliedTradeAllowanceCharge");
                    Indicator(isCharge: false);
                    Text("ActualAmount", XmlText.Number(discount));
                    End();
                }
                End();
            }
            // The net price is written every time Prices runs, after the optional gross price.
            Start("NetPriceProductTradePrice");
            Text("ChargeAmount", XmlText.Number(line.NetPrice));
            if (line.BaseQuantity is { } basis2)
                Quantity("BasisQuantity", basis2, line.UnitCode);
            End();
        }

        /// <summary>
        /// The seller of the invoiced item, written within
        /// SpecifiedLineTradeAgreement.
        /// </summary>
        private void ItemSeller(InvoiceLineSeller seller)
        {
            Start("ItemSellerTradeParty");
            if (seller.Identifier is { } id)
                PartyIdentifier(id);
            if (seller.Name is not null and not "")
                Optional("Name", seller.Name);
            // Only the legal registration is passed, so no trading name is written.
            // LegalOrganization writes nothing when it is null.
            LegalOrganization(seller.LegalRegistrationId, null);
            if (seller.Address is { } address)
                Address(address);
            // Only a VAT registration is written for the item seller, and none when VatId is null.
            TaxRegistration("VA", seller.VatId);
            End();
        }

        /// <summary>A reference to a preceding invoice.</summary>
        private void ReferencedInvoice(PrecedingInvoice preceding)
        {
            Start("InvoiceReferencedDocument");
            Text("IssuerAssignedID", preceding.Number);
            // The preceding invoice's type code is written only in the 2026 edition.
            if (_edition2026 && preceding.TypeCode is { } type)
                Text("TypeCode", ((int)type).ToString(CultureInfo.InvariantCulture));
            if (preceding.IssueDate is { } date)
            {
                Start("FormattedIssueDateTime");
                // Unlike the other dates, which use udt:DateTimeString, this date uses the qdt
                // namespace, in format 102.
                x.WriteStartElement("qdt", "DateTimeString", Qdt);
                x.WriteAttributeString("format", "102");
                x.WriteString(XmlText.CompactDate(date));
                x.WriteEndElement();
                End();
            }
            End();
        }

        /// <summary>
        /// ram:AdditionalReferencedDocument. The TypeCode is a UN/TDED 1001
        /// value; the last parameter is the ReferenceTypeCode.
        /// </summary>
        private void ReferencedDocument(string id, string? uri, string typeCode, string? name, SupportingAttachment? attachment, string? referenceType)
        {
            // The child order is fixed: IssuerAssignedID, URIID, TypeCode, Name, the attachment
            // and ReferenceTypeCode. Callers pass null for any part they lack.
            Start("AdditionalReferencedDocument");
            Text("IssuerAssignedID", id);
            Optional("URIID", uri);
            Text("TypeCode", typeCode);
            Optional("Name", name);
            if (attachment is not null)
            {
                Start("AttachmentBinaryObject");
                x.WriteAttributeString("mimeCode", attachment.MimeCode);
                x.WriteAttributeString("filename", attachment.FileName);
                // The whole attachment is Base64-encoded from its span in one string before it is
                // written.
                x.WriteString(Convert.ToBase64String(attachment.Content.Span));
                End();
            }
            // The ReferenceTypeCode carries an object identifier's scheme. Callers pass null for
            // document types that have none.
            Optional("ReferenceTypeCode", referenceType);
            End();
        }

        /// <summary>
        /// Writes an element whose value may carry a schemeID. The attribute must come before the
        /// text.
        /// </summary>
        private void Identified(string name, string value, string? scheme)
        {
            Start(name);
            if (scheme is not null)
                x.WriteAttributeString("schemeID", scheme);
            x.WriteString(value);
            End();
        }

        /// <summary>
        /// ram:ChargeIndicator, true where there is a charge.
        /// </summary>
        private void Indicator(bool isCharge)
        {
            Start("ChargeIndicator");
            // The indicator is a nested udt:Indicator holding the lowercase text "true" or
            // "false".
            x.WriteElementString("udt", "Indicator", Udt, isCharge ? "true" : "false");
            End();
        }
        /// <summary>
        /// ApplicableHeaderTradeAgreement: buyer reference, the parties and
        /// the header's referenced documents.
        /// </summary>
        private void Agreement()
        {
            Start("ApplicableHeaderTradeAgreement");
            // In the 2026 edition, additional buyer references come as repeated Reference elements
            // before BuyerReference.
            if (_edition2026)
                foreach (var reference in invoice.AdditionalBuyerReferences)
                    Text("Reference", reference);
            Optional("BuyerReference", invoice.BuyerReference);
            // The seller is written before the buyer. Both pass through TradeParty, where the
            // seller flag changes what gets written.
            TradeParty("SellerTradeParty", invoice.Seller, seller: true);
            TradeParty("BuyerTradeParty", invoice.Buyer, seller: false);
            if (level >= 1)
            {
                // The seller's tax representative (BT-62).
                if (invoice.SellerTaxRepresentative is { } representative)
                {
                    // The tax representative is written from level 1. Its name is required, its
                    // address optional, and only its VAT ID is registered.
                    Start("SellerTaxRepresentativeTradeParty");
                    Text("Name", representative.Name);
                    if (representative.Address is { } representativeAddress)
                        Address(representativeAddress);
                    TaxRegistration("VA", representative.VatId);
                    End();
                }
            }
            // Order references are written at different levels: the seller's order from level 3,
            // the buyer's order at any level, and the contract from level 1.
            if (level >= 3 && invoice.SalesOrderReference is not null)
            {
                Start("SellerOrderReferencedDocument");
                Text("IssuerAssignedID", invoice.SalesOrderReference);
                End();
            }
            if (invoice.PurchaseOrderReference is not null)
            {
                Start("BuyerOrderReferencedDocument");
                Text("IssuerAssignedID", invoice.PurchaseOrderReference);
                End();
            }
            if (level >= 1 && invoice.ContractReference is not null)
            {
                Start("ContractReferencedDocument");
                Text("IssuerAssignedID", invoice.ContractReference);
                End();
            }
            if (level >= 3)
            {
                // A supporting document becomes an
                // ram:AdditionalReferencedDocument, TypeCode 916 (UN/TDED
                // 1001: reference document), its external location in URIID and
                // its embedded file in AttachmentBinaryObject.
                foreach (var document in invoice.SupportingDocuments)
                    ReferencedDocument(document.Reference, document.ExternalLocation, "916",
                        document.Description, document.Attachment, null);
                // The header reference documents are told apart by TypeCode: 50 for the tender or
                // lot, 220 for additional purchase orders in the 2026 edition, and 130 with a
                // scheme for the invoiced object.
                if (invoice.TenderOrLotReference is not null)
                    ReferencedDocument(invoice.TenderOrLotReference, null, "50", null, null, null);
                if (_edition2026)
                    foreach (var reference in invoice.AdditionalPurchaseOrderReferences)
                        ReferencedDocument(reference, null, "220", null, null, null);
                if (invoice.InvoicedObject is { } invoiced)
                    ReferencedDocument(invoiced.Value, null, "130", null, null, invoiced.Scheme);
            }
            if (level >= 3 && invoice.ProjectReference is not null)
            {
                Start("SpecifiedProcuringProject");
                Text("ID", invoice.ProjectReference);
                // Name is mandatory; a fixed text stands in for it.
                Text("Name", "Project reference");
                End();
            }
            End();
        }

        /// <summary>
        /// taxNumber defaults to true and is turned off only for the manufacturer. The seller flag
        /// decides which identifiers, description, trading name, address and registrations are
        /// written.
        /// </summary>
        private void TradeParty(string name, Party party, bool seller, bool taxNumber = true)
        {
            Start(name);
            if (level >= 1)
                // Identifiers without a scheme as ID, those with one as
                // GlobalID.
                PartyIdentifiers(party, seller);
            Text("Name", party.Name);
            // ram:Description, the seller's additional legal information.
            if (level >= 3 && seller)
                Optional("Description", party.AdditionalLegalInfo);
            // The trading name is written from level 3 for any party, and from level 1 for the
            // seller. At level 1 a buyer gets null, so no TradingBusinessName is written.
            var tradingName = level >= 3 || (level >= 1 && seller) ? party.TradingName : null;
            LegalOrganization(party.LegalRegistrationId, tradingName);
            if (level >= 3 && party.Contact is { } contact)
            {
                Start("DefinedTradeContact");
                Optional("PersonName", contact.Name);
                if (contact.Phone is not null)
                {
                    Start("TelephoneUniversalCommunication");
                    Text("CompleteNumber", contact.Phone);
                    End();
                }
                if (contact.Email is not null)
                {
                    Start("EmailURIUniversalCommunication");
                    Text("URIID", contact.Email);
                    End();
                }
                End();
            }
            // The seller's address is written at every level, the buyer's
            // from level 1.
            if (party.Address is { } address && (seller || level >= 1))
                Address(address);
            // The electronic address is written from level 1, and its scheme always goes into
            // schemeID.
            if (level >= 1 && party.ElectronicAddress is { } electronic)
            {
                // BT-49/BT-34 electronic address.
                Start("URIUniversalCommunication");
                Start("URIID");
                x.WriteAttributeString("schemeID", electronic.Scheme);
                x.WriteString(electronic.Value);
                End();
                End();
            }
            // At level 0 only the seller gets tax registrations. VA and FC are each skipped when
            // their value is null.
            if (seller || level >= 1)
            {
                // ram:SpecifiedTaxRegistration: VA is the VAT number
                // (BT-31); FC is the seller's tax number (BT-32).
                TaxRegistration("VA", party.VatId);
                if (seller && taxNumber)
                    TaxRegistration("FC", party.TaxNumber);
            }
            End();
        }

        /// <summary>The postal address as ram:PostalTradeAddress.</summary>
        private void Address(PostalAddress address)
        {
            Start("PostalTradeAddress");
            // Below level 1 only the country is written.
            if (level >= 1)
            {
                // The address children must stay in this order: postcode, three lines, city,
                // country, subdivision. Only CountryID is unconditional.
                Optional("PostcodeCode", address.PostCode);
                Optional("LineOne", address.Line1);
                Optional("LineTwo", address.Line2);
                Optional("LineThree", address.Line3);
                Optional("CityName", address.City);
            }
            Text("CountryID", address.CountryCode);
            // ram:CountrySubDivisionName, where UBL carries
            // cbc:CountrySubentity.
            if (level >= 1)
                Optional("CountrySubDivisionName", address.CountrySubdivision);
            End();
        }

        /// <summary>
        /// With all false, or with no additional identifiers, only the main identifier is written.
        /// </summary>
        private void PartyIdentifiers(Party party, bool all)
        {
            // Only the main identifier, unless all are asked for and there
            // are additional ones.
            if (!all || party.AdditionalIdentifiers.Count == 0)
            {
                if (party.Identifier is { } main)
                    PartyIdentifier(main);
                return;
            }
            // Every entry is written: those without a scheme first, then
            // those with one.
            foreach (var id in party.AllIdentifiers)
                if (id.Scheme is null) Text("ID", id.Value);
            foreach (var id in party.AllIdentifiers)
                if (id.Scheme is not null) Identified("GlobalID", id.Value, id.Scheme);
        }

        private void PartyIdentifier(PartyIdentifier id)
        {
            if (id.Scheme is null)
                Text("ID", id.Value);
            else
                Identified("GlobalID", id.Value, id.Scheme);
        }

        private void LegalOrganization(PartyIdentifier? legal, string? tradingName)
        {
            // With neither a registration nor a trading name, no SpecifiedLegalOrganization
            // element is written at all.
            if (legal is null && tradingName is null)
                return;
            Start("SpecifiedLegalOrganization");
            if (legal is not null)
                Identified("ID", legal.Value, legal.Scheme);
            Optional("TradingBusinessName", tradingName);
            End();
        }

        /// <summary>
        /// A tax registration with its scheme, when there is a value.
        /// </summary>
        private void TaxRegistration(string scheme, string? value)
        {
            if (value is null)
                return;
            Start("SpecifiedTaxRegistration");
            Start("ID");
            x.WriteAttributeString("schemeID", scheme);
            x.WriteString(value);
            End();
            End();
        }

        /// <summary>
        /// The header delivery: deliver-to location, actual delivery date
        /// and the despatch and receiving advice references.
        /// </summary>
        private void Delivery()
        {
            Start("ApplicableHeaderTradeDelivery");
            // The header deliver-to party and the actual delivery date are written from level 1.
            if (level >= 1)
                ShipTo(invoice.DeliverTo, invoice.DeliveryDate);
            // In the 2026 edition at level 3, additional despatch advices (351) and receiving
            // advices (632) become additional referenced documents, written before the single
            // advice references.
            if (_edition2026 && level >= 3)
            {
                foreach (var reference in invoice.AdditionalDespatchAdviceReferences)
                    ReferencedDocument(reference, null, "351", null, null, null);
                foreach (var reference in invoice.AdditionalReceivingAdviceReferences)
                    ReferencedDocument(reference, null, "632", null, null, null);
            }
            // The despatch advice is written from level 1, the receiving advice from level 3.
            if (level >= 1 && invoice.DespatchAdviceReference is not null)
            {
                Start("DespatchAdviceReferencedDocument");
                Text("IssuerAssignedID", invoice.DespatchAdviceReference);
                End();
            }
            if (level >= 3 && invoice.ReceivingAdviceReference is not null)
            {
                Start("ReceivingAdviceReferencedDocument");
                Text("IssuerAssignedID", invoice.ReceivingAdviceReference);
                End();
            }
            End();
        }

        /// <summary>
        /// ram:ShipToTradeParty and ram:ActualDeliverySupplyChainEvent.
        /// </summary>
        private void ShipTo(DeliveryParty? deliverTo, DateOnly? date)
        {
            // The party is written only if it has a name, a location ID or an address. A
            // DeliveryParty with all three null is skipped.
            if (deliverTo is not null && (deliverTo.Name is not null || deliverTo.LocationId is not null || deliverTo.Address is not null))
            {
                Start("ShipToTradeParty");
                if (deliverTo.LocationId is { } locationId)
                    PartyIdentifier(locationId);
                Optional("Name", deliverTo.Name);
                if (deliverTo.Address is { } address)
                    Address(address);
                End();
            }
            // The delivery date does not depend on the party and is written even without a
            // ship-to.
            if (date is { } actual)
            {
                Start("ActualDeliverySupplyChainEvent");
                Date("OccurrenceDateTime", actual);
                End();
            }
        }

        /// <summary>
        /// The invoice-level settlement: references and currencies, payee,
        /// payment means, VAT breakdown, period, allowances/charges, payment
        /// terms, monetary totals, financial adjustments and preceding
        /// invoices, in that order.
        /// </summary>
        private void Settlement()
        {
            // The children must follow the sequence in the summary. Moving a block changes the
            // element order in the output.
            Start("ApplicableHeaderTradeSettlement");
            var payment = invoice.Payment;
            // CreditorReferenceID precedes PaymentReference.
            if (level >= 1)
            {
                // The null-conditional chain writes neither element when there is no payment or no
                // direct debit.
                Optional("CreditorReferenceID", payment?.DirectDebit?.CreditorId);
                Optional("PaymentReference", payment?.RemittanceInformation);
            }
            // TaxCurrencyCode before InvoiceCurrencyCode.
            if (level >= 1)
                Optional("TaxCurrencyCode", invoice.TaxCurrency);
            // The invoice currency is written at every level.
            Text("InvoiceCurrencyCode", _currency);
            if (level >= 1 && invoice.Payee is { } payee)
            {
                Start("PayeeTradeParty");
                if (payee.Identifier is { } payeeId)
                    PartyIdentifier(payeeId);
                Text("Name", payee.Name);
                LegalOrganization(payee.LegalRegistrationId, null);
                End();
            }
            // The exchange rate is not level-gated. It needs the 2026 edition plus both a tax
            // currency and a rate.
            if (_edition2026 && invoice.TaxCurrency is { } taxCurrency
                && invoice.TaxCurrencyExchangeRate is { } rate)
            {
                Start("TaxApplicableTradeCurrencyExchange");
                Text("SourceCurrencyCode", _currency);
                Text("TargetCurrencyCode", taxCurrency);
                Text("ConversionRate", XmlText.Number(rate));
                End();
            }
            // Payment means are written from level 1 and only when payment instructions exist.
            if (level >= 1 && payment is not null)
                PaymentMeans(payment);
            // A stated breakdown wins. Otherwise InvoiceCalculator.Breakdown computes one, with
            // the level 4 flag. The breakdown is produced at level 0 too, but it is written only
            // from level 1.
            var stated = invoice.StatedVatBreakdown ?? InvoiceCalculator.Breakdown(invoice, level >= 4);
            if (level >= 1)
            {
                foreach (var band in stated)
                    Tax(band.Category, band.Rate, band.TaxAmount, band.TaxableAmount, band.ExemptionReason, band.ExemptionReasonCode, false, header: true);
                // The invoice period (BT-73/BT-74).
                Period(invoice.Period);
                // Header allowances and charges pass their VAT category, unlike line ones, so each
                // gets a CategoryTradeTax.
                foreach (var allowanceCharge in invoice.AllowancesAndCharges)
                    AllowanceCharge(allowanceCharge.IsCharge, allowanceCharge.Percentage, allowanceCharge.BaseAmount,
                        allowanceCharge.Amount, allowanceCharge.ReasonCode, allowanceCharge.Reason, allowanceCharge.Vat);
                if (_edition2026)
                    foreach (var charge in invoice.ThirdPartyCharges)
                    {
                        Start("SpecifiedLogisticsServiceCharge");
                        Optional("Description", charge.Description);
                        Amount("AppliedAmount", charge.Amount);
                        End();
                    }
                // Payment terms, due date and direct debit mandate.
                if (invoice.PaymentTerms is not null || invoice.DueDate is not null || payment?.DirectDebit?.MandateReference is not null)
                {
                    Start("SpecifiedTradePaymentTerms");
                    Optional("Description", invoice.PaymentTerms);
                    if (invoice.DueDate is { } due)
                        Date("DueDateDateTime", due);
                    Optional("DirectDebitMandateID", payment?.DirectDebit?.MandateReference);
                    End();
                }
                if (_edition2026)
                    Edition2026PaymentTerms();
            }
            var totals = invoice.Totals;
            Start("SpecifiedTradeSettlementHeaderMonetarySummation");
            // At level 0 the summation holds only the tax basis, tax total, grand total and due
            // payable amount.
            if (level >= 1)
            {
                Amount("LineTotalAmount", totals.LineNetTotal);
                // The charge total is written only if the header has at least one charge, and the
                // allowance total only if it has at least one allowance. One allowance and no
                // charges gives AllowanceTotalAmount only.
                if (invoice.AllowancesAndCharges.Any(a => a.IsCharge))
                    Amount("ChargeTotalAmount", totals.ChargeTotal);
                if (invoice.AllowancesAndCharges.Any(a => !a.IsCharge))
                    Amount("AllowanceTotalAmount", totals.AllowanceTotal);
            }
            Amount("TaxBasisTotalAmount", totals.TaxExclusive);
            // The invoice-currency VAT total is written at every level, using _decimals and its
            // currencyID.
            Start("TaxTotalAmount");
            x.WriteAttributeString("currencyID", _currency);
            x.WriteString(XmlText.Amount(totals.VatTotal, _decimals));
            End();
            if (level >= 1 && invoice.TaxCurrency is { } summaryTaxCurrency && invoice.VatTotalInTaxCurrency is { } summaryTaxTotal)
            {
                Start("TaxTotalAmount");
                x.WriteAttributeString("currencyID", summaryTaxCurrency);
                // In the 2026 edition the tax-currency total uses the currency's minor unit from
                // EInvoiceCodeLists. Otherwise it uses two decimals.
                x.WriteString(XmlText.Amount(summaryTaxTotal, _edition2026 ? EInvoiceCodeLists.MinorUnit(summaryTaxCurrency) : 2));
                End();
            }
            // Rounding is written only at level 3 and above and only when non-zero; prepaid is
            // written from level 1 when non-zero.
            if (level >= 3 && totals.Rounding != 0)
                Amount("RoundingAmount", totals.Rounding);
            Amount("GrandTotalAmount", totals.TaxInclusive);
            if (level >= 1 && totals.Prepaid != 0)
                Amount("TotalPrepaidAmount", totals.Prepaid);
            // The due payable amount closes the summation at every level.
            Amount("DuePayableAmount", totals.Payable);
            End();
            // SpecifiedFinancialAdjustment follows the monetary summation.
            if (level >= 4)
                foreach (var adjustment in invoice.FinancialAdjustments)
                {
                    // Each adjustment has a reason and an amount in its own element, written only
                    // at level 4.
                    Start("SpecifiedFinancialAdjustment");
                    Text("Reason", adjustment.Reason);
                    Amount("ActualAmount", adjustment.Amount);
                    End();
                }
            if (level >= 1)
            {
                // ram:InvoiceReferencedDocument: D16B takes only the first
                // preceding invoice.
                foreach (var preceding in _d16b ? invoice.PrecedingInvoices.Take(1) : invoice.PrecedingInvoices)
                    ReferencedInvoice(preceding);
                // The buyer accounting reference is written last in the header settlement.
                if (invoice.BuyerAccountingReference is not null)
                {
                    Start("ReceivableSpecifiedTradeAccountingAccount");
                    Text("ID", invoice.BuyerAccountingReference);
                    End();
                }
            }
            End();
        }

        /// <summary>
        /// ram:SpecifiedTradeSettlementPaymentMeans: the means code, card,
        /// debited account, the first creditor account and the banks. Each
        /// further credit transfer gets its own payment means.
        /// </summary>
        private void PaymentMeans(PaymentInstructions payment)
        {
            // The main payment means holds the type code, then the card and information from level
            // 3, the debited account, the first creditor account, the debtor bank at level 4 and
            // the creditor bank.
            Start("SpecifiedTradeSettlementPaymentMeans");
            Text("TypeCode", ((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture));
            if (level >= 3)
            {
                Optional("Information", payment.MeansText);
                // BG-18 card payment.
                if (payment.Card is { } card)
                {
                    Start("ApplicableTradeSettlementFinancialCard");
                    Text("ID", card.AccountNumber);
                    Optional("CardholderName", card.HolderName);
                    End();
                }
            }
            // The debited IBAN is written whenever a direct debit supplies one, at any level that
            // reaches this method. The account name is added at level 4.
            var debited = payment.DirectDebit?.DebitedAccountId;
            if (debited is not null)
            {
                Start("PayerPartyDebtorFinancialAccount");
                Text("IBANID", debited);
                if (level >= 4)
                    Optional("AccountName", payment.DirectDebit!.DebitedAccountName);
                End();
            }
            // Only the first credit transfer goes into the main payment means; the rest follow
            // after it is closed.
            var credit = payment.CreditTransfers.Count > 0 ? payment.CreditTransfers[0] : null;
            if (credit is not null)
                CreditorAccount(credit);
            if (level >= 4)
            {
                var debtorBic = payment.DirectDebit?.DebtorServiceProviderId;
                if (debtorBic is not null)
                {
                    Start("PayerSpecifiedDebtorFinancialInstitution");
                    Text("BICID", debtorBic);
                    End();
                }
            }
            if (credit is not null)
                CreditorBank(credit);
            End();
            // Each further account rides in a repeated
            // SpecifiedTradeSettlementPaymentMeans.
            for (var i = 1; i < payment.CreditTransfers.Count; i++)
            {
                Start("SpecifiedTradeSettlementPaymentMeans");
                Text("TypeCode", ((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture));
                CreditorAccount(payment.CreditTransfers[i]);
                CreditorBank(payment.CreditTransfers[i]);
                End();
            }
        }

        /// <summary>
        /// The IBAN is always written, and the account name only from level 3.
        /// </summary>
        private void CreditorAccount(CreditTransfer account)
        {
            Start("PayeePartyCreditorFinancialAccount");
            Text("IBANID", account.AccountId);
            if (level >= 3)
                Optional("AccountName", account.AccountName);
            End();
        }

        /// <summary>
        /// The creditor bank's BIC is written only from level 3 and only when present.
        /// </summary>
        private void CreditorBank(CreditTransfer account)
        {
            if (level >= 3 && account.ServiceProviderId is not null)
            {
                Start("PayeeSpecifiedCreditorFinancialInstitution");
                Text("BICID", account.ServiceProviderId);
                End();
            }
        }

        /// <summary>
        /// ram:SpecifiedTradeAllowanceCharge. The charge indicator is the
        /// element's first child.
        /// </summary>
        private void AllowanceCharge(bool isCharge, decimal? percentage, decimal? baseAmount, decimal amount, string? reasonCode, string? reason, VatCategory? vat)
        {
            // The charge indicator comes first, then percentage, basis, actual amount, reason
            // code, reason and the optional VAT category.
            Start("SpecifiedTradeAllowanceCharge");
            Indicator(isCharge);
            if (percentage is { } p)
                Text("CalculationPercent", XmlText.Number(p));
            if (baseAmount is { } basis)
                Amount("BasisAmount", basis);
            Amount("ActualAmount", amount);
            Optional("ReasonCode", reasonCode);
            Optional("Reason", reason);
            // BG-20/BG-21: the VAT category of the allowance or charge.
            if (vat is not null)
            {
                // Exemption details on an allowance or charge category are written only at level
                // 4.
                var fine = level >= 4;
                Tax(vat.Code, vat.Rate, null, null,
                    reason: fine ? vat.ExemptionReason : null,
                    reasonCode: fine ? vat.ExemptionReasonCode : null,
                    category: true);
            }
            End();
        }

        /// <summary>
        /// The category flag picks CategoryTradeTax for allowances and charges and
        /// ApplicableTradeTax otherwise. Only header bands pass amount and basis. Children follow a
        /// fixed sequence: calculated amount, type, exemption reason, basis, category, reason code,
        /// tax point date, due date type code and rate.
        /// </summary>
        private void Tax(VatCategoryCode code, decimal? rate, decimal? amount, decimal? basis, string? reason, string? reasonCode, bool category, bool header = false, TaxPointDateCode? lineTaxPointCode = null)
        {
            Start(category ? "CategoryTradeTax" : "ApplicableTradeTax");
            if (amount is { } tax)
                Amount("CalculatedAmount", tax);
            Text("TypeCode", "VAT");
            Optional("ExemptionReason", reason);
            if (basis is { } taxable)
                Amount("BasisAmount", taxable);
            // The VatCategoryCode is turned into its letter code by VatCategories.ToLetter.
            Text("CategoryCode", VatCategories.ToLetter(code));
            Optional("ExemptionReasonCode", reasonCode);
            // The tax point date is written only on header bands from level 3, in udt:DateString
            // rather than DateTimeString.
            if (header && level >= 3 && invoice.TaxPointDate is { } taxPoint)
            {
                // Date format="102", YYYYMMDD.
                Start("TaxPointDate");
                x.WriteStartElement("udt", "DateString", Udt);
                x.WriteAttributeString("format", "102");
                x.WriteString(XmlText.CompactDate(taxPoint));
                x.WriteEndElement();
                End();
            }
            // The invoice's tax point date code at header; the line's tax
            // point code at line.
            if ((header ? invoice.TaxPointDateCode : lineTaxPointCode) is { } taxPointCode)
                Text("DueDateTypeCode", TaxPointCodes.ToCii(taxPointCode));
            // A null rate leaves out RateApplicablePercent; the number goes through
            // XmlText.Number.
            if (rate is { } percent)
                Text("RateApplicablePercent", XmlText.Number(percent));
            End();
        }

        /// <summary>The billing period, when it has a start or an end.</summary>
        private void Period(InvoicePeriod? period)
        {
            // A period with neither start nor end writes nothing, and so does a null one.
            if (period is null || (period.Start is null && period.End is null))
                return;
            Start("BillingSpecifiedPeriod");
            if (period.Start is { } start)
                Date("StartDateTime", start);
            if (period.End is { } end)
                Date("EndDateTime", end);
            End();
        }

        /// <summary>
        /// A quantity: the unitCode attribute and the value in one element.
        /// </summary>
        private void Quantity(string name, decimal value, string unitCode)
        {
            // unitCode must be written before WriteString adds the value.
            Start(name);
            x.WriteAttributeString("unitCode", unitCode);
            x.WriteString(XmlText.Number(value));
            End();
        }

        /// <summary>
        /// Edition 2026 payment terms: each additional payment term, cash
        /// discount and late payment interest in its own
        /// SpecifiedTradePaymentTerms.
        /// </summary>
        private void Edition2026PaymentTerms()
        {
            // Each extra term, cash discount and late interest gets its own
            // SpecifiedTradePaymentTerms, written after the combined one in Settlement.
            foreach (var term in invoice.AdditionalPaymentTerms)
            {
                Start("SpecifiedTradePaymentTerms");
                Text("Description", term);
                End();
            }
            foreach (var discount in invoice.CashDiscounts)
            {
                Start("SpecifiedTradePaymentTerms");
                Start("ApplicableTradePaymentDiscountTerms");
                // The discount's basis date is its end date. Percent and amount are each optional,
                // so both or neither may appear.
                Date("BasisDateTime", discount.EndDate);
                if (discount.Percent is { } percent)
                    Text("CalculationPercent", XmlText.Number(percent));
                if (discount.Amount is { } discountAmount)
                    Amount("ActualDiscountAmount", discountAmount);
                End();
                End();
            }
            foreach (var interest in invoice.LateInterests)
            {
                Start("SpecifiedTradePaymentTerms");
                Start("ApplicableTradePaymentPenaltyTerms");
                // The penalty's basis date is its start date. A yearly percent and a fixed amount
                // are each written when set.
                Date("BasisDateTime", interest.StartDate);
                if (interest.YearlyPercent is { } rate)
                    Text("CalculationPercent", XmlText.Number(rate));
                if (interest.Amount is { } interestAmount)
                    Amount("ActualPenaltyAmount", interestAmount);
                End();
                End();
            }
        }

        /// <summary>
        /// A date as udt:DateTimeString with format="102" (YYYYMMDD).
        /// </summary>
        private void Date(string name, DateOnly date)
        {
            // Every date except the tax point date and the preceding invoice date goes through
            // here as udt:DateTimeString in format 102.
            Start(name);
            x.WriteStartElement("udt", "DateTimeString", Udt);
            x.WriteAttributeString("format", "102");
            x.WriteString(XmlText.CompactDate(date));
            x.WriteEndElement();
            End();
        }

        /// <summary>
        /// Writes an amount with _decimals and no currencyID attribute.
        /// </summary>
        private void Amount(string name, decimal value) => Text(name, XmlText.Amount(value, _decimals));

        /// <summary>Writes the element only when the value is not empty.</summary>
        private void Optional(string name, string? value)
        {
            // Null and empty values are skipped, but whitespace-only text is still written.
            if (!string.IsNullOrEmpty(value))
                Text(name, value);
        }

        /// <summary>
        /// A data element in namespace <c>ram</c>, the
        /// ReusableAggregateBusinessInformationEntity namespace.
        /// </summary>
        private void Text(string name, string value) => x.WriteElementString("ram", name, Ram, value);

        /// <summary>
        /// Every data element goes into the ram namespace. Each Start needs a matching End.
        /// </summary>
        private void Start(string name) => x.WriteStartElement("ram", name, Ram);

        /// <summary>An element in the <c>rsm</c> namespace, with the given prefix.</summary>
        private void Start(string prefix, string name) => x.WriteStartElement(prefix, name, Rsm);

        /// <summary>
        /// Closes the element opened most recently, whichever Start overload opened it.
        /// </summary>
        private void End() => x.WriteEndElement();
    }
}

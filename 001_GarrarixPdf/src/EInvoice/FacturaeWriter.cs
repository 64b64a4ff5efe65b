/*
 * Turns one Invoice into FACTURAE XML and returns it as UTF-8 bytes or whatever encoding
 * XmlText.Settings sets. Write creates a private Writer and walks the schema's order: the file
 * header with batch totals, the seller and buyer parties, and one Invoice element with taxes,
 * totals, lines, payment and additional data. The static helpers hold the rules that need no
 * writer state: signs, party identification, address text, euro conversion, the tax period and
 * text assembly. Inside Writer, the sign, the withheld sum and the exchange rate are fixed once in
 * the constructor and used by every amount written afterwards.
 */
using System.Globalization;
using System.Xml;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The FACTURAE 3.2.2 writer (SPEC_B).
///
/// The three settlement classes the core cannot express — the executable amount is
/// the total less withholding, the outstanding one the total less what was paid before
/// — belong here, in the three elements FACTURAE defines.
/// </summary>
internal static class FacturaeWriter
{
    /// <summary>
    /// Serialises the invoice into memory and returns the finished bytes; the options carry what
    /// the core Invoice does not hold, such as withheld taxes, series code, buyer centres and
    /// correction reason.
    /// </summary>
    public static byte[] Write(Invoice invoice, FacturaeOptions options)
    {
        using var buffer = new MemoryStream();

        try
        {
            // The writer is declared inside the try block, so it is disposed, and its output
            // flushed into the buffer, before ToArray reads the buffer below.
            using var xml = XmlWriter.Create(buffer, XmlText.Settings);

            new Writer(xml, invoice, options).Write();
        }
        catch (ArgumentException exception) when (exception is not ArgumentNullException)
        {
            // Argument errors raised while writing are rethrown with a message naming the invoice
            // text as the cause. ArgumentNullException is excluded by the filter and propagates
            // unchanged.
            throw new ArgumentException("A text of the invoice cannot be written as XML: " + exception.Message, exception);
        }

        return buffer.ToArray();
    }

    /// <summary>Between two and eight decimals, only the ones that can arise (BR-S-08).</summary>
    internal static string Up8(decimal value) => Math.Round(value, 8, MidpointRounding.AwayFromZero).ToString("0.00######", CultureInfo.InvariantCulture);

    /// <summary>Amounts declared as percentages carry two decimals.</summary>
    internal static string Two(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Corrected invoices and both kinds of credit note count as corrective. Header then writes a
    /// Corrective block, and Invoice leaves the preceding invoice out of RelatedInvoice.
    /// </summary>
    internal static bool IsCorrective(Invoice invoice) => invoice.TypeCode is InvoiceTypeCode.Corrected or InvoiceTypeCode.CreditNote or InvoiceTypeCode.SelfBilledCreditNote;

    /// <summary>
    /// Self-billing types switch the issuer type to "RE" and the document type to "AF".
    /// </summary>
    internal static bool IsSelfBilled(Invoice invoice) => invoice.TypeCode is InvoiceTypeCode.SelfBilled or InvoiceTypeCode.SelfBilledDebitNote or InvoiceTypeCode.SelfBilledCreditNote;

    /// <summary>A credit note is written with negative amounts (ES.4.4).</summary>
    internal static decimal Sign(Invoice invoice) => invoice.TypeCode is InvoiceTypeCode.CreditNote or InvoiceTypeCode.SelfBilledCreditNote ? -1 : 1;

    /// <summary>
    /// What the tax identification is written in.
    /// </summary>
    internal static (string? Number, string Residence, string Person) TaxIdentification(Party party)
    {
        // The country is trimmed and upper-cased. "ES" gives residence R, a country
        // FacturaeCodes.IsEu accepts gives U, and anything else gives E.
        string? country = party.Address?.CountryCode?.Trim().ToUpperInvariant();
        string residence = country == "ES" ? "R" : FacturaeCodes.IsEu(country) ? "U" : "E";
        // The bare NIF: the "ES" of the VAT prefix was never part of it.
        string? number = (party.VatId ?? party.TaxNumber ?? party.LegalRegistrationId?.Value)?.Trim().Replace(" ", string.Empty, StringComparison.Ordinal);

        // The prefix is stripped only for Spanish residents and only when something follows it, so
        // "ESB12345678" becomes "B12345678", while a bare "ES" is left as it is.
        if (residence == "R" && number is { Length: > 2 } s && s.StartsWith("ES", StringComparison.OrdinalIgnoreCase))
        {
            number = s[2..];
        }

        // The first letter of a Spanish NIF says what it is: a person's, or a
        // body's. Guessing F would reject a company.
        string person = residence == "R" && number is { Length: > 0 } g && (char.IsAsciiDigit(g[0]) || "KLMXYZ".Contains(char.ToUpperInvariant(g[0]), StringComparison.Ordinal)) ? "F" : "J";
        // Residents whose number starts with a digit or with K, L, M, X, Y or Z get F, for example
        // "12345678Z". Every other case gets J, including "B12345678", any non-resident and a
        // missing number.
        return (number, residence, person);
    }

    /// <summary>
    /// Non-blank address lines are trimmed and joined with ", "; with only Line1 and Line3 filled
    /// you get "Line1, Line3".
    /// </summary>
    internal static string AddressLine(PostalAddress address) => string.Join(", ", new[] { address.Line1, address.Line2, address.Line3 }.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!.Trim()));

    /// <summary>
    /// Post code and city are trimmed and joined by a space, for example "75001 Paris", and either
    /// one is left out when it is blank.
    /// </summary>
    internal static string OverseasTown(PostalAddress address) => string.Join(' ', new[] { address.PostCode, address.City }.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!.Trim()));

    /// <summary>
    /// Falls back from the subdivision to the city and then to an empty string, so Province always
    /// receives a value.
    /// </summary>
    internal static string Province(PostalAddress address) => (address.CountrySubdivision ?? address.City ?? string.Empty).Trim();

    /// <summary>The notes, the payment terms and the additional payment terms.</summary>
    internal static string? AdditionalInformation(Invoice invoice)
    {
        // Keeps this order: note texts, then the payment terms, then the additional payment terms.
        // Blank entries are dropped.
        var texts = invoice.Notes.Select(n => n.Text)
            .Concat(invoice.PaymentTerms is { } terms ? [terms] : [])
            .Concat(invoice.AdditionalPaymentTerms)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();

        // Returns null instead of an empty string when there is no text, which lets Invoice leave
        // AdditionalData out entirely.
        return texts.Count > 0 ? string.Join('\n', texts) : null;
    }

    /// <summary>
    /// The name of the good and, when there is one, what it is.
    /// The article code goes in its own element (ES.20.1) — so that the bare code that
    /// came with it is not sold as a description as well.
    /// </summary>
    internal static string ItemDescription(InvoiceLine line) => line.Description is { Length: > 0 } d ? line.Name + "\n" + d : line.Name;

    /// <summary>A BIC is written with the branch, and that branch has a name: the head office</summary>
    internal static string Bic(string bic) => bic.Length == 8 ? bic + "XXX" : bic;

    /// <summary>
    /// Whether the invoice must be converted (EeR.1.6.2.1).
    ///
    /// Foreign invoices are in euros always — the exchange rate goes along.
    /// </summary>
    internal static bool IsForeign(Invoice invoice)
        => !string.Equals(invoice.Currency?.Trim(), "EUR", StringComparison.OrdinalIgnoreCase);

    /// <summary>The date at which the rate was set — nothing else in FACTURAE says it.</summary>
    internal static DateOnly ExchangeRateDate(Invoice invoice, FacturaeOptions options)
        => options.ExchangeRateDate ?? invoice.TaxPointDate ?? invoice.DeliveryDate ?? invoice.IssueDate;

    /// <summary>
    /// Each block's tax, as euros that add up to <paramref name="vatInEuros"/>.
    ///
    /// Converting the already rounded euro total with the same rate would print, at
    /// times, a unit VAT one cent below the one given earlier by the invoice that
    /// corrects it — and refuse it (DH-01). The error is distributed over the blocks
    /// instead, the way an invoice in euros distributes it: from the net price.
    /// </summary>
    internal static decimal[] TaxAmountsInEuros(IReadOnlyList<VatBreakdown> breakdown, decimal vatInEuros, decimal rate)
    {
        // The result lines up index by index with the breakdown, and Invoice reads it by the same
        // index when writing each block's TaxAmount.
        var taxes = new decimal[breakdown.Count];
        decimal foreign = breakdown.Sum(b => b.TaxAmount);

        // A foreign total of zero, whether from an empty breakdown or from block taxes that cancel
        // out, would divide by zero. Each block is then converted directly with the rate instead,
        // and the sum is not forced to equal vatInEuros.
        if (foreign == 0)
        {
            // No amount to distribute by: there is nothing to round either.
            for (var i = 0; i < taxes.Length; i++)
            {
                taxes[i] = Math.Round(breakdown[i].TaxAmount * rate, 2, MidpointRounding.AwayFromZero);
            }

            return taxes;
        }

        var biggest = 0;

        for (var i = 0; i < taxes.Length; i++)
        {
            // Each block gets its share of the euro total in proportion to its foreign tax,
            // rounded to cents. With three blocks of 1 and a euro total of 1.00, each share is
            // 0.33 and the shares add up to 0.99.
            taxes[i] = Math.Round((vatInEuros * breakdown[i].TaxAmount) / foreign, 2, MidpointRounding.AwayFromZero);

            // Blocks are compared by absolute tax, and a tie keeps the earlier index because the
            // comparison is strict.
            if (Math.Abs(breakdown[i].TaxAmount) > Math.Abs(breakdown[biggest].TaxAmount))
            {
                biggest = i;
            }
        }

        // The residual of the rounding goes to the largest block, where it costs least.
        taxes[biggest] += vatInEuros - taxes.Sum();

        // In the three-block example, the missing 0.01 lands on index 0, giving 0.34, 0.33 and
        // 0.33, which add up to exactly 1.00.
        return taxes;
    }

    /// <summary>
    /// The tax period (ES.20.6). The period of the document when it has one; the month
    /// the corrected invoice was issued in, when it does not; the month of issue, when nothing does.
    /// </summary>
    internal static (DateOnly Start, DateOnly End) TaxPeriod(Invoice invoice)
    {
        // The document's own period is used only when both its start and its end are set.
        if (invoice.Period is { Start: { } start, End: { } end })
        {
            return (start, end);
        }

        // Only the first preceding invoice is looked at. Its issue date is used when known, and
        // the invoice's own issue date otherwise.
        DateOnly issue = invoice.PrecedingInvoices.Count > 0 ? invoice.PrecedingInvoices[0].IssueDate ?? invoice.IssueDate : invoice.IssueDate;
        var month = new DateOnly(issue.Year, issue.Month, 1);
        // Going from the first of the month, one month forward and one day back gives the month's
        // last day. An issue on the 17th of a 30-day month yields the 1st to the 30th.
        return (month, month.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Holds the per-invoice state for a single pass. An instance writes one document and is not
    /// reused.
    /// </summary>
    private sealed class Writer
    {
        private readonly XmlWriter _x;
        private readonly Invoice _invoice;
        private readonly FacturaeOptions _options;
        /// <summary>
        /// Is -1 for credit notes and 1 otherwise, and multiplies every amount and quantity
        /// written, apart from unit prices, rates and percentages.
        /// </summary>
        private readonly decimal _sign;
        private readonly InvoiceTotals _totals;
        /// <summary>
        /// Sums the withheld taxes supplied in the options; the Invoice itself carries none.
        /// </summary>
        private readonly decimal _withheld;
        /// <summary>
        /// Is set only for a foreign invoice that has an exchange rate, and every euro equivalent
        /// and ExchangeRateDetails depends on it. A euro invoice, or a foreign one without a rate,
        /// leaves it null, and then no euro figures are written.
        /// </summary>
        private readonly decimal? _rate;

        public Writer(XmlWriter x, Invoice invoice, FacturaeOptions options)
        {
            _x = x;
            _invoice = invoice;
            _options = options;
            _sign = FacturaeWriter.Sign(invoice);
            _totals = invoice.Totals;
            _withheld = options.WithheldTaxes.Sum(t => t.Amount);
            _rate = FacturaeWriter.IsForeign(invoice) ? invoice.TaxCurrencyExchangeRate : null;
        }

        // What is paid, and what the buyer must pay.
        private decimal Outstanding => _totals.TaxInclusive - _totals.Prepaid;

        /// <summary>
        /// With a total of 121, a prepayment of 21 and 15 withheld, Outstanding is 100 and
        /// Executable is 85.
        /// </summary>
        private decimal Executable => Outstanding - _withheld;

        public void Write()
        {
            _x.WriteStartDocument();
            _x.WriteStartElement("fe", "Facturae", "http://www.facturae.gob.es/formato/Versiones/Facturaev3_2_2.xml");
            _x.WriteAttributeString("xmlns", "ds", null, "http://www.w3.org/2000/09/xmldsig#");
            // The file header must come first because it carries batch totals that are computed
            // from the same state as the invoice body.
            FileHeader();

            _x.WriteStartElement("Parties");
            // The seller never has administrative centres. Only the buyer gets the centres given
            // in the options.
            BusinessParty("SellerParty", _invoice.Seller, Array.Empty<FacturaeCentre>());
            BusinessParty("BuyerParty", _invoice.Buyer, _options.BuyerCentres);
            _x.WriteEndElement();

            _x.WriteStartElement("Invoices");
            Invoice();
            _x.WriteEndElement();

            _x.WriteEndElement();
            _x.WriteEndDocument();
        }

        /// <summary>
        /// Describes a batch that holds this single invoice, so InvoicesCount is fixed at 1 and the
        /// batch totals equal the invoice's own totals.
        /// </summary>
        private void FileHeader()
        {
            _x.WriteStartElement("FileHeader");
            _x.WriteElementString("SchemaVersion", "3.2.2");
            _x.WriteElementString("Modality", "I");
            _x.WriteElementString("InvoiceIssuerType", FacturaeWriter.IsSelfBilled(_invoice) ? "RE" : "EM");

            _x.WriteStartElement("Batch");
            // Concatenates the seller's number, the series code and the invoice number, with a
            // null part adding nothing. The result is cut to its first 70 characters.
            var identifier = FacturaeWriter.TaxIdentification(_invoice.Seller).Number + _options.SeriesCode + _invoice.Number;
            _x.WriteElementString("BatchIdentifier", identifier.Length > 70 ? identifier[..70] : identifier);
            _x.WriteElementString("InvoicesCount", "1");
            Amount("TotalInvoicesAmount", _totals.TaxInclusive);
            Amount("TotalOutstandingAmount", Outstanding);
            Amount("TotalExecutableAmount", Executable);
            _x.WriteElementString("InvoiceCurrencyCode", _invoice.Currency);
            _x.WriteEndElement();

            _x.WriteEndElement();
        }

        /// <summary>An amount, in the invoice's currency and — when it is not euros — in them too.</summary>
        private void Amount(string element, decimal value, decimal? euros = null)
        {
            _x.WriteStartElement(element);
            // The foreign amount is signed and printed with up to eight decimals.
            _x.WriteElementString("TotalAmount", FacturaeWriter.Up8(_sign * value));

            if (_rate is { } rate)
            {
                // A precomputed euro figure is used when one is given. Otherwise the unsigned
                // value is converted with the rate and rounded to cents, and the sign is applied
                // afterwards. A value of 100 at a rate of 0.9 gives 90.00, or -90.00 on a credit
                // note.
                _x.WriteElementString("EquivalentInEuros", FacturaeWriter.Two(_sign * (euros ?? Math.Round(value * rate, 2, MidpointRounding.AwayFromZero))));
            }

            _x.WriteEndElement();
        }

        private void BusinessParty(string element, Party party, IReadOnlyList<FacturaeCentre> centres)
        {
            (string? number, string residence, string person) = FacturaeWriter.TaxIdentification(party);

            _x.WriteStartElement(element);
            _x.WriteStartElement("TaxIdentification");
            _x.WriteElementString("PersonTypeCode", person);
            _x.WriteElementString("ResidenceTypeCode", residence);
            _x.WriteElementString("TaxIdentificationNumber", number);
            _x.WriteEndElement();

            if (centres.Count > 0)
            {
                _x.WriteStartElement("AdministrativeCentres");

                foreach (FacturaeCentre centre in centres)
                {
                    _x.WriteStartElement("AdministrativeCentre");
                    _x.WriteElementString("CentreCode", centre.Code.Trim());
                    // The role's numeric value is printed with two digits, so 1 becomes "01".
                    _x.WriteElementString("RoleTypeCode", ((int)centre.Role).ToString("00", CultureInfo.InvariantCulture));

                    if (centre.Name is { } name)
                    {
                        _x.WriteElementString("Name", name);
                    }

                    // Every centre repeats the party's own address; a centre has no address of its
                    // own.
                    Address(party.Address);
                    _x.WriteEndElement();
                }

                _x.WriteEndElement();
            }

            _x.WriteStartElement("LegalEntity");
            _x.WriteElementString("CorporateName", party.Name);

            if (party.TradingName is { } trading)
            {
                _x.WriteElementString("TradeName", trading);
            }

            Address(party.Address);

            // The block is opened only when at least one of phone, email or name is not null.
            if (party.Contact is { } contact && (contact.Phone ?? contact.Email ?? contact.Name) is not null)
            {
                _x.WriteStartElement("ContactDetails");
                Optional("Telephone", contact.Phone);
                Optional("ElectronicMail", contact.Email);
                Optional("ContactPersons", contact.Name);
                _x.WriteEndElement();
            }

            _x.WriteEndElement();
            _x.WriteEndElement();
        }

        private void Address(PostalAddress address)
        {
            // Unlike TaxIdentification, this reads CountryCode without a null check, so the party
            // must have an address with a country code.
            string country = address.CountryCode.Trim().ToUpperInvariant();

            if (country == "ES")
            {
                _x.WriteStartElement("AddressInSpain");
                _x.WriteElementString("Address", FacturaeWriter.AddressLine(address));
                // PostCode goes through as it is after trimming. Town falls back to an empty
                // string when the city is missing.
                _x.WriteElementString("PostCode", address.PostCode?.Trim());
                _x.WriteElementString("Town", address.City?.Trim() ?? string.Empty);
                _x.WriteElementString("Province", FacturaeWriter.Province(address));
            }
            else
            {
                _x.WriteStartElement("OverseasAddress");
                _x.WriteElementString("Address", FacturaeWriter.AddressLine(address));
                _x.WriteElementString("PostCodeAndTown", FacturaeWriter.OverseasTown(address));
                _x.WriteElementString("Province", FacturaeWriter.Province(address));
            }

            // The two-letter code is converted by FacturaeCodes.Alpha3, because the CountryCode
            // element comes last in both address forms.
            _x.WriteElementString("CountryCode", FacturaeCodes.Alpha3(country));
            _x.WriteEndElement();
        }

        private void Optional(string element, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // The value is trimmed when written, while whitespace-only values are skipped
                // entirely.
                _x.WriteElementString(element, value!.Trim());
            }
        }

        private void Invoice()
        {
            // The child elements follow the schema's order: header, issue data, taxes, withheld
            // taxes, totals, items, payment, legal literals and additional data.
            _x.WriteStartElement("Invoice");
            Header();
            IssueData();

            _x.WriteStartElement("TaxesOutputs");

            // The breakdown in euros — a conversion on top of the euros already rounded at
            // DH-01 would print, at times, cents the law refuses (DH-01).
            var breakdown = _invoice.VatBreakdown;
            // Precomputed euro taxes are used only when the invoice is foreign and also supplies
            // its VAT total in the tax currency. Otherwise each block's tax is converted on its
            // own in Amount.
            decimal[]? taxesInEuros = _rate is { } rate && _invoice.VatTotalInTaxCurrency is { } vatInEuros ? FacturaeWriter.TaxAmountsInEuros(breakdown, vatInEuros, rate) : null;

            for (var i = 0; i < breakdown.Count; i++)
            {
                VatBreakdown vat = breakdown[i];
                _x.WriteStartElement("Tax");
                _x.WriteElementString("TaxTypeCode", FacturaeCodes.TaxType(vat.Category));
                // A block without a rate is written as "0.00".
                _x.WriteElementString("TaxRate", FacturaeWriter.Two(vat.Rate.GetValueOrDefault()));
                Amount("TaxableBase", vat.TaxableAmount);
                Amount("TaxAmount", vat.TaxAmount, taxesInEuros?[i]);
                _x.WriteEndElement();
            }

            _x.WriteEndElement();

            // Withheld taxes come only from the options, and the element is left out when there
            // are none.
            if (_options.WithheldTaxes.Count > 0)
            {
                _x.WriteStartElement("TaxesWithheld");

                foreach (FacturaeTax withheld in _options.WithheldTaxes)
                {
                    _x.WriteStartElement("Tax");
                    _x.WriteElementString("TaxTypeCode", withheld.TaxTypeCode);
                    _x.WriteElementString("TaxRate", FacturaeWriter.Two(withheld.Rate));
                    Amount("TaxableBase", withheld.TaxableBase);
                    Amount("TaxAmount", withheld.Amount);
                    _x.WriteEndElement();
                }

                _x.WriteEndElement();
            }

            Totals();

            _x.WriteStartElement("Items");
            var number = 0;

            // Lines that are not counted are skipped, and the running number increases only for
            // the lines that are written. It gives 1, 2, 3 to the lines written.
            foreach (InvoiceLine line in _invoice.Lines.Where(l => l.IsCounted))
            {
                Line(line, ++number);
            }

            _x.WriteEndElement();

            PaymentDetails();

            // The exemptions' own reasons, their distinct ones: what the law quotes when
            // it enumerates the operations that are not taxed.
            var exemptions = _invoice.VatBreakdown.Select(v => v.ExemptionReason)
                .Concat(_invoice.Lines.Select(l => l.Vat.ExemptionReason))
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (exemptions.Count > 0)
            {
                _x.WriteStartElement("LegalLiterals");

                foreach (var reference in exemptions)
                {
                    _x.WriteElementString("LegalReference", reference);
                }

                _x.WriteEndElement();
            }

            // A corrective invoice names its predecessor in the Corrective header block, so
            // RelatedInvoice is filled only for other invoices that have a preceding one.
            string? related = FacturaeWriter.IsCorrective(_invoice) || _invoice.PrecedingInvoices.Count == 0 ? null : _invoice.PrecedingInvoices[0].Number;
            string? text = FacturaeWriter.AdditionalInformation(_invoice);

            if (related is not null || text is not null)
            {
                _x.WriteStartElement("AdditionalData");
                Optional("RelatedInvoice", related);
                Optional("InvoiceAdditionalInformation", text);
                _x.WriteEndElement();
            }

            _x.WriteEndElement();
        }

        private void Header()
        {
            _x.WriteStartElement("InvoiceHeader");
            _x.WriteElementString("InvoiceNumber", _invoice.Number);
            Optional("InvoiceSeriesCode", _options.SeriesCode);
            _x.WriteElementString("InvoiceDocumentType", FacturaeWriter.IsSelfBilled(_invoice) ? "AF" : "FC");

            bool corrective = FacturaeWriter.IsCorrective(_invoice);
            _x.WriteElementString("InvoiceClass", corrective ? "OR" : "OO");

            if (corrective)
            {
                // A corrective invoice needs at least one preceding invoice here, and only the
                // first is written.
                PrecedingInvoice preceding = _invoice.PrecedingInvoices[0];
                _x.WriteStartElement("Corrective");
                _x.WriteElementString("InvoiceNumber", preceding.Number);
                _x.WriteElementString("ReasonCode", _options.CorrectionReasonCode);
                // The description is looked up from the same reason code, so the two elements
                // always match.
                _x.WriteElementString("ReasonDescription", FacturaeCodes.ReasonText(_options.CorrectionReasonCode));

                (DateOnly start, DateOnly end) = FacturaeWriter.TaxPeriod(_invoice);
                _x.WriteStartElement("TaxPeriod");
                Date("StartDate", start);
                Date("EndDate", end);
                _x.WriteEndElement();

                // Credit notes are written by differences ("02"). Every other corrective type is
                // written as a full replacement ("01").
                bool differences = _sign < 0;
                _x.WriteElementString("CorrectionMethod", differences ? "02" : "01");
                _x.WriteElementString("CorrectionMethodDescription", differences ? "Rectificación por diferencias" : "Rectificación íntegra");

                if (preceding.IssueDate is { } issued)
                {
                    Date("InvoiceIssueDate", issued);
                }

                _x.WriteEndElement();
            }

            _x.WriteEndElement();
        }

        private void Date(string element, DateOnly date) => _x.WriteElementString(element, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        private void IssueData()
        {
            _x.WriteStartElement("InvoiceIssueData");
            Date("IssueDate", _invoice.IssueDate);

            // The tax point date is preferred, with the delivery date as the fallback, and the
            // element is left out when neither is present.
            if ((_invoice.TaxPointDate ?? _invoice.DeliveryDate) is { } point)
            {
                Date("OperationDate", point);
            }

            if (_invoice.Period is { Start: { } start, End: { } end })
            {
                _x.WriteStartElement("InvoicingPeriod");
                Date("StartDate", start);
                Date("EndDate", end);
                _x.WriteEndElement();
            }

            _x.WriteElementString("InvoiceCurrencyCode", _invoice.Currency);

            // With a rate, the exchange details are written and the tax currency is fixed to EUR.
            // Without one, the tax currency repeats the invoice currency.
            if (_rate is { } rate)
            {
                _x.WriteStartElement("ExchangeRateDetails");
                _x.WriteElementString("ExchangeRate", FacturaeWriter.Up8(rate));
                Date("ExchangeRateDate", FacturaeWriter.ExchangeRateDate(_invoice, _options));
                _x.WriteEndElement();

                _x.WriteElementString("TaxCurrencyCode", "EUR");
            }
            else
            {
                _x.WriteElementString("TaxCurrencyCode", _invoice.Currency);
            }

            _x.WriteElementString("LanguageName", _options.Language);
            Optional("ReceiverTransactionReference", _invoice.PurchaseOrderReference);
            Optional("FileReference", _invoice.BuyerReference);
            Optional("ReceiverContractReference", _invoice.ContractReference);
            _x.WriteEndElement();
        }

        private void Totals()
        {
            _x.WriteStartElement("InvoiceTotals");
            // The gross total is the sum of the line nets, before document-level discounts and
            // charges.
            _x.WriteElementString("TotalGrossAmount", FacturaeWriter.Up8(_sign * _totals.LineNetTotal));

            // The same list is split by IsCharge into discounts and charges. Each group is
            // written, and totalled below, only when it is not empty.
            System.Collections.Generic.List<AllowanceCharge> discounts = _invoice.AllowancesAndCharges.Where(a => !a.IsCharge).ToList();
            System.Collections.Generic.List<AllowanceCharge> charges = _invoice.AllowancesAndCharges.Where(a => a.IsCharge).ToList();
            Adjustments("GeneralDiscounts", "Discount", discounts.Select(a => (Reason(a.Reason, a.ReasonCode, "Descuento"), a.Percentage, a.Amount)));
            Adjustments("GeneralSurcharges", "Charge", charges.Select(a => (Reason(a.Reason, a.ReasonCode, "Cargo"), a.Percentage, a.Amount)));

            if (discounts.Count > 0)
            {
                _x.WriteElementString("TotalGeneralDiscounts", FacturaeWriter.Up8(_sign * _totals.AllowanceTotal));
            }

            if (charges.Count > 0)
            {
                _x.WriteElementString("TotalGeneralSurcharges", FacturaeWriter.Up8(_sign * _totals.ChargeTotal));
            }

            _x.WriteElementString("TotalGrossAmountBeforeTaxes", FacturaeWriter.Up8(_sign * _totals.TaxExclusive));
            _x.WriteElementString("TotalTaxOutputs", FacturaeWriter.Up8(_sign * _totals.VatTotal));
            _x.WriteElementString("TotalTaxesWithheld", FacturaeWriter.Up8(_sign * _withheld));

            _x.WriteElementString("InvoiceTotal", FacturaeWriter.Up8(_sign * _totals.TaxInclusive));

            // The whole prepaid amount is written as a single payment on account dated on the
            // issue date, and only when it is not zero.
            if (_totals.Prepaid != 0)
            {
                _x.WriteStartElement("PaymentsOnAccount");
                _x.WriteStartElement("PaymentOnAccount");
                Date("PaymentOnAccountDate", _invoice.IssueDate);
                _x.WriteElementString("PaymentOnAccountAmount", FacturaeWriter.Up8(_sign * _totals.Prepaid));
                _x.WriteEndElement();
                _x.WriteEndElement();
            }

            _x.WriteElementString("TotalOutstandingAmount", FacturaeWriter.Up8(_sign * Outstanding));

            if (_totals.Prepaid != 0)
            {
                _x.WriteElementString("TotalPaymentsOnAccount", FacturaeWriter.Up8(_sign * _totals.Prepaid));
            }

            // Executable is Outstanding less withheld, so it is the same figure as
            // TotalExecutableAmount in the file header.
            _x.WriteElementString("TotalExecutableAmount", FacturaeWriter.Up8(_sign * Executable));
            _x.WriteEndElement();
        }

        private static string Reason(string? reason, string? code, string fallback)
        {
            // Falls back from the free-text reason to the reason code and then to the given
            // default, for example "Descuento".
            return string.IsNullOrWhiteSpace(reason) ? string.IsNullOrWhiteSpace(code) ? fallback : code! : reason!;
        }

        private void Adjustments(string list, string item, System.Collections.Generic.IEnumerable<(string Reason, decimal? Percentage, decimal Amount)> entries)
        {
            // The entries are materialised once, so the empty check and the loop run over the same
            // items.
            System.Collections.Generic.List<(string Reason, decimal? Percentage, decimal Amount)> all = entries.ToList();

            if (all.Count == 0)
            {
                return;
            }

            _x.WriteStartElement(list);

            foreach ((string reason, decimal? percentage, decimal amount) in all)
            {
                _x.WriteStartElement(item);
                // Element names are built from the item name, so "Discount" gives DiscountReason,
                // DiscountRate and DiscountAmount.
                _x.WriteElementString(item + "Reason", reason);

                if (percentage is { } p)
                {
                    // Percentages are written unsigned, while the amount below carries the
                    // credit-note sign.
                    _x.WriteElementString(item + "Rate", FacturaeWriter.Up8(p));
                }

                _x.WriteElementString(item + "Amount", FacturaeWriter.Up8(_sign * amount));
                _x.WriteEndElement();
            }

            _x.WriteEndElement();
        }

        private void Line(InvoiceLine line, int number)
        {
            decimal net = line.NetAmountFor(_invoice);
            System.Collections.Generic.List<LineAllowanceCharge> discounts = line.AllowancesAndCharges.Where(a => !a.IsCharge).ToList();
            System.Collections.Generic.List<LineAllowanceCharge> charges = line.AllowancesAndCharges.Where(a => a.IsCharge).ToList();
            // TotalCost is the amount before the line's own adjustments: a net of 90 with a
            // discount of 10 gives 100.
            decimal gross = net + discounts.Sum(a => a.Amount) - charges.Sum(a => a.Amount);
            // The price is per base quantity. A price of 12 per 10 units gives 1.2, and a missing
            // or zero base quantity divides by 1.
            decimal unitPrice = line.NetPrice / (line.BaseQuantity is { } per && per != 0 ? per : 1);

            _x.WriteStartElement("InvoiceLine");
            // The line's id is used when it is plain digits with no sign or whitespace. Anything
            // else falls back to the running number.
            _x.WriteElementString("SequenceNumber", line.Id is { Length: > 0 } id && int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out int given) ? given.ToString(CultureInfo.InvariantCulture) : number.ToString(CultureInfo.InvariantCulture));
            _x.WriteElementString("ItemDescription", FacturaeWriter.ItemDescription(line));
            // The quantity carries the credit-note sign and is printed as an invariant decimal
            // with no rounding.
            _x.WriteElementString("Quantity", (_sign * line.Quantity).ToString(CultureInfo.InvariantCulture));
            _x.WriteElementString("UnitOfMeasure", FacturaeCodes.Unit(line.UnitCode));
            _x.WriteElementString("UnitPriceWithoutTax", FacturaeWriter.Up8(unitPrice));
            _x.WriteElementString("TotalCost", FacturaeWriter.Up8(_sign * gross));

            Adjustments("DiscountsAndRebates", "Discount", discounts.Select(a => (Reason(a.Reason, a.ReasonCode, "Descuento"), a.Percentage, a.Amount)));
            Adjustments("Charges", "Charge", charges.Select(a => (Reason(a.Reason, a.ReasonCode, "Cargo"), a.Percentage, a.Amount)));

            _x.WriteElementString("GrossAmount", FacturaeWriter.Up8(_sign * net));

            _x.WriteStartElement("TaxesOutputs");
            _x.WriteStartElement("Tax");
            _x.WriteElementString("TaxTypeCode", FacturaeCodes.TaxType(line.Vat.Code));
            _x.WriteElementString("TaxRate", FacturaeWriter.Two(line.Vat.Rate.GetValueOrDefault()));
            // Only the line's taxable base is written, equal to its net; the line carries no tax
            // amount of its own.
            Amount("TaxableBase", net);
            _x.WriteEndElement();
            _x.WriteEndElement();

            if (line.Period is { Start: { } start, End: { } end })
            {
                _x.WriteStartElement("LineItemPeriod");
                Date("StartDate", start);
                Date("EndDate", end);
                _x.WriteEndElement();
            }

            Optional("AdditionalLineItemInformation", line.Note);
            Optional("ArticleCode", line.SellerItemId);
            _x.WriteEndElement();
        }

        private void PaymentDetails()
        {
            PaymentInstructions? payment = _invoice.Payment;

            // Without payment instructions, no PaymentDetails element is written.
            if (payment is null)
            {
                return;
            }

            _x.WriteStartElement("PaymentDetails");
            _x.WriteStartElement("Installment");
            // A single instalment, due on the due date or else the issue date, for the executable
            // amount rounded to cents.
            Date("InstallmentDueDate", _invoice.DueDate ?? _invoice.IssueDate);
            _x.WriteElementString("InstallmentAmount", FacturaeWriter.Two(_sign * Executable));
            _x.WriteElementString("PaymentMeans", FacturaeCodes.PaymentMeans(payment.MeansCode));

            // Only the first credit transfer is written.
            if (payment.CreditTransfers.Count > 0 && payment.CreditTransfers[0] is { } transfer)
            {
                Account("AccountToBeCredited", transfer.AccountId, transfer.ServiceProviderId);
            }

            Optional("PaymentReconciliationReference", payment.RemittanceInformation);

            // The account to be debited is written only when the direct debit names a debited
            // account.
            if (payment.DirectDebit is { DebitedAccountId: { } debited } mandate)
            {
                Account("AccountToBeDebited", debited, mandate.DebtorServiceProviderId);
            }

            _x.WriteEndElement();
            _x.WriteEndElement();
        }

        private void Account(string element, string account, string? bic)
        {
            _x.WriteStartElement(element);
            // Both IBAN and BIC are compacted by PaymentInstructions.Compact, and the BIC is then
            // extended with the head-office branch when it has eight characters.
            _x.WriteElementString("IBAN", PaymentInstructions.Compact(account));

            if (bic is { Length: > 0 })
            {
                _x.WriteElementString("BIC", FacturaeWriter.Bic(PaymentInstructions.Compact(bic)));
            }

            _x.WriteEndElement();
        }
    }
}

/*
 * Turns an Invoice and its write options into a FatturaPA v1.2 XDocument. Public static helpers
 * parse VAT ids, choose the recipient and format codes, map document types both ways and build the
 * VAT summary, and a private Writer assembles the tree. Writer.Write resolves the recipient first,
 * then builds the body, then the header parties, and only then appends the Causale entries to
 * DatiGeneraliDocumento. Many facts the target elements cannot hold, because they are too long,
 * malformed or have no slot, are pushed through Keyed into one shared list, which Causale writes
 * out last as bracket-prefixed text. Overflow inside a line goes instead to AltriDatiGestionali
 * entries on that line, where a trailing plus on the key marks each continuation piece.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Writes a FatturaPA v1.2 document from an <see cref="Invoice"/> value.
/// </summary>
internal static partial class FatturaPAWriter
{
    /// <summary>The placeholder document identifier used where none is known.</summary>
    internal const string NotAvailable = "ND";

    /// <summary>
    /// The ISO country prefix and the remainder of a VAT identifier.
    /// </summary>
    public static (string Code, string Value)? TaxId(string? vatId)
    {
        // A null id gives no pair. Callers then fall back: the seller to IT with an empty code,
        // the carrier to two empty strings. The buyer omits IdFiscaleIVA, and the representative
        // omits its whole element.
        if (vatId == null) return null;

        // All whitespace is dropped before the prefix test, so " it 01234 567" becomes
        // "it01234567" and yields ("IT", "01234567"). Only the two-letter prefix is upper-cased;
        // the remainder keeps its case.
        var value = new string(vatId.Where(c => !char.IsWhiteSpace(c)).ToArray());

        // Needs at least three characters, the first two ASCII letters. "IT" alone or "1234"
        // yields null rather than an empty code.
        return value.Length > 2 && char.IsAsciiLetter(value[0]) && char.IsAsciiLetter(value[1])
            ? (value[..2].ToUpperInvariant(), value[2..])
            : null;
    }

    /// <summary>
    /// The transmission's recipient: the six-character office code, the <c>0000000</c> that
    /// routes through the PEC, or <c>XXXXXXX</c> for a foreign buyer, and the format code
    /// the recipient implies.
    /// </summary>
    public static (string Format, string Recipient, string? Pec) Recipient(Invoice invoice, FatturaPAWriteOptions options)
    {
        // The buyer's electronic address decides PEC delivery and, unless the options override it,
        // the recipient code.
        var address = invoice.Buyer.ElectronicAddress;

        // Only scheme 0202 is taken as a PEC address. Its value is returned separately and later
        // becomes PECDestinatario.
        string? pec = address?.Scheme == "0202" ? address.Value : null;

        // Without an explicit code, the address value is used for schemes 0201 or 0205. A buyer
        // whose country is set, is not IT and has no PEC gets XXXXXXX. Everyone else, including a
        // buyer with no address country, gets 0000000.
        var recipient = options.RecipientCode ?? (
            address?.Scheme is "0201" or "0205" ? address.Value
            : invoice.Buyer.Address?.CountryCode is { } country
              && !string.Equals(country, "IT", StringComparison.OrdinalIgnoreCase)
              && pec == null
                    ? "XXXXXXX"
                    : "0000000");

        // Normalizes whatever was chosen, including an option value, so " abc123 " becomes
        // "ABC123".
        recipient = recipient.Trim().ToUpperInvariant();

        // Unless set, the format follows the recipient's length. A six-character code such as
        // ABC123 gives FPA12, while the seven-character 0000000 or XXXXXXX gives FPR12. The same
        // value becomes the root's versione attribute.
        var format = options.FormatCode ?? (recipient.Length == 6 ? "FPA12" : "FPR12");
        return (format, recipient, pec);
    }

    /// <summary>The FatturaPA document type a document type code maps to.</summary>
    public static string DocumentType(InvoiceTypeCode code) => code switch
    {
        InvoiceTypeCode.CreditNote => "TD04",
        InvoiceTypeCode.Prepayment => "TD02",
        _ when code == (InvoiceTypeCode)383 => "TD05",
        _ => "TD01",
    };

    /// <summary>
    /// The document type code a FatturaPA document type carries.
    /// </summary>
    public static InvoiceTypeCode TypeCode(string documentType) => documentType switch
    {
        "TD02" or "TD03" => InvoiceTypeCode.Prepayment,
        "TD04" => InvoiceTypeCode.CreditNote,
        "TD05" => (InvoiceTypeCode)383,
        _ => InvoiceTypeCode.Commercial,
    };

    /// <summary>
    /// Only the root element is created in this namespace, under the p prefix. Every child below is
    /// built with an unqualified name and so stays in no namespace.
    /// </summary>
    public static readonly XNamespace Ns = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";

    /// <summary>Serializes <paramref name="invoice"/> as a FatturaPA v1.2 document.</summary>
    public static XDocument Write(Invoice invoice, FatturaPAWriteOptions options)
        => new Writer(invoice, options).Write();

    /// <summary>
    /// Accepts two upper-case letters, two digits, then 11 to 30 upper-case letters or digits.
    /// Spaces or lower case fail, and Payment then keys the raw account id as BT-84 instead of
    /// writing IBAN.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$", RegexOptions.CultureInvariant)]
    private static partial Regex Iban();

    /// <summary>
    /// Accepts 8 or 11 characters: six letters, a letter or a digit 2–9, a letter other than O or a
    /// digit, and an optional three-character tail. A value that fails is keyed as BT-86.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{6}[A-Z2-9][A-NP-Z0-9]([A-Z0-9]{3})?$", RegexOptions.CultureInvariant)]
    private static partial Regex Bic();

    /// <summary>
    /// Matches a two-letter office, a dash and 1 to 20 letters or digits, such as RM-123456. The
    /// named groups feed Ufficio and NumeroREA.
    /// </summary>
    [GeneratedRegex(@"^(?<office>[A-Z]{2})-(?<number>[A-Za-z0-9]{1,20})$", RegexOptions.CultureInvariant)]
    public static partial Regex Rea();

    /// <summary>
    /// One row of the VAT summary: a rate, a nature, a split flag and an exemption reason
    /// together with the group's taxable amount and the VAT it carries.
    /// </summary>
    internal sealed record SummaryGroup(
        decimal Rate,
        string? Nature,
        bool Split,
        decimal Taxable,
        decimal Tax,
        string? Reason);

    /// <summary>
    /// The VAT summary: one row per distinct rate, nature and split flag across the
    /// invoice's lines and document allowances.
    /// </summary>
    /// <remarks>
    /// A document allowance counts with its sign, and a line only when it is counted.
    /// </remarks>
    public static IReadOnlyList<SummaryGroup> Groups(Invoice invoice)
    {
        // Groups live in a list in first-seen order, so the DatiRiepilogo rows follow the order in
        // which each rate, nature and split combination first appears.
        var groups = new List<(decimal Rate, string? Nature, bool Split, decimal Taxable, string? Reason)>();

        // Merges an amount into the group with the same rate, nature and split flag, or starts a
        // new group with that amount.
        void Add(VatCategory vat, decimal amount)
        {
            // The key ignores the exemption reason. A missing rate counts as 0, so an unrated
            // category joins a 0% group with the same nature and split flag.
            var key = (vat.Rate.GetValueOrDefault(), FatturaPAMapping.Nature(vat), vat.Code == VatCategoryCode.SplitPayment);
            var index = groups.FindIndex(g => g.Rate == key.Item1 && g.Nature == key.Item2 && g.Split == key.Item3);
            if (index < 0)
                groups.Add((key.Item1, key.Item2, key.Item3, amount, vat.ExemptionReason));
            else
            {
                var group = groups[index];
                // Amounts accumulate. The reason stays the first non-null one seen for the group,
                // so a later, different reason is dropped.
                groups[index] = group with { Taxable = group.Taxable + amount, Reason = group.Reason ?? vat.ExemptionReason };
            }
        }

        // Lines that are not counted are left out here, by the same test Body uses when writing
        // DettaglioLinee.
        foreach (var line in invoice.Lines)
            if (line.IsCounted) Add(line.Vat, line.NetAmountFor(invoice));

        // Every document allowance or charge is added, including the ones Body moves to
        // DatiCassaPrevidenziale. Example: lines of 100 and 50 at 22% plus a 10 allowance at 22%
        // give one group with taxable 140.
        foreach (var item in invoice.AllowancesAndCharges)
            Add(item.Vat, item.IsCharge ? item.Amount : -item.Amount);

        // Taxable and tax are rounded once per group, from the unrounded sum. Taxable 140 at 22
        // gives 140 × 22 / 100 = 30.8 before InvoiceCalculator.Round.
        return [.. groups.Select(g => new SummaryGroup(
            g.Rate, g.Nature, g.Split,
            InvoiceCalculator.Round(g.Taxable),
            InvoiceCalculator.Round(g.Taxable * g.Rate / 100),
            g.Reason))];
    }

    /// <summary>
    /// The part of the invoice's VAT that the buyer holds rather than remits.
    /// </summary>
    public static decimal SplitPaymentVat(Invoice invoice)
        => invoice.VatBreakdown.Where(b => b.Category == VatCategoryCode.SplitPayment).Sum(b => b.TaxAmount);

    /// <summary>
    /// The document allowances and charges that the fund retention raised.
    /// </summary>
    /// <remarks>
    /// A charge matches on amount and VAT. An amount that matches twice belongs to the
    /// first fund that asked for it.
    /// </remarks>
    public static HashSet<int> PensionFundCharges(Invoice invoice)
    {
        // Holds indices into AllowancesAndCharges; Body skips these indices when turning document
        // allowances into lines.
        var matched = new HashSet<int>();

        // Without Italy data or pension funds the set stays empty, and every allowance becomes a
        // line.
        foreach (var fund in invoice.Italy?.PensionFunds ?? [])
            for (var i = 0; i < invoice.AllowancesAndCharges.Count; i++)
            {
                var item = invoice.AllowancesAndCharges[i];
                // matched.Add returns false for an index an earlier fund already took, so the scan
                // moves on. Two funds of 40 against two identical charges of 40 therefore claim
                // indices 0 and 1. A fund claims at most one charge, and a fund with no match
                // claims nothing.
                if (item.IsCharge
                    && item.Amount == fund.Amount
                    && item.Vat.Code == fund.Vat.Code
                    && item.Vat.Rate.GetValueOrDefault() == fund.Vat.Rate.GetValueOrDefault()
                    && matched.Add(i))
                    break;
            }

        return matched;
    }

    /// <summary>
    /// Whether this line is subject to the withholding tax: every line when the invoice
    /// carries withholding and names no lines, otherwise only the named ones.
    /// </summary>
    public static bool IsWithheld(Invoice invoice, InvoiceLine line)
        => invoice.Italy is { WithholdingTaxes.Count: > 0, WithholdingLineIds: var lines }
           && (lines == null || line.Id != null && lines.Contains(line.Id));

    /// <summary>
    /// The six address terms the format keys by, one set per party.
    /// </summary>
    internal sealed record AddressTerms(
        string Line1,
        string Line2,
        string Line3,
        string City,
        string PostCode,
        string Subdivision);

    /// <summary>
    /// Term keys that Address uses for notes: a malformed or overflowing part of the seller's Sede
    /// is reported under these codes.
    /// </summary>
    public static readonly AddressTerms SellerAddress = new("BT-35", "BT-36", "BT-162", "BT-37", "BT-38", "BT-39");
    /// <summary>
    /// The same six roles for the buyer's Sede.
    /// </summary>
    public static readonly AddressTerms BuyerAddress = new("BT-50", "BT-51", "BT-163", "BT-52", "BT-53", "BT-54");
    /// <summary>
    /// The same six roles for the delivery address. Transport uses them both through Address and
    /// when the address is too incomplete to write.
    /// </summary>
    public static readonly AddressTerms DeliverToAddress = new("BT-75", "BT-76", "BT-165", "BT-77", "BT-78", "BT-79");

    /// <summary>
    /// Holds one invoice and its options for a single Write. The _keyed list it fills makes an
    /// instance single-use, because a second Write would also replay the first call's notes.
    /// </summary>
    private sealed class Writer(Invoice invoice, FatturaPAWriteOptions options)
    {
        private Invoice I = invoice;
        private FatturaPAWriteOptions O = options;

        /// <summary>
        /// Ordered (term, value) pairs collected while the body and header are built. Causale
        /// writes them out last, in insertion order, keeping duplicate keys.
        /// </summary>
        private readonly List<(string Key, string Value)> _keyed = [];

        public XDocument Write()
        {
            // Recipient runs first because both the transmission data and Buyer need its PEC
            // value.
            var (format, recipient, pec) = FatturaPAWriter.Recipient(I, O);

            // The body is built before the header, so in the Causale output the notes from lines,
            // general data, transport and payment come before those from the seller and buyer.
            var body = Body();

            var header = new XElement("FatturaElettronicaHeader",
                Transmission(format, recipient, pec),
                Seller(),
                TaxRepresentative(),
                Buyer(pec));

            // Causale is appended only here, after header and body exist, because it drains
            // _keyed. Add enumerates the iterator at once, so a Keyed call made after this point
            // would not appear. Art73 follows the Causale entries.
            body.Element("DatiGenerali").Element("DatiGeneraliDocumento").Add(
                Causale(),
                I.Italy?.Article73 == true ? new XElement("Art73", "SI") : null);

            // versione repeats the transmission format: FPA12 or FPR12 unless the options set
            // another.
            var root = new XElement(Ns + "FatturaElettronica",
                new XAttribute(XNamespace.Xmlns + "p", Ns),
                new XAttribute("versione", format),
                header,
                body);

            // The declaration sets version 1.0 and UTF-8 and leaves standalone unset.
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
        }

        private void Keyed(string key, string? value)
        {
            // Null or empty values are dropped, so callers can key optional fields without
            // checking them first.
            if (!string.IsNullOrEmpty(value)) _keyed.Add((key, value));
        }

        /// <summary>
        /// A free-text field capped at FatturaPA's length: the complete value comes back as a
        /// keyed <c>Causale</c> note, so it survives and the cap holds.
        /// </summary>
        private string? Fit(string term, string? value, int max)
        {
            // Example: a 95-character name with a cap of 80 returns its first 80 characters, and
            // the full 95 go to _keyed under the given term.
            if (value == null || value.Length <= max) return value;
            Keyed(term, value);
            return value[..max];
        }

        // ── Transmission and the parties ──

        private XElement Transmission(string format, string recipient, string? pec)
        {
            // An explicit transmitter id longer than two characters, such as IT01234567890, is
            // split after its first two characters. Otherwise the seller's parsed VAT id is used,
            // and failing that IT with the seller's tax number or an empty code.
            var transmitter = O.TransmitterId is { Length: > 2 } id
                ? (id[..2].ToUpperInvariant(), id[2..])
                : FatturaPAWriter.TaxId(I.Seller.VatId) ?? ("IT", I.Seller.TaxNumber ?? string.Empty);

            const int ProgressiveNumberLength = 10;

            // Keeps the first ten ASCII letters or digits of the invoice number, so A/17-B gives
            // A17B. A number with none of them falls back to 1 unless the options give a
            // progressive number.
            var digits = new string([.. I.Number.Where(char.IsAsciiLetterOrDigit).Take(ProgressiveNumberLength)]);
            var progressive = O.ProgressiveNumber ?? (digits.Length > 0 ? digits : "1");

            // PECDestinatario appears only when the buyer's address uses scheme 0202.
            return new XElement("DatiTrasmissione",
                new XElement("IdTrasmittente",
                    new XElement("IdPaese", transmitter.Item1),
                    new XElement("IdCodice", transmitter.Item2)),
                new XElement("ProgressivoInvio", progressive),
                new XElement("FormatoTrasmissione", format),
                new XElement("CodiceDestinatario", recipient),
                pec != null ? new XElement("PECDestinatario", pec) : null);
        }

        private XElement Seller()
        {
            var seller = I.Seller;
            // An unparsable seller VAT id still yields an IdFiscaleIVA, with IT and an empty
            // IdCodice, so the element is always present.
            var id = FatturaPAWriter.TaxId(seller.VatId) ?? ("IT", string.Empty);

            // The original VAT id is kept as BT-31 when it does not parse, or when whitespace
            // removal or upper-casing changed it.
            if (seller.VatId is { } vat
                && (FatturaPAWriter.TaxId(vat) is not { } split || split.Code + split.Value != vat))
                Keyed("BT-31", vat);

            XElement? rea = null;
            // A registration without a scheme that matches Rea becomes IscrizioneREA, with
            // StatoLiquidazione fixed at LN. Any other registration is keyed as BT-30, with its
            // scheme as BT-30-1.
            if (seller.LegalRegistrationId is { } registration)
            {
                var match = rea == null && registration.Scheme == null
                    ? FatturaPAWriter.Rea().Match(registration.Value)
                    : null;

                if (match is { Success: true })
                    rea = new XElement("IscrizioneREA",
                        new XElement("Ufficio", match.Groups["office"].Value),
                        new XElement("NumeroREA", match.Groups["number"].Value),
                        new XElement("StatoLiquidazione", "LN"));
                else
                {
                    Keyed("BT-30", registration.Value);
                    Keyed("BT-30-1", registration.Scheme);
                }
            }

            // A phone is written only at 5 to 12 characters, and an email only at 7 to 256. A
            // value outside its range stays out of Contatti and is keyed as BT-42 or BT-43.
            string? phone = seller.Contact?.Phone is { Length: >= 5 and <= 12 } number ? number : null;
            string? email = seller.Contact?.Email is { Length: >= 7 and <= 256 } address ? address : null;

            if (phone == null) Keyed("BT-42", seller.Contact?.Phone);
            if (email == null) Keyed("BT-43", seller.Contact?.Email);

            // Contatti appears only when a phone or an email passed the length checks. A missing
            // seller address is replaced by new PostalAddress("IT") and goes through the same
            // Address checks.
            return new XElement("CedentePrestatore",
                new XElement("DatiAnagrafici",
                    new XElement("IdFiscaleIVA",
                        new XElement("IdPaese", id.Item1),
                        new XElement("IdCodice", id.Item2)),
                    seller.TaxNumber is { Length: > 0 } tax ? new XElement("CodiceFiscale", tax) : null,
                    new XElement("Anagrafica", new XElement("Denominazione", Fit("BT-27", seller.Name, 80))),
                    new XElement("RegimeFiscale", O.TaxRegime)),
                Address("Sede", seller.Address ?? new PostalAddress("IT"), SellerAddress),
                rea,
                phone != null || email != null
                    ? new XElement("Contatti",
                        phone != null ? new XElement("Telefono", phone) : null,
                        email != null ? new XElement("Email", email) : null)
                    : null);
        }

        private XElement? TaxRepresentative()
        {
            // The representative element is written only when the representative's VAT id parses.
            // A representative without such an id is neither written nor keyed.
            if (I.SellerTaxRepresentative is not { } representative
                || FatturaPAWriter.TaxId(representative.VatId) is not { } id)
                return null;

            return new XElement("RappresentanteFiscale",
                new XElement("DatiAnagrafici",
                    new XElement("IdFiscaleIVA",
                        new XElement("IdPaese", id.Code),
                        new XElement("IdCodice", id.Value)),
                    new XElement("Anagrafica", new XElement("Denominazione", Fit("BT-62", representative.Name, 80)))));
        }

        private XElement Buyer(string? pec)
        {
            var buyer = I.Buyer;
            // Unlike the seller's, the buyer's IdFiscaleIVA is left out when the VAT id does not
            // parse.
            var id = FatturaPAWriter.TaxId(buyer.VatId);

            // As with the seller, the raw VAT id is kept as BT-48 whenever normalizing changed or
            // rejected it.
            if (buyer.VatId is { } vat && (id is not { } parsed || parsed.Code + parsed.Value != vat))
                Keyed("BT-48", vat);

            // An electronic address that neither supplies the recipient code nor is a PEC is keyed
            // as BT-49, with its scheme as BT-49-1.
            if (buyer.ElectronicAddress is { } electronic
                && electronic.Scheme is not ("0201" or "0205")
                && pec == null)
            {
                Keyed("BT-49", electronic.Value);
                Keyed("BT-49-1", electronic.Scheme);
            }
            else if (buyer.ElectronicAddress is { } routed
                     && O.RecipientCode is { } code
                     && routed.Scheme is "0201" or "0205"
                     && !string.Equals(routed.Value, code, StringComparison.OrdinalIgnoreCase))
            {
                // A 0201 or 0205 address is also keyed when options.RecipientCode replaced it with
                // a different code (compared case-insensitively), so the address the invoice named
                // still appears.
                Keyed("BT-49", routed.Value);
                Keyed("BT-49-1", routed.Scheme);
            }

            return new XElement("CessionarioCommittente",
                new XElement("DatiAnagrafici",
                    id is { } p
                        ? new XElement("IdFiscaleIVA",
                            new XElement("IdPaese", p.Code),
                            new XElement("IdCodice", p.Value))
                        : null,
                    buyer.TaxNumber is { Length: > 0 } tax ? new XElement("CodiceFiscale", tax) : null,
                    new XElement("Anagrafica", new XElement("Denominazione", Fit("BT-44", buyer.Name, 80)))),
                Address("Sede", buyer.Address ?? new PostalAddress("IT"), BuyerAddress));
        }

        /// <summary>
        /// Builds one Sede or IndirizzoResa element. Street and city are capped at 60 through Fit.
        /// Line2 and Line3 have no element and are keyed whenever present. CAP and Provincia are
        /// kept only in strict form.
        /// </summary>
        private XElement Address(string name, PostalAddress address, AddressTerms terms)
        {
            Keyed(terms.Line2, address.Line2);
            Keyed(terms.Line3, address.Line3);

            // CAP must be exactly five ASCII digits. Otherwise 00000 is written and the original
            // postcode is keyed, so "1010" becomes 00000 plus a note.
            var postCode = address.PostCode is { Length: 5 } code && code.All(char.IsAsciiDigit) ? code : null;
            if (postCode == null) Keyed(terms.PostCode, address.PostCode);

            // Provincia must be two upper-case ASCII letters such as MI. A lower-case "mi" is not
            // upper-cased; it is left out and keyed.
            var subdivision =
                address.CountrySubdivision is { Length: 2 } province && province.All(char.IsAsciiLetterUpper)
                    ? province
                    : null;

            if (subdivision == null) Keyed(terms.Subdivision, address.CountrySubdivision);

            // A FatturaPA address must carry Indirizzo and Comune: when the street or the
            // city is missing, a dash is emitted and the absence is keyed.
            if (address.Line1 == null) Keyed(terms.Line1 + "-0", "1");
            if (address.City == null) Keyed(terms.City + "-0", "1");

            // Nazione is the country code upper-cased, with no further check.
            return new XElement(name,
                new XElement("Indirizzo", Fit(terms.Line1, address.Line1, 60) ?? "-"),
                new XElement("CAP", postCode ?? "00000"),
                new XElement("Comune", Fit(terms.City, address.City, 60) ?? "-"),
                subdivision != null ? new XElement("Provincia", subdivision) : null,
                new XElement("Nazione", address.CountryCode.ToUpperInvariant()));
        }

        // ── Body ──

        private XElement Body()
        {
            // One counter numbers the counted lines first and then the remaining document
            // allowances. Three counted lines and two allowances, one of them a fund charge, give
            // NumeroLinea 1 to 4.
            var lines = new List<XElement>();
            var counter = 0;

            foreach (var line in I.Lines)
                if (line.IsCounted)
                    lines.Add(Line(line, ++counter));

            // The fund charges travel in DatiCassaPrevidenziale rather than as lines.
            var pensionFundCharges = FatturaPAWriter.PensionFundCharges(I);

            for (var i = 0; i < I.AllowancesAndCharges.Count; i++)
                if (!pensionFundCharges.Contains(i))
                    lines.Add(DocumentAllowance(I.AllowancesAndCharges[i], ++counter));

            // DatiVeicoli is written only when vehicle data exist.
            var vehicle = I.Italy?.Vehicle;

            // XElement keeps its arguments in order, and null arguments add nothing, so optional
            // blocks drop out in place. FurtherPayments add extra DatiPagamento blocks after the
            // main one.
            return new XElement("FatturaElettronicaBody",
                General(),
                new XElement("DatiBeniServizi", lines, Summaries()),
                vehicle is { }
                    ? new XElement("DatiVeicoli",
                        new XElement("Data", FatturaPAMapping.Date(vehicle.FirstRegistration)),
                        new XElement("TotalePercorso", vehicle.Distance))
                    : null,
                Payment(),
                I.Italy?.FurtherPayments.Select(block => new XElement("DatiPagamento",
                    new XElement("CondizioniPagamento", block.Condition),
                    block.Details.Select(Detail))),
                Attachments());
        }

        private XElement General()
        {
            var document = I.Italy;

            // An explicit Italy document type takes precedence over the mapping from the invoice's
            // type code.
            var documentType = document?.DocumentType ?? FatturaPAWriter.DocumentType(I.TypeCode);

            // The chosen type is mapped back and compared. When it does not return the same code,
            // the numeric type code is kept as BT-3. Example: an Italy type of TD03 maps back to
            // Prepayment, so a Commercial invoice gets a BT-3 note.
            if (FatturaPAWriter.TypeCode(documentType) != I.TypeCode)
                Keyed("BT-3", ((int)I.TypeCode).ToString(CultureInfo.InvariantCulture));

            var totals = I.Totals;

            // ImportoTotaleDocumento adds the rounding to the tax-inclusive total. A total of
            // 100.00 with rounding −0.01 gives 99.99, and Arrotondamento −0.01 is written because
            // the rounding is non-zero.
            var data = new XElement("DatiGeneraliDocumento",
                new XElement("TipoDocumento", documentType),
                new XElement("Divisa", I.Currency),
                new XElement("Data", FatturaPAMapping.Date(I.IssueDate)),
                new XElement("Numero", I.Number),
                document?.WithholdingTaxes.Select(t => new XElement("DatiRitenuta",
                    new XElement("TipoRitenuta", t.Type),
                    new XElement("ImportoRitenuta", FatturaPAMapping.Amount2(t.Amount)),
                    new XElement("AliquotaRitenuta", FatturaPAMapping.Amount2(t.Rate)),
                    new XElement("CausalePagamento", t.PaymentReason))),
                O.StampDuty is { } duty
                    ? new XElement("DatiBollo",
                        new XElement("BolloVirtuale", "SI"),
                        new XElement("ImportoBollo", FatturaPAMapping.Amount2(duty)))
                    : null,
                document?.PensionFunds.Select(f => new XElement("DatiCassaPrevidenziale",
                    new XElement("TipoCassa", f.Type),
                    new XElement("AlCassa", FatturaPAMapping.Amount2(f.Rate)),
                    new XElement("ImportoContributoCassa", FatturaPAMapping.Amount2(f.Amount)),
                    f.TaxableBase is { } taxable ? new XElement("ImponibileCassa", FatturaPAMapping.Amount2(taxable)) : null,
                    new XElement("AliquotaIVA", FatturaPAMapping.Amount2(f.Vat.Rate.GetValueOrDefault())),
                    f.Withheld ? new XElement("Ritenuta", "SI") : null,
                    FatturaPAMapping.Nature(f.Vat) is { } nature ? new XElement("Natura", nature) : null,
                    f.AdministrationReference is { Length: > 0 } reference
                        ? new XElement("RiferimentoAmministrazione", reference)
                        : null)),
                document?.DocumentDiscounts.Select(d => new XElement("ScontoMaggiorazione",
                    new XElement("Tipo", d.IsSurcharge ? "MG" : "SC"),
                    d.Percentage is { } percentage ? new XElement("Percentuale", FatturaPAMapping.Amount2(percentage)) : null,
                    d.Amount is { } amount ? new XElement("Importo", FatturaPAMapping.Amount8(amount)) : null)),
                new XElement("ImportoTotaleDocumento", FatturaPAMapping.Amount2(totals.TaxInclusive + totals.Rounding)),
                totals.Rounding != 0 ? new XElement("Arrotondamento", FatturaPAMapping.Amount2(totals.Rounding)) : null);

            // Order, contract and receiving advice numbers go through References, which writes a
            // list whole or keys it whole.
            var purchaseOrders = References("BT-13", FatturaPAMapping.Values(I.PurchaseOrderReference, I.AdditionalPurchaseOrderReferences));
            var contracts = References("BT-12", I.ContractReference == null ? [] : [I.ContractReference]);
            var adviceNotes = References("BT-15", FatturaPAMapping.Values(I.ReceivingAdviceReference, I.AdditionalReceivingAdviceReferences));

            // The preceding invoice's number is capped at 20 through Fit, with the full value
            // keyed as BT-25.
            var preceding = I.PrecedingInvoices.Select(p => new XElement("DatiFattureCollegate",
                new XElement("IdDocumento", Fit("BT-25", p.Number, 20)),
                p.IssueDate is { } date ? new XElement("Data", FatturaPAMapping.Date(date)) : null));

            // CUP and CIG ride on the first order or contract reference.
            XElement[] codes = document is { ProjectCode: not null } or { TenderCode: not null } ? [
                document.ProjectCode is { } cup ? new XElement("CodiceCUP", cup) : null,
                document.TenderCode is { } cig ? new XElement("CodiceCIG", cig) : null,
            ] : [];

            // Each number becomes its own element, in list order.
            var order = purchaseOrders.Select(o => new XElement("DatiOrdineAcquisto", new XElement("IdDocumento", o))).ToList();
            var rest = contracts.Select(o => new XElement("DatiContratto", new XElement("IdDocumento", o))).ToList();

            // CUP and CIG go on the first order element or, failing that, the first contract. With
            // neither, a DatiOrdineAcquisto with IdDocumento ND is created to carry them.
            if (codes.Length > 0)
            {
                var first = order.FirstOrDefault() ?? rest.FirstOrDefault();
                if (first == null)
                {
                    first = new XElement("DatiOrdineAcquisto", new XElement("IdDocumento", NotAvailable));
                    order.Add(first);
                }

                // first is the same instance held in order or rest, so adding here changes the
                // element that DatiGenerali writes. Add skips the null entries in codes.
                first.Add(codes);
            }

            var convention = document?.FrameworkAgreement;

            // DatiConvenzione is written only for a non-empty agreement id.
            return new XElement("DatiGenerali",
                data,
                order,
                rest,
                string.IsNullOrEmpty(convention) ? null : new XElement("DatiConvenzione", new XElement("IdDocumento", convention)),
                adviceNotes.Select(o => new XElement("DatiRicezione", new XElement("IdDocumento", o))),
                preceding,
                document?.WorkProgressPhases.Select(phase => new XElement("DatiSAL", new XElement("RiferimentoFase", phase))),
                Transport());
        }

        /// <summary>
        /// The referenced document numbers, or none when any of them is empty or longer than
        /// the format's 20 characters; then every value travels as a keyed note instead.
        /// </summary>
        private IReadOnlyList<string> References(string term, IReadOnlyList<string> values)
        {
            // All or nothing: with ["PO-1", a 25-character number], neither is written and both
            // are keyed. An empty list passes and writes nothing.
            if (values.All(v => v.Length is > 0 and <= 20)) return values;

            foreach (var value in values)
                _keyed.Add((term, value));

            // An empty list here means the element is left out and only the keyed notes carry the
            // numbers.
            return [];
        }

        private XElement? Transport()
        {
            var destination = I.DeliverTo?.Address;

            XElement? address = null;

            // The address is written only with a non-empty street and city. Address then still
            // handles postcode, province and overflow.
            if (destination is { Line1: { Length: > 0 }, City: { Length: > 0 } })
                address = Address("IndirizzoResa", destination, DeliverToAddress);
            else if (destination is not null)
            {
                // An incomplete destination is kept entirely as keyed notes, with the country as
                // BT-80, and no IndirizzoResa is written.
                Keyed(DeliverToAddress.Line1, destination.Line1);
                Keyed(DeliverToAddress.Line2, destination.Line2);
                Keyed(DeliverToAddress.Line3, destination.Line3);
                Keyed(DeliverToAddress.City, destination.City);
                Keyed(DeliverToAddress.PostCode, destination.PostCode);
                Keyed(DeliverToAddress.Subdivision, destination.CountrySubdivision);
                Keyed("BT-80", destination.CountryCode);
            }

            var transport = I.Italy?.Transport;

            // DatiTrasporto is left out when there is no written address, no delivery date and no
            // transport data. Notes keyed from an incomplete address remain either way.
            if (address == null && I.DeliveryDate == null && transport == null) return null;

            // Only transport fields that are set produce elements. DataOraConsegna pads the
            // delivery date with a midnight time, and DataOraRitiro uses the K specifier for zone
            // information.
            return new XElement("DatiTrasporto",
                transport?.Carrier is { } carrier ? Carrier(carrier) : null,
                transport?.Means is { } means ? new XElement("MezzoTrasporto", means) : null,
                transport?.Reason is { } reason ? new XElement("CausaleTrasporto", reason) : null,
                transport?.Packages is { } packages ? new XElement("NumeroColli", packages) : null,
                transport?.Description is { } description ? new XElement("Descrizione", description) : null,
                transport?.WeightUnit is { } unit ? new XElement("UnitaMisuraPeso", unit) : null,
                transport?.GrossWeight is { } gross ? new XElement("PesoLordo", FatturaPAMapping.Amount2(gross)) : null,
                transport?.NetWeight is { } net ? new XElement("PesoNetto", FatturaPAMapping.Amount2(net)) : null,
                transport?.CollectedAt is { } collected ? new XElement("DataOraRitiro", collected.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture)) : null,
                transport?.TransportStart is { } start ? new XElement("DataInizioTrasporto", FatturaPAMapping.Date(start)) : null,
                transport?.DeliveryTerms is { } terms ? new XElement("TipoResa", terms) : null,
                address,
                I.DeliveryDate is { } day ? new XElement("DataOraConsegna", FatturaPAMapping.Date(day) + "T00:00:00") : null);
        }

        private static XElement Carrier(ItalyCarrier carrier)
        {
            // Without a parsable VAT id, the carrier's IdFiscaleIVA is written with empty IdPaese
            // and IdCodice.
            var id = FatturaPAWriter.TaxId(carrier.VatId) ?? (string.Empty, string.Empty);

            // A non-empty company name gives Denominazione; otherwise Nome and Cognome are
            // written, empty when missing. The cast to object gives both branches of the
            // conditional one type, and XElement flattens the array into two children.
            return new XElement("DatiAnagraficiVettore",
                new XElement("IdFiscaleIVA",
                    new XElement("IdPaese", id.Item1),
                    new XElement("IdCodice", id.Item2)),
                carrier.TaxCode is { Length: > 0 } tax ? new XElement("CodiceFiscale", tax) : null,
                new XElement("Anagrafica",
                    carrier.Name is { Length: > 0 } name
                        ? new XElement("Denominazione", name)
                        : (object)new object[]
                        {
                            new XElement("Nome", carrier.FirstName ?? string.Empty),
                            new XElement("Cognome", carrier.LastName ?? string.Empty),
                        }),
                carrier.LicenceNumber is { Length: > 0 } licence ? new XElement("NumeroLicenzaGuida", licence) : null);
        }

        // ── Lines ──

        private XElement Line(InvoiceLine line, int number)
        {
            // Per-line notes, written at the end of DettaglioLinee as AltriDatiGestionali. Unlike
            // _keyed, they stay on this line.
            var keyed = new List<XElement>();

            // With a number, Add writes one entry with the optional text. Without one, it splits
            // the text with FatturaPAMapping.Chunks at 60, tagging the first piece with the key
            // and later pieces with key+. Empty text writes nothing.
            void Add(string key, string? value, decimal? numeric = null)
            {
                if (numeric is { } amount)
                {
                    keyed.Add(new XElement("AltriDatiGestionali",
                        new XElement("TipoDato", key),
                        value == null ? null : new XElement("RiferimentoTesto", value),
                        new XElement("RiferimentoNumero", FatturaPAMapping.Amount8(amount))));
                }
                else
                {
                    if (string.IsNullOrEmpty(value)) return;

                    var first = true;
                    foreach (var chunk in FatturaPAMapping.Chunks(value, 60))
                    {
                        keyed.Add(new XElement("AltriDatiGestionali",
                            new XElement("TipoDato", first ? key : key + "+"),
                            new XElement("RiferimentoTesto", chunk)));
                        first = false;
                    }
                }
            }

            // The line's own id is kept only when it differs from its position: id "10" on the
            // third line is keyed as BT-126, while id "3" is not.
            if (line.Id is { } lineId && lineId != number.ToString(CultureInfo.InvariantCulture))
                Add("BT-126", lineId);

            // Each mapped line term is read and passed to Add, which skips terms that have no
            // value.
            foreach (var term in FatturaPAMapping.LineTerms)
                Add(term.Key, term.Get(line));

            var name = line.Name;
            // A name over 1000 characters is truncated in Descrizione and kept whole as BT-153
            // notes. A unit over 10 characters is handled the same way, as BT-130.
            if (name.Length > 1000)
            {
                Add("BT-153", name);
                name = name[..1000];
            }

            var unit = line.UnitCode;
            if (unit.Length > 10)
            {
                Add("BT-130", unit);
                unit = unit[..10];
            }

            var quantity = line.Quantity;
            var price = line.NetPrice;

            // A negative quantity is written as its absolute value with a negated price, so the
            // product keeps its sign. A quantity of −2 at 5 becomes Quantita 2 and PrezzoUnitario
            // −5, with −2 kept as BT-129.
            if (quantity < 0)
            {
                Add("BT-129", null, quantity);
                price = -price;
            }

            // With a non-zero base quantity, the price is divided into a per-unit price, and the
            // original net price is keyed as BT-146: 12 per base 12 becomes 1. The sign flip above
            // happens first. A zero base quantity is ignored, so no division by zero occurs.
            if (line.BaseQuantity is { } basis && basis != 0)
            {
                Add("BT-146", null, line.NetPrice);
                price /= basis;
            }

            // Each attribute gives a BT-160 note for its name and a BT-161 note for its value; Add
            // skips empty parts.
            foreach (var attribute in line.Attributes)
            {
                Add("BT-160", attribute.Name);
                Add("BT-161", attribute.Value);
            }

            var allowances = new List<XElement>();
            // Line allowances are written per unit by dividing by the absolute quantity, so 10
            // over 4 units gives 2.5. A zero quantity writes the whole amount.
            var sum = Math.Abs(quantity);

            for (var i = 0; i < line.AllowancesAndCharges.Count; i++)
            {
                var item = line.AllowancesAndCharges[i];
                // The 1-based allowance position. It goes into the reason, code, base and
                // percentage notes, tying each note to the ScontoMaggiorazione at that position.
                var index = (i + 1).ToString(CultureInfo.InvariantCulture);

                allowances.Add(new XElement("ScontoMaggiorazione",
                    new XElement("Tipo", item.IsCharge ? "MG" : "SC"),
                    new XElement("Importo", FatturaPAMapping.Amount8(sum == 0 ? item.Amount : item.Amount / sum))));

                // Charges and allowances use different term sets for reason, reason code, base
                // amount and percentage.
                var (reasonKey, codeKey, baseKey, pctKey) = item.IsCharge
                    ? ("BT-144", "BT-145", "BT-142", "BT-143")
                    : ("BT-139", "BT-140", "BT-137", "BT-138");

                // The reason is chunked here rather than through Add, because every piece also
                // carries the allowance position as RiferimentoNumero.
                if (item.Reason is { Length: > 0 } reason)
                {
                    var first = true;
                    foreach (var chunk in FatturaPAMapping.Chunks(reason, 60))
                    {
                        keyed.Add(new XElement("AltriDatiGestionali",
                            new XElement("TipoDato", first ? reasonKey : reasonKey + "+"),
                            new XElement("RiferimentoTesto", chunk),
                            new XElement("RiferimentoNumero", FatturaPAMapping.Amount8(i + 1))));
                        first = false;
                    }
                }
                // A code over 60 characters is truncated here, and Fit sends its full value to the
                // document-level _keyed list, not to this line.
                if (item.ReasonCode is { Length: > 0 } code)
                    keyed.Add(new XElement("AltriDatiGestionali",
                        new XElement("TipoDato", codeKey),
                        new XElement("RiferimentoTesto", Fit(codeKey, code, 60)),
                        new XElement("RiferimentoNumero", FatturaPAMapping.Amount8(i + 1))));
                // Base amount and percentage go through Add's numeric branch, with the allowance
                // position as their text.
                if (item.BaseAmount is { } baseAmount) Add(baseKey, index, baseAmount);
                if (item.Percentage is { } pct) Add(pctKey, index, pct);
            }

            // ItemCodes is passed unstarted. XElement enumerates it while adding content, before
            // it reaches keyed, so notes ItemCodes adds through Add still land on this line.
            // PrezzoTotale comes from NetAmountFor and is not recomputed from the written price
            // and quantity.
            return new XElement("DettaglioLinee",
                new XElement("NumeroLinea", number),
                ItemCodes(line, Add),
                new XElement("Descrizione", name),
                new XElement("Quantita", FatturaPAMapping.Amount8(Math.Abs(quantity))),
                new XElement("UnitaMisura", unit),
                line.Period?.Start is { } start ? new XElement("DataInizioPeriodo", FatturaPAMapping.Date(start)) : null,
                line.Period?.End is { } end ? new XElement("DataFinePeriodo", FatturaPAMapping.Date(end)) : null,
                new XElement("PrezzoUnitario", FatturaPAMapping.Amount8(price)),
                allowances,
                new XElement("PrezzoTotale", FatturaPAMapping.Amount8(line.NetAmountFor(I))),
                new XElement("AliquotaIVA", FatturaPAMapping.Amount2(line.Vat.Rate.GetValueOrDefault())),
                FatturaPAWriter.IsWithheld(I, line) ? new XElement("Ritenuta", "SI") : null,
                FatturaPAMapping.Nature(line.Vat) is { } nature ? new XElement("Natura", nature) : null,
                keyed);
        }

        /// <summary>
        /// Yields CodiceArticolo entries, and any id over 35 characters goes through add as a text
        /// note instead. A classification is written only when its code fits, its list id is 1 to
        /// 35 characters long, and that list id is neither a scheme code nor one of the three
        /// CodiceTipo values used above. Any other classification is keyed as BT-158 in the form
        /// listId:code.
        /// </summary>
        private static IEnumerable<XElement> ItemCodes(InvoiceLine line, Action<string, string?, decimal?> add)
        {
            // The supplier's article number caps at 35 (BT-155).
            if (line.SellerItemId is { } sellerItem)
                if (sellerItem.Length <= 35)
                    yield return ItemCode("Codice Art. fornitore", sellerItem);
                else add("BT-155", sellerItem, null);

            // FatturaPA's name for the buyer's number is the same 35-character element.
            if (line.BuyerItemId is { } buyerItem)
                if (buyerItem.Length <= 35)
                    yield return ItemCode("Codice Art. cliente", buyerItem);
                else add("BT-156", buyerItem, null);

            // The standard item id fits the same 35 characters; a longer one becomes a
            // keyed note.
            if (line.StandardItemId is { } standard)
                if (standard.Value.Length <= 35)
                {
                    var scheme = standard.Scheme;
                    // The standard id's scheme becomes CodiceTipo only when FatturaPAMapping
                    // accepts it as a scheme code; otherwise the literal BT-157 is used.
                    yield return ItemCode(scheme != null && FatturaPAMapping.IsSchemeCode(scheme) ? scheme : "BT-157", standard.Value);
                }
                else add("BT-157", standard.Value, null);

            // The classification code is the same 35-character element.
            foreach (var classification in line.Classifications)
                if (classification.Code.Length <= 35 && classification.ListId.Length is > 0 and <= 35
                    && !FatturaPAMapping.IsSchemeCode(classification.ListId)
                    && classification.ListId != "Codice Art. fornitore"
                    && classification.ListId != "Codice Art. cliente"
                    && classification.ListId != "BT-157")
                    yield return ItemCode(classification.ListId, classification.Code);
                else add("BT-158", classification.ListId + ":" + classification.Code, null);
        }

        /// <summary>
        /// Turns a document-level allowance or charge into a line with TipoCessionePrestazione AC
        /// or SC and no quantity. Unit and total price both carry the signed amount, so an
        /// allowance of 15 shows as −15.
        /// </summary>
        private static XElement DocumentAllowance(AllowanceCharge item, int number)
        {
            var sign = item.IsCharge ? 1m : -1m;

            var (baseKey, pctKey) = item.IsCharge
                ? ("BT-100", "BT-101")
                : ("BT-93", "BT-94");

            // Without a reason, the description defaults to Maggiorazione or Sconto. The BG-20 or
            // BG-21 entry is always written, with the reason code as its text when there is one.
            return new XElement("DettaglioLinee",
                new XElement("NumeroLinea", number),
                new XElement("TipoCessionePrestazione", item.IsCharge ? "AC" : "SC"),
                new XElement("Descrizione", item.Reason is { Length: > 0 } reason ? reason : item.IsCharge ? "Maggiorazione" : "Sconto"),
                new XElement("PrezzoUnitario", FatturaPAMapping.Amount8(sign * item.Amount)),
                new XElement("PrezzoTotale", FatturaPAMapping.Amount8(sign * item.Amount)),
                new XElement("AliquotaIVA", FatturaPAMapping.Amount2(item.Vat.Rate.GetValueOrDefault())),
                FatturaPAMapping.Nature(item.Vat) is { } nature ? new XElement("Natura", nature) : null,
                new XElement("AltriDatiGestionali",
                    new XElement("TipoDato", item.IsCharge ? "BG-21" : "BG-20"),
                    item.ReasonCode is { Length: > 0 } code ? new XElement("RiferimentoTesto", code) : null),
                item.BaseAmount is { } baseAmount
                    ? new XElement("AltriDatiGestionali", new XElement("TipoDato", baseKey), new XElement("RiferimentoNumero", FatturaPAMapping.Amount8(baseAmount)))
                    : null,
                item.Percentage is { } percentage
                    ? new XElement("AltriDatiGestionali", new XElement("TipoDato", pctKey), new XElement("RiferimentoNumero", FatturaPAMapping.Amount8(percentage)))
                    : null);
        }

        internal static XElement ItemCode(string type, string value)
            => new("CodiceArticolo", new XElement("CodiceTipo", type), new XElement("CodiceValore", value));

        // ── Summaries ──

        private IEnumerable<XElement> Summaries()
        {
            // Writes one DatiRiepilogo per group from Groups, in the same order.
            foreach (var (rate, nature, split, taxable, tax, reason) in FatturaPAWriter.Groups(I))
            {
                yield return new XElement("DatiRiepilogo",
                    new XElement("AliquotaIVA", FatturaPAMapping.Amount2(rate)),
                    nature != null ? new XElement("Natura", nature) : null,
                    new XElement("ImponibileImporto", FatturaPAMapping.Amount2(taxable)),
                    new XElement("Imposta", FatturaPAMapping.Amount2(tax)),
                    nature == null ? new XElement("EsigibilitaIVA", split ? "S" : "I") : null,
                    reason is { Length: > 0 } r ? new XElement("RiferimentoNormativo", r.Length > 100 ? r[..100] : r) : null);
            }
        }

        // ── Payment ──

        private XElement? Payment()
        {
            var payment = I.Payment;
            // MeansCode is mapped to a FatturaPA method. An unmapped code is treated the same as
            // having no payment at all.
            var method = payment is null ? null : FatturaPAMapping.Method(payment.MeansCode);

            if (payment is null || method is null)
            {
                // Without a FatturaPA payment method the payment facts travel as keyed notes.
                if (payment is not null)
                {
                    Keyed("BT-81", ((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture));
                    Keyed("BT-83", payment.RemittanceInformation);
                }
                // The due date is keyed even when the invoice has no payment.
                Keyed("BT-9", FatturaPAMapping.Date(I.DueDate));
                return null;
            }

            // When the method maps back to a different means code, the original code is kept as
            // BT-81.
            if (FatturaPAMapping.MeansCode(method) != payment.MeansCode)
                Keyed("BT-81", ((int)payment.MeansCode).ToString(CultureInfo.InvariantCulture));

            // Only MP05 uses bank details, and then only the first credit transfer.
            var transfer = method == "MP05" && payment.CreditTransfers.Count > 0 ? payment.CreditTransfers[0] : null;

            // IBAN and BIC are written only when they match the patterns above; a failing value is
            // keyed as BT-84 or BT-86.
            var iban = transfer is not null && FatturaPAWriter.Iban().IsMatch(transfer.AccountId) ? transfer.AccountId : null;
            var bic = transfer?.ServiceProviderId is { } swift && FatturaPAWriter.Bic().IsMatch(swift) ? swift : null;

            if (transfer is not null && iban == null) Keyed("BT-84", transfer.AccountId);
            if (transfer?.ServiceProviderId is not null && bic == null) Keyed("BT-86", transfer.ServiceProviderId);

            var instalments = I.Italy?.Instalments ?? [];
            // The first payment detail gets what remains after split-payment VAT, withholding and
            // instalments: payable 1220 with 200 withheld and 300 in instalments gives 720.
            var first = I.Totals.Payable - FatturaPAWriter.SplitPaymentVat(I) - (I.Italy?.WithholdingTotal ?? 0m) - instalments.Sum(i => i.Amount);

            // TP01 is used when instalments follow in the same block, and TP02 for a single
            // payment. Each instalment adds its own DettaglioPagamento after the first.
            return new XElement("DatiPagamento",
                new XElement("CondizioniPagamento", instalments.Count > 0 ? "TP01" : "TP02"),
                new XElement("DettaglioPagamento",
                    I.Payee is { } payee ? new XElement("Beneficiario", Fit("BT-59", payee.Name, 200)) : null,
                    new XElement("ModalitaPagamento", method),
                    I.DueDate is { } due ? new XElement("DataScadenzaPagamento", FatturaPAMapping.Date(due)) : null,
                    new XElement("ImportoPagamento", FatturaPAMapping.Amount2(first)),
                    iban != null ? new XElement("IBAN", iban) : null,
                    bic != null ? new XElement("BIC", bic) : null,
                    payment.RemittanceInformation is { } reference ? new XElement("CodicePagamento", Fit("BT-83", reference, 60)) : null),
                instalments.Select(Detail));
        }

        /// <summary>
        /// Writes one instalment. Body also uses it for the further payment blocks.
        /// </summary>
        private static XElement Detail(ItalyInstalment detail)
            => new("DettaglioPagamento",
                new XElement("ModalitaPagamento", detail.Method),
                detail.DueDate is { } due ? new XElement("DataScadenzaPagamento", FatturaPAMapping.Date(due)) : null,
                new XElement("ImportoPagamento", FatturaPAMapping.Amount2(detail.Amount)));

        // ── Notes and attachments ──

        private IEnumerable<XElement> Attachments()
        {
            foreach (var reference in I.SupportingDocuments)
            {
                // References without an attachment write nothing.
                if (reference.Attachment is not { } attachment) continue;

                // FormatoAttachment is left out when the MIME code has no mapping.
                var format = FatturaPAMapping.AttachmentFormat(attachment.MimeCode);

                // The file name is cut to 60 characters and the description to 100, without keying
                // the rest. The content is base64-encoded in full.
                yield return new XElement("Allegati",
                    new XElement("NomeAttachment", attachment.FileName.Length > 60 ? attachment.FileName[..60] : attachment.FileName),
                    format != null ? new XElement("FormatoAttachment", format) : null,
                    reference.Description is { } d
                        ? new XElement("DescrizioneAttachment", d.Length > 100 ? d[..100] : d)
                        : null,
                    new XElement("Attachment", Convert.ToBase64String(attachment.Content.Span)));
            }
        }

        /// <summary>
        /// Notes come first, each giving one or more Causale entries. Then the mapped invoice terms
        /// and lists are added to _keyed, and finally all of _keyed is written in the order it was
        /// filled.
        /// </summary>
        private IEnumerable<XElement> Causale()
        {
            foreach (var note in I.Notes)
            {
                // A subject code goes into the first prefix as [BT-21:code]; continuation pieces
                // still use BT-22+.
                var subject = note.SubjectCode is { Length: > 0 } code ? $"BT-21:{code}" : null;

                foreach (var part in Entries(subject, "BT-22", note.Text))
                    yield return new XElement("Causale", part);
            }

            foreach (var term in FatturaPAMapping.InvoiceTerms)
                Keyed(term.Key, term.Get(I));

            // List terms bypass Keyed, so their empty values are kept.
            foreach (var term in FatturaPAMapping.InvoiceLists)
                foreach (var value in term.Get(I))
                    _keyed.Add((term.Key, value));

            foreach (var (key, value) in _keyed)
                foreach (var part in Entries(key, key, value))
                    yield return new XElement("Causale", part);
        }

        /// <summary>
        /// Splits one value into Causale strings sized to 200 characters. The first carries the key
        /// prefix, and later ones carry the continuation term with a plus.
        /// </summary>
        private static IEnumerable<string> Entries(string? key, string continuation, string value)
        {
            // A null key leaves the first entry without a prefix.
            var first = key == null ? string.Empty : "[" + key + "] ";
            var next = "[" + continuation + "+] ";

            // An un-keyed value that itself begins with a bracketed term would otherwise
            // pass for a keyed entry and be re-read under that term.
            if (key == null && value.StartsWith('['))
                first = "[BT-22] ";

            // Example: key BT-42 gives the 8-character prefix "[BT-42] ", so the first 192
            // characters of the value follow it. A longer value continues in pieces of 200 − 9 =
            // 191 after "[BT-42+] ". Math.Max keeps at least one character in the first entry even
            // when the prefix reaches 200.
            int firstChunk = Math.Max(1, 200 - first.Length);
            // An empty value still yields the bare prefix, so an empty note without a subject
            // writes an empty Causale.
            yield return first + value[..Math.Min(firstChunk, value.Length)];

            // Continuation pieces are written only when the value outruns the first entry.
            if (value.Length > firstChunk)
                foreach (var chunk in FatturaPAMapping.Chunks(value[firstChunk..], 200 - next.Length))
                    yield return next + chunk;
        }
    }
}

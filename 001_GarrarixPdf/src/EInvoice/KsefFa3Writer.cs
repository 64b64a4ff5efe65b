/*
 * Turns an Invoice model and KsefWriteOptions into a Polish FA(3) XML document. Write builds the
 * Naglowek header, the seller, the buyer, an optional delivery party and third parties, the Fa
 * body, the footer and the attachment, in that order. Because LINQ to XML drops null content and
 * flattens sequences, every optional part is written by returning null or an empty sequence. Body
 * does most of the work: it takes per-group net and VAT totals from Sums, which HasVatInPln also
 * uses, and then adds annotations, correction data, descriptions, numbered rows, settlement,
 * payment, terms and order data. A single sign factor that Write derives from the invoice type is
 * passed down so that credit notes come out negative.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// <para>EN: The FA(3) writer (schema version 1-0E): one self-contained document
/// (Naglowek, Podmiot1, Podmiot2, optional Podmiot3 and Zalacznik, then Fa).</para>
/// <para>PL: Pisarz FA(3) (wersja schematu 1-0E): jeden samodzielny dokument
/// (Naglowek, Podmiot1, Podmiot2, opcjonalne Podmiot3 i Zalacznik, potem Fa).</para>
/// </summary>
internal static class KsefFa3Writer
{
    /// <summary>
    /// Every element name is built as Ns plus a local name, so all elements share this namespace;
    /// attributes such as kodSystemowy or Typ are added without a namespace.
    /// </summary>
    public static readonly XNamespace Ns = (XNamespace)"http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>
    /// <para>EN: Whether the invoice's VAT comes as an explicit PLN total (P_14_xW).</para>
    /// <para>PL: Czy VAT faktury ma jawną sumę w PLN (P_14_xW).</para>
    /// </summary>
    public static bool HasVatInPln(Invoice invoice)
        => string.Equals(invoice.TaxCurrency, "PLN", StringComparison.OrdinalIgnoreCase) &&
            (invoice.TaxCurrencyExchangeRate is not null ||
                (invoice.VatTotalInTaxCurrency is not null &&
                    VatTotalFitsOneGroup(Sums(invoice, polishBuyer: KsefFa3Mapping.Nip(invoice.Buyer) is not null))));

    /// <summary>
    /// True when at most one group that KsefFa3Mapping.IsTaxed accepts has a sum, and group "5" is
    /// either absent or carries zero VAT. Only then can the single VatTotalInTaxCurrency figure be
    /// given to one P_14_xW element without splitting it across groups. For example, sums holding
    /// only one taxed group pass, while two taxed groups, or a group "5" with VAT 4.60, fail.
    /// </summary>
    private static bool VatTotalFitsOneGroup(
        Dictionary<string, (decimal Net, decimal Vat)> sums)
        => sums.Count(s => KsefFa3Mapping.IsTaxed(s.Key)) <= 1 &&
            (!sums.TryGetValue("5", out var standard) || standard.Vat == decimal.Zero);

    /// <summary>
    /// <para>EN: Builds the complete FA(3) document.</para>
    /// <para>PL: Buduje kompletny dokument FA(3).</para>
    /// </summary>
    public static XDocument Write(Invoice invoice, KsefWriteOptions options)
    {
        // Credit notes get -1 and every other type, Corrected included, gets 1. Amounts and line
        // quantities are multiplied by this factor further down, so a credit note for 100.00
        // writes -100.00.
        decimal sign = invoice.TypeCode == InvoiceTypeCode.CreditNote ? -1 : 1;
        // The buyer counts as Polish when KsefFa3Mapping.Nip finds a NIP for them. This flag is
        // passed on to the rate-code mapping in Sums, the rows, the allowance rows and the order.
        bool polishBuyer = KsefFa3Mapping.Nip(invoice.Buyer) is not null;
        // The time is converted to UTC before it is formatted, because the format string appends a
        // literal 'Z'. A CreatedAt at +02:00 is shifted back two hours; when CreatedAt is missing,
        // the current UTC time is used.
        var created = (options.CreatedAt ?? DateTimeOffset.UtcNow).ToUniversalTime();

        // SystemInfo is written only when it is non-empty. The KodFormularza attributes and the
        // WariantFormularza value are fixed.
        var header = new XElement(Ns + "Naglowek",
            new XElement(Ns + "KodFormularza",
                new XAttribute("kodSystemowy", "FA (3)"), new XAttribute("wersjaSchemy", "1-0E"), "FA"),
            new XElement(Ns + "WariantFormularza", "3"),
            new XElement(Ns + "DataWytworzeniaFa", created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
            options.SystemInfo is { Length: > 0 } ? new XElement(Ns + "SystemInfo", options.SystemInfo) : null);

        // Children appear in the order given. When Poland data is missing, the third-party Select
        // is null and is skipped. A Podmiot3 built from DeliverTo comes before the Podmiot3
        // entries from the third-party list, and a null footer or attachment is left out.
        var document = new XElement(Ns + "Faktura",
            new XAttribute(XNamespace.Xmlns + "etd", "http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/01/05/eD/DefinicjeTypy/"),
            header,
            Seller(invoice.Seller),
            Buyer(invoice.Buyer),
            DeliverTo(invoice.DeliverTo),
            invoice.Poland?.ThirdParties.Select(ThirdParty),
            Body(invoice, options, sign, polishBuyer),
            Footer(invoice.Seller),
            Attachment(invoice.Poland?.Attachment ?? []));

        // The standalone part of the declaration is null, so no standalone attribute is written.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), document);
    }

    /// <summary>
    /// <para>EN: The Zalacznik block (BZK) from the descriptive section.</para>
    /// <para>PL: Blok załącznika (BZK) z części opisowej.</para>
    /// </summary>
    private static XElement? Attachment(IReadOnlyList<PolandAttachmentBlock> blocks)
        => blocks.Count == 0 ? null : new XElement(Ns + "Zalacznik",
            blocks.Select(block => new XElement(Ns + "BlokDanych",
                block.Heading is { Length: > 0 } ? new XElement(Ns + "ZNaglowek", block.Heading) : null,
                MetadataEntries(block.Metadata, "MetaDane", "ZKlucz", "ZWartosc"),
                block.Paragraphs.Count > 0 ? new XElement(Ns + "Tekst", block.Paragraphs.Select(p => new XElement(Ns + "Akapit", p))) : null,
                block.Tables.Select(table => new XElement(Ns + "Tabela",
                    MetadataEntries(table.Metadata, "TMetaDane", "TKlucz", "TWartosc"),
                    table.Description is { Length: > 0 } ? new XElement(Ns + "Opis", table.Description) : null,
                    new XElement(Ns + "TNaglowek", table.Columns.Select(c => new XElement(Ns + "Kol",
                        new XAttribute("Typ", ColumnType(c.Type)),
                        new XElement(Ns + "NKom", c.Name)))),
                    table.Rows.Select(row => new XElement(Ns + "Wiersz", row.Select(cell => new XElement(Ns + "WKom", cell)))),
                    table.Sums is { } sums ? new XElement(Ns + "Suma", sums.Select(cell => new XElement(Ns + "SKom", cell))) : null)))));

    /// <summary>
    /// Maps an attachment column type to its Typ attribute value. Any value not listed, including
    /// plain text, becomes "txt".
    /// </summary>
    internal static string ColumnType(PolandAttachmentColumnType type) => type switch
    {
        PolandAttachmentColumnType.Date => "date",
        PolandAttachmentColumnType.DateTime => "datetime",
        PolandAttachmentColumnType.Number => "dec",
        PolandAttachmentColumnType.WholeNumber => "int",
        PolandAttachmentColumnType.Time => "time",
        _ => "txt",
    };

    /// <summary>
    /// PrefiksPodatnika is written only when the compacted VAT id starts with PL. NIP is always
    /// present: it takes the mapped NIP, then the compacted VatId, then the compacted TaxNumber,
    /// and finally an empty string. A seller without an address gets one built from the country
    /// code "PL" alone; Address then uses "-" for AdresL1 if that address has no lines, post code
    /// or city.
    /// </summary>
    private static XElement Seller(Party seller) => new(Ns + "Podmiot1",
        seller.VatId is not null && KsefFa3Mapping.Compact(seller.VatId).StartsWith("PL", StringComparison.OrdinalIgnoreCase)
            ? new XElement(Ns + "PrefiksPodatnika", "PL") : null,
        new XElement(Ns + "DaneIdentyfikacyjne",
            new XElement(Ns + "NIP", KsefFa3Mapping.Nip(seller) ??
                KsefFa3Mapping.Compact(seller.VatId ?? seller.TaxNumber ?? string.Empty)),
            new XElement(Ns + "Nazwa", seller.Name)),
        Address("Adres", seller.Address ?? new PostalAddress("PL"), Gln(seller.Identifier)),
        Contact(seller.Contact));

    /// <summary>
    /// Picks exactly one identification form, in priority order: a NIP; an EU VAT number from a
    /// non-Polish EU country; any other VAT id or tax number as NrID; and otherwise BrakID=1. The
    /// name, address, contact and customer number are added after that.
    /// </summary>
    private static XElement Buyer(Party buyer)
    {
        var ids = new XElement(Ns + "DaneIdentyfikacyjne");
        // Only the EU branch uses the compacted copy. The NrID branch writes the id as given.
        string? vat = buyer.VatId is { } value ? KsefFa3Mapping.Compact(value) : null;
        if (KsefFa3Mapping.Nip(buyer) is { } nip)
        {
            ids.Add(new XElement(Ns + "NIP", nip));
        }
        else if (vat is { Length: > 2 } eu &&
            KsefFa3Mapping.EuCountries.Contains(eu[..2].ToUpperInvariant()) &&
            !vat.StartsWith("PL", StringComparison.OrdinalIgnoreCase))
        {
            ids.Add(new XElement(Ns + "KodUE", eu[..2].ToUpperInvariant()),
                new XElement(Ns + "NrVatUE", eu[2..]));
        }
        else if ((buyer.VatId ?? buyer.TaxNumber) is { Length: > 0 } otherId)
        {
            // KodKraju is added only when the buyer's address has a two-character country code.
            // NrID holds the raw VatId, or TaxNumber when there is no VatId.
            ids.Add(buyer.Address?.CountryCode is { Length: 2 } buyerCountry
                ? new XElement(Ns + "KodKraju", buyerCountry.ToUpperInvariant()) : null, new XElement(Ns + "NrID", otherId));
        }
        else
        {
            // Reached when the buyer has no NIP, no EU VAT number and no non-empty id at all.
            ids.Add(new XElement(Ns + "BrakID", "1"));
        }

        string? name = buyer.Name;
        // Nazwa follows the identifier inside DaneIdentyfikacyjne and is skipped when it is empty.
        ids.Add(name is { Length: > 0 } ? new XElement(Ns + "Nazwa", name) : null);

        // Adres is written only when the buyer has an address, and it takes the GLN when the
        // identifier uses scheme 0088. An identifier with no scheme is written as NrKlienta. JST
        // and GV are fixed at "2".
        return new XElement(Ns + "Podmiot2",
            ids,
            buyer.Address is { } address ? Address("Adres", address, Gln(buyer.Identifier)) : null,
            Contact(buyer.Contact),
            buyer.Identifier is { Scheme: null } bid && bid.Value is { Length: > 0 } number
                ? new XElement(Ns + "NrKlienta", number) : null,
            new XElement(Ns + "JST", "2"),
            new XElement(Ns + "GV", "2"));
    }

    private static XElement? DeliverTo(DeliveryParty? party)
    {
        string? name = party?.Name;
        // A delivery party without a name produces no Podmiot3 at all, even if it has an address.
        if (name is not { Length: > 0 })
        {
            return null;
        }

        // The null-forgiving operator holds because a non-empty name was just read from the same
        // party. Only a location id with scheme 0088 is used as GLN.
        string? gln = party!.LocationId is { Scheme: "0088" } location ? location.Value : null;
        // The delivery party is always written with BrakID=1 and Rola 2, so any tax id it may
        // carry is not used.
        return new XElement(Ns + "Podmiot3",
            new XElement(Ns + "DaneIdentyfikacyjne", new XElement(Ns + "BrakID", "1"), new XElement(Ns + "Nazwa", name)),
            party.Address is { } address ? Address("Adres", address, gln) : null,
            new XElement(Ns + "Rola", "2"));
    }

    /// <summary>
    /// Each third party gets a compacted NIP when one is given, otherwise BrakID=1. The role number
    /// is written with the invariant culture, and the address carries no GLN.
    /// </summary>
    private static XElement ThirdParty(PolandThirdParty party) => new(Ns + "Podmiot3",
        new XElement(Ns + "DaneIdentyfikacyjne",
            party.Nip is { Length: > 0 } nip ? new XElement(Ns + "NIP", KsefFa3Mapping.Compact(nip)) : new XElement(Ns + "BrakID", "1"),
            new XElement(Ns + "Nazwa", party.Name)),
        party.Address is { } address ? Address("Adres", address, null) : null,
        new XElement(Ns + "Rola", party.Role.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Only identifiers with scheme 0088 count as a GLN; any other scheme gives null.
    /// </summary>
    private static string? Gln(PartyIdentifier? identifier) => identifier is { Scheme: "0088" } id ? id.Value : null;

    private static XElement? Address(string name, PostalAddress address, string? gln)
    {
        // Joins the non-blank street lines with ", ", so lines "A", blank and "B" become "A, B".
        string line1 = string.Join(", ", new[] { address.Line1, address.Line2, address.Line3 }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Post code and city are joined with a space. A missing post code leaves only the city.
        string city = string.Join(" ", new[] { address.PostCode, address.City }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // When there are no street lines, the post code and city move up into the required
        // AdresL1, or "-" is used if both are blank as well.
        if (line1.Length == 0)
        {
            // AdresL1 is mandatory but country and postal code have their own fields.
            line1 = city.Length > 0 ? city : "-";
            // The city is cleared so it is not repeated in AdresL2.
            city = string.Empty;
        }

        // The country code is uppercased. AdresL2 and GLN are written only when they are
        // non-empty.
        return new XElement(Ns + name,
            new XElement(Ns + "KodKraju", address.CountryCode.ToUpperInvariant()),
            new XElement(Ns + "AdresL1", line1),
            city.Length > 0 ? new XElement(Ns + "AdresL2", city) : null,
            gln is { Length: > 0 } ? new XElement(Ns + "GLN", gln) : null);
    }

    /// <summary>
    /// The outer test checks for null, while each child needs a non-empty value, so the Email and
    /// Telefon children are each optional inside DaneKontaktowe.
    /// </summary>
    private static XElement? Contact(Contact? contact)
        => contact is not null && (contact.Email is not null || contact.Phone is not null)
            ? new XElement(Ns + "DaneKontaktowe",
                contact.Email is { Length: > 0 } ? new XElement(Ns + "Email", contact.Email) : null,
                contact.Phone is { Length: > 0 } ? new XElement(Ns + "Telefon", contact.Phone) : null)
            : null;

    private static XElement? Footer(Party seller)
    {
        // Free legal text from the seller goes into Informacje/StopkaFaktury.
        XElement? info = seller.AdditionalLegalInfo is { Length: > 0 } extra
            ? new XElement(Ns + "Informacje", new XElement(Ns + "StopkaFaktury", extra)) : null;
        XElement? registry = null;
        // The registration id is compacted and sorted by shape: 10 ASCII digits is written as KRS,
        // 9 or 14 digits as REGON, and any other value is dropped.
        if (seller.LegalRegistrationId?.Value is { } registryId)
        {
            string number = KsefFa3Mapping.Compact(registryId);
            if (number.Length == 10 && number.All(char.IsAsciiDigit))
            {
                registry = new XElement(Ns + "Rejestry", new XElement(Ns + "KRS", number));
            }
            else if (number.Length is 9 or 14 && number.All(char.IsAsciiDigit))
            {
                registry = new XElement(Ns + "Rejestry", new XElement(Ns + "REGON", number));
            }
        }

        // Stopka is written only when at least one of its two parts exists.
        return info is not null || registry is not null
            ? new XElement(Ns + "Stopka", info, registry)
            : null;
    }

    /// <summary>
    /// Adds up net and VAT per FA(3) group key (such as "5" or "11") from the invoice's VAT
    /// breakdown. Lines under OSS or a margin scheme are carved out of their breakdown entry first.
    /// Body uses these sums for the P_13/P_14 totals, and HasVatInPln uses them to decide whether
    /// the VAT total fits one group.
    /// </summary>
    internal static Dictionary<string, (decimal Net, decimal Vat)> Sums(Invoice invoice, bool polishBuyer)
    {
        var sums = new Dictionary<string, (decimal Net, decimal Vat)>(StringComparer.Ordinal);
        // Adds amounts into a group, starting from (0, 0) the first time a key is seen. This lets
        // several breakdown entries feed the same group.
        void Add(string group, decimal net, decimal vat)
        {
            var value = sums.GetValueOrDefault(group);
            sums[group] = (value.Net + net, value.Vat + vat);
        }

        PolandInvoiceData? poland = invoice.Poland;
        HashSet<string> oss = KsefFa3Mapping.OssIds(poland);
        // Keyed by VAT category and rate. Despite the field names, Margin collects the net of OSS
        // lines and Exempt collects the net of margin-scheme lines.
        var marginNet = new Dictionary<(VatCategoryCode Code, decimal? Rate), (decimal Margin, decimal Exempt)>();
        // Lines are grouped only when no stated breakdown exists and there are OSS ids or a margin
        // scheme. With a stated breakdown, the special cases are found per entry further down.
        if (invoice.StatedVatBreakdown is null &&
            (oss.Count > 0 || poland is { MarginScheme: not PolandMarginScheme.None }))
        {
            foreach (var line in invoice.Lines.Where(l => l.IsCounted))
            {
                bool onOss = KsefFa3Mapping.IsOssLine(line, oss);
                if (!onOss && !KsefFa3Mapping.IsMarginLine(line.Vat, poland))
                {
                    continue;
                }

                var key = (line.Vat.Code, line.Vat.Rate);
                // The line's net is taken at the invoice's amount precision, so it can be compared
                // with the breakdown's taxable amounts.
                decimal amount = line.NetAmountIn(invoice.AmountDecimals);
                var current = marginNet.GetValueOrDefault(key);
                // OSS lines add to the first part of the pair and margin-scheme lines to the
                // second.
                marginNet[key] = onOss
                    ? (current.Margin + amount, current.Exempt)
                    : (current.Margin, current.Exempt + amount);
            }
        }

        foreach (var entry in invoice.VatBreakdown)
        {
            decimal taxable = entry.TaxableAmount;
            decimal tax = entry.TaxAmount;
            // Only breakdown entries whose category and rate match grouped lines are split.
            if (marginNet.TryGetValue((entry.Category, entry.Rate), out var margin))
            {
                if (margin.Margin != decimal.Zero)
                {
                    // If the OSS lines make up the whole taxable amount, the entry's own tax is
                    // used unchanged. Otherwise the tax is recomputed at the entry rate and
                    // rounded to 2 places away from zero. For example, OSS net 100.00 in a 150.00
                    // entry at 23 gives 23.00, which leaves 50.00 and the remaining tax for the
                    // normal group.
                    decimal marginTax = margin.Margin == taxable
                        ? tax
                        : Math.Round(margin.Margin * entry.Rate.GetValueOrDefault() / 100, 2, MidpointRounding.AwayFromZero);
                    Add("5", margin.Margin, marginTax);
                    taxable -= margin.Margin;
                    tax -= marginTax;
                }

                if (margin.Exempt != decimal.Zero)
                {
                    // Margin-scheme net goes to group "11" with no VAT. Only the taxable amount is
                    // reduced; the entry's tax is not.
                    Add("11", margin.Exempt, decimal.Zero);
                    taxable -= margin.Exempt;
                }

                // An entry that is fully carved out is skipped, so it is not mapped a second time
                // below.
                if (taxable == decimal.Zero && tax == decimal.Zero)
                {
                    continue;
                }
            }

            string? rate = KsefFa3Mapping.RateCode(entry.Category, entry.Rate, polishBuyer);
            // marginNet is always empty on this path, so margin and OSS amounts are recognised per
            // stated entry instead.
            if (invoice.StatedVatBreakdown is not null)
            {
                // An exempt entry whose reason text or code IsMarginLine accepts goes to group
                // "11" with its amounts unchanged.
                if (entry.Category == VatCategoryCode.Exempt &&
                    KsefFa3Mapping.IsMarginLine(VatCategory.Exempt(
                        entry.ExemptionReason ?? string.Empty, entry.ExemptionReasonCode), poland))
                {
                    Add("11", taxable, tax);
                    continue;
                }

                // When OSS ids exist, a reverse-charge entry with no rate code is treated as OSS
                // and goes to group "5".
                if (entry.Category == VatCategoryCode.ReverseCharge && rate is null && oss.Count > 0)
                {
                    Add("5", taxable, tax);
                    continue;
                }
            }

            // Entries whose rate maps to no code, or whose code maps to no group, are left out of
            // the sums entirely.
            string? group = rate is null ? null : KsefFa3Mapping.Group(rate!);
            if (group is not null)
            {
                Add(group, taxable, tax);
            }
        }

        return sums;
    }

    private static XElement Body(Invoice invoice, KsefWriteOptions options, decimal sign, bool polishBuyer)
    {
        // Starts Fa with the currency, the issue date and the invoice number. Every later Add
        // appends after these, so the order of the Add calls is the order of elements in the
        // output.
        var fa = new XElement(Ns + "Fa",
            new XElement(Ns + "KodWaluty", invoice.Currency.ToUpperInvariant()),
            new XElement(Ns + "P_1", KsefFa3Mapping.Date(invoice.IssueDate)),
            new XElement(Ns + "P_2", invoice.Number));

        // The main despatch advice reference and the additional ones each become a WZ element.
        // OfType<string> drops a missing main reference.
        foreach (string reference in new[] { invoice.DespatchAdviceReference }.Concat(invoice.AdditionalDespatchAdviceReferences).OfType<string>())
        {
            fa.Add(new XElement(Ns + "WZ", reference));
        }

        // A period with both ends set is written as OkresFa. Otherwise the delivery date, or
        // failing that the tax point date, is written as P_6. With none of these, no supply date
        // is written.
        if (invoice.Period is { Start: { } periodStart, End: { } periodEnd })
        {
            fa.Add(new XElement(Ns + "OkresFa", new XElement(Ns + "P_6_Od", KsefFa3Mapping.Date(periodStart)),
                new XElement(Ns + "P_6_Do", KsefFa3Mapping.Date(periodEnd))));
        }
        else if ((invoice.DeliveryDate ?? invoice.TaxPointDate) is { } supply)
        {
            fa.Add(new XElement(Ns + "P_6", KsefFa3Mapping.Date(supply)));
        }

        // True when the invoice currency is not PLN. It controls P_14_xW here and KursWaluty on
        // each row.
        bool foreign = !string.Equals(invoice.Currency, "PLN", StringComparison.OrdinalIgnoreCase);
        var sums = Sums(invoice, polishBuyer);
        bool vatFitsOneGroup = VatTotalFitsOneGroup(sums);
        // Walks KsefFa3Mapping.Groups rather than the dictionary, so the P_13_x elements come out
        // in that fixed order. Groups with no sum are skipped.
        foreach (string group in KsefFa3Mapping.Groups)
        {
            if (!sums.TryGetValue(group, out var sum))
            {
                continue;
            }

            fa.Add(new XElement(Ns + "P_13_" + group, KsefFa3Mapping.Amount(sign * sum.Net)));
            // Group "5" writes its VAT as P_14_5 but never a P_14_5W.
            if (group == "5")
            {
                // O.S. sales still print their vat.
                fa.Add(new XElement(Ns + "P_14_5", KsefFa3Mapping.Amount(sign * sum.Vat)));
            }
            else if (KsefFa3Mapping.IsTaxed(group))
            {
                // Taxed groups write their VAT in the invoice currency and then, when possible, a
                // PLN copy.
                fa.Add(new XElement(Ns + "P_14_" + group, KsefFa3Mapping.Amount(sign * sum.Vat)));
                // P_14_xW is PLN only.
                if (foreign && string.Equals(invoice.TaxCurrency, "PLN", StringComparison.OrdinalIgnoreCase)
                    && (invoice.TaxCurrencyExchangeRate is { } rate
                        ? sum.Vat * rate
                        : vatFitsOneGroup ? invoice.VatTotalInTaxCurrency : null) is { } inPln)
                {
                    // Written only for a foreign-currency invoice whose tax currency is PLN. The
                    // PLN value is group VAT times the exchange rate, so 10.00 at 4.30 gives
                    // 43.00. Without a rate, the invoice's PLN VAT total is used, but only when
                    // VatTotalFitsOneGroup allows it.
                    fa.Add(new XElement(Ns + "P_14_" + group + "W", KsefFa3Mapping.Amount(sign * inPln)));
                }
            }
        }

        // The rounding adjustment can change the payable amount, so the money total stays.
        fa.Add(new XElement(Ns + "P_15", KsefFa3Mapping.Amount(sign * invoice.Totals.TaxInclusive)));
        // Annotations come right after P_15 and before the invoice kind.
        fa.Add(Annotations(invoice, polishBuyer));
        // Credit notes and corrected invoices are both written as KOR, prepayment invoices as ZAL,
        // and every other type as VAT.
        fa.Add(new XElement(Ns + "RodzajFaktury", invoice.TypeCode switch
        {
            InvoiceTypeCode.CreditNote or InvoiceTypeCode.Corrected => "KOR",
            InvoiceTypeCode.Prepayment => "ZAL",
            _ => "VAT",
        }));
        // The correction reason and type are written whenever Poland data exists and sets them,
        // whatever the invoice type.
        if (invoice.Poland is { } correction)
        {
            fa.Add(correction.CorrectionReason is { Length: > 0 } ? new XElement(Ns + "PrzyczynaKorekty", correction.CorrectionReason) : null,
                correction.CorrectionType is { } type ? new XElement(Ns + "TypKorekty", type.ToString(CultureInfo.InvariantCulture)) : null);
        }

        // One DaneFaKorygowanej per preceding invoice, and only for KOR types.
        if (invoice.TypeCode is InvoiceTypeCode.CreditNote or InvoiceTypeCode.Corrected)
        {
            foreach (var preceding in invoice.PrecedingInvoices)
            {
                // The corrected invoice's date falls back to this invoice's own issue date. When
                // options map its number to a KSeF number, NrKSeF=1 and that number are written;
                // otherwise NrKSeFN=1.
                fa.Add(new XElement(Ns + "DaneFaKorygowanej",
                    new XElement(Ns + "DataWystFaKorygowanej", KsefFa3Mapping.Date(preceding.IssueDate ?? invoice.IssueDate)),
                    new XElement(Ns + "NrFaKorygowanej", preceding.Number),
                    options.PrecedingKsefNumbers.TryGetValue(preceding.Number, out var ksefNumber)
                        ? (object)new object[] { new XElement(Ns + "NrKSeF", "1"), new XElement(Ns + "NrKSeFFaKorygowanej", ksefNumber) }
                        : new XElement(Ns + "NrKSeFN", "1")));
            }
        }

        // Free-text DodatkowyOpis rows follow the correction data.
        AddDescriptions(fa, invoice);

        // A prepayment invoice with a KSeF number is referenced by that number. Otherwise
        // NrKSeFZN=1 is written with its own number, or an empty string when there is none.
        foreach (var prepayment in invoice.Poland?.PrepaymentInvoices ?? [])
        {
            fa.Add(new XElement(Ns + "FakturaZaliczkowa",
                prepayment.KsefNumber is { Length: > 0 } id
                    ? new XElement(Ns + "NrKSeFFaZaliczkowej", id)
                    : (object)new[] { new XElement(Ns + "NrKSeFZN", "1"), new XElement(Ns + "NrFaZaliczkowej", prepayment.Number ?? string.Empty) }));
        }

        // One counter numbers the current rows, the rows before correction and the allowance rows.
        // For example, three counted lines, one earlier line and two allowances get 1–3, 4 and
        // 5–6.
        int number = 0;
        // Current rows use the OSS ids for current lines, and rows before correction use their own
        // set from OssBeforeIds.
        HashSet<string> oss = KsefFa3Mapping.OssIds(invoice.Poland);
        foreach (var line in invoice.Lines.Where(l => l.IsCounted))
        {
            fa.Add(Line(++number, line, invoice, sign, polishBuyer, foreign, oss));
        }

        HashSet<string> ossBefore = KsefFa3Mapping.OssBeforeIds(invoice.Poland);
        foreach (var before in invoice.Poland?.LinesBeforeCorrection ?? [])
        {
            var line = Line(++number, before, invoice, sign, polishBuyer, foreign, ossBefore);
            // StanPrzed=1 is appended as the last child, which marks the row as the state before
            // correction.
            line.Add(new XElement(Ns + "StanPrzed", "1"));
            fa.Add(line);
        }

        foreach (var allowance in invoice.AllowancesAndCharges)
        {
            // Document-level charges stay positive and allowances become negative, and then the
            // sign factor applies. An allowance of 5.00 on a credit note becomes -5 × -1 = 5.00.
            decimal amount = (allowance.IsCharge ? 1 : -1) * allowance.Amount;
            // Each document-level allowance or charge becomes its own FaWiersz, with the Polish
            // word for fee or discount when no reason is given. P_12 is an empty string when the
            // VAT category maps to no rate code.
            fa.Add(new XElement(Ns + "FaWiersz",
                new XElement(Ns + "NrWierszaFa", (++number).ToString(CultureInfo.InvariantCulture)),
                new XElement(Ns + "P_7", allowance.Reason ?? (allowance.IsCharge ? "Opłata" : "Rabat")),
                new XElement(Ns + "P_11", KsefFa3Mapping.Amount(sign * amount)),
                new XElement(Ns + "P_12", KsefFa3Mapping.RateCode(allowance.Vat, polishBuyer) ?? string.Empty)));
        }

        // Each remaining block returns null when it has nothing to write, and a null is simply
        // left out of Fa.
        fa.Add(Settlement(invoice, sign));
        fa.Add(Payment(invoice));
        fa.Add(Terms(invoice));
        fa.Add(Order(invoice.Poland, polishBuyer));
        return fa;
    }

    private static XElement? Order(PolandInvoiceData? poland, bool polishBuyer)
    {
        // Without order data in the Poland section there is no Zamowienie element.
        if (poland?.Order is not { } order)
        {
            return null;
        }

        // Order rows use their own OSS id set, separate from the invoice rows.
        var oss = KsefFa3Mapping.OssOrderIds(poland);
        int number = 0;
        return new XElement(Ns + "Zamowienie",
            new XElement(Ns + "WartoscZamowienia", KsefFa3Mapping.Amount(order.Value)),
            order.Lines.Select(line =>
            {
                bool overSeas = KsefFa3Mapping.IsOssLine(line, oss);
                // Margin-scheme rows are only looked for when a row is not OSS. Either kind drops
                // P_12Z below.
                bool stated = !overSeas && KsefFa3Mapping.IsMarginLine(line.Vat, poland);
                // Net is taken at 2 decimals here, whatever the invoice's amount precision.
                decimal net = line.NetAmountIn(2);
                // The first classification with list id HS (case-insensitive) whose code fits 50
                // characters becomes CNZ.
                var cn = line.Classifications.FirstOrDefault(c =>
                    string.Equals(c.ListId, "HS", StringComparison.OrdinalIgnoreCase) && KsefFa3Mapping.Fits(c.Code, 50));
                // Returns an attribute's value only when IsElementAttribute accepts it, so values
                // of the wrong shape are not written into schema elements.
                string? ElementValue(string name) => line.Attributes.FirstOrDefault(a => a.Name == name && IsElementAttribute(a))?.Value;
                // Procedure codes I_42 and I_63 are left out of order rows, although invoice rows
                // keep them.
                string? procedure = ElementValue("Procedura") is { } p && p != "I_42" && p != "I_63" ? p : null;
                // Order rows are numbered from 1 on their own, and their amounts are not
                // multiplied by the sign factor.
                return new XElement(Ns + "ZamowienieWiersz",
                    new XElement(Ns + "NrWierszaZam", (++number).ToString(CultureInfo.InvariantCulture)),
                    line.Id is { } lineId && KsefFa3Mapping.Fits(lineId, 50) ? new XElement(Ns + "UU_IDZ", lineId) : null,
                    KsefFa3Mapping.Fit(line.Name, 512) is { } name ? new XElement(Ns + "P_7Z", name) : null,
                    line.SellerItemId is { } seller && KsefFa3Mapping.Fits(seller, 50) ? new XElement(Ns + "IndeksZ", seller) : null,
                    line.StandardItemId is { Scheme: "0160" } gtin && gtin.Value is { } digits && KsefFa3Mapping.Fits(digits, 20)
                        ? new XElement(Ns + "GTINZ", digits) : null,
                    ElementValue("PKWiU") is { } pkwiu ? new XElement(Ns + "PKWiUZ", pkwiu) : null,
                    cn is null ? null : new XElement(Ns + "CNZ", cn.Code),
                    ElementValue("PKOB") is { } pkob ? new XElement(Ns + "PKOBZ", pkob) : null,
                    new XElement(Ns + "P_8AZ", KsefFa3Mapping.UnitText(line.UnitCode)),
                    new XElement(Ns + "P_8BZ", KsefFa3Mapping.Quantity(line.Quantity)),
                    new XElement(Ns + "P_9AZ", KsefFa3Mapping.Price(line.BaseQuantity is { } baseQuantity && baseQuantity != decimal.Zero && baseQuantity != decimal.One
                        ? line.NetPrice / baseQuantity : line.NetPrice)),
                    new XElement(Ns + "P_11NettoZ", KsefFa3Mapping.Amount(net)),
                    new XElement(Ns + "P_11VatZ", KsefFa3Mapping.Amount(Math.Round(net * line.Vat.Rate.GetValueOrDefault() / 100, 2, MidpointRounding.AwayFromZero))),
                    overSeas || stated ? null : new XElement(Ns + "P_12Z", KsefFa3Mapping.RateCode(line.Vat, polishBuyer) ?? string.Empty),
                    overSeas ? new XElement(Ns + "P_12Z_XII", KsefFa3Mapping.Quantity(line.Vat.Rate.GetValueOrDefault())) : null,
                    ElementValue("GTU") is { } gtu ? new XElement(Ns + "GTUZ", gtu) : null,
                    procedure is null ? null : new XElement(Ns + "ProceduraZ", procedure));
            }));
    }

    private static XElement Annotations(Invoice invoice, bool polishBuyer)
    {
        PolandInvoiceData? poland = invoice.Poland;
        // Counted lines and document-level allowances and charges together decide the exemption
        // and reverse-charge flags.
        var categories = invoice.Lines.Where(l => l.IsCounted).Select(l => l.Vat)
            .Concat(invoice.AllowancesAndCharges.Select(a => a.Vat)).ToList();
        // Only the first exempt category that is not a margin line decides the exemption text.
        // Margin-scheme exemptions are reported under PMarzy instead.
        VatCategory? exempt = categories.FirstOrDefault(v => v.Code == VatCategoryCode.Exempt && !KsefFa3Mapping.IsMarginLine(v, poland));
        // Uses a fixed Polish phrase when the exemption reason is missing or empty.
        string exemptReason = exempt?.ExemptionReason is { Length: > 0 } givenReason ? givenReason : "Zwolnione od podatku";
        // With no such exemption, only P_19N=1 is written. Otherwise P_19=1 is written with the
        // reason under P_19B when it mentions 2006/112, "dyrektyw" or "directive", and under P_19A
        // in every other case.
        var exemption = exempt is null
            ? new XElement(Ns + "Zwolnienie", new XElement(Ns + "P_19N", "1"))
            : new XElement(Ns + "Zwolnienie",
                new XElement(Ns + "P_19", "1"),
                new XElement(Ns + (exemptReason.Contains("2006/112", StringComparison.Ordinal) ||
                    exemptReason.Contains("dyrektyw", StringComparison.OrdinalIgnoreCase) ||
                    exemptReason.Contains("directive", StringComparison.OrdinalIgnoreCase) ? "P_19B" : "P_19A"),
                    exemptReason));

        // Each supported margin scheme selects its own flag element. None, or missing Poland data,
        // gives null, which leads to P_PMarzyN below.
        var margin = poland?.MarginScheme switch
        {
            PolandMarginScheme.TravelAgency => "P_PMarzy_2",
            PolandMarginScheme.UsedGoods => "P_PMarzy_3_1",
            PolandMarginScheme.WorksOfArt => "P_PMarzy_3_2",
            PolandMarginScheme.Antiques => "P_PMarzy_3_3",
            _ => null,
        };

        // The flags use "1" for yes and "2" for no. P_18 is set when any counted category is
        // reverse charge, and P_23 is fixed at "2".
        return new XElement(Ns + "Adnotacje",
            new XElement(Ns + "P_16", poland?.CashAccounting == true ? "1" : "2"),
            new XElement(Ns + "P_17", invoice.TypeCode == InvoiceTypeCode.SelfBilled ? "1" : "2"),
            new XElement(Ns + "P_18", categories.Any(v => v.Code == VatCategoryCode.ReverseCharge) ? "1" : "2"),
            new XElement(Ns + "P_18A", poland?.SplitPayment == true ? "1" : "2"),
            exemption,
            NewVehicles(poland),
            new XElement(Ns + "P_23", "2"),
            margin is null
                ? new XElement(Ns + "PMarzy", new XElement(Ns + "P_PMarzyN", "1"))
                : new XElement(Ns + "PMarzy", new XElement(Ns + "P_PMarzy", "1"), new XElement(Ns + margin, "1")));
    }

    private static XElement NewVehicles(PolandInvoiceData? poland)
    {
        // Without vehicles only P_22N=1 is written.
        if (poland?.NewVehicles is not { Count: > 0 } vehicles)
        {
            return new XElement(Ns + "NoweSrodkiTransportu", new XElement(Ns + "P_22N", "1"));
        }

        // P_42_5 is "1" or "2" from NewVehicleObligation. Each vehicle writes its first-use date,
        // row number and any non-empty make, model, colour, registration and year.
        return new XElement(Ns + "NoweSrodkiTransportu",
            new XElement(Ns + "P_22", "1"),
            new XElement(Ns + "P_42_5", poland.NewVehicleObligation ? "1" : "2"),
            vehicles.Select(v => new XElement(Ns + "NowySrodekTransportu",
                new XElement(Ns + "P_22A", KsefFa3Mapping.Date(v.FirstUse)),
                new XElement(Ns + "P_NrWierszaNST", v.LineNumber.ToString(CultureInfo.InvariantCulture)),
                OptionalElement("P_22BMK", v.Make),
                OptionalElement("P_22BMD", v.Model),
                OptionalElement("P_22BK", v.Colour),
                OptionalElement("P_22BNR", v.RegistrationNumber),
                OptionalElement("P_22BRP", v.ProductionYear),
                v.Kind switch
                {
                    PolandVehicleKind.Vessel => new XElement?[]
                    {
                        new XElement(Ns + "P_22C", v.Usage),
                        OptionalElement("P_22C1", v.Identifier),
                    },
                    PolandVehicleKind.Aircraft => new XElement?[]
                    {
                        new XElement(Ns + "P_22D", v.Usage),
                        OptionalElement("P_22D1", v.Identifier),
                    },
                    _ => [
                        new XElement(Ns + "P_22B", v.Usage),
                        OptionalElement(v.IdentifierKind switch
                        {
                            PolandVehicleIdentifier.Body => "P_22B2",
                            PolandVehicleIdentifier.Chassis => "P_22B3",
                            PolandVehicleIdentifier.Frame => "P_22B4",
                            _ => "P_22B1",
                        }, v.Identifier),
                        OptionalElement("P_22BT", v.VehicleType),
                    ],
                })));
    }

    /// <summary>
    /// <para>EN: Writes the free-text BT terms as DodatkowyOpis rows: the buyer reference,
    /// the project reference, the sales order reference, the receiving advice reference,
    /// the tender or lot reference, the buyer's accounting reference, the payment terms,
    /// the invoice notes (with their subject code), the business process and the payment
    /// remittance information, then line by line the note, description, buyer's item id,
    /// order line reference, accounting reference and origin country (BT-127, BT-154,
    /// BT-156, BT-132, BT-133, BT-159), the reason of a single line allowance or charge
    /// and the item attributes the schema has no element for, keyed by their name.
    /// Long values are written as several rows; the key of the later rows carries a "+"
    /// after the term.</para>
    /// <para>PL: Zapisuje wolnotekstowe warunki BT jako wiersze DodatkowyOpis: odwołanie
    /// nabywcy, odwołanie do projektu, odwołanie do zamówienia sprzedaży, odwołanie do
    /// zawiadomienia o odbiorze, odwołanie do przetargu lub partii, odwołanie do księgowości
    /// nabywcy, warunki zapłaty, uwagi do faktury (z kodem tematu), proces biznesowy i
    /// informacje do rozliczenia zapłaty, a następnie pozycja po pozycji uwagę, opis,
    /// identyfikator nabywcy, odwołanie do wiersza zamówienia, odwołanie księgowe i kraj
    /// pochodzenia (BT-127, BT-154, BT-156, BT-132, BT-133, BT-159), powód jedynego rabatu
    /// lub obciążenia pozycji oraz atrybuty pozycji, dla których schemat nie ma elementu,
    /// z ich nazwą jako kluczem. Długie wartości są zapisywane jako kilka wierszy; klucz
    /// kolejnych wierszy ma „+” po warunku.</para>
    /// </summary>
    private static void AddDescriptions(XElement fa, Invoice invoice)
    {
        // Invoice-level terms come first, each with no row number. Blank values are skipped inside
        // Add.
        Add("BT-10", invoice.BuyerReference);
        Add("BT-11", invoice.ProjectReference);
        Add("BT-14", invoice.SalesOrderReference);
        Add("BT-15", invoice.ReceivingAdviceReference);
        Add("BT-17", invoice.TenderOrLotReference);
        Add("BT-19", invoice.BuyerAccountingReference);
        Add("BT-20", invoice.PaymentTerms);
        // Additional payment terms repeat under the same BT-20 key.
        foreach (string extra in invoice.AdditionalPaymentTerms)
        {
            Add("BT-20", extra);
        }

        foreach (var note in invoice.Notes)
        {
            // A subject code is kept only when it is 1–10 ASCII letters or digits, and it is
            // uppercased; any other code is dropped and the note is written without it.
            string? code = note.SubjectCode switch
            {
                { Length: > 0 and <= 10 } value when value.All(char.IsAsciiLetterOrDigit) => value.ToUpperInvariant(),
                _ => null,
            };
            Add("BT-22", note.Text, code: code);
        }

        Add("BT-23", invoice.BusinessProcess);
        Add("BT-83", invoice.Payment?.RemittanceInformation);

        // Counts only counted lines, in the same order as Body, so these row numbers match the
        // NrWierszaFa of the current rows.
        int line = 0;
        foreach (var item in invoice.Lines.Where(l => l.IsCounted))
        {
            line++;
            Add("BT-127", item.Note, line);
            Add("BT-154", item.Description, line);
            Add("BT-156", item.BuyerItemId, line);
            Add("BT-132", item.OrderLineReference, line);
            Add("BT-133", item.BuyerAccountingReference, line);
            Add("BT-159", item.OriginCountry, line);
            // The reason is written only when the line has exactly one allowance or charge. It
            // goes under BT-144 for a charge and BT-139 for an allowance.
            if (item.AllowancesAndCharges is [{ } only] && only.Reason is { Length: > 0 } reason)
            {
                Add(only.IsCharge ? "BT-144" : "BT-139", reason, line);
            }

            foreach (var attribute in item.Attributes)
            {
                // Attributes with their own schema element are skipped here. The rest are written
                // under their own name as the key, but only when the name fits 256 characters.
                if (!IsElementAttribute(attribute) && KsefFa3Mapping.Fits(attribute.Name, 256))
                {
                    Add(attribute.Name, attribute.Value, line, key: attribute.Name);
                }
            }
        }

        // Writes one value as one or more DodatkowyOpis rows, as the chunks from
        // KsefFa3Mapping.Chunks come back.
        void Add(string term, string? value, int? line = null, string? code = null, string? key = null)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Because ?? binds looser than +, a given key skips the label lookup entirely.
            // Otherwise the label is followed by " (term)" or " (term code)", so label L with
            // BT-22 and code AAI gives "L (BT-22 AAI)".
            string name = key ?? (line is null ? KsefFa3Mapping.InvoiceLabels : KsefFa3Mapping.LineLabels)[term]
                + " (" + term + (code is null ? ")" : " " + code + ")");
            // Builds the key for the later chunks by dropping the closing bracket, adding "+"
            // after the term and closing again: "L (BT-22 AAI)" becomes "L (BT-22+ AAI)", and "L
            // (BT-10)" becomes "L (BT-10+)". Attribute keys are not changed.
            string second = key ?? name[..^1].Replace("(" + term, "(" + term + "+", StringComparison.Ordinal) + ")";
            bool first = true;
            foreach (string chunk in KsefFa3Mapping.Chunks(value))
            {
                fa.Add(new XElement(Ns + "DodatkowyOpis",
                    line is { } number ? new XElement(Ns + "NrWiersza", number.ToString(CultureInfo.InvariantCulture)) : null,
                    new XElement(Ns + "Klucz", first ? name : second),
                    new XElement(Ns + "Wartosc", chunk)));
                // Only the first chunk gets the plain key, and every later chunk gets the "+" key.
                first = false;
            }
        }
    }

    /// <summary>
    /// <para>EN: Whether an item attribute has its own schema element (PKWiU, PKOB,
    /// GTU_01 to GTU_13 or a known procedure code) and so stays out of the
    /// DodatkowyOpis rows.</para>
    /// <para>PL: Czy atrybut pozycji ma własny element schematu (PKWiU, PKOB,
    /// GTU_01 do GTU_13 lub znany kod procedury) i dlatego nie trafia do wierszy
    /// DodatkowyOpis.</para>
    /// </summary>
    internal static bool IsElementAttribute(ItemProperty attribute)
        => attribute.Name switch
        {
            "PKWiU" or "PKOB" => KsefFa3Mapping.Fits(attribute.Value, 50),
            "GTU" => attribute.Value.Length == 6 && attribute.Value.StartsWith("GTU_", StringComparison.Ordinal)
                && int.TryParse(attribute.Value.AsSpan(4), NumberStyles.None, CultureInfo.InvariantCulture, out int gtu) && gtu is >= 1 and <= 13,
            "Procedura" => attribute.Value is "WSTO_EE" or "IED" or "TT_D" or "I_42" or "I_63"
                or "B_SPV" or "B_SPV_DOSTAWA" or "B_MPV_PROWIZJA",
            _ => false,
        };

    /// <summary>
    /// Builds one FaWiersz. Body calls it for both current rows and rows before correction, passing
    /// the OSS id set that fits each.
    /// </summary>
    private static XElement Line(int number, InvoiceLine line, Invoice invoice, decimal sign, bool polishBuyer,
        bool foreign, HashSet<string> oss)
    {
        bool overSeas = KsefFa3Mapping.IsOssLine(line, oss);
        // P_12 is left out for OSS and margin-scheme lines. Other lines get an empty string when
        // their VAT category maps to no rate code.
        XElement? rate = overSeas || KsefFa3Mapping.IsMarginLine(line.Vat, invoice.Poland)
            ? null : new XElement(Ns + "P_12", KsefFa3Mapping.RateCode(line.Vat, polishBuyer) ?? string.Empty);
        // Net is rounded to 2 decimals before the sign factor is applied.
        decimal net = line.NetAmountIn(2);
        // The unit price is given per single unit: for example, 50 for a base quantity of 10 gives
        // 5. A base quantity of 0 or 1 leaves the price unchanged.
        decimal unitNet = line.BaseQuantity is { } baseQuantity && baseQuantity != decimal.Zero && baseQuantity != decimal.One
            ? line.NetPrice / baseQuantity : line.NetPrice;
        // Line allowances count as positive and charges as negative. An allowance of 3 and a
        // charge of 1 give P_10 = 2, and a total of zero writes no P_10.
        decimal discount = line.AllowancesAndCharges.Sum(a => a.IsCharge ? -a.Amount : a.Amount);
        var cn = line.Classifications.FirstOrDefault(c =>
            string.Equals(c.ListId, "HS", StringComparison.OrdinalIgnoreCase) && KsefFa3Mapping.Fits(c.Code, 50));
        string? ElementValue(string name) => line.Attributes.FirstOrDefault(a => a.Name == name && IsElementAttribute(a))?.Value;
        // Unlike order rows, invoice rows keep every accepted procedure code, I_42 and I_63
        // included.
        string? procedure = ElementValue("Procedura");

        // Quantity, discount and net follow the sign factor, but the unit price does not. P_12_XII
        // carries the rate for OSS lines, and KursWaluty appears only on foreign-currency invoices
        // that have an exchange rate.
        return new XElement(Ns + "FaWiersz",
            new XElement(Ns + "NrWierszaFa", number.ToString(CultureInfo.InvariantCulture)),
            line.Id is { } lineId && KsefFa3Mapping.Fits(lineId, 50) ? new XElement(Ns + "UU_ID", lineId) : null,
            line.DeliveryDate is { } lineDelivery ? new XElement(Ns + "P_6A", KsefFa3Mapping.Date(lineDelivery)) : null,
            KsefFa3Mapping.Fit(line.Name, 512) is { } name ? new XElement(Ns + "P_7", name) : null,
            line.SellerItemId is { } seller && KsefFa3Mapping.Fits(seller, 50) ? new XElement(Ns + "Indeks", seller) : null,
            line.StandardItemId is { Scheme: "0160" } gtin && gtin.Value is { } digits && KsefFa3Mapping.Fits(digits, 20)
                ? new XElement(Ns + "GTIN", digits) : null,
            ElementValue("PKWiU") is { } pkwiu ? new XElement(Ns + "PKWiU", pkwiu) : null,
            cn is null ? null : new XElement(Ns + "CN", cn.Code),
            ElementValue("PKOB") is { } pkob ? new XElement(Ns + "PKOB", pkob) : null,
            new XElement(Ns + "P_8A", KsefFa3Mapping.UnitText(line.UnitCode)),
            new XElement(Ns + "P_8B", KsefFa3Mapping.Quantity(sign * line.Quantity)),
            new XElement(Ns + "P_9A", KsefFa3Mapping.Price(unitNet)),
            discount == decimal.Zero ? null : new XElement(Ns + "P_10", KsefFa3Mapping.Price(sign * discount)),
            new XElement(Ns + "P_11", KsefFa3Mapping.Amount(sign * net)),
            rate,
            overSeas ? new XElement(Ns + "P_12_XII", KsefFa3Mapping.Quantity(line.Vat.Rate.GetValueOrDefault())) : null,
            ElementValue("GTU") is { } gtu ? new XElement(Ns + "GTU", gtu) : null,
            procedure is null ? null : new XElement(Ns + "Procedura", procedure),
            foreign && invoice.TaxCurrencyExchangeRate is { } currencyRate ? new XElement(Ns + "KursWaluty", KsefFa3Mapping.Quantity(currencyRate)) : null);
    }

    private static XElement? Settlement(Invoice invoice, decimal sign)
    {
        var charges = new List<(decimal Amount, string Reason)>();
        var deductions = new List<(decimal Amount, string Reason)>();
        // Adjustments are split by sign and stored as absolute values: zero or more counts as a
        // charge, and anything negative as a deduction.
        foreach (var adjustment in invoice.FinancialAdjustments)
        {
            (adjustment.Amount >= decimal.Zero ? charges : deductions).Add((Math.Abs(adjustment.Amount), adjustment.Reason));
        }

        // A positive rounding amount is a charge and a negative one a deduction.
        if (invoice.RoundingAmount != decimal.Zero)
        {
            (invoice.RoundingAmount > decimal.Zero ? charges : deductions)
                .Add((Math.Abs(invoice.RoundingAmount), "Zaokrąglenie (BT-114)"));
        }

        // Prepaid amounts work the other way round: a positive prepaid amount is a deduction.
        if (invoice.PrepaidAmount != decimal.Zero)
        {
            (invoice.PrepaidAmount > decimal.Zero ? deductions : charges)
                .Add((Math.Abs(invoice.PrepaidAmount), "Zapłacono wcześniej (BT-113)"));
        }

        // With no adjustments, no rounding and nothing prepaid, there is no Rozliczenie element.
        if (charges.Count == 0 && deductions.Count == 0)
        {
            return null;
        }

        // The sign factor applies here too, so a credit note's payable total becomes negative.
        decimal payable = sign * invoice.Totals.Payable;
        var settlement = new XElement(Ns + "Rozliczenie");
        foreach (var (amount, reason) in charges)
        {
            settlement.Add(new XElement(Ns + "Obciazenia", new XElement(Ns + "Kwota", KsefFa3Mapping.Amount(sign * amount)), new XElement(Ns + "Powod", reason)));
        }

        // Each total is written only when its list has entries, right after those entries.
        if (charges.Count > 0)
        {
            settlement.Add(new XElement(Ns + "SumaObciazen", KsefFa3Mapping.Amount(sign * charges.Sum(c => c.Amount))));
        }

        foreach (var (amount, reason) in deductions)
        {
            settlement.Add(new XElement(Ns + "Odliczenia", new XElement(Ns + "Kwota", KsefFa3Mapping.Amount(sign * amount)), new XElement(Ns + "Powod", reason)));
        }

        if (deductions.Count > 0)
        {
            settlement.Add(new XElement(Ns + "SumaOdliczen", KsefFa3Mapping.Amount(sign * deductions.Sum(c => c.Amount))));
        }

        // Credit notes always use DoZaplaty, even with a negative value. Other invoices switch to
        // DoRozliczenia with a positive value when the payable total is negative, so a payable of
        // -20 gives DoRozliczenia 20.
        settlement.Add(payable >= decimal.Zero || sign < decimal.Zero
            ? new XElement(Ns + "DoZaplaty", KsefFa3Mapping.Amount(payable))
            : new XElement(Ns + "DoRozliczenia", KsefFa3Mapping.Amount(-payable)));
        return settlement;
    }

    private static XElement? Payment(Invoice invoice)
    {
        // A payment block is written only when payment instructions or a due date exist.
        if (invoice.Payment is null && invoice.DueDate is null)
        {
            return null;
        }

        var payment = new XElement(Ns + "Platnosc");
        if (invoice.DueDate is { } due)
        {
            payment.Add(new XElement(Ns + "TerminPlatnosci", new XElement(Ns + "Termin", KsefFa3Mapping.Date(due))));
        }

        if (invoice.Payment is { } instructions)
        {
            // UNECE 4461 means-of-payment codes FA(3) can write directly.
            string? means = instructions.MeansCode switch
            {
                PaymentMeansCode.Cash => "1",
                PaymentMeansCode.BankCard or PaymentMeansCode.DebitCard or PaymentMeansCode.CreditCard => "2",
                PaymentMeansCode.Cheque => "4",
                PaymentMeansCode.CreditTransfer or PaymentMeansCode.BankGiro or PaymentMeansCode.PaymentToBankAccount
                    or PaymentMeansCode.SepaCreditTransfer => "6",
                PaymentMeansCode.NotDefined when instructions.MeansText == "Bon" => "3",
                PaymentMeansCode.NotDefined when instructions.MeansText == "Kredyt" => "5",
                PaymentMeansCode.NotDefined when instructions.MeansText == "Mobilna" => "7",
                _ => null,
            };
            if (means is null)
            {
                // Unmapped means are written as PlatnoscInna with a description, which is the
                // means text or, when that is empty, the numeric code.
                payment.Add(new XElement(Ns + "PlatnoscInna", "1"),
                    new XElement(Ns + "OpisPlatnosci", instructions.MeansText is { Length: > 0 } ? instructions.MeansText
                        : ((int)instructions.MeansCode).ToString(CultureInfo.InvariantCulture)));
            }
            else
            {
                payment.Add(new XElement(Ns + "FormaPlatnosci", means));
            }

            foreach (var account in instructions.CreditTransfers)
            {
                // The account number is compacted, and that compacted value is also the key used
                // to look up the bank name in the Poland data.
                string number = KsefFa3Mapping.Compact(account.AccountId);
                // SWIFT, bank name and account description are each optional within
                // RachunekBankowy.
                payment.Add(new XElement(Ns + "RachunekBankowy",
                    new XElement(Ns + "NrRB", number),
                    account.ServiceProviderId is { Length: > 0 } ? new XElement(Ns + "SWIFT", account.ServiceProviderId) : null,
                    invoice.Poland?.BankNames.TryGetValue(number, out string? bankName) == true ? new XElement(Ns + "NazwaBanku", bankName) : null,
                    account.AccountName is { Length: > 0 } ? new XElement(Ns + "OpisRachunku", account.AccountName) : null));
            }
        }

        return payment.HasElements ? payment : null;
    }

    private static XElement? Terms(Invoice invoice)
    {
        var terms = new XElement(Ns + "WarunkiTransakcji");
        // The contract reference is written only when it is non-empty.
        if (invoice.ContractReference is { Length: > 0 } contract)
        {
            terms.Add(new XElement(Ns + "Umowy", new XElement(Ns + "NrUmowy", contract)));
        }

        // The main purchase order reference and the additional ones each become a Zamowienia
        // entry. OfType<string> drops a missing main reference.
        foreach (var reference in new[] { invoice.PurchaseOrderReference }.Concat(invoice.AdditionalPurchaseOrderReferences).OfType<string>())
        {
            terms.Add(new XElement(Ns + "Zamowienia", new XElement(Ns + "NrZamowienia", reference)));
        }

        // WarunkiTransakcji is left out when neither a contract nor an order reference was added.
        return terms.HasElements ? terms : null;
    }

    /// <summary>
    /// Writes one key/value element per entry. The three element names are passed in because
    /// attachment blocks and tables use different names.
    /// </summary>
    internal static IEnumerable<XElement> MetadataEntries(
        IEnumerable<PolandAttachmentEntry> entries, string name, string key, string value)
        => entries.Select(e => new XElement(Ns + name, new XElement(Ns + key, e.Key), new XElement(Ns + value, e.Value)));

    /// <summary>
    /// Turns a null or empty value into null, so the element is left out of its parent.
    /// </summary>
    internal static XElement? OptionalElement(string name, string? value)
        => value is { Length: > 0 } ? new XElement(Ns + name, value) : null;
}

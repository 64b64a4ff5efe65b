using System.Globalization;
using System.Text;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// German invoices: the check of the mandatory particulars under § 14 Abs. 4
/// and § 14a UStG, the final invoice that deducts partial payments, and the
/// invoice whose items are priced gross.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class GermanyInvoices
{
    /// <summary>
    /// The gross amount in euros up to which an invoice counts as a
    /// small-amount invoice (§ 33 UStDV) and needs fewer particulars.
    /// </summary>
    public static readonly decimal SmallAmountLimit = 250m;

    // The provisions the findings cite.
    private const string Nr1 = "§ 14 Abs. 4 Satz 1 Nr. 1 UStG";
    private const string Nr2 = "§ 14 Abs. 4 Satz 1 Nr. 2 UStG";
    private const string Nr4 = "§ 14 Abs. 4 Satz 1 Nr. 4 UStG";
    private const string Nr5 = "§ 14 Abs. 4 Satz 1 Nr. 5 UStG";
    private const string Nr6 = "§ 14 Abs. 4 Satz 1 Nr. 6 UStG";
    private const string Nr8 = "§ 14 Abs. 4 Satz 1 Nr. 8 UStG";
    private const string Nr10 = "§ 14 Abs. 4 Satz 1 Nr. 10 UStG";
    private const string P14a1 = "§ 14a Abs. 1 Satz 3 UStG";
    private const string P14a = "§ 14a Abs. 3 UStG";
    private const string P14a6 = "§ 14a Abs. 6 UStG";

    /// <summary>
    /// The member states of the European Union, for a reverse charge to a
    /// buyer in another member state.
    /// </summary>
    private static readonly HashSet<string> EuMemberStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR",
        "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO",
        "SE", "SI", "SK",
    };

    /// <summary>
    /// The words that mark a document the buyer issues as self-billed
    /// (§ 14 Abs. 4 Satz 1 Nr. 10 UStG), in German, English and French.
    /// </summary>
    private static readonly string[] SelfBillingTerms =
        { "Gutschrift", "self-billing", "autofacturation" };

    /// <summary>
    /// The margin schemes by their VATEX code (BT-121): the German notice each
    /// one needs, and the terms that count as that notice.
    /// </summary>
    private static readonly (string Code, string German, string[] Terms)[] MarginSchemes =
    {
        ("VATEX-EU-D", "Sonderregelung für Reisebüros",
            new[] { "Reisebüro", "travel agent", "agences de voyage" }),
        ("VATEX-EU-F", "Gebrauchtgegenstände/Sonderregelung",
            new[] { "Gebrauchtgegenst", "second-hand goods", "second hand goods", "biens d'occasion" }),
        ("VATEX-EU-I", "Kunstgegenstände/Sonderregelung",
            new[] { "Kunstgegenst", "works of art", "objets d'art" }),
        ("VATEX-EU-J", "Sammlungsstücke und Antiquitäten/Sonderregelung",
            new[] { "Sammlungsst", "Antiquität", "collectors' items", "collector's items",
                    "antiques", "objets de collection", "antiquités" }),
    };

    /// <summary>
    /// The mandatory particulars the invoice lacks under § 14 Abs. 4 and § 14a
    /// UStG: one finding per gap, with the provision, the terms it concerns and
    /// a sentence in German, English and French.
    ///
    /// <para>
    /// Checked here: the name and the complete address of the seller, and,
    /// unless the invoice is a small-amount one, of the buyer; the seller's tax
    /// number or VAT identifier; the invoice number; the name of every line,
    /// and its unit unless the invoice is a small-amount one; the time of the
    /// supply (BT-72, BG-14, BG-26); the self-billing statement on a document
    /// the buyer issues; and the exemption reasons (BT-120), the VAT
    /// identifiers of reverse charges and intra-Community supplies, and the
    /// notices of margin schemes.
    /// </para>
    /// </summary>
    public static IReadOnlyList<UStGFinding> CheckMandatoryData(Invoice invoice)
    {
        // A null invoice throws before the licence is checked.
        ArgumentNullException.ThrowIfNull(invoice);
        License.Require(LicensedFeature.EInvoicing);

        var findings = new List<UStGFinding>();
        void add(string provision, string terms, string german, string english, string french) =>
            findings.Add(new UStGFinding(provision, terms, german, english) { French = french });

        // § 33 UStDV: an invoice in euros of at most 250 euros gross is a
        // small-amount invoice and needs fewer particulars.
        var smallAmounts =
            string.Equals(invoice.Currency.Trim(), "EUR", StringComparison.OrdinalIgnoreCase)
            && invoice.Lines.Count > 0
            && invoice.Totals.TaxInclusive <= SmallAmountLimit;

        // Nrn. 1 and 2: the name and the complete address of both parties, and
        // the seller's tax number or VAT identifier; on a small-amount invoice
        // only the seller's name and address.
        Party(invoice.Seller, "BT-27", new[] { "BT-35", "BT-37", "BT-38", "BT-40" },
            "des leistenden Unternehmers", "the seller", "du vendeur", add);
        // On a small-amount invoice the buyer's name, the buyer's address and the tax number or
        // VAT identifier are not checked.
        if (!smallAmounts)
        {
            Party(invoice.Buyer, "BT-44", new[] { "BT-50", "BT-52", "BT-53", "BT-55" },
                "des Leistungsempfängers", "the buyer", "de l'acheteur", add);

            // A tax representative's VAT identifier satisfies Nr. 2 in place of the seller's own.
            if (Blank(invoice.Seller.VatId) && Blank(invoice.Seller.TaxNumber)
                && Blank(invoice.SellerTaxRepresentative?.VatId))
            {
                add(Nr2, "BT-31, BT-32",
                    "Die Steuernummer oder die USt-IdNr. des leistenden Unternehmers fehlt.",
                    "The seller's tax number or VAT identifier is missing.",
                    "Le numéro fiscal ou le numéro de TVA du vendeur est manquant.");
            }
        }

        // Nr. 4: the invoice number.
        if (!smallAmounts && Blank(invoice.Number))
        {
            add(Nr4, "BT-1",
                "Die Rechnungsnummer fehlt.",
                "The invoice number is missing.",
                "Le numéro de facture est manquant.");
        }

        // Nr. 5: the name of every line, and its unit unless the invoice is a
        // small-amount one.
        var lineIndex = 0;
        foreach (var line in invoice.Lines)
        {
            lineIndex++;
            // The label is the trimmed line Id when present; otherwise it is the 1-based position
            // in the list. The counter advances for every line, including lines that have an Id.
            var position = Blank(line.Id) ? lineIndex.ToString(CultureInfo.InvariantCulture) : line.Id.Trim();
            if (Blank(line.Name))
            {
                add(Nr5, "BT-153",
                    $"Position {position}: die handelsübliche Bezeichnung der Leistung fehlt.",
                    $"Line {position}: the item name is missing.",
                    $"Ligne {position} : la désignation de l'article est manquante.");
            }
            // A line's unit is checked only on an invoice that is not small-amount.
            if (!smallAmounts && Blank(line.UnitCode))
            {
                add(Nr5, "BT-130",
                    $"Position {position}: die Mengeneinheit fehlt.",
                    $"Line {position}: the unit of the quantity is missing.",
                    $"Ligne {position} : l'unité de la quantité est manquante.");
            }
        }

        // Nr. 6: the time of the supply, except on an invoice for a payment on
        // account.
        if (invoice.TypeCode != InvoiceTypeCode.Prepayment && !HasSupplyDate(invoice))
        {
            add(Nr6, "BT-72, BG-14, BG-26",
                "Der Zeitpunkt der Lieferung oder sonstigen Leistung fehlt: Lieferdatum (BT-72), Leistungszeitraum (BG-14) " +
                "oder ein Zeitraum je Position (BG-26).",
                "The date of the supply is missing: the delivery date (BT-72), the invoice period (BG-14) or a period on every line (BG-26).",
                "La date de la livraison ou de la prestation est manquante : la date de livraison (BT-72), la période de facturation (BG-14) ou une période sur chaque ligne (BG-26).");
        }

        // Nr. 10: a document the buyer issues says "Gutschrift" in a note.
        if (invoice.TypeCode is InvoiceTypeCode.SelfBilledCreditNote or InvoiceTypeCode.SelfBilled
            or InvoiceTypeCode.SelfBilledDebitNote)
        {
            // Any note counts if it contains a term in any of the three languages, as a
            // case-insensitive substring, so "Gutschriften" also passes.
            if (!invoice.Notes.Any(n => Mentions(n.Text, SelfBillingTerms)))
            {
                // The finding shows the type code's numeric value.
                var typeCode = ((int)invoice.TypeCode).ToString(CultureInfo.InvariantCulture);
                add(Nr10, "BT-3, BG-1",
                    $"Der Leistungsempfänger stellt die Rechnung aus (Rechnungsart {typeCode}), aber keine Bemerkung (BG-1) enthält die Angabe „Gutschrift“.",
                    $"The buyer issues the invoice (type {typeCode}), but no note (BG-1) says \"Gutschrift\" (self-billing).",
                    $"L'acheteur émet la facture (type {typeCode}), mais aucune note (BG-1) ne porte la mention « Gutschrift » (autofacturation).");
            }
        }

        // Exemption findings come after all the others. Findings are appended in the order the
        // checks run: seller, buyer, tax number, invoice number, lines, supply time, self-billing.
        Exemptions(invoice, add);

        return findings;
    }

    /// <summary>
    /// Deducts the partial payments already invoiced from a final invoice: their
    /// gross amounts are added to the prepaid amount (BT-113), and a note (BG-1)
    /// lists each with its invoice number, date, net amount, rate, VAT amount
    /// and gross amount.
    /// </summary>
    public static Invoice WithPartialPayments(Invoice invoice, IEnumerable<PartialPayment> payments)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(payments);
        License.Require(LicensedFeature.EInvoicing);

        // The payments are materialised once because they are read three times: to validate, to
        // write the note and to sum.
        var deducted = payments.ToList();
        if (deducted.Count == 0)
        {
            throw new ArgumentException("A final invoice deducts at least one partial payment.", nameof(payments));
        }
        // Null entries are rejected here, before the note or the sum touches them.
        if (deducted.Any(p => p is null || Blank(p.InvoiceNumber)))
        {
            throw new ArgumentException("Every partial payment names the number of its invoice.", nameof(payments));
        }

        var text = new StringBuilder("Abgerechnete Abschlagszahlungen:");
        foreach (var payment in deducted)
        {
            // Amounts are written with invariant culture, e.g. "netto 1000.00 EUR, USt 19 % 190.00
            // EUR". The rate drops trailing zeros, so 7.50 becomes "7.5". The VAT amount is
            // printed as given and not checked against net and rate.
            text.Append('\n').Append(payment.InvoiceNumber.Trim())
                .Append(" vom ").Append(payment.IssueDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
                .Append(": netto ").Append(Amount(payment.NetAmount)).Append(' ').Append(invoice.Currency)
                .Append(", USt ").Append(payment.VatRate.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(" % ").Append(Amount(payment.VatAmount)).Append(' ').Append(invoice.Currency)
                .Append(", brutto ").Append(Amount(payment.GrossAmount)).Append(' ').Append(invoice.Currency);
        }

        // Only the prepaid amount and the notes change. Each call adds its gross sum and another
        // note, so passing the same payments twice deducts them twice.
        return invoice with
        {
            PrepaidAmount = invoice.PrepaidAmount + deducted.Sum(p => p.GrossAmount),
            Notes = [.. invoice.Notes, new InvoiceNote(text.ToString())],
        };
    }

    /// <summary>
    /// Replaces the lines of an invoice whose items are priced gross with one
    /// line per VAT category: the category's gross total is split into the VAT
    /// amount, rounded to cents, and the net, and the difference to the VAT
    /// recomputed from that net goes to the rounding amount.
    ///
    /// <para>
    /// The item list is attached as a supporting document under the given
    /// reference; when none is given, a generated CSV stands in for it.
    /// </para>
    /// </summary>
    public static Invoice WithGrossPriceTotals(Invoice invoice, IEnumerable<GrossPriceItem> items,
        string listReference, SupportingAttachment? itemList = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(listReference);
        License.Require(LicensedFeature.EInvoicing);

        // A whitespace-only reference is rejected here; a null one is already rejected above.
        if (Blank(listReference))
        {
            throw new ArgumentException("The item list needs a reference.", nameof(listReference));
        }

        // The items are materialised once because they are read to validate, to group and to write
        // the CSV.
        var list = items.ToList();
        if (list.Count == 0)
        {
            throw new ArgumentException("A gross-price invoice lists at least one item.", nameof(items));
        }
        // Vat must be set because the grouping, the line names and the CSV all read its code.
        if (list.Any(i => i is null || Blank(i.Name) || Blank(i.UnitCode) || i.Vat is null))
        {
            throw new ArgumentException("Every item has a name, a unit and a VAT category.", nameof(items));
        }

        // The trimmed reference is used in the line names, the document identifier and the file
        // name.
        var reference = listReference.Trim();
        var lines = new List<InvoiceLine>();
        var rounding = 0m;
        // There is one output line per distinct Vat value, in the order each first occurs among
        // the items. Items whose categories don't compare equal land on separate lines even if
        // they have the same code and rate.
        foreach (var group in list.GroupBy(i => i.Vat))
        {
            var gross = group.Sum(i => i.GrossAmount);
            // A category without a rate counts as 0 %, so its VAT is 0 and its net equals its
            // gross.
            var rate = group.Key.Rate ?? 0m;
            // The VAT is taken out of the gross total and rounded to cents, and the net is
            // whatever remains, so net plus VAT always equals the items' gross sum. Recomputing
            // the VAT from that net can land one cent off, and that cent goes to the rounding
            // amount. Example at 19 %: gross 0.47 gives VAT 0.08 and net 0.39, but 0.39 × 19 %
            // rounds to 0.07, so rounding grows by 0.01.
            var vat = Cents(gross * rate / (100m + rate));
            var net = gross - vat;
            rounding += vat - Cents(net * rate / 100m);

            var percentage = rate.ToString("0.##", CultureInfo.InvariantCulture);
            // Each output line has quantity 1 with unit "LS", and the category's net as its price.
            lines.Add(new InvoiceLine($"Lieferungen und Leistungen {VatCategories.ToLetter(group.Key.Code)} "
                + $"{percentage} % laut Einzelaufstellung {reference}", 1m, "LS", net, group.Key)
            {
                Id = (lines.Count + 1).ToString(CultureInfo.InvariantCulture),
            });
        }

        // When an attachment is passed in, no CSV is built. The generated file is named after the
        // trimmed reference, e.g. "L-1" gives "L-1.csv".
        var supporting = itemList ?? new SupportingAttachment(ItemListCsv(list), "text/csv", $"{reference}.csv");
        // All existing lines are replaced, not kept. The rounding amount is added to any already
        // present, and the item list is appended to the existing supporting documents.
        return invoice with
        {
            Lines = lines,
            RoundingAmount = invoice.RoundingAmount + rounding,
            SupportingDocuments = [.. invoice.SupportingDocuments,
                new SupportingDocument(reference) { Description = "Einzelaufstellung (Bruttopreise)", Attachment = supporting }],
        };
    }

    // Rounds to cents, midpoints away from zero.
    private static decimal Cents(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The item list as CSV: one semicolon-separated row per item with the
    /// position, the name, the quantity and unit, the gross unit price, the VAT
    /// category and rate, and the gross amount last. The name is quoted.
    /// </summary>
    private static byte[] ItemListCsv(List<GrossPriceItem> items)
    {
        var csv = new StringBuilder("Position;Bezeichnung;Menge;Einheit;Bruttopreis;USt-Kategorie;USt-Satz;Bruttobetrag\r\n");
        var position = 0;
        foreach (var item in items)
        {
            position++;
            csv.Append(position.ToString(CultureInfo.InvariantCulture)).Append(';')
               .Append('"').Append(item.Name.Trim().Replace("\"", "\"\"", StringComparison.Ordinal)).Append("\";")
               .Append(item.Quantity.ToString(CultureInfo.InvariantCulture)).Append(';')
               .Append(item.UnitCode.Trim()).Append(';')
               .Append(item.GrossUnitPrice.ToString(CultureInfo.InvariantCulture)).Append(';')
               .Append(VatCategories.ToLetter(item.Vat.Code)).Append(';')
               .Append(item.Vat.Rate.GetValueOrDefault().ToString("0.##", CultureInfo.InvariantCulture)).Append(';')
               .Append(Amount(item.GrossAmount)).Append("\r\n");
        }
        // GetBytes writes no byte-order mark.
        return Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>
    /// The result always has two decimals and a period, e.g. 1234.5 becomes "1234.50".
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    private static bool Blank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Whether the invoice is issued in Germany: the seller's address is German,
    /// or the seller is identified by a German VAT identifier (the DE prefix),
    /// directly or through a tax representative who stands for them.
    /// </summary>
    private static bool SellerInGermany(Invoice invoice) =>
        string.Equals(invoice.Seller.Address?.CountryCode?.Trim(), "DE", StringComparison.OrdinalIgnoreCase)
        || (invoice.Seller.VatId?.Trim().StartsWith("DE", StringComparison.OrdinalIgnoreCase) ?? false)
        || (invoice.SellerTaxRepresentative?.VatId?.Trim().StartsWith("DE", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Whether the text mentions one of the given terms, case-insensitively.
    /// </summary>
    private static bool Mentions(string? text, string[] terms) =>
        !Blank(text) && terms.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether BT-72, the invoice period (BG-14) or every line's period (BG-26) is set.</summary>
    private static bool HasSupplyDate(Invoice invoice)
    {
        // Either a start or an end date is enough for the invoice period.
        if (invoice.DeliveryDate.HasValue
            || invoice.Period is { Start: not null } or { End: not null })
        {
            return true;
        }

        // Line periods count only if every line has one. An invoice with no lines and no
        // invoice-level date therefore fails.
        return invoice.Lines.Count > 0 && invoice.Lines.All(l => l.Period is { Start: not null } or { End: not null });
    }

    /// <summary>
    /// Nrn. 1: the name and the complete postal address (street, city, post
    /// code, country) of a party.
    /// </summary>
    private static void Party(Party party, string nameTerm, string[] addressTerms,
        string german, string english, string french, Action<string, string, string, string, string> add)
    {
        if (Blank(party.Name))
        {
            add(Nr1, nameTerm,
                $"Der Name {german} fehlt.",
                $"The name of {english} is missing.",
                $"Le nom {french} est manquant.");
        }

        var address = party.Address;
        // Indexes 0 to 3 stand for street, city, post code and country. The same index selects
        // from addressTerms and from the three part-name lists, so all of these must keep the same
        // order. A null address counts all four parts as missing.
        var missing = Enumerable.Range(0, 4)
            .Where(i => Blank(new[] { address?.Line1, address?.City, address?.PostCode, address?.CountryCode }[i]))
            .ToList();
        if (missing.Count > 0)
        {
            var germanParts = new[] { "Straße", "Ort", "Postleitzahl", "Land" };
            var englishParts = new[] { "street", "city", "post code", "country" };
            var frenchParts = new[] { "rue", "ville", "code postal", "pays" };
            // Example: if the seller lacks city and country, the finding cites "BT-37, BT-40" and
            // the German text reads "Ort, Land fehlt".
            add(Nr1, string.Join(", ", missing.Select(i => addressTerms[i])),
                $"Die Anschrift {german} ist unvollständig: " +
                $"{string.Join(", ", missing.Select(i => germanParts[i]))} fehlt.",
                $"The address of {english} is incomplete: " +
                $"{string.Join(", ", missing.Select(i => englishParts[i]))} missing.",
                $"L'adresse {french} est incomplète : il manque " +
                $"{string.Join(", ", missing.Select(i => frenchParts[i]))}.");
        }
    }

    /// <summary>
    /// Nr. 8 and § 14a UStG: the exemption reasons, the VAT identifiers of a
    /// reverse charge or an intra-Community supply, and the notices of margin
    /// schemes.
    /// </summary>
    private static void Exemptions(Invoice invoice, Action<string, string, string, string, string> add)
    {
        // Every VAT category that occurs, on a line or on an allowance or charge.
        var categories = invoice.Lines.Select(l => l.Vat)
            .Concat(invoice.AllowancesAndCharges.Select(a => a.Vat))
            .ToList();

        // Each category code is reported at most once, however many lines or allowances carry it.
        foreach (var code in categories.Select(c => c.Code).Distinct())
        {
            // Nr. 8: every category other than standard-rated and zero-rated
            // needs an exemption reason; a reverse charge and an intra-Community
            // supply need it as text, the others may give the code instead.
            if (code is VatCategoryCode.StandardRate or VatCategoryCode.ZeroRated)
            {
                continue;
            }

            var needsText = code is VatCategoryCode.ReverseCharge or VatCategoryCode.IntraCommunity;
            var carriers = categories.Where(c => c.Code == code).ToList();
            // One carrier without a reason raises the finding for the whole category. For reverse
            // charge and intra-Community supply, a reason code alone never suffices.
            if (!carriers.All(c => !Blank(c.ExemptionReason) || (!needsText && !Blank(c.ExemptionReasonCode))))
            {
                var letter = VatCategories.ToLetter(code);
                if (needsText)
                {
                    add(Nr8, "BT-120",
                        $"Für die Umsatzsteuerkategorie {letter} fehlt der Hinweis als Text (BT-120), etwa „Steuerschuldnerschaft des Leistungsempfängers“ oder „Steuerfreie innergemeinschaftliche Lieferung“.",
                        $"The VAT category {letter} has no exemption reason text (BT-120), such as \"Steuerschuldnerschaft des Leistungsempfängers\" (reverse charge) or \"Steuerfreie innergemeinschaftliche Lieferung\" (intra-community supply).",
                        $"La catégorie de TVA {letter} n'a pas de motif d'exonération en texte (BT-120), tel que « Steuerschuldnerschaft des Leistungsempfängers » (autoliquidation) ou « Steuerfreie innergemeinschaftliche Lieferung » (livraison intracommunautaire).");
                }
                else
                {
                    add(Nr8, "BT-120, BT-121",
                        $"Für die Umsatzsteuerkategorie {letter} fehlt der Hinweis auf die Steuerbefreiung oder die Steuerschuldnerschaft des Leistungsempfängers.",
                        $"The VAT category {letter} has no exemption reason: the invoice must point to the exemption or to the reverse charge.",
                        $"La catégorie de TVA {letter} n'a pas de motif d'exonération : la facture doit mentionner l'exonération ou l'autoliquidation.");
                }
            }
        }

        // § 14a Abs. 1 Satz 3 UStG: a reverse charge from a seller in Germany to
        // a buyer in another member state needs both VAT identifiers; a tax
        // representative's identifier stands in for the seller's.
        var buyer = invoice.Buyer.Address?.CountryCode?.Trim();
        // This applies only when the buyer's country is a member state other than Germany. A blank
        // buyer country skips the check entirely.
        if (categories.Any(c => c.Code == VatCategoryCode.ReverseCharge)
            && SellerInGermany(invoice) && !Blank(buyer) && !string.Equals(buyer, "DE", StringComparison.OrdinalIgnoreCase)
            && EuMemberStates.Contains(buyer))
        {
            if (Blank(invoice.Seller.VatId) && Blank(invoice.SellerTaxRepresentative?.VatId))
            {
                add(P14a1, "BT-31",
                    "Bei der Steuerschuldnerschaft des Leistungsempfängers in einem anderen Mitgliedstaat fehlt die USt-IdNr. des leistenden Unternehmers.",
                    "A reverse charge in another member state needs the seller's VAT identifier.",
                    "Une autoliquidation dans un autre État membre exige le numéro de TVA du vendeur.");
            }
            if (Blank(invoice.Buyer.VatId))
            {
                add(P14a1, "BT-48",
                    "Bei der Steuerschuldnerschaft des Leistungsempfängers in einem anderen Mitgliedstaat fehlt die USt-IdNr. des Leistungsempfängers.",
                    "A reverse charge in another member state needs the buyer's VAT identifier.",
                    "Une autoliquidation dans un autre État membre exige le numéro de TVA de l'acheteur.");
            }
        }

        // § 14a Abs. 6 UStG: a margin scheme marked by its VATEX code also needs
        // its notice, in the exemption reason or in a note.
        foreach (var (code, german, terms) in MarginSchemes)
        {
            // Schemes are recognised only by their exemption reason code, trimmed and compared
            // case-insensitively.
            var carriers = categories.Where(c => string.Equals(c.ExemptionReasonCode?.Trim(), code,
                StringComparison.OrdinalIgnoreCase)).ToList();
            // There is no finding if every carrier's reason text names the scheme or if any note
            // does. Truncated terms such as "Kunstgegenst" match both the "ä" and the "ae"
            // spelling.
            if (carriers.Count > 0
                && !carriers.All(c => Mentions(c.ExemptionReason, terms))
                && !invoice.Notes.Any(n => Mentions(n.Text, terms)))
            {
                add(P14a6, "BG-1, BT-120",
                    $"Bei der Differenzbesteuerung oder Sonderregelung ({code}) fehlt die Angabe „{german}“.",
                    $"The margin scheme {code} needs its notice \"{german}\" in a note or in the exemption reason.",
                    $"Le régime de la marge {code} exige la mention « {german} » dans une note ou dans le motif d'exonération.");
            }
        }

        // § 14a Abs. 3 UStG: an intra-Community supply needs both VAT
        // identifiers.
        if (categories.Any(c => c.Code == VatCategoryCode.IntraCommunity))
        {
            if (Blank(invoice.Seller.VatId) && Blank(invoice.SellerTaxRepresentative?.VatId))
            {
                add(P14a, "BT-31",
                    "Bei einer innergemeinschaftlichen Lieferung fehlt die USt-IdNr. des leistenden Unternehmers.",
                    "An intra-community supply needs the seller's VAT identifier.",
                    "Une livraison intracommunautaire exige le numéro de TVA du vendeur.");
            }
            if (Blank(invoice.Buyer.VatId))
            {
                add(P14a, "BT-48",
                    "Bei einer innergemeinschaftlichen Lieferung fehlt die USt-IdNr. des Leistungsempfängers.",
                    "An intra-community supply needs the buyer's VAT identifier.",
                    "Une livraison intracommunautaire exige le numéro de TVA de l'acheteur.");
            }
        }
    }
}

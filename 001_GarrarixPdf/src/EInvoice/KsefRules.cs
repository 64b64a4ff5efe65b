/*
 * Checks an invoice against the FA(3) conditions and returns every broken rule at once, wrapped in
 * a validation result for the EN16931 profile. Check runs its rules in a fixed order: seller, rate
 * codes, correction, currency and document allowances, then all the rules that need Invoice.Poland
 * when that data is present. No rule stops the others, and each one appends to a single list, so a
 * caller sees every failure from one call. AttachmentRules and its helpers Text, Attribute and
 * Fatal add to the same list. Most detection is done by KsefFa3Mapping (NIP, OSS identifier sets,
 * margin lines, rate codes, token lengths), and the PLN check is done by
 * KsefFa3Writer.HasVatInPln.
 */
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The conditions the FA(3) format (KSeF) imposes on an invoice beyond the
/// profile EN16931: the Polish tax number and address of the seller, the
/// rate codes, the corrected invoices, the currency of the VAT, the margin
/// and OSS lines, the order, the new means of transport, the third parties
/// and the attachment.
/// </summary>
internal static class KsefRules
{
    /// <summary>Checks the FA(3) conditions.</summary>
    public static EInvoiceValidationResult Check(Invoice invoice)
    {
        // Each rule below only adds to this list, and nothing is removed from it. The order of the
        // entries follows the order of the checks.
        var violations = new List<EInvoiceRuleViolation>();

        // The seller (Podmiot1) needs its NIP: a VAT identifier (BT-31) PL
        // followed by a valid NIP, or a tax registration identifier (BT-32)
        // of ten digits.
        if (KsefFa3Mapping.Nip(invoice.Seller) is null)
        {
            // The address check uses the same rule code, so a seller with neither a NIP nor an
            // address gives two entries with one code.
            violations.Add(new EInvoiceRuleViolation(
                "GARRARIX-KSEF-SELLER", EInvoiceSeverity.Fatal,
                "FA(3) needs the Polish tax number (NIP) of the seller (Podmiot1): a VAT identifier (BT-31) "
                + "PL followed by a valid NIP, or a tax registration identifier (BT-32) of ten digits."));
        }

        // Only a missing address is tested here. Its contents are not checked in this class.
        if (invoice.Seller.Address is null)
        {
            violations.Add(new EInvoiceRuleViolation(
                "GARRARIX-KSEF-SELLER", EInvoiceSeverity.Fatal,
                "FA(3) needs the address of the seller (BG-5)."));
        }

        // Every rate needs its FA(3) rate code (P_12): the rates of the lines,
        // of the document allowances and charges and of the order lines.
        bool buyerHasNip = KsefFa3Mapping.Nip(invoice.Buyer) is not null;
        // These identifier sets are worked out once and reused for the rate-code filter and the
        // OSS rules below. Invoice.Poland may be null here; it is passed to the mapping unchanged.
        var oss = KsefFa3Mapping.OssIds(invoice.Poland);
        var ossOrder = KsefFa3Mapping.OssOrderIds(invoice.Poland);
        // Only the counted lines are written (FaWiersz).
        var counted = invoice.Lines.Where(l => l.IsCounted).ToList();
        foreach (var (category, where) in counted
            .Select((l, i) => (l, where: $"line {i + 1}"))
            // The OSS lines and the margin lines have no rate code of their
            // own: they are checked further down.
            .Where(l => !KsefFa3Mapping.IsOssLine(l.l, oss) && !KsefFa3Mapping.IsMarginLine(l.l.Vat, invoice.Poland))
            .Select(l => (l.l.Vat, l.where))
            .Concat(invoice.AllowancesAndCharges.Select((a, i) => (a.Vat, where: $"document allowance or charge {i + 1}")))
            .Concat((invoice.Poland?.Order?.Lines ?? Array.Empty<InvoiceLine>())
                .Select((l, i) => (l, where: $"order line {i + 1}"))
                .Where(l => !KsefFa3Mapping.IsOssLine(l.l, ossOrder))
                .Select(l => (l.l.Vat, l.where))))
        {
            // The rate code also depends on whether the buyer has a NIP, so the same category can
            // pass for one buyer and fail for another.
            if (KsefFa3Mapping.RateCode(category, buyerHasNip) is null)
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-VAT-RATE", EInvoiceSeverity.Fatal,
                    $"FA(3) has no rate code for the VAT category {category.Letter} with the rate "
                    + $"{category.Rate?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "(none)"} of the "
                    + $"{where} (BT-151, BT-152): the standard and reduced rates are 23, 22, 8, 7, 5, 4 and 3."));
            }
        }

        // A correction needs each invoice it corrects with its issue date
        // (DaneFaKorygowanej).
        if (invoice.TypeCode is InvoiceTypeCode.CreditNote or InvoiceTypeCode.Corrected)
        {
            // A correction with no preceding invoice, or with any preceding invoice lacking an
            // issue date, gives exactly one violation, however many entries are incomplete.
            if (invoice.PrecedingInvoices.Count == 0
                || invoice.PrecedingInvoices.Any(p => p.IssueDate is null))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-CORRECTION", EInvoiceSeverity.Fatal,
                    "An FA(3) correction (KOR) needs each corrected invoice (BG-3) with its number (BT-25) and issue date (BT-26)."));
            }
        }

        // The currency is compared ignoring case, so "pln" counts as PLN. This rule is only a
        // warning, so the invoice can still be written without the PLN VAT.
        if (!string.Equals(invoice.Currency, "PLN", StringComparison.OrdinalIgnoreCase) && !KsefFa3Writer.HasVatInPln(invoice))
        {
            // FA(3) asks for the VAT amount in PLN (P_14_xW): given by the tax
            // currency (BT-6) with its exchange rate (BT-167), or, for one taxed
            // rate and no OSS VAT, by the VAT total in PLN (BT-111).
            violations.Add(new EInvoiceRuleViolation(
                "GARRARIX-KSEF-CURRENCY", EInvoiceSeverity.Warning,
                $"The invoice is in {invoice.Currency}: FA(3) asks for the VAT in PLN (P_14_xW). Set the tax currency (BT-6) PLN with the exchange rate (BT-167), or, for one taxed rate and no OSS VAT, the VAT total in PLN (BT-111)."));
        }

        // Any document-level allowance or charge gives this warning, whether or not Poland data is
        // set. Further Fatal checks on allowances follow below.
        if (invoice.AllowancesAndCharges.Count > 0)
        {
            violations.Add(new EInvoiceRuleViolation(
                "GARRARIX-KSEF-ALLOWANCE", EInvoiceSeverity.Warning,
                "FA(3) has no document-level allowances and charges (BG-20, BG-21): "
                + "they are written as lines of their own, and read back as lines."));
        }

        var poland = invoice.Poland;
        // Every rule from here to the end of Check needs the Poland data. An invoice without it is
        // checked only against the rules above.
        if (poland is not null)
        {
            // The scheme is marked, but no counted line is detected as a margin line. Order lines
            // are not looked at for this warning.
            if (poland.MarginScheme != PolandMarginScheme.None
                && !counted.Any(l => KsefFa3Mapping.IsMarginLine(l.Vat, poland)))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-MARGIN", EInvoiceSeverity.Warning,
                    $"The margin scheme {poland.MarginScheme} is marked (PMarzy), but no line is a margin line "
                    + $"(exempt with the VATEX code {KsefFa3Mapping.MarginCode(poland.MarginScheme)}): "
                    + "the amounts are written as taxed sums (P_13_1 and the others), not as the margin sum (P_13_11)."));
            }

            foreach (var (line, where) in counted
                .Select((l, i) => (l, where: "margin line " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)))
                .Concat((poland.Order?.Lines ?? Array.Empty<InvoiceLine>())
                    .Select((l, i) => (l, where: "margin order line " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))))
                .Where(l => KsefFa3Mapping.IsMarginLine(l.l.Vat, poland)
                    && l.l.Vat.ExemptionReasonCode != KsefFa3Mapping.MarginCode(poland.MarginScheme)))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-MARGIN", EInvoiceSeverity.Warning,
                    $"The {where} has the VATEX code {line.Vat.ExemptionReasonCode}, but the margin scheme "
                    + $"{poland.MarginScheme} has the code {KsefFa3Mapping.MarginCode(poland.MarginScheme)}: the line is "
                    + "written as a margin line and read back with the code of the scheme."));
            }

            // Lines without an Id drop out through OfType<string>. The comparison is ordinal, so
            // "A1" and "a1" are different ids. Only the first unknown id is reported, here and in
            // the two checks below.
            var ids = counted.Select(l => l.Id).OfType<string>().ToHashSet(StringComparer.Ordinal);
            var unknown = poland.OssLineIds.FirstOrDefault(id => !ids.Contains(id));
            if (unknown is not null)
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-OSS", EInvoiceSeverity.Fatal,
                    $"The line '{unknown}' of Invoice.Poland.OssLineIds is not a line of the invoice (BT-126). "
                    + "A line before the correction goes in Invoice.Poland.OssBeforeLineIds, an order line in Invoice.Poland.OssOrderLineIds."));
            }

            // The ids of the lines before the correction are kept apart from the current lines, so
            // an id that is valid in one list cannot satisfy the other.
            var beforeIds = poland.LinesBeforeCorrection.Select(l => l.Id).OfType<string>().ToHashSet(StringComparer.Ordinal);
            var unknownBefore = poland.OssBeforeLineIds.FirstOrDefault(id => !beforeIds.Contains(id));
            if (unknownBefore is not null)
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-OSS", EInvoiceSeverity.Fatal,
                    $"The line '{unknownBefore}' of Invoice.Poland.OssBeforeLineIds is not a line before the correction (BT-126)."));
            }

            var orderIds = (poland.Order?.Lines ?? Array.Empty<InvoiceLine>()).Select(l => l.Id).OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            var unknownOrder = poland.OssOrderLineIds.FirstOrDefault(id => !orderIds.Contains(id));
            if (unknownOrder is not null)
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-OSS", EInvoiceSeverity.Fatal,
                    $"The line '{unknownOrder}' of Invoice.Poland.OssOrderLineIds is not a line of the order (BT-126)."));
            }

            // These are the rates of counted OSS lines, and a null rate can also be a member. A
            // standard-rated allowance whose rate is in this set cannot be told apart from OSS.
            // With an OSS line at 19 and an allowance S at 19, a violation is added; an allowance
            // S at 23 passes this check.
            var ossRates = counted.Where(l => KsefFa3Mapping.IsOssLine(l, oss)).Select(l => l.Vat.Rate).ToHashSet();
            foreach (var (allowance, n) in invoice.AllowancesAndCharges.Select((a, i) => (a, i + 1)))
            {
                // The margin test is checked first, and the else-if means one allowance gives at
                // most one violation from this loop.
                if (KsefFa3Mapping.IsMarginLine(allowance.Vat, poland))
                {
                    violations.Add(new EInvoiceRuleViolation(
                        "GARRARIX-KSEF-MARGIN", EInvoiceSeverity.Fatal,
                        $"The document allowance or charge {n.ToString(System.Globalization.CultureInfo.InvariantCulture)} has the margin VATEX code "
                        + $"{allowance.Vat.ExemptionReasonCode}: FA(3) has no document-level allowances and charges, and a margin amount "
                        + "(P_13_11) belongs to a line. Give the margin line its allowance or charge instead."));
                }
                else if (allowance.Vat.Code == VatCategoryCode.StandardRate && ossRates.Contains(allowance.Vat.Rate))
                {
                    violations.Add(new EInvoiceRuleViolation(
                        "GARRARIX-KSEF-OSS", EInvoiceSeverity.Fatal,
                        $"The document allowance or charge {n.ToString(System.Globalization.CultureInfo.InvariantCulture)} has the rate {allowance.Vat.Rate?.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                        + "of an OSS line: FA(3) has no document-level allowances and charges, so it cannot tell an OSS amount (P_13_5) "
                        + "from a domestic one. Give the line its allowance or charge instead."));
                }
            }

            // A line of the OSS procedure (P_13_5) is standard-rated at a
            // positive rate of the member state of consumption.
            var ossBefore = KsefFa3Mapping.OssBeforeIds(poland);
            // OSS lines are collected from the counted lines, the lines before the correction and
            // the order lines, by membership of their Id in each set. Lines without an Id are
            // never included.
            var callLines = counted.Where(l => l.Id is not null && oss.Contains(l.Id))
                .Concat(poland.LinesBeforeCorrection.Where(l => l.Id is not null && ossBefore.Contains(l.Id)))
                .Concat((poland.Order?.Lines ?? Array.Empty<InvoiceLine>()).Where(l => l.Id is not null && ossOrder.Contains(l.Id)));
            // The property pattern rejects any category other than S, and an S line whose Rate is
            // null, zero or negative. For example, S at 0 is reported, and E is reported at any
            // rate.
            foreach (var line in callLines.Where(l =>
                l.Vat is not { Code: VatCategoryCode.StandardRate, Rate: > 0m }))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-OSS", EInvoiceSeverity.Fatal,
                    $"The OSS line '{line.Id}' has the VAT category {line.Vat.Letter}: a line of the OSS procedure is "
                    + $"standard-rated (S) at the rate of the member state of consumption."));
            }

            // The mark without any vehicle is fatal. Vehicles without the mark are not reported
            // here.
            if (poland.NewVehicleObligation && poland.NewVehicles.Count == 0)
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-NEW-VEHICLE", EInvoiceSeverity.Fatal,
                    "Invoice.Poland.NewVehicleObligation is set, but Invoice.Poland.NewVehicles is empty: "
                    + "FA(3) has the mark P_42_5 only with a new means of transport."));
            }

            // The order (Zamowienie) belongs to a prepayment invoice (ZAL) and
            // to its correction.
            if (poland.Order is not null
                && invoice.TypeCode is not (InvoiceTypeCode.CreditNote or InvoiceTypeCode.Corrected or InvoiceTypeCode.Prepayment))
            {
                // An order is accepted on credit notes, corrected invoices and prepayment
                // invoices. On any other type it is only a warning.
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-PREPAYMENT", EInvoiceSeverity.Warning,
                    $"The invoice has an order (Invoice.Poland.Order, Zamowienie), which belongs to a prepayment invoice "
                    + $"(ZAL) or its correction, but its type is {invoice.TypeCode}."));
            }

            // The pattern matches only an order whose Lines list exists and is empty. A missing
            // order is not matched.
            if (poland.Order is { Lines: { Count: 0 } })
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-PREPAYMENT", EInvoiceSeverity.Fatal,
                    "The order (Invoice.Poland.Order, Zamowienie) has no line: FA(3) needs at least one order line (ZamowienieWiersz)."));
            }

            // The attachment rules add their entries here, between the order rules and the vehicle
            // rules, and this sets where they appear in the list.
            AttachmentRules(poland, violations);

            // A FirstUse equal to the default value of its type counts as not given.
            foreach (var v in poland.NewVehicles.Where(v =>
                v.FirstUse == default))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-NEW-VEHICLE", EInvoiceSeverity.Fatal,
                    "A new means of transport (Invoice.Poland.NewVehicles) needs the date it was first put into use (P_22A)."));
            }
            // LineNumber counts from 1 over the counted lines only. With 3 counted lines, 0 or 4
            // is out of range. One vehicle gives one entry here: when Usage is present the message
            // is about the line number, otherwise about the usage, even if the line number is also
            // wrong.
            foreach (var v in poland.NewVehicles.Where(v =>
                v.LineNumber < 1 || v.LineNumber > counted.Count || string.IsNullOrWhiteSpace(v.Usage)))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-NEW-VEHICLE", EInvoiceSeverity.Fatal,
                    !string.IsNullOrWhiteSpace(v.Usage)
                        ? $"The new means of transport names the line {v.LineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}; the invoice has {counted.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} counted line(s) (P_NrWierszaNST)."
                        : "A new means of transport (Invoice.Poland.NewVehicles) needs its distance travelled or its hours of use (P_22B, P_22C, P_22D)."));
            }

            // Roles 1 and 3 to 11 pass. Role 2 is refused with a pointer to the delivery party,
            // and 0 or 12 gets the range message.
            foreach (var party in poland.ThirdParties.Where(p => p.Role is < 1 or > 11 or 2))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-THIRD-PARTY", EInvoiceSeverity.Fatal,
                    party.Role == 2
                        ? $"The third party '{party.Name}' has the role 2 (recipient): set it as the delivery party (BG-13, Invoice.DeliverTo) instead."
                        : $"The third party '{party.Name}' has the role {party.Role.ToString(System.Globalization.CultureInfo.InvariantCulture)}; FA(3) has the roles 1 to 11."));
            }

            // The type is checked only when it is set. A null type passes.
            if (poland.CorrectionType is { } correctionType && correctionType is not (1 or 2 or 3))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-CORRECTION", EInvoiceSeverity.Fatal,
                    $"The correction type (TypKorekty) is {correctionType.ToString(System.Globalization.CultureInfo.InvariantCulture)}; FA(3) has the types 1, 2 and 3."));
            }
            // With a null reason, the lifted comparison is false. So only a non-empty reason, or
            // any type, needs a correction invoice.
            if (poland.CorrectionType is not null || poland.CorrectionReason?.Length > 0)
            {
                if (invoice.TypeCode is not (InvoiceTypeCode.CreditNote or InvoiceTypeCode.Corrected))
                {
                    violations.Add(new EInvoiceRuleViolation(
                        "GARRARIX-KSEF-CORRECTION", EInvoiceSeverity.Fatal,
                        "The correction reason or type (PrzyczynaKorekty, TypKorekty) is set, but the invoice is not a correction (381 or 384)."));
                }
            }
            // Each prepayment invoice needs at least one of its two numbers. Any number of
            // incomplete entries gives only one violation.
            if (poland.PrepaymentInvoices.Any(p =>
                string.IsNullOrEmpty(p.KsefNumber) && string.IsNullOrEmpty(p.Number)))
            {
                violations.Add(new EInvoiceRuleViolation(
                    "GARRARIX-KSEF-PREPAYMENT", EInvoiceSeverity.Fatal,
                    "A prepayment invoice (FakturaZaliczkowa) has neither its KSeF number nor its number."));
            }
        }

        // The profile is always EN16931, whatever rules fired, and the severities of the entries
        // are left for the caller to weigh.
        return new EInvoiceValidationResult(Document.EInvoiceProfile.EN16931, violations);
    }

    /// <summary>
    /// Checks the counts of blocks, metadata, paragraphs, tables, columns and rows, and the text
    /// lengths, against the FA(3) limits. Every finding is added as a Fatal entry with the
    /// attachment code, and checking goes on after a count is exceeded.
    /// </summary>
    private static void AttachmentRules(PolandInvoiceData poland, List<EInvoiceRuleViolation> violations)
    {
        // Too many blocks is reported, but every block is still checked below, so a large
        // attachment can give many entries.
        if (poland.Attachment.Count > 1000)
        {
            Fatal($"The attachment has {Number(poland.Attachment.Count)} blocks (BlokDanych); FA(3) has at most {Number(1000)}.", violations);
        }

        for (var b = 0; b < poland.Attachment.Count; b++)
        {
            var block = poland.Attachment[b];
            var where = "The attachment block " + Number(b + 1);

            // Each block needs 1 to 1000 metadata entries, while paragraphs and tables may be
            // absent. Zero metadata is fatal.
            if (block.Metadata.Count is > 1000 or 0)
            {
                Fatal($"{where} has {Number(block.Metadata.Count)} entries of descriptive data (MetaDane); FA(3) has 1 to {Number(1000)}.", violations);
            }
            if (block.Paragraphs.Count > 10)
            {
                Fatal(where + " has " + Number(block.Paragraphs.Count) + " paragraphs (Akapit); FA(3) has at most 10.", violations);
            }
            if (block.Tables.Count > 1000)
            {
                Fatal($"{where} has {Number(block.Tables.Count)} tables (Tabela); FA(3) has at most {Number(1000)}.", violations);
            }

            // An empty or null heading is treated as absent and is not checked. A non-empty one
            // must be 1 to 512 long.
            if (block.Heading is { Length: > 0 })
            {
                Text(where, "heading (ZNaglowek)", block.Heading, 1, 512, violations);
            }
            Attribute(where, block.Metadata, "key (ZKlucz)", "value (ZWartosc)", violations);
            foreach (var p in block.Paragraphs)
            {
                Text(where, "paragraph (Akapit)", p, 1, 512, violations);
            }

            for (var t = 0; t < block.Tables.Count; t++)
            {
                var table = block.Tables[t];
                // This label ends with a comma and is used before "has". The label without the
                // comma below is used by Text and Attribute, which add their own " has".
                var tWhere = where + ", table " + Number(t + 1) + ",";

                if (table.Columns.Count is < 1 or > 20)
                {
                    Fatal(tWhere + " has " + Number(table.Columns.Count) + " columns (Kol); FA(3) has 1 to 20.", violations);
                }
                if (table.Rows.Count is > 1000 or 0)
                {
                    Fatal($"{tWhere} has {Number(table.Rows.Count)} rows (Wiersz); FA(3) has 1 to {Number(1000)}.", violations);
                }
                if (table.Metadata.Count > 1000)
                {
                    Fatal($"{tWhere} has {Number(table.Metadata.Count)} entries of descriptive data (TMetaDane); FA(3) has at most {Number(1000)}.", violations);
                }
                // A null row, a row of 0 or more than 20 cells, or a summary row outside 1 to 20
                // gives one message for the whole table. A null Sums list is allowed.
                if (table.Rows.Any(r => r is null || r.Count is < 1 or > 20)
                    || table.Sums is { Count: < 1 or > 20 })
                {
                    Fatal(tWhere + " has a row or a summary row with no cells or more than 20 cells (WKom, SKom); FA(3) has 1 to 20.", violations);
                }

                var tableWhere = where + ", table " + Number(t + 1);
                Attribute(tableWhere, table.Metadata, "key (TKlucz)", "value (TWartosc)", violations);
                if (table.Description is { Length: > 0 })
                {
                    Text(tableWhere, "description (Opis)", table.Description, 1, 512, violations);
                }

                // NKom, WKom, SKom: column names and cells, 0 to 256 characters.
                foreach (var cell in table.Columns.Select(c => c?.Name)
                    .Concat(table.Rows.Where(r => r is not null).SelectMany(r => r!))
                    .Concat(table.Sums ?? Array.Empty<string>()))
                {
                    // The cells are checked in this order: the column names, where a null column
                    // gives a null name, then the cells of the non-null rows, then the summary
                    // cells. The minimum of 0 lets an empty cell pass.
                    Text(tableWhere, "column name or cell (NKom, WKom, SKom)", cell, 0, 256, violations);
                }
            }
        }
    }

    /// <summary>
    /// Used only by the attachment rules, so they all share one rule code and the Fatal severity.
    /// </summary>
    private static void Fatal(string message, List<EInvoiceRuleViolation> violations)
        => violations.Add(new EInvoiceRuleViolation("GARRARIX-KSEF-ATTACHMENT", EInvoiceSeverity.Fatal, message));

    /// <summary>
    /// Formats with the invariant culture, so the digits in the messages do not depend on the
    /// current culture.
    /// </summary>
    internal static string Number(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The length comes from KsefFa3Mapping.TokenLength, not from string.Length, and both bounds
    /// are inclusive. With 1 and 512, a length of 513 or 0 is fatal, and 512 passes.
    /// </summary>
    private static void Text(string where, string element, string? text, int min, int max, List<EInvoiceRuleViolation> violations)
    {
        var length = KsefFa3Mapping.TokenLength(text);
        if (length < min || length > max)
        {
            Fatal($"{where} has a {element} of {Number(length)} characters; FA(3) has {Number(min)} to {Number(max)}.", violations);
        }
    }

    /// <summary>
    /// Each entry is checked for a key and a value of 1 to 256. A null entry passes null to Text
    /// for both, so it is measured as whatever TokenLength gives for null.
    /// </summary>
    private static void Attribute(string where, IReadOnlyList<PolandAttachmentEntry> entries, string key, string value, List<EInvoiceRuleViolation> violations)
    {
        foreach (var entry in entries)
        {
            // Key and value are checked on their own, so one entry can give two violations.
            Text(where, key, entry?.Key, 1, 256, violations);
            Text(where, value, entry?.Value, 1, 256, violations);
        }
    }
}

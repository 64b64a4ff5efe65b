using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The EN 16931 rules checked per VAT category.
/// </summary>
/// <remarks>
/// <para>
/// Every rule of this group, held once as data. For each VAT category code that the invoice
/// lines, document level allowances and charges or VAT breakdowns use, it checks the breakdown
/// requirement BR-*-01, the identifiers each category requires BR-*-02 ... BR-*-04, the rates
/// BR-*-05 ... BR-*-07 and the breakdown's amounts and exemption reason BR-*-08 ... BR-*-10,
/// plus BR-IC-11, BR-IC-12, BR-O-11 ... BR-O-14, BR-B-01 and BR-B-02.
/// </para>
/// <para>
/// The prefix that keys a category's rules is `IC` for Intra-community supply, and `IG` / `IP`
/// for the Canary Islands (IGIC) and Ceuta and Melilla (IPSI) where the current rule data adds
/// those rules (`AF` / `AG` otherwise).
/// </para>
/// </remarks>
internal static class VatCategoryRules
{
    /// <summary>
    /// ExactlyOne is relaxed to one group per exemption reason in EXTENDED mode.
    /// </summary>
    private enum Breakdowns { AtLeastOne, ExactlyOne }

    /// <summary>
    /// None means the item must carry no rate at all, unlike Zero.
    /// </summary>
    private enum Rates { AboveZero, Zero, ZeroOrMore, None }

    /// <summary>What BR-*-02 requires to appear on the invoice for a category.</summary>
    private enum Identifiers { SellerTax, SellerTaxAndBuyer, SellerVatAndBuyerVat, SellerVat, NoVatIdentifiers }

    private sealed record Category(
        VatCategoryCode Code,
        string Name,
        Breakdowns Breakdown,
        Rates Rate,
        Identifiers Identifiers,
        bool TaxFromRate,
        bool NeedsReason);

    /// <summary>One currency unit: the tolerance for a rounded amount.</summary>
    private static readonly decimal Unit = decimal.One;

    /// <summary>
    /// Split payment (B) has no row, so none of BR-B-01 ... BR-B-10 per category runs for it. It is
    /// only added to RatedCategories so that its groups keep their rate in the keys.
    /// </summary>
    private static readonly Category[] Categories =
    [
        new(VatCategoryCode.StandardRate, "Standard rated", Breakdowns.AtLeastOne, Rates.AboveZero, Identifiers.SellerTax, TaxFromRate: true, NeedsReason: false),
        new(VatCategoryCode.ZeroRated, "Zero rated", Breakdowns.ExactlyOne, Rates.Zero, Identifiers.SellerTax, TaxFromRate: false, NeedsReason: false),
        new(VatCategoryCode.Exempt, "Exempt from VAT", Breakdowns.ExactlyOne, Rates.Zero, Identifiers.SellerTax, TaxFromRate: false, NeedsReason: true),
        new(VatCategoryCode.ReverseCharge, "Reverse charge", Breakdowns.ExactlyOne, Rates.Zero, Identifiers.SellerTaxAndBuyer, TaxFromRate: false, NeedsReason: true),
        new(VatCategoryCode.IntraCommunity, "Intra-community supply", Breakdowns.ExactlyOne, Rates.Zero, Identifiers.SellerVatAndBuyerVat, TaxFromRate: false, NeedsReason: true),
        new(VatCategoryCode.Export, "Export outside the EU", Breakdowns.ExactlyOne, Rates.Zero, Identifiers.SellerVat, TaxFromRate: false, NeedsReason: true),
        new(VatCategoryCode.OutsideScope, "Not subject to VAT", Breakdowns.ExactlyOne, Rates.None, Identifiers.NoVatIdentifiers, TaxFromRate: false, NeedsReason: true),
        new(VatCategoryCode.CanaryIslands, "IGIC", Breakdowns.AtLeastOne, Rates.ZeroOrMore, Identifiers.SellerTax, TaxFromRate: true, NeedsReason: false),
        new(VatCategoryCode.CeutaMelilla, "IPSI", Breakdowns.AtLeastOne, Rates.ZeroOrMore, Identifiers.SellerTax, TaxFromRate: true, NeedsReason: false),
    ];

    /// <summary>
    /// The categories whose tax is the taxable amount times the rate: those of the table that
    /// take their tax from the rate, plus Split payment (B).
    /// </summary>
    private static readonly HashSet<VatCategoryCode> RatedCategories =
        [.. from category in Categories where category.TaxFromRate select category.Code, VatCategoryCode.SplitPayment];

    /// <summary>
    /// A VAT breakdown group's exemption reason: its normalized code and text.
    /// </summary>
    private readonly record struct ReasonKey(string Code, string Text)
    {
        /// <summary>
        /// A null code or text is normalized first, so ToUpperInvariant is never called on null.
        /// </summary>
        public static ReasonKey Of(VatBreakdown entry) => new(
            InvoiceCalculator.Normalize(entry.ExemptionReasonCode).ToUpperInvariant(),
            InvoiceCalculator.Normalize(entry.ExemptionReason));
    }

    /// <summary>
    /// Checks the invoice's VAT breakdowns against the rules of the VAT categories its
    /// invoice lines, document level allowances, document level charges and breakdowns use.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="breakdown">The VAT breakdown groups the invoice carries (BG-23).</param>
    /// <param name="calculated">
    /// The VAT breakdown groups the arithmetic implies, keyed by category and rate.
    /// </param>
    /// <param name="entries">
    /// The VAT breakdown groups whose taxable amounts are summed per category and per reason.
    /// </param>
    /// <param name="level">Rules at this level or lower apply</param>
    /// <param name="fail">Reports a violation</param>
    public static void Check(
        Invoice invoice,
        IReadOnlyList<VatBreakdown> breakdown,
        IReadOnlyDictionary<(VatCategoryCode Category, decimal? Rate), VatBreakdown> calculated,
        IReadOnlyList<VatBreakdown> entries,
        int level,
        Action<string, string> fail)
    {
        var lineCategories = new List<VatCategory>(invoice.Lines.Count);
        foreach (var line in invoice.Lines)
        {
            // Uncounted lines take no part in the category, BR-O and BR-B rules, yet CountryCodes
            // still reads every line.
            if (line.IsCounted) lineCategories.Add(line.Vat);
        }

        var allowanceCategories = new List<VatCategory>();
        var chargeCategories = new List<VatCategory>();
        foreach (var item in invoice.AllowancesAndCharges)
            (item.IsCharge ? chargeCategories : allowanceCategories).Add(item.Vat);

        // Each category's taxable amounts (BT-116), summed per category.
        var byCategory = new Dictionary<VatCategoryCode, decimal>();
        // The entries list can differ from the stated breakdown. Sums come from entries, counts
        // from breakdown.
        foreach (var entry in entries)
            byCategory[entry.Category] = byCategory.GetValueOrDefault(entry.Category) + entry.TaxableAmount;

        // From level 4 on: the taxable amounts summed per category, rate and exemption
        // reason, and the number of stated groups per category and rate.
        Dictionary<(VatCategoryCode Category, decimal? Rate, ReasonKey Reason), decimal>? byReason = null;
        Dictionary<(VatCategoryCode Category, decimal? Rate), int>? groupCounts = null;
        // Level 4 and above is the EXTENDED mode: byReason being non-null is what Breakdown
        // receives as its extended flag.
        if (level >= 4)
        {
            byReason = [];
            foreach (var entry in entries)
            {
                // RateKey maps categories that take no tax from a rate to a null rate, so exempt
                // groups stating 0 and 0.00 or no rate at all share one key. Only the code part of
                // ReasonKey is upper-cased, so text differing only in case makes a separate key.
                var key = (entry.Category, RateKey(entry), ReasonKey.Of(entry));
                byReason[key] = byReason.GetValueOrDefault(key) + entry.TaxableAmount;
            }

            groupCounts = [];
            foreach (var entry in breakdown)
            {
                var key = (entry.Category, RateKey(entry));
                groupCounts[key] = groupCounts.GetValueOrDefault(key) + 1;
            }
        }

        // Violations are reported in table order, then the IC, O and B rules.
        foreach (var category in Categories)
        {
            bool used = Uses(lineCategories, category.Code)
                || Uses(allowanceCategories, category.Code)
                || Uses(chargeCategories, category.Code)
                || Uses(breakdown, category.Code);
            if (!used)
            {
                continue;
            }
            // The prefix is computed for each used category, so a change in
            // EInvoiceRuleData.Current applies on the next check.
            string prefix = Prefix(category.Code);
            string letter = VatCategories.ToLetter(category.Code);
            string name = $"{category.Name} ({letter})";
            var inLines = lineCategories.Where(vat => vat.Code == category.Code).ToList();
            var inAllowances = allowanceCategories.Where(vat => vat.Code == category.Code).ToList();
            var inCharges = chargeCategories.Where(vat => vat.Code == category.Code).ToList();
            // The total over lines, allowances and charges decides whether a breakdown is
            // required.
            int items = inLines.Count + inAllowances.Count + inCharges.Count;
            var stated = breakdown.Where(entry => entry.Category == category.Code).ToList();
            // Only the breakdown count is gated by level; identifiers, rates and BR-*-09 and
            // BR-*-10 run at every level.
            if (level >= 1)
            {
                Breakdown(category, prefix, name, items, stated, byReason != null, level, fail);
            }

            CheckIdentifiers(invoice, category, prefix, name, inLines.Count > 0, inAllowances.Count > 0, inCharges.Count > 0, fail);
            CheckRates(category, prefix, name, inLines, "-05", "an invoice line (BG-25)", fail);
            CheckRates(category, prefix, name, inAllowances, "-06", "a document level allowance (BG-20)", fail);
            CheckRates(category, prefix, name, inCharges, "-07", "a document level charge (BG-21)", fail);

            foreach (var entry in stated)
            {
                // The sum over the groups that share this group's reason, when more than one
                // stated group shares its category and rate.
                decimal? ownReason = groupCounts != null
                    && groupCounts.GetValueOrDefault((entry.Category, RateKey(entry))) > 1
                    ? byReason!.GetValueOrDefault((entry.Category, RateKey(entry), ReasonKey.Of(entry)))
                    : null;

                Entry(category, prefix, name, entry, calculated, byCategory, ownReason, level, fail);
            }
        }

        var breakdownCodes = new HashSet<VatCategoryCode>(from entry in breakdown select entry.Category);
        // BR-IC-11, BR-IC-12 and BR-O-11 ... BR-O-14 key on the stated breakdown only, not on
        // lines that use the category.
        if (breakdownCodes.Contains(VatCategoryCode.IntraCommunity))
        {
            if (invoice.DeliveryDate is null && invoice.Period is null)
            {
                fail("BR-IC-11", "An invoice with the VAT category Intra-community supply (K) shall contain the actual delivery date (BT-72) or the invoicing period (BG-14).");
            }

            // A country code shorter than two characters counts as absent.
            if (invoice.DeliverTo?.Address?.CountryCode is not { Length: > 1 })
            {
                fail("BR-IC-12", "An invoice with the VAT category Intra-community supply (K) shall contain the deliver-to country code (BT-80).");
            }
        }

        if (breakdownCodes.Contains(VatCategoryCode.OutsideScope))
        {
            // Any second category in the breakdown fails, whatever the lines carry.
            if (breakdownCodes.Count > 1)
            {
                fail("BR-O-11", "An invoice with a VAT breakdown of category Not subject to VAT (O) shall not contain other VAT breakdown groups (BG-23).");
            }

            foreach (var (categories, criterion, what) in new (List<VatCategory>, string, string)[]
                {
                    (lineCategories, "BR-O-12", "invoice lines (BG-25)"),
                    (allowanceCategories, "BR-O-13", "document level allowances (BG-20)"),
                    (chargeCategories, "BR-O-14", "document level charges (BG-21)"),
                })
            {
                // An empty list passes; one item of another category is enough to fail its
                // criterion.
                if (categories.Any(vat => vat.Code != VatCategoryCode.OutsideScope))
                {
                    fail(criterion, $"An invoice with a VAT breakdown of category Not subject to VAT (O) shall not contain {what} of another VAT category.");
                }
            }
        }

        CheckSplitPayment(invoice, lineCategories, allowanceCategories, chargeCategories, breakdownCodes, fail);
    }

    /// <summary>
    /// BR-B-01 and BR-B-02: an invoice with the VAT category Split payment (B) is a
    /// domestic Italian invoice, and shall not mix Split payment with Standard rate.
    /// </summary>
    private static void CheckSplitPayment(
        Invoice invoice,
        List<VatCategory> lines,
        List<VatCategory> allowances,
        List<VatCategory> charges,
        HashSet<VatCategoryCode> breakdownCodes,
        Action<string, string> fail)
    {
        bool used = Uses(lines, VatCategoryCode.SplitPayment) || Uses(allowances, VatCategoryCode.SplitPayment)
            || Uses(charges, VatCategoryCode.SplitPayment) || breakdownCodes.Contains(VatCategoryCode.SplitPayment);
        if (!used)
        {
            return;
        }

        // The comparison is ordinal after trimming, so "it" fails. A whitespace-only code trims to
        // empty and fails too.
        if (CountryCodes(invoice).Any(country => !string.Equals(country.Trim(), "IT", StringComparison.Ordinal)))
        {
            fail("BR-B-01",
                "An invoice with the VAT category Split payment (B) shall be a domestic Italian invoice: every country code (BT-40, BT-55, BT-69, BT-80, BT-159) shall be IT.");
        }

        // A Standard rated breakdown group counts here even when no line, allowance or charge is
        // Standard rated.
        if (Uses(lines, VatCategoryCode.StandardRate) || Uses(allowances, VatCategoryCode.StandardRate)
            || Uses(charges, VatCategoryCode.StandardRate) || breakdownCodes.Contains(VatCategoryCode.StandardRate))
        {
            fail("BR-B-02",
                "An invoice with an invoice line, allowance or charge of the VAT category Split payment (B) shall not contain one of the VAT category Standard rated (S).");
        }
    }

    /// <summary>
    /// Every country code the invoice states: the seller's, buyer's, tax representative's
    /// and delivery's postal address, each line's delivery, item seller and manufacturer
    /// address, and each line's item origin country.
    /// </summary>
    private static IEnumerable<string> CountryCodes(Invoice invoice)
    {
        List<PostalAddress> addresses =
        [
            invoice.Seller.Address,
            invoice.Buyer.Address,
            invoice.SellerTaxRepresentative?.Address,
            invoice.DeliverTo?.Address,
        ];
        addresses.AddRange(from line in invoice.Lines select line.DeliverTo?.Address);
        addresses.AddRange(from line in invoice.Lines select line.ItemSeller?.Address);
        addresses.AddRange(from line in invoice.Lines select line.Manufacturer?.Address);
        foreach (var address in addresses)
        {
            // Empty or missing country codes are skipped, so an address without a country never
            // fails BR-B-01.
            if (address?.CountryCode is { Length: > 0 })
            {
                yield return address.CountryCode;
            }
        }

        foreach (var line in invoice.Lines)
        {
            if (line.OriginCountry is { Length: > 0 })
            {
                yield return line.OriginCountry;
            }
        }
    }

    /// <summary>Whether any of the entries carries the category.</summary>
    private static bool Uses(List<VatCategory> vats, VatCategoryCode code)
    {
        foreach (var vat in vats)
        {
            if (vat.Code == code) return true;
        }
        return false;
    }

    /// <summary>Whether any of the entries carries the category.</summary>
    private static bool Uses(IReadOnlyList<VatBreakdown> breakdown, VatCategoryCode code)
    {
        for (int i = 0; i < breakdown.Count; i++)
        {
            if (breakdown[i].Category == code) return true;
        }
        return false;
    }

    /// <summary>A value rounded half up to a whole number.</summary>
    internal static decimal RoundHalfUp(decimal value) => Math.Floor(value + 0.5m);

    /// <summary>
    /// Whether a tax is the taxable amount times a VAT rate, within one currency unit
    /// (<see cref="Unit"/>): BR-CO-17.
    /// </summary>
    internal static bool TaxMatchesRate(decimal taxAmount, decimal taxableAmount, decimal rate)
        => Math.Abs(Math.Abs(taxAmount) - InvoiceCalculator.Round(Math.Abs(taxableAmount) * rate / 100m)) <= Unit;

    /// <summary>A group's rate; the categories with no rate share a null one.</summary>
    private static decimal? RateKey(VatBreakdown entry)
        => RatedCategories.Contains(entry.Category) ? entry.Rate : null;

    private static void Breakdown(
        Category category,
        string prefix,
        string name,
        int items,
        List<VatBreakdown> stated,
        bool extended,
        int level,
        Action<string, string> fail)
    {
        int count = stated.Count;
        // Only ExactlyOne categories get the EXTENDED relaxation; AtLeastOne categories fall
        // through to the switch as usual.
        if (extended && category.Breakdown == Breakdowns.ExactlyOne)
        {
            // EXTENDED allows one VAT breakdown per exemption reason for the categories that
            // require one, but never two with the same reason.
            if (items > 0 && count == 0)
            {
                fail($"BR-{prefix}-01", $"An invoice with an invoice line, allowance or charge of the VAT category {name} shall contain at least one VAT breakdown (BG-23) of that category.");
            }
            else if (HasDuplicateReason(stated))
            {
                fail($"BR-{prefix}-01", $"An invoice in the EXTENDED profile shall contain one VAT breakdown (BG-23) of the VAT category {name} per exemption reason (BT-120, BT-121); two have the same reason.");
            }

            return;
        }

        switch (category.Breakdown)
        {
            case Breakdowns.AtLeastOne:
                // A breakdown without any item of its category is reported from level 2 on.
                if (items > 0 && count == 0)
                {
                    fail($"BR-{prefix}-01", $"An invoice with an invoice line, allowance or charge of the VAT category {name} shall contain at least one VAT breakdown (BG-23) of that category.");
                }
                else if (items == 0 && count > 0 && level >= 2)
                {
                    fail($"BR-{prefix}-01", $"An invoice with a VAT breakdown (BG-23) of the VAT category {name} shall contain an invoice line, allowance or charge of that category.");
                }

                break;
            case Breakdowns.ExactlyOne:
                // With no items of the category, any number of stated groups passes; zero or two
                // and more only fail once an item uses it.
                if (items > 0 && count != 1)
                {
                    fail($"BR-{prefix}-01", $"An invoice with an invoice line, allowance or charge of the VAT category {name} shall contain exactly one VAT breakdown (BG-23) of that category, not {count.ToString(CultureInfo.InvariantCulture)}.");
                }

                break;
        }
    }

    /// <summary>Whether two stated groups of the category state the same rate and reason.</summary>
    private static bool HasDuplicateReason(List<VatBreakdown> stated)
    {
        // The stated rate is used here, not RateKey, so groups of one category with equal reason
        // but different stated rates are not counted as duplicates.
        var seen = new HashSet<(decimal? Rate, ReasonKey Reason)>();
        foreach (var entry in stated)
        {
            if (!seen.Add((entry.Rate, ReasonKey.Of(entry))))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// BR-*-02 ... BR-*-04: the identifiers of the seller, its tax representative and the
    /// buyer that the category requires. Each kind of item that uses the category is
    /// reported under its own criterion when they are missing.
    /// </summary>
    private static void CheckIdentifiers(
        Invoice invoice,
        Category category,
        string prefix,
        string name,
        bool inLines,
        bool inAllowances,
        bool inCharges,
        Action<string, string> fail)
    {
        var seller = invoice.Seller;
        var buyer = invoice.Buyer;
        bool representative = !string.IsNullOrWhiteSpace(seller.VatId) || !string.IsNullOrWhiteSpace(invoice.SellerTaxRepresentative?.VatId);
        bool registered = representative || !string.IsNullOrWhiteSpace(seller.TaxNumber);
        bool hasBuyerVat = !string.IsNullOrWhiteSpace(buyer.VatId);

        var (identified, subject) = category.Identifiers switch
        {
            Identifiers.SellerTax => (registered, "the seller VAT identifier (BT-31), the seller tax registration identifier (BT-32) or the seller tax representative VAT identifier (BT-63)"),
            Identifiers.SellerTaxAndBuyer => (registered && (hasBuyerVat || buyer.LegalRegistrationId is not null), "the seller VAT identifier (BT-31), tax registration identifier (BT-32) or tax representative VAT identifier (BT-63), and the buyer VAT identifier (BT-48) or legal registration identifier (BT-47)"),
            Identifiers.SellerVatAndBuyerVat => (representative && hasBuyerVat, "the seller VAT identifier (BT-31) or the seller tax representative VAT identifier (BT-63), and the buyer VAT identifier (BT-48)"),
            Identifiers.SellerVat => (representative, "the seller VAT identifier (BT-31) or the seller tax representative VAT identifier (BT-63)"),
            _ => (!representative && !hasBuyerVat, "none of the seller (BT-31), seller tax representative (BT-63) and buyer (BT-48) VAT identifiers"),
        };
        if (identified)
        {
            return;
        }

        // A category used only in the breakdown reports nothing here, since none of the three
        // flags is set.
        foreach (var (present, place, what) in new (bool, string, string)[]
            {
                (inLines, "-02", "an invoice line (BG-25)"),
                (inAllowances, "-03", "a document level allowance (BG-20)"),
                (inCharges, "-04", "a document level charge (BG-21)"),
            })
        {
            if (present)
            {
                fail($"BR-{prefix}{place}", $"An invoice with {what} of the VAT category {name} shall contain {subject}.");
            }
        }
    }

    /// <summary>
    /// BR-*-05, -06 and -07: the rate the category's invoice lines, allowances and charges
    /// carry: above zero, zero, zero or more, or none, as the category requires. One
    /// violation per criterion and rate, on the invoice's first use of it.
    /// </summary>
    private static void CheckRates(Category category, string prefix, string name, List<VatCategory> vats, string suffix, string what, Action<string, string> fail)
    {
        HashSet<decimal?>? reported = null;
        foreach (var vat in vats)
        {
            var (satisfied, expectation) = category.Rate switch
            {
                Rates.AboveZero => (vat.Rate is > 0, "a VAT rate (BT-96, BT-103, BT-152) greater than zero"),
                Rates.Zero => (vat.Rate is 0m, "a VAT rate (BT-96, BT-103, BT-152) of zero"),
                Rates.ZeroOrMore => (vat.Rate >= 0, "a VAT rate (BT-96, BT-103, BT-152) of zero or more"),
                _ => (vat.Rate is null, "no VAT rate (BT-96, BT-103, BT-152)"),
            };
            // A null rate is a key of its own, so a missing rate is reported once beside each
            // wrong numeric rate. The set is only allocated on the first violation.
            if (!satisfied && (reported ??= []).Add(vat.Rate))
            {
                fail($"BR-{prefix}{suffix}", $"In {what} with the VAT category {name} there shall be {expectation}.");
            }
        }
    }

    /// <summary>
    /// BR-*-08 ... BR-*-10 for one VAT breakdown group of the category.
    /// </summary>
    private static void Entry(
        Category category,
        string prefix,
        string name,
        VatBreakdown entry,
        IReadOnlyDictionary<(VatCategoryCode Category, decimal? Rate), VatBreakdown> calculated,
        Dictionary<VatCategoryCode, decimal> byCategory,
        decimal? ofReason,
        int level,
        Action<string, string> fail)
    {
        // BR-*-08 is reported from level 2 on.
        if (level >= 2)
        {
            bool matching = category.TaxFromRate
                ? calculated.TryGetValue((entry.Category, entry.Rate), out var bucket) && bucket is not null
                : byCategory.ContainsKey(entry.Category);
            // An unmatched group is compared against zero, so a zero-rated group with taxable 0.80
            // and no calculated amount still passes within one unit.
            decimal expected = matching
                ? (ofReason ?? (category.TaxFromRate ? calculated[(entry.Category, entry.Rate)].TaxableAmount : byCategory[entry.Category]))
                : 0m;

            // Standard rated with no calculated bucket for its rate fails even when its taxable
            // amount is zero.
            if ((!matching && category.Code == VatCategoryCode.StandardRate) || Math.Abs(entry.TaxableAmount - expected) > Unit)
            {
                fail($"BR-{prefix}-08", $"The VAT category taxable amount (BT-116) of {name} shall equal the line net amounts plus charges minus allowances of that category and rate: {Amount(entry.TaxableAmount)} instead of {Amount(expected)}.");
            }
        }

        if (category.TaxFromRate)
        {
            // Within one currency unit of the taxable amount times its rate.
            if (entry.Rate is not decimal rate || !TaxMatchesRate(entry.TaxAmount, entry.TaxableAmount, rate))
            {
                fail($"BR-{prefix}-09", $"The VAT category tax amount (BT-117) of {name} shall equal the taxable amount (BT-116) times the rate (BT-119), within one currency unit.");
            }
        }
        else if (entry.TaxAmount != 0m)
        {
            fail($"BR-{prefix}-09", $"The VAT category tax amount (BT-117) of {name} shall be zero, not {Amount(entry.TaxAmount)}.");
        }

        // Whitespace-only reasons and codes count as absent, matching the normalized ReasonKey.
        bool hasReason = !string.IsNullOrWhiteSpace(entry.ExemptionReason) || !string.IsNullOrWhiteSpace(entry.ExemptionReasonCode);
        if (category.NeedsReason && !hasReason)
        {
            fail($"BR-{prefix}-10", $"A VAT breakdown with the category {name} shall have an exemption reason (BT-120) or code (BT-121).");
        }
        else if (!category.NeedsReason && hasReason)
        {
            fail($"BR-{prefix}-10", $"A VAT breakdown with the category {name} shall not have an exemption reason (BT-120) or code (BT-121).");
        }
    }

    /// <summary>
    /// The prefix the category's rules are numbered under: IC for Intra-community supply;
    /// for the Canary Islands and Ceuta and Melilla, IG and IP where the current rule data
    /// adds those rules, else AF and AG; the category's own letter otherwise.
    /// </summary>
    private static string Prefix(VatCategoryCode code) => code switch
    {
        VatCategoryCode.IntraCommunity => "IC",
        VatCategoryCode.CanaryIslands => EInvoiceRuleData.Current.Adds("BR-IG-01") ? "IG" : "AF",
        VatCategoryCode.CeutaMelilla => EInvoiceRuleData.Current.Adds("BR-IP-01") ? "IP" : "AG",
        _ => VatCategories.ToLetter(code),
    };

    /// <summary>A monetary amount in the report's two decimals.</summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}

namespace Garrarix.Pdf.EInvoice;

internal static class InvoiceCalculator
{
    /// <summary>Rounds <paramref name="value"/> half-away-from-zero (the invoice convention) to two decimals.</summary>
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Rounds <paramref name="value"/> half-away-from-zero to <paramref name="decimals"/> places.</summary>
    public static decimal Round(decimal value, int decimals) => Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Aggregates the VAT breakdown: net per (category, rate) over counted lines, then document
    /// allowances and charges with their signs — <i>without</i> grouping by exemption reason.
    /// </summary>
    public static IReadOnlyList<VatBreakdown> Breakdown(Invoice invoice) => Breakdown(invoice, byExemptionReason: false);

    /// <summary>
    /// Aggregates the VAT breakdown. Normally grouped by (category, rate) only; when
    /// <paramref name="byExemptionReason"/> is set, additionally by its
    /// <see cref="VatCategory.ExemptionReason"/> and/or <see cref="VatCategory.ExemptionReasonCode"/>
    /// (at least one must be present), so each distinct reason gets its own subtotal.
    /// Groups without either reason keep merging by (category, rate), and each
    /// group reports the reasons of its first contributor.
    /// </summary>
    public static IReadOnlyList<VatBreakdown> Breakdown(Invoice invoice, bool byExemptionReason)
    {
        var decimals = invoice.AmountDecimals;
        // Groups keep insertion order, so the breakdown lists groups in order of first appearance.
        var groups = new List<(VatCategoryCode Code, decimal? Rate, decimal Net, string? Reason, string? ReasonCode)>();
        var indexes = new Dictionary<(VatCategoryCode, decimal?), int>();
        var byReason = new Dictionary<(VatCategoryCode, decimal?, string, string), int>();

        // Reasoned contributions go to the group with the same normalized reason, or else to the
        // first reasonless group for the pair, which then adopts that reason. Unreasoned ones
        // always merge into the first group for the pair, even one that already carries a reason.
        void Accumulate(VatCategory vat, decimal amount)
        {
            var reasoned = byExemptionReason && HasReason(vat.ExemptionReason, vat.ExemptionReasonCode);
            // Codes match case-insensitively, text case-sensitively, and both ignore spacing: "  a
            // b " becomes "a b".
            var reasonKey = (vat.Code, vat.Rate, Normalize(vat.ExemptionReasonCode).ToUpperInvariant(), Normalize(vat.ExemptionReason));
            if (reasoned && byReason.TryGetValue(reasonKey, out var existing))
            {
                var group = groups[existing];
                groups[existing] = (group.Code, group.Rate, group.Net + amount, group.Reason, group.ReasonCode);
                return;
            }

            // A second reason for a pair whose first group already has one opens a new group.
            if (!indexes.TryGetValue((vat.Code, vat.Rate), out var index)
                || (reasoned && HasReason(groups[index].Reason, groups[index].ReasonCode)))
            {
                // TryAdd keeps the pair pointing at its first group.
                indexes.TryAdd((vat.Code, vat.Rate), groups.Count);
                if (reasoned)
                {
                    byReason.Add(reasonKey, groups.Count);
                }
                groups.Add((vat.Code, vat.Rate, amount, vat.ExemptionReason, vat.ExemptionReasonCode));
                return;
            }

            var mergedGroup = groups[index];
            if (reasoned && !HasReason(mergedGroup.Reason, mergedGroup.ReasonCode))
            {
                byReason.TryAdd(reasonKey, index);
            }
            // Null reasons are filled from later contributors, so the first non-null value wins.
            groups[index] = (mergedGroup.Code, mergedGroup.Rate, mergedGroup.Net + amount,
                mergedGroup.Reason ?? vat.ExemptionReason, mergedGroup.ReasonCode ?? vat.ExemptionReasonCode);
        }

        foreach (var line in invoice.Lines)
        {
            if (line.IsCounted)
            {
                Accumulate(line.Vat, line.NetAmountIn(decimals));
            }
        }

        foreach (var charge in invoice.AllowancesAndCharges)
        {
            Accumulate(charge.Vat, charge.IsCharge ? charge.Amount : -charge.Amount);
        }

        var breakdown = new List<VatBreakdown>();
        // Tax uses the unrounded net. At 10%, net 12.345 gives taxable 12.35 but tax 1.23, not
        // 1.24. A null rate gives zero tax.
        breakdown.AddRange(groups.Select(g => new VatBreakdown(
            g.Code,
            g.Rate,
            Round(g.Net, decimals),
            Round(g.Net * g.Rate.GetValueOrDefault() / 100m, decimals),
            g.Reason,
            g.ReasonCode)));
        return breakdown.AsReadOnly();
    }

    internal static bool HasReason(string? reason, string? reasonCode) =>
        !string.IsNullOrWhiteSpace(reason) || !string.IsNullOrWhiteSpace(reasonCode);

    internal static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Computes the invoice totals from the document-level inputs and a (possibly supplied) breakdown.</summary>
    public static InvoiceTotals Totals(Invoice invoice, IReadOnlyList<VatBreakdown> breakdown)
    {
        var decimals = invoice.AmountDecimals;
        var lineNetTotal = Round(invoice.Lines.Where(l => l.IsCounted).Sum(l => l.NetAmountIn(decimals)), decimals);
        var allowanceTotal = Round(invoice.AllowancesAndCharges.Where(a => !a.IsCharge).Sum(a => a.Amount), decimals);
        var chargeTotal = Round(invoice.AllowancesAndCharges.Where(a => a.IsCharge).Sum(a => a.Amount), decimals);
        var taxExclusive = lineNetTotal - allowanceTotal + chargeTotal;
        // This sums tax already rounded per group, and the breakdown may be supplied by the
        // caller.
        var vatTotal = breakdown.Sum(b => b.TaxAmount);
        var taxInclusive = taxExclusive + vatTotal;
        var financialCharges = invoice.FinancialAdjustments.Sum(a => a.Amount);
        var thirdPartyCharges = invoice.ThirdPartyCharges.Sum(c => c.Amount);
        // Rounding, financial adjustments and third-party charges only change the payable amount.
        var payable = taxInclusive - invoice.PrepaidAmount + invoice.RoundingAmount + financialCharges + thirdPartyCharges;
        return new InvoiceTotals(lineNetTotal, allowanceTotal, chargeTotal, taxExclusive, vatTotal, taxInclusive,
            invoice.PrepaidAmount, invoice.RoundingAmount, payable);
    }
}

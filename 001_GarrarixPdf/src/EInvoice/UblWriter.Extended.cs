namespace Garrarix.Pdf.EInvoice;

internal static partial class UblWriter
{
    /// <summary>
    /// The checks the extended profile makes on the UBL serialisation: an amountless line takes its net
    /// amount from the lines under it, so every parent line identifier has to name a line, and the lines may
    /// not nest in a cycle. Null when nothing is wrong.
    /// </summary>
    internal static IReadOnlyList<EInvoiceRuleViolation>? ExtendedCheck(Invoice invoice)
    {
        var lines = invoice.Lines;
        var ids = lines.Select((line, i) => (line.Id ?? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).Trim()).ToList();
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        List<EInvoiceRuleViolation>? violations = null;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].ParentLineId?.Trim() is not { Length: > 0 } parent) continue;
            if (!ids.Contains(parent, StringComparer.Ordinal))
                (violations ??= []).Add(new EInvoiceRuleViolation(ExtendedRule, EInvoiceSeverity.Fatal,
                    $"The invoice line {ids[i]} names the parent line {parent}, which the invoice does not hold."));
            parents.TryAdd(ids[i], parent);
        }
        foreach (var start in parents.Keys)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal) { start };
            for (var at = start; parents.TryGetValue(at, out var next); at = next)
                if (!seen.Add(next))
                {
                    (violations ??= []).Add(new EInvoiceRuleViolation(ExtendedRule, EInvoiceSeverity.Fatal,
                        $"The invoice line {start} is its own parent through the lines above it; the group lines cannot nest in a cycle."));
                    break;
                }
        }
        return violations;
    }
}

using System.Globalization;
using System.Text;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The rule packs validation ran with, the ones among them the licence does not cover, the date
/// up to which the licence includes rule pack updates, and the registry that judges coverage.
/// </summary>
internal sealed record RulePackSelection(
    IReadOnlyList<EInvoiceRulePack> Used,
    IReadOnlyList<EInvoiceRulePack> Uncovered,
    DateOnly? UpdatesUntil,
    EInvoiceRulePackRegistry Registry)
{
    /// <summary>
    /// Trial licences get no update date, so Notice always returns null for them.
    /// </summary>
    public static DateOnly? Limit(LicenseInfo info) =>  info.Kind == LicenseKind.Trial ? null : info.UpdatesUntil;

    /// <summary>
    /// One notice per used rule pack that is not covered or stands in for uncovered packs of its
    /// family, or <c>null</c> when nothing is uncovered or the licence states no update date.
    /// </summary>
    public string? Notice()
    {
        if (Uncovered.Count == 0 || UpdatesUntil is not DateOnly until)
        {
            return null;
        }

        StringBuilder notice = new();
        foreach (EInvoiceRulePack used in Used)
        {
            // Matches families case-insensitively and leaves out the used pack itself by
            // reference, so an uncovered used pack is never listed as replaced by itself.
            List<EInvoiceRulePack> forFamily = [.. Uncovered.Where(
                pack => string.Equals(pack.Family, used.Family, StringComparison.OrdinalIgnoreCase)
                    && !ReferenceEquals(pack, used))];
            bool covered = Registry.IsCovered(used, until);
            // A covered pack with nothing replaced in its family needs no sentence.
            if (forFamily.Count == 0 && covered)
            {
                continue;
            }

            // Separates one family's sentences from the previous family's.
            if (notice.Length > 0)
            {
                notice.Append(' ');
            }

            if (covered)
            {
                notice.Append(CultureInfo.InvariantCulture,
                    $"The {used.Family} rules were checked with {Describe(used)}, the newest {used.Family} rule pack the licence covers: it includes rule pack updates published before {Iso(until)}.");
            }
            else
            {
                notice.Append(CultureInfo.InvariantCulture,
                    $"The licence covers no {used.Family} rule pack: it includes rule pack updates published before {Iso(until)}. The {used.Family} rules were checked with the oldest pack of this build, {Describe(used)}.");
            }

            if (forFamily.Count > 0)
            {
                notice.Append(CultureInfo.InvariantCulture,
                    $" Not covered: {string.Join(", ", forFamily.Select(Describe))}. Renew the licence to check with {(forFamily.Count == 1 ? "it" : "them")}.");
            }
        }

        // Still null when every uncovered pack belongs to a family no used pack has, since no
        // sentence is written then.
        return notice.Length == 0 ? null : notice.ToString();
    }

    private string Describe(EInvoiceRulePack pack) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{pack.Id} ({pack.Name}, published {Iso(Registry.CoverageDate(pack))})");

    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

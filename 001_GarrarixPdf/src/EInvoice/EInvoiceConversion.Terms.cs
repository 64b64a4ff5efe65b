namespace Garrarix.Pdf.EInvoice;

public static partial class EInvoiceConversion
{
    /// <summary>
    /// The business term a property's description names for the party it sits under: of "The name (BT-27,
    /// BT-44)." the seller's BT-27 and the buyer's BT-44. A description with one code gives it whatever the
    /// party; a manufacturer has no term of the core invoice; no code gives null.
    /// </summary>
    private static string? Terms(string? description, Role role)
    {
        if (description is null) return null;
        var codes = TermCodes().Matches(description).Select(m => m.Value).ToList();
        if (codes.Count == 0) return null;
        return role switch
        {
            Role.Seller => codes[0],
            Role.Buyer => codes.Count > 1 ? codes[1] : codes[0],
            Role.Manufacturer => null,
            _ => codes.Count == 1 ? codes[0] : string.Join(", ", codes),
        };
    }
}

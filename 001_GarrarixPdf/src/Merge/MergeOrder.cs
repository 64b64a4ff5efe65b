using System.Globalization;

namespace Garrarix.Pdf.Merge;

/// <summary>Useful orderings.</summary>
public static class MergeOrder
{
    /// <summary>
    /// Order by the named fields, numeric when both sides are numeric. Ties are broken
    /// by the record number.
    /// </summary>
    public static IComparer<MergeRecord> By(params string[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        if (fields.Length == 0) throw new ArgumentException("Name at least one field to sort by.", nameof(fields));
        return Comparer<MergeRecord>.Create((a, b) =>
        {
            foreach (var field in fields)
            {
                int result = CompareText(a.Text(field), b.Text(field));
                if (result != 0) return result;
            }
            // Falling back to the record number gives equal keys a fixed order, so the result does
            // not depend on how the sort treats ties.
            return a.Number.CompareTo(b.Number);
        });
    }

    /// <summary>
    /// Order by country, then postal code, then record number. The domestic country
    /// sorts as the empty key.
    /// </summary>
    public static IComparer<MergeRecord> Postal(
        string? postalCodeField = null,
        string? countryField = null,
        string? domesticCountry = null) =>
        Comparer<MergeRecord>.Create((a, b) =>
        {
            string a0 = Country(a, countryField, domesticCountry);
            string b0 = Country(b, countryField, domesticCountry);
            // The domestic country maps to the empty key, and an empty string sorts before any
            // other ordinal value, so domestic records always come first.
            int country = string.CompareOrdinal(a0, b0);
            if (country != 0) return country;
            int postal = string.CompareOrdinal(PostalCode(a, postalCodeField), PostalCode(b, postalCodeField));
            // Records with the same country and postal code stay in record-number order.
            return postal == 0 ? a.Number.CompareTo(b.Number) : postal;
        });

    /// <summary>The Deutsche Post ordering.</summary>
    public static DeutschePostOrder DeutschePost(DeutschePostOptions? options = null) =>
        new(options);

    /// <summary>
    /// Trim and upper-case, so <c>" 69117 "</c> sorts with <c>"69117"</c>.
    /// </summary>
    internal static string PostalCode(MergeRecord record, string? field)
    {
        // An explicit field is read as is; otherwise the first non-empty value among these aliases
        // wins, in the order listed.
        string? value = field is not null
            ? record.Text(field)
            : FirstText(record, "postalCode", "postal_code", "postcode", "zip", "zipCode", "plz");
        // A missing code becomes empty and sorts before every real code.
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Upper-cased, and empty for the domestic country. A missing country sorts with
    /// it, not before it.
    /// </summary>
    private static string Country(MergeRecord record, string? field, string? domestic)
    {
        string value = (record.Text(field ?? "country") ?? string.Empty).Trim().ToUpperInvariant();
        // With no domestic country, every non-empty country keeps its own key.
        return value.Length != 0 && (domestic is null || !string.Equals(value, domestic, StringComparison.OrdinalIgnoreCase))
            ? value
            : string.Empty;
    }

    private static string? FirstText(MergeRecord record, params string[] names)
    {
        foreach (var name in names)
        {
            string? value = record.Text(name);
            if (value is { Length: > 0 }) return value;
        }
        return null;
    }

    /// <summary>Numeric when both parse as numbers, ordinal otherwise. Empty first.</summary>
    internal static int CompareText(string? a, string? b)
    {
        bool aEmpty = string.IsNullOrEmpty(a), bEmpty = string.IsNullOrEmpty(b);
        // Empty sorts first: a empty and b not gives -1, and both empty gives 0.
        if (aEmpty || bEmpty) return bEmpty.CompareTo(aEmpty);
        // With the invariant culture, "10" sorts after "9" numerically where ordinal order would
        // put it first. "1,000" parses as 1000.
        bool an = decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var av);
        bool bn = decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var bv);
        // A number sorts before any non-numeric text.
        if (an != bn) return an ? -1 : 1;
        if (an) return av.CompareTo(bv);

        // Case-insensitive first, ordinal only as the tie-break: the ordinal order
        // puts every lower-case value after every capital.
        int fold = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        return fold != 0 ? fold : string.CompareOrdinal(a, b);
    }
}

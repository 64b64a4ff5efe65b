using System.Globalization;

namespace Garrarix.Pdf;

/// <summary>How to read a data identifier of an ISO/IEC 15434 message in format 06.</summary>
/// <remarks>
/// The catalogue holds common identifiers of ISO/IEC 15418. A value is checked for its
/// length, for digits where the identifier takes digits only, and for a date YYYYMMDD
/// under 14D and 16D. An identifier not in the catalogue takes any value without
/// separators.
/// </remarks>
/// <param name="Identifier">Up to three digits and a capital letter.</param>
/// <param name="Title">What it holds.</param>
/// <param name="MaxLength">Up to how many characters it takes.</param>
/// <param name="Numeric">Whether it takes digits only.</param>
/// <param name="MinLength">Down to how many characters it takes.</param>
public sealed record DataIdentifier(
    string Identifier,
    string Title,
    int MaxLength,
    bool Numeric = false,
    int MinLength = 1)
{
    /// <summary>
    /// ToDictionary throws on a repeated identifier when the type is first used. Keys are ordinal,
    /// so "1t" does not find "1T".
    /// </summary>
    private static readonly Dictionary<string, DataIdentifier> Table = new DataIdentifier[]
    {
        new("B", "Type of container", 35),
        new("D", "Date (YYMMDD)", 6, Numeric: true, MinLength: 6),
        new("J", "Licence plate (unique, without issuing agency)", 35),
        new("1J", "Licence plate with issuing agency code (ISO/IEC 15459), lowest level", 35),
        new("5J", "Licence plate with issuing agency code of a mixed transport unit", 35),
        new("6J", "Licence plate with issuing agency code of a transport unit", 35),
        new("9N", "Pharmacy product number (PPN) of the IFA", 22, MinLength: 4),
        new("K", "Order number assigned by the customer", 35),
        new("1K", "Order number assigned by the supplier", 35),
        new("2K", "Bill of lading or waybill number", 35),
        new("2L", "Ship-to or deliver-to postal code within one postal authority", 35),
        new("4L", "Country of origin (ISO 3166 alpha-2)", 2, MinLength: 2),
        new("P", "Item identification code assigned by the customer", 35),
        new("1P", "Item identification code assigned by the supplier", 35),
        new("2P", "Code assigned to specify the revision level", 35),
        new("Q", "Quantity", 35, Numeric: true),
        new("S", "Serial number assigned by the supplier", 35),
        new("3S", "Unique package identification assigned by the supplier", 35),
        new("T", "Traceability number assigned by the customer", 35),
        new("1T", "Traceability number (lot or batch) assigned by the supplier", 35),
        new("V", "Supplier code assigned by the customer", 35),
        new("12V", "DUNS number of the manufacturer", 9, Numeric: true, MinLength: 9),
        new("14D", "Expiration date (YYYYMMDD)", 8, Numeric: true, MinLength: 8),
        new("16D", "Production date (YYYYMMDD)", 8, Numeric: true, MinLength: 8),
        new("Z", "Mutually defined between customer and supplier", 35),
    }.ToDictionary(d => d.Identifier, StringComparer.Ordinal);

    /// <summary>Every identifier the catalogue knows.</summary>
    public static IEnumerable<DataIdentifier> All => Table.Values;

    /// <summary>The catalogue entry of an identifier, or none when it is not one.</summary>
    public static DataIdentifier? Find(string identifier) => Table.GetValueOrDefault(identifier);

    /// <summary>Splits a data element into its identifier and its value.</summary>
    internal static (string Identifier, string Value) Split(string element)
    {
        var digits = 0;
        // At most three leading digits are taken, e.g. "1T12AB" splits into "1T" and "12AB". A
        // fourth digit lands where the letter must be and is refused.
        while (digits < element.Length && digits < 3 && char.IsAsciiDigit(element[digits]))
            digits++;
        // An empty element, or one of digits only, has no identifier.
        if (digits >= element.Length || char.IsAsciiLetterUpper(element[digits]) == false)
            throw new FormatException($"'{element}' does not start with a data identifier (up to three digits and a capital letter).");
        // The value may be empty, and Split does not check it against the catalogue.
        return (element[..(digits + 1)], element[(digits + 1)..]);
    }

    /// <summary>Refuses a value the catalogue rules out; an unknown identifier takes anything but the separators.</summary>
    internal static void Check(string identifier, string value)
    {
        // Separators are checked before the catalogue lookup, so even an unknown identifier cannot
        // carry them.
        if (value.Any(c => c is Iso15434Message.EndOfTransmission or Iso15434Message.GroupSeparator or Iso15434Message.RecordSeparator))
            throw new ArgumentException($"The value of data identifier {identifier} holds a separator character.");
        var entry = Find(identifier);
        if (entry is null)
            return;
        // MinLength defaults to 1, so a catalogued identifier refuses an empty value while an
        // unknown one accepts it.
        if (value.Length < entry.MinLength || value.Length > entry.MaxLength)
            throw new ArgumentException(
                $"The value of data identifier {identifier} ({entry.Title}) has {entry.MinLength} to {entry.MaxLength} characters, not {value.Length}: '{value}'.");
        // Only ASCII 0 to 9 count as digits here.
        if (entry.Numeric && value.All(char.IsAsciiDigit) == false)
            throw new ArgumentException($"The value of data identifier {identifier} ({entry.Title}) has digits only: '{value}'.");
        // Exact parsing also refuses a day the month does not have.
        if ((identifier is "14D" or "16D")
            && DateOnly.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) == false)
            throw new ArgumentException($"The value of data identifier {identifier} ({entry.Title}) is not a date YYYYMMDD: '{value}'.");
    }
}

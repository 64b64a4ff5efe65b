using System.Globalization;

namespace Garrarix.Pdf.Barcodes;

/// <summary>One HIBC 2.6 supplemental field (an identifier followed by its value).</summary>
public sealed record HibcSupplementalField(string Identifier, string Value)
{
    /// <summary>The device's serial number.</summary>
    public const string SerialNumber = "S";
    /// <summary>Date of manufacture in <c>YYYYMMDD</c>.</summary>
    public const string ManufactureDate = "16D";
    /// <summary>Expiry date identifier.</summary>
    public const string ExpiryDate = "14D";

    /// <summary>A serial-number field.</summary>
    public static HibcSupplementalField Serial(string serial) => new(SerialNumber, serial);

    /// <summary>A date-of-manufacture field — <c>YYYYMMDD</c>.</summary>
    public static HibcSupplementalField Manufactured(DateOnly date) => new(ManufactureDate, date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
}

/// <summary>Secondary data of a HIBC message — the lot, serial number or date carried alongside (or instead of) the
/// primary data.</summary>
public sealed record HibcSecondary(
    string? Lot = null,
    string? Serial = null,
    DateOnly? Expiry = null,
    int ExpiryHour = 0,
    int? Quantity = null,
    HibcDateFormat DateFormat = HibcDateFormat.YearMonthDay)
{
    /// <summary>Repeating supplemental fields beyond the lot/serial/date shortcuts above — each an identifier followed
    /// by its value. Empty for the common case.</summary>
    public IReadOnlyList<HibcSupplementalField> Supplemental { get; init; } = [];

    /// <summary>Returns the value of the supplemental field with the given identifier, or <see langword="null"/> if no
    /// such field exists. Case-sensitive ordinal comparison.</summary>
    public string? SupplementalValue(string identifier) =>
        Supplemental.FirstOrDefault(f => string.Equals(f.Identifier, identifier, StringComparison.Ordinal))?.Value;

    /// <summary>Value equality, comparing the supplemental fields element by element.</summary>
    public bool Equals(HibcSecondary? other) =>
        other is not null
        && Lot == other.Lot
        && Serial == other.Serial
        && Expiry == other.Expiry
        && ExpiryHour == other.ExpiryHour
        && Quantity == other.Quantity
        && DateFormat == other.DateFormat
        && Supplemental.SequenceEqual(other.Supplemental);

    /// <inheritdoc/>
    public override int GetHashCode() =>
        HashCode.Combine(Lot, Serial, Expiry, ExpiryHour, Quantity, DateFormat, Supplemental.Count);
}

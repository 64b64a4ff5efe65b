using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Reads and writes dates in the two forms PDF/A uses: a PDF date string and an ISO 8601 string,
/// each with its time-zone offset.
/// </summary>
internal static class PdfDateText
{
    public static DateTimeOffset? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var value = text.StartsWith("D:", StringComparison.Ordinal) ? text[2..] : text;
        // A missing or non-numeric two-digit field takes the fallback, so a year-only value reads
        // as January 1, midnight, zero offset.
        int Part(int at, int fallback)
            => value.Length >= at + 2 && int.TryParse(value.AsSpan(at, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int part) ? part : fallback;
        // NumberStyles.None rejects signs and spaces, so the year must be exactly four digits.
        if (value.Length < 4 || !int.TryParse(value.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year)) return null;
        int month = Part(4, 1), day = Part(6, 1), hour = Part(8, 0), minute = Part(10, 0), second = Part(12, 0);
        var offset = TimeSpan.Zero;
        // An offset is read only when all six date fields precede it. A Z, or no suffix at all,
        // leaves the offset at zero.
        if (value.Length > 14 && value[14] is '+' or '-')
        {
            int sign = value[14] == '-' ? -1 : 1;
            // Apostrophes are stripped, so 05'30' and 0530 both read as five hours thirty.
            var clock = value[15..].Replace("'", string.Empty, StringComparison.Ordinal);
            int hours = clock.Length >= 2 && int.TryParse(clock.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int h) ? h : 0;
            int minutes = clock.Length >= 4 && int.TryParse(clock.AsSpan(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int m) ? m : 0;
            // The sign applies to both parts: -05'30 gives minus 5:30.
            offset = new TimeSpan(sign * hours, sign * minutes, 0);
        }
        // Out-of-range fields, such as month 13 or an offset beyond 14 hours, give null instead of
        // throwing.
        try { return new DateTimeOffset(year, month, day, hour, minute, second, offset); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Parses an ISO 8601 date string; one without a time zone is taken as UTC.</summary>
    public static DateTimeOffset? ParseIso(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;

    /// <summary>Writes Z for a zero offset.</summary>
    public static string ToIso(DateTimeOffset value)
        => value.Offset == TimeSpan.Zero
            ? value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <remarks>
    /// A zero offset is written as Z; any other as +HH'mm' or -HH'mm'.
    /// </remarks>
    public static string ToPdf(DateTimeOffset value)
    {
        var builder = new StringBuilder("D:").Append(value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        if (value.Offset == TimeSpan.Zero) return builder.Append('Z').ToString();
        var offset = value.Offset;
        // For a negative offset, Hours and Minutes are both negative, hence Abs. For example,
        // -5:30 is written as -05'30'.
        builder.Append(offset < TimeSpan.Zero ? '-' : '+')
            .Append(Math.Abs(offset.Hours).ToString("00", CultureInfo.InvariantCulture)).Append('\'')
            .Append(Math.Abs(offset.Minutes).ToString("00", CultureInfo.InvariantCulture)).Append('\'');
        return builder.ToString();
    }
}

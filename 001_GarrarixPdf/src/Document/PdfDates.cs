using System.Globalization;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Dates as PDF writes them (<c>D:20240131143000+01'00'</c>, ISO 32000 §7.9.4) and as XMP writes them
/// (ISO 8601).
/// </summary>
internal static class PdfDates
{
    /// <summary>The date a string value holds; <see langword="null"/> for anything else or a date that does
    /// not read.</summary>
    public static DateTimeOffset? Parse(PdfObject? value) =>
        value?.Resolve() is PdfString text ? Parse(text.ToText()) : null;

    /// <summary>
    /// Reads a PDF date. Everything after the year may be left out; a missing offset is UTC. Readers meet
    /// dates without the <c>D:</c> prefix and with a trailing apostrophe missing, which read as well.
    /// </summary>
    public static DateTimeOffset? Parse(string? text)
    {
        if (text is null)
            return null;
        var s = text.Trim().AsSpan();
        if (s.StartsWith("D:"))
            s = s[2..];
        int at = 0;
        bool Digits(ReadOnlySpan<char> span, int count, int min, int max, ref int position, out int number)
        {
            number = 0;
            if (position + count > span.Length)
                return false;
            if (!int.TryParse(span.Slice(position, count), NumberStyles.None, CultureInfo.InvariantCulture, out number)
                || number < min || number > max)
                return false;
            position += count;
            return true;
        }
        if (!Digits(s, 4, 1, 9999, ref at, out var year))
            return null;
        int month = 1, day = 1, hour = 0, minute = 0, second = 0;
        bool more = at < s.Length && char.IsAsciiDigit(s[at]);
        if (more && !Digits(s, 2, 1, 12, ref at, out month)) return null;
        more = more && at < s.Length && char.IsAsciiDigit(s[at]);
        if (more && !Digits(s, 2, 1, 31, ref at, out day)) return null;
        more = more && at < s.Length && char.IsAsciiDigit(s[at]);
        if (more && !Digits(s, 2, 0, 23, ref at, out hour)) return null;
        more = more && at < s.Length && char.IsAsciiDigit(s[at]);
        if (more && !Digits(s, 2, 0, 59, ref at, out minute)) return null;
        more = more && at < s.Length && char.IsAsciiDigit(s[at]);
        if (more && !Digits(s, 2, 0, 59, ref at, out second)) return null;
        var offset = TimeSpan.Zero;
        if (at < s.Length && s[at] is '+' or '-')
        {
            var sign = s[at++] == '-' ? -1 : 1;
            if (!Digits(s, 2, 0, 23, ref at, out var offsetHours))
                return null;
            var offsetMinutes = 0;
            if (at < s.Length && s[at] == '\'')
                at++;
            if (at < s.Length && char.IsAsciiDigit(s[at]) && !Digits(s, 2, 0, 59, ref at, out offsetMinutes))
                return null;
            offset = sign * new TimeSpan(offsetHours, offsetMinutes, 0);
        }
        if (day > DateTime.DaysInMonth(year, month))
            return null;
        return new DateTimeOffset(year, month, day, hour, minute, second, offset);
    }

    /// <summary>The PDF date text of <paramref name="date"/>, such as <c>D:20240131143000+01'00'</c>.</summary>
    public static string Format(DateTimeOffset date)
    {
        var offset = date.Offset;
        var sign = offset < TimeSpan.Zero ? '-' : '+';
        offset = offset.Duration();
        return offset == TimeSpan.Zero
            ? date.ToString("'D:'yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture)
            : date.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + string.Create(CultureInfo.InvariantCulture, $"{sign}{offset.Hours:00}'{offset.Minutes:00}'");
    }

    /// <summary>The PDF date of <paramref name="date"/> as a string object.</summary>
    public static PdfString ToPdfString(DateTimeOffset date) => new(Format(date));

    /// <summary>The ISO 8601 text of <paramref name="date"/>, as XMP writes it: <c>2024-01-31T14:30:00+01:00</c>.</summary>
    public static string FormatIso(DateTimeOffset date) =>
        date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>Reads an ISO 8601 date as XMP holds it: a year, a month, a day, or a full date and time.</summary>
    public static bool TryParseIso(string? text, out DateTimeOffset date)
    {
        string[] formats = ["yyyy", "yyyy-MM", "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mmzzz", "yyyy-MM-dd'T'HH:mm:sszzz",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", "yyyy-MM-dd'T'HH:mm'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF"];
        return DateTimeOffset.TryParseExact(text?.Trim(), formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out date);
    }
}

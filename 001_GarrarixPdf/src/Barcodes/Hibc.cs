using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>The HIBC data strings: primary, secondary and concatenated, with their check
/// characters.</summary>
/// <remarks>
/// Every HIBC string starts with '+' and ends with a Code 39 modulo-43 check character over the
/// rest. A primary string holds a labeler identification code (four capital letters or digits, a
/// letter first), a product number (one to eighteen) and a digit for the unit of measure. A
/// secondary string opens with "$" for a lot, "$$" for a quantity or an expiry date and a lot,
/// "$+" for a serial number or "$$+" for an expiry date and a serial number, and may be followed
/// by supplemental fields, each a '/', a data identifier and its value. Secondary data either
/// follows the primary data behind a '/' or stands alone, linked to it by the primary's check
/// character.
/// </remarks>
public static class Hibc
{
    private static readonly SearchValues<char> UpperAlphanumeric
        = SearchValues.Create("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ");

    /// <summary>The primary data string for a labeler, product and unit of measure, with its check
    /// character.</summary>
    /// <remarks>The unit of measure is a digit, 0 to 9.</remarks>
    public static string Primary(string labeler, string product, int unitOfMeasure = 0)
    {
        // PrimaryData returns the string with its leading '+', and the check character is taken
        // over that '+' too, as IsValid expects.
        var data = PrimaryData(labeler, product, unitOfMeasure);
        // For labeler A123, product B and unit 0 the data is "+A123B0". Its values sum to
        // 41+10+1+2+3+11+0 = 68, and 68 mod 43 = 25 gives 'P', so the result is "+A123B0P".
        return data + Code39.CheckCharacter(data);
    }

    /// <summary>A secondary data string that stands alone, linked to a primary string by that
    /// string's check character, with its own check character.</summary>
    public static string Secondary(HibcSecondary secondary, string primary)
    {
        ArgumentNullException.ThrowIfNull(primary);
        // Only a plain primary string can be linked. A '/' would make it concatenated, and "+$"
        // opens secondary data alone.
        if (!IsValid(primary) || primary[..^1].Contains('/', StringComparison.Ordinal)
            || primary.StartsWith("+$", StringComparison.Ordinal))
        {
            throw new ArgumentException($"'{primary}' is not valid HIBC primary data.", nameof(primary));
        }

        // The primary's check character sits between the secondary fields (supplements included)
        // and the new check character, and TryRead takes it back off as the link. With lot LOT1
        // and primary "+A123B0P" this is "+$LOT1P". Its values sum to 180, and 180 mod 43 = 8,
        // giving "+$LOT1P8".
        var data = "+" + SecondaryData(secondary) + primary[^1];
        return data + Code39.CheckCharacter(data);
    }

    /// <summary>A primary string and a secondary one, concatenated with '/', with one check
    /// character over the whole string.</summary>
    public static string Concatenated(string labeler, string product, int unitOfMeasure,
        HibcSecondary secondary)
    {
        // One check character covers the primary data, the '/' and the secondary data. No link
        // character is written, since the secondary follows its primary directly.
        var data = PrimaryData(labeler, product, unitOfMeasure) + '/' + SecondaryData(secondary);
        return data + Code39.CheckCharacter(data);
    }

    /// <summary>Whether data is a HIBC string, by its shape: '+' first and a check character last
    /// that matches the rest.</summary>
    /// <remarks>The fields themselves are not checked.</remarks>
    public static bool IsValid(string? data)
    {
        // Three characters at least: the '+', one character of data and the check character.
        if (data is not { Length: >= 3 } || data[0] != '+')
        {
            return false;
        }

        try
        {
            // The '+' counts in the checksum. CheckCharacter throws for characters outside the
            // Code 39 set, such as lower case, and here that means the string is not HIBC.
            return Code39.CheckCharacter(data[..^1]) == data[^1];
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The HIBC fields a data string holds, or an exception for a string that is not
    /// HIBC.</summary>
    /// <exception cref="FormatException">data is not a HIBC string, has no primary data, or has a
    /// secondary string it does not decode.</exception>
    public static HibcData Parse(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Parse and TryParse share one reader, so they accept the same strings.
        if (!TryRead(data, out var result, out var error))
        {
            throw new FormatException(error);
        }

        return result;
    }

    /// <summary>Whether data is a HIBC string, and its fields when it is.</summary>
    /// <remarks>Returns true for secondary data alone too.</remarks>
    public static bool TryParse(string data, [NotNullWhen(true)] out HibcData? result)
    {
        // A null string is simply not HIBC here, where Parse throws for it.
        if (data != null && TryRead(data, out result, out _))
        {
            return true;
        }

        result = null;
        return false;
    }

    private static bool TryRead(string data, [NotNullWhen(true)] out HibcData? result, out string error)
    {
        result = null;
        if (!IsValid(data))
        {
            error = $"'{data}' is not HIBC data: it starts with '+' and ends with its mod-43 check character.";
            return false;
        }

        var check = data[^1];
        // The text between the '+' and the check character. It is never empty, since IsValid asked
        // for three characters.
        var text = data.AsSpan(1, data.Length - 2);
        if (text[0] == '$')
        {
            // A "$" or "$$" first string is secondary data alone.
            if (text.Length < 3)
            {
                // Secondary data alone needs its '$', at least one more character, and the link
                // character at the end.
                error = $"'{data}' is too short for HIBC secondary data.";
                return false;
            }

            // The last character is the primary's check character, not a field, so it is cut off
            // before reading and kept as the link.
            if (!TryReadSecondaryWithSupplements(text[..^1], out var secondary, out error))
            {
                return false;
            }

            result = new HibcData(null, null, null, secondary, text[^1], check);
            return true;
        }

        // The first '/' ends the primary data. Any later ones belong to the secondary's
        // supplemental fields.
        var slash = text.IndexOf('/');
        var primary = slash < 0 ? text : text[..slash];

        // Four labeler characters, a letter first, then the product and a digit for the unit of
        // measure.
        if (primary.Length < 6
            || !char.IsAsciiLetterUpper(primary[0])
            || primary.ContainsAnyExcept(UpperAlphanumeric)
            || !char.IsAsciiDigit(primary[^1]))
        {
            // Six characters at least: four of labeler, one of product and the unit digit.
            // "A123B0" has labeler A123, product B and unit 0.
            error = $"'{data}' has no HIBC primary data: four characters of labeler, 1 to 18 of product and a digit for the unit of measure.";
            return false;
        }

        // 23 characters: four of labeler, eighteen of product and the unit digit.
        if (primary.Length > 4 + 18 + 1)
        {
            error = $"The product number in '{data}' is longer than 18 characters.";
            return false;
        }

        HibcSecondary? after = null;
        // A primary with no '/' is accepted with no secondary data.
        if (slash >= 0 && !TryReadSecondaryWithSupplements(text[(slash + 1)..], out after, out error))
        {
            return false;
        }

        result = new HibcData(
            primary[..4].ToString(),
            primary[4..^1].ToString(),
            primary[^1] - '0',
            after,
            null,
            check);
        error = string.Empty;
        return true;
    }

    // A secondary string may be followed by supplemental fields, each behind a '/': a data
    // identifier of up to three digits and a capital letter, and the data that follows it.
    private static bool TryReadSecondaryWithSupplements(ReadOnlySpan<char> text,
        [NotNullWhen(true)] out HibcSecondary? secondary, out string error)
    {
        // A lot or serial number cannot hold a '/', so the first one ends the secondary fields.
        var slash = text.IndexOf('/');
        if (!TryReadSecondary(slash < 0 ? text : text[..slash], out secondary, out error))
        {
            return false;
        }

        if (slash < 0)
        {
            return true;
        }

        var fields = new List<HibcSupplementalField>();
        // An empty field, as from a trailing '/' or "//", has no identifier and is rejected below.
        foreach (var field in text[(slash + 1)..].ToString().Split('/'))
        {
            var digits = 0;
            // At most three digits are counted, so a fourth digit stands where the letter must be
            // and "1234Q5" fails. "1Q5" reads as identifier "1Q" and value "5".
            while (digits < field.Length && digits < 3 && char.IsAsciiDigit(field[digits]))
            {
                digits++;
            }

            if (digits >= field.Length || !char.IsAsciiLetterUpper(field[digits]))
            {
                error = $"'{field}' is not a HIBC supplemental field: a data identifier (up to three digits and a capital letter) and its value.";
                secondary = null;
                return false;
            }

            // The value may be empty here, and SupplementalProblem turns an empty value away.
            var supplemental = new HibcSupplementalField(field[..(digits + 1)], field[(digits + 1)..]);
            var problem = SupplementalProblem(supplemental);
            if (problem != null)
            {
                error = problem;
                secondary = null;
                return false;
            }

            fields.Add(supplemental);
        }

        secondary = secondary with { Supplemental = fields };
        return true;
    }

    private static string? SupplementalProblem(HibcSupplementalField field)
    {
        // Shared by the reader and by SecondaryData, so fields a caller builds meet the same rule
        // as parsed ones.
        if (field.Identifier is not { Length: > 0 and <= 4 } id
            || !char.IsAsciiLetterUpper(id[^1])
            || id[..^1].Any(c => !char.IsAsciiDigit(c)))
        {
            return $"'{field.Identifier}' is not a data identifier (up to three digits and a capital letter).";
        }

        // These two identifiers hold eight digits, year first. They are checked as a real calendar
        // date instead of by the field rule.
        if (field.Identifier is "16D" or "14D")
        {
            return DateOnly.TryParseExact(field.Value, "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                ? null
                : $"The HIBC supplemental field {field.Identifier} holds a date YYYYMMDD, not '{field.Value}'.";
        }

        return IsField(field.Value)
            ? null
            : $"The HIBC supplemental field {field.Identifier} has 1 to 18 capital letters, digits, '-', '.' or " +
              $"spaces, not '{field.Value}'.";
    }

    private static bool TryReadSecondary(ReadOnlySpan<char> text,
        [NotNullWhen(true)] out HibcSecondary? secondary, out string error)
    {
        secondary = null;
        error = $"'{text}' is not HIBC secondary data.";
        // Two characters at least: the '$' and one more.
        if (text.Length < 2 || text[0] != '$')
        {
            return false;
        }

        HibcSecondary result;
        // The prefixes are tested longest first. "$$+" also starts with "$$", and "$+" and "$$"
        // also start with "$", so another order would misread serials and dates.
        if (text.StartsWith("$$+", StringComparison.Ordinal))
        {
            var rest = text[3..];
            // After "$$+" comes a date or a '7', then the serial number. With a '7' the expiry
            // stays null.
            if (!TryReadDate(ref rest, out var date, out var hour, out var format))
            {
                return false;
            }

            result = new HibcSecondary(null, rest.ToString(), date, hour, null, format);
        }
        else if (text.StartsWith("$+", StringComparison.Ordinal))
        {
            result = new HibcSecondary(null, text[2..].ToString(), null, 0, null, HibcDateFormat.YearMonthDay);
        }
        else if (text.StartsWith("$$", StringComparison.Ordinal))
        {
            var rest = text[2..];
            int? quantity = null;
            // A quantity is an '8' with two digits or a '9' with five, so "$$805" opens with 5 and
            // "$$900250" with 250. No date format opens with 8 or 9.
            if (rest.Length > 0 && rest[0] is '8' or '9')
            {
                var digits = rest[0] == '8' ? 2 : 5;
                if (rest.Length < digits + 1
                    || !int.TryParse(rest.Slice(1, digits), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var amount))
                {
                    // NumberStyles.None allows digits only, so a sign or space in the quantity
                    // fails.
                    return false;
                }

                quantity = amount;
                rest = rest[(digits + 1)..];
            }

            // A date or a '7' must follow even after a quantity, so "$$805" alone is rejected.
            if (!TryReadDate(ref rest, out var date, out var hour, out var format))
            {
                return false;
            }

            // Whatever follows the date is the lot. If nothing follows, the lot is null, not
            // empty.
            result = new HibcSecondary(rest.IsEmpty ? null : rest.ToString(), null,
                date, hour, quantity, format);
        }
        else
        {
            result = new HibcSecondary(text[1..].ToString(), null, null, 0, null, HibcDateFormat.YearMonthDay);
        }

        // The field characters include no '$', '+' or '/', so a lot or serial cannot be taken for
        // a prefix or a separator. Data holding none of the four fields, such as "$$7", is
        // rejected too.
        if (!IsField(result.Lot) || !IsField(result.Serial)
            || result.Lot == null && result.Serial == null && result.Expiry == null && result.Quantity == null)
        {
            error = $"'{text}' holds a lot or serial number that breaks the format of the standard.";
            return false;
        }

        secondary = result;
        error = string.Empty;
        return true;
    }

    // The date and hour a secondary string's text opens with, chosen by its first digit: MMYY
    // off a leading 0 or 1 (the last day of the month), MMDDYY off a 2, YYMMDD off a 3, YYMMDDHH
    // off a 4, YYJJJ off a 5 and YYJJJHH off a 6, leaving whatever text follows. A 7 means no
    // date.
    private static bool TryReadDate(ref ReadOnlySpan<char> text,
        out DateOnly? date, out int hour, out HibcDateFormat format)
    {
        date = null;
        hour = 0;
        format = HibcDateFormat.YearMonthDay;
        // A date, or the '7' for none, is required, so empty text fails.
        if (text.IsEmpty)
        {
            return false;
        }

        if (text[0] == '7')
        {
            text = text[1..];
            return true;
        }

        (format, int digits, int start) = text[0] switch
        {
            '0' or '1' => (HibcDateFormat.MonthYear, 4, 0),
            '2' => (HibcDateFormat.MonthDayYear, 6, 1),
            '3' => (HibcDateFormat.YearMonthDay, 6, 1),
            '4' => (HibcDateFormat.YearMonthDayHour, 8, 1),
            '5' => (HibcDateFormat.YearJulianDay, 5, 1),
            '6' => (HibcDateFormat.YearJulianDayHour, 7, 1),
            _ => (HibcDateFormat.YearMonthDay, -1, 0),
        };
        // Any other first digit, such as 8 or 9, has no date format. Every digit is checked here,
        // so Number below cannot fail.
        if (digits < 0 || text.Length < start + digits || text[start..(start + digits)].ContainsAnyExceptInRange('0', '9'))
        {
            return false;
        }

        var digit = text[start..(start + digits)];
        int year, month, day;
        switch (format)
        {
            case HibcDateFormat.MonthYear:
                // In MMYY the first digit belongs to the month itself, which is why start is 0.
                month = Number(digit, 0, 2);
                // Two-digit years are read as 2000 to 2099.
                year = 2000 + Number(digit, 2, 2);
                if (month is < 1 or > 12)
                {
                    return false;
                }

                // MMYY carries no day, so the expiry is the month's last day: month 02 gives 29 in
                // a leap year and 28 otherwise. The month is checked first because DaysInMonth
                // throws outside 1 to 12.
                day = DateTime.DaysInMonth(year, month);
                break;
            case HibcDateFormat.MonthDayYear:
                month = Number(digit, 0, 2);
                day = Number(digit, 2, 2);
                year = 2000 + Number(digit, 4, 2);
                break;
            case HibcDateFormat.YearJulianDay or HibcDateFormat.YearJulianDayHour:
                year = 2000 + Number(digit, 0, 2);
                var jday = Number(digit, 2, 3);
                hour = format == HibcDateFormat.YearJulianDayHour ? Number(digit, 5, 2) : 0;
                // Day 366 is allowed in leap years only.
                if (jday < 1 || jday > (DateTime.IsLeapYear(year) ? 366 : 365) || hour > 23)
                {
                    return false;
                }

                // Julian day 1 is January 1, so 032 gives February 1.
                date = new DateOnly(year, 1, 1).AddDays(jday - 1);
                // Returns here because month and day are unset for these formats, so the checks
                // below cannot run.
                text = text[(start + digits)..];
                return true;
            default:
                // YYMMDD and YYMMDDHH. The hour stays 0 for the first.
                year = 2000 + Number(digit, 0, 2);
                month = Number(digit, 2, 2);
                day = Number(digit, 4, 2);
                hour = format == HibcDateFormat.YearMonthDayHour ? Number(digit, 6, 2) : 0;
                break;
        }

        // Checked before DateOnly is built, since it throws for an impossible date. The month goes
        // first because DaysInMonth throws outside 1 to 12.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23)
        {
            return false;
        }

        date = new DateOnly(year, month, day);
        text = text[(start + digits)..];
        return true;
    }

    private static int Number(ReadOnlySpan<char> digits, int start, int count)
        => int.Parse(digits.Slice(start, count), NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>
    /// The primary data with its leading '+' and no check character.
    /// </summary>
    private static string PrimaryData(string labeler, string product, int unitOfMeasure)
    {
        ArgumentNullException.ThrowIfNull(labeler);
        ArgumentNullException.ThrowIfNull(product);
        if (labeler is not { Length: 4 }
            || !char.IsAsciiLetterUpper(labeler[0])
            || !labeler.All(IsUpperAlphanumeric))
        {
            throw new ArgumentException(
                $"A HIBC labeler identification code has four capital letters or digits, a letter first, not '{labeler}'.",
                nameof(labeler));
        }

        if (product is not { Length: > 0 and <= 18 } || !product.All(IsUpperAlphanumeric))
        {
            throw new ArgumentException(
                $"A HIBC product number has 1 to 18 capital letters or digits, not '{product}'.",
                nameof(product));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(unitOfMeasure);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(unitOfMeasure, 9);
        return string.Create(CultureInfo.InvariantCulture, $"+{labeler}{product}{unitOfMeasure}");
    }

    /// <summary>
    /// Checks a caller's secondary data, then writes it with its supplements but without '+' or
    /// check character.
    /// </summary>
    private static string SecondaryData(HibcSecondary secondary)
    {
        ArgumentNullException.ThrowIfNull(secondary);
        Field(secondary.Lot, "lot", nameof(secondary));
        Field(secondary.Serial, "serial number", nameof(secondary));
        // The serial forms "$+" and "$$+" carry only a serial and an optional date, with no room
        // for a lot or quantity.
        if (secondary.Serial != null && (secondary.Lot != null || secondary.Quantity != null))
        {
            throw new ArgumentException(
                "HIBC secondary data holds a serial number with a lot or a quantity.",
                nameof(secondary));
        }

        // Five digits at most, the widest quantity form.
        if (secondary.Quantity is < 0 or > 99999)
        {
            throw new ArgumentException(
                $"A HIBC quantity is 0 to 99999, not {secondary.Quantity}.", nameof(secondary));
        }

        // The hour is checked even with no expiry date, where it is not written.
        if (secondary.ExpiryHour is < 0 or > 23)
        {
            throw new ArgumentException(
                $"The hour of expiry is 0 to 23, not {secondary.ExpiryHour}.", nameof(secondary));
        }

        // The reader keeps the same rule, so every string written here reads back.
        if (secondary.Lot == null && secondary.Serial == null && secondary.Expiry == null && secondary.Quantity == null)
        {
            throw new ArgumentException(
                "HIBC secondary data needs a lot, a serial number, an expiry date or a quantity.",
                nameof(secondary));
        }

        // The list may be empty but not null.
        ArgumentNullException.ThrowIfNull(secondary.Supplemental, nameof(secondary));
        foreach (var field in secondary.Supplemental)
        {
            ArgumentNullException.ThrowIfNull(field, nameof(secondary));
            if (SupplementalProblem(field) is { } problem)
            {
                throw new ArgumentException(problem, nameof(secondary));
            }
        }

        return SecondaryFields(secondary)
               + string.Concat(secondary.Supplemental.Select(f => $"/{f.Identifier}{f.Value}"));
    }

    private static string SecondaryFields(HibcSecondary secondary)
    {
        var text = new StringBuilder();
        if (secondary.Serial == null)
        {
            if (secondary.Quantity == null && secondary.Expiry == null)
            {
                // Here the lot is set, since the check above requires one of the four fields.
                return text.Append('$').Append(secondary.Lot).ToString();
            }

            text.Append("$$");
            if (secondary.Quantity is int quantity)
            {
                // Quantities of 100 and more need the five-digit '9' form: 5 gives "805", 250
                // gives "900250".
                text.Append(quantity >= 100
                    ? string.Create(CultureInfo.InvariantCulture, $"9{quantity:00000}")
                    : string.Create(CultureInfo.InvariantCulture, $"8{quantity:00}"));
            }

            if (secondary.Expiry == null)
            {
                // The reader requires a date or a '7' after "$$" and any quantity. A quantity of 5
                // alone is written "$$8057".
                text.Append('7');
            }

            AppendDate(text, secondary);
            // A null lot appends nothing.
            return text.Append(secondary.Lot).ToString();
        }

        // The serial forms write no '7', because "$+" already means no date.
        text.Append(secondary.Expiry == null ? "$+" : "$$+");
        AppendDate(text, secondary);
        return text.Append(secondary.Serial).ToString();
    }

    private static void AppendDate(StringBuilder text, HibcSecondary secondary)
    {
        if (secondary.Expiry is not { } expiry)
        {
            return;
        }

        var hour = secondary.ExpiryHour;
        // MonthYear alone has no format digit, since its month's first digit, 0 or 1, tells the
        // reader the format. Years are written as two digits, which the reader takes as 2000 to
        // 2099. A MonthYear day is dropped and reads back as the month's last day.
        text.Append(secondary.DateFormat switch
        {
            HibcDateFormat.MonthYear => expiry.ToString("MMyy", CultureInfo.InvariantCulture),
            HibcDateFormat.MonthDayYear => "2" + expiry.ToString("MMddyy", CultureInfo.InvariantCulture),
            HibcDateFormat.YearMonthDay => "3" + expiry.ToString("yyMMdd", CultureInfo.InvariantCulture),
            HibcDateFormat.YearMonthDayHour => "4" + expiry.ToString("yyMMdd", CultureInfo.InvariantCulture) + hour.ToString("00", CultureInfo.InvariantCulture),
            HibcDateFormat.YearJulianDay => "5" + expiry.ToString("yy", CultureInfo.InvariantCulture) + expiry.DayOfYear.ToString("000", CultureInfo.InvariantCulture),
            HibcDateFormat.YearJulianDayHour => "6" + expiry.ToString("yy", CultureInfo.InvariantCulture) + expiry.DayOfYear.ToString("000", CultureInfo.InvariantCulture) + hour.ToString("00", CultureInfo.InvariantCulture),
            _ => throw new ArgumentException($"Unknown HIBC date format {secondary.DateFormat}.", nameof(secondary)),
        });
    }

    private static void Field(string? value, string name, string parameter)
    {
        // Null means the field is absent and passes, but an empty value does not.
        if (value is { Length: > 18 } or { Length: 0 }
            || value != null && value.Any(c => !IsUpperAlphanumeric(c) && c is not ' ' and not '-' and not '.'))
        {
            throw new ArgumentException(
                $"A HIBC {name} has 1 to 18 capital letters, digits, '-', '.' or spaces, not '{value}'.",
                parameter);
        }
    }

    private static bool IsUpperAlphanumeric(char c) => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c);

    /// <summary>
    /// The same rule as Field, as a test: null passes, "" fails.
    /// </summary>
    private static bool IsField(string? value)
        => value == null || value is { Length: > 0 and <= 18 }
           && value.All(c => IsUpperAlphanumeric(c) || c is ' ' or '-' or '.');
}

using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// Formatting carried out by a text field's form script: numbers,
/// percentages, dates, times, special numbers and masks.
/// </summary>
/// <remarks>
/// <para>
/// Numbers are formatted with the separators the field's own format uses —
/// one common format in Europe being 1.234,56.  Dates and times follow the
/// format's patterns, the usual forms being understood.  Phone numbers and
/// ID codes follow the format's fixed picture.
/// </para>
/// <para>
/// A value the format cannot parse, or cannot place in its format, is left
/// as entered.
/// </para>
/// </remarks>
internal abstract class FieldFormat
{
    /// <summary>Digits finer than this are not offered.</summary>
    private const int MaxDecimals = 28;

    /// <summary>The format a script applies, or none it can name and use.</summary>
    public static FieldFormat? Of(FormScriptCall call) => call.Function switch
    {
        "AFNumber_Format"
            => new NumberFormat(
                call.Int(0, 0, 0, MaxDecimals), call.Int(1, 0, 0, 4),
                call.Int(2, 0, 0, 3), call.Text(4) ?? "", call.Flag(5)),
        "AFPercent_Format"
            => new PercentFormat(
                call.Int(0, 0, 0, MaxDecimals), call.Int(1, 0, 0, 4), call.Flag(2)),
        "AFDate_Format" => DateAt(call, DateFormats),
        "AFTime_Format" => DateAt(call, TimeFormats),
        "AFDate_FormatEx" or "AFTime_FormatEx"
            => call.Text(0) is { Length: > 0 } d ? new DateFormat(d) : null,
        "AFSpecial_Format"
            => call.Int(0, -1, 0, 3) is >= 0 and var kind ? new SpecialFormat(kind) : null,
        "AFSpecial_KeystrokeEx"
            => call.Text(0) is { Length: > 0 } m ? new MaskFormat(m) : null,
        _ => null,
    };

    /// <summary>How the value finished up, red when the format said so.</summary>
    public abstract FormattedText Apply(string value);

    /// <summary>A number whose decimal mark is the right-hand one of comma and
    /// period, whichever is written: "1.234,56" and "1,234.56" alike.</summary>
    public static decimal? MakeNumber(string? value)
    {
        // A value of only spaces counts as empty and gives no number.
        string? s = value?.Trim();
        if (string.IsNullOrEmpty(s))
            return null;
        int comma = s.LastIndexOf(',');
        int period = s.LastIndexOf('.');
        // With both marks present, "1.234,56" drops its periods and reads 1234.56, and "1,234.56"
        // drops its commas. A lone comma is always taken as the decimal mark, so "12,5" reads
        // 12.5. Periods alone go to the parser unchanged.
        if (comma >= 0 && period >= 0) // the right-hand mark is the decimals
            s = comma > period
                ? s.Replace(".", "", StringComparison.Ordinal).Replace(',', '.')
                : s.Replace(",", "");
        else if (comma >= 0)
            s = s.Replace(',', '.');
        // Float accepts a sign, a decimal point and an exponent but no group separator. A mark
        // still left after the replacements, as in "1.234.567", fails the parse and gives null.
        return decimal.TryParse(
            s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal n)
            ? n
            : null;
    }

    /// <summary>
    /// The pattern at the script's index in the list, or none when the index
    /// is out of range.
    /// </summary>
    private static DateFormat? DateAt(FormScriptCall call, string[] formats)
    {
        int kind = call.Int(0, -1, 0, formats.Length - 1);
        // An index below zero selects no pattern, so no format is made.
        return kind < 0 ? null : new DateFormat(formats[kind]);
    }

    /// <summary>Digits to a fixed number of decimals, and with the thousands
    /// and decimal separators the format asks for.</summary>
    private static string Digits(decimal number, int decimals, int separators)
    {
        string fixed_ = "F" + decimals.ToString(CultureInfo.InvariantCulture);
        // decimal.Round accepts at most 28 decimals, the bound MaxDecimals keeps callers within.
        // Midpoints round away from zero, so 2.345 to two places is 2.35.
        decimal rounded = decimal.Round(number, decimals, MidpointRounding.AwayFromZero);
        string text = rounded.ToString(fixed_, CultureInfo.InvariantCulture);

        // The invariant "F" format writes a period only when decimals is above zero. With none,
        // dec stays empty and no decimal mark is written.
        int point = text.IndexOf('.');
        string whole = point < 0 ? text : text[..point];
        string dec = point < 0 ? "" : text[(point + 1)..];

        // Styles outside 1 to 4, including 0, fall back to comma thousands and period decimals.
        var (thousand, marker) = separators switch
        {
            1 => ("", "."), // no thousands, period decimals
            2 => (".", ","), // period thousands, comma decimals
            3 => ("", ","), // no thousands, comma decimals
            4 => ("'", "."), // apostrophe thousands, period decimals
            _ => (",", "."), // comma thousands, period decimals
        };

        var grouped = new StringBuilder(text.Length + text.Length / 3);
        for (int i = 0; i < whole.Length; i++)
        {
            // A separator goes before each digit that has a multiple of three digits from it to
            // the end, itself included, so 1234567 becomes 1,234,567. The number must be
            // non-negative, since a minus sign would be grouped as a digit; callers pass Math.Abs.
            if (i > 0 && (whole.Length - i) % 3 == 0)
                grouped.Append(thousand);
            grouped.Append(whole[i]);
        }
        if (dec.Length > 0)
            grouped.Append(marker).Append(dec);

        return grouped.ToString();
    }

    /// <summary>The date patterns AFDate_Format picks from by index.</summary>
    private static readonly string[] DateFormats =
    [
        "m/d",
        "m/d/yy", "mm/dd/yy",
        "mm/yy",
        "d-mmm", "d-mmm-yy", "dd-mmm-yy", "yy-mm-dd",
        "mmm-yy", "mmmm-yy",
        "mmm d, yyyy", "mmmm d, yyyy",
        "m/d/yy h:MM tt", "m/d/yy HH:MM",
    ];

    /// <summary>The time patterns AFTime_Format picks from by index.</summary>
    private static readonly string[] TimeFormats =
    [
        "HH:MM",
        "h:MM tt",
        "HH:MM:ss",
        "h:MM:ss tt",
    ];

    /// <summary>Negatives with a minus sign, in red, in brackets, or in red
    /// brackets.</summary>
    private sealed class NumberFormat(int decimals, int separators, int negative, string currency, bool prepend)
        : FieldFormat
    {
        public override FormattedText Apply(string value)
        {
            if (MakeNumber(value) is not decimal number)
                return new FormattedText(value);

            bool minus = number < 0;
            // The styles are: 0 minus sign, 1 red only, 2 brackets, 3 red brackets. Brackets and
            // red apply only to negatives.
            bool brackets = minus && negative is 2 or 3;

            var sb = new StringBuilder();
            if (brackets) // accounting brackets
                sb.Append('(');
            else if (minus && negative is 0) // a minus sign
                sb.Append('-');

            // The currency sits inside the sign and brackets. For example, -1234.5 with two
            // decimals, style 3 and "$" in front gives "($1,234.50)" in red.
            if (prepend) sb.Append(currency);
            sb.Append(Digits(Math.Abs(number), decimals, separators));
            if (!prepend) sb.Append(currency);

            if (brackets)
                sb.Append(')');

            return new FormattedText(sb.ToString(), Red: minus && negative is 1 or 3);
        }
    }

    /// <summary>The value times a hundred, with a percent sign.</summary>
    private sealed class PercentFormat(int decimals, int separators, bool prepend) : FieldFormat
    {
        public override FormattedText Apply(string value)
        {
            if (MakeNumber(value) is not decimal number)
                return new FormattedText(value);

            decimal percent;
            // decimal throws rather than wraps once the product passes its range, near 7.9e26
            // here. Such a value is left as entered.
            try { percent = number * 100; }
            catch (OverflowException) { return new FormattedText(value); }

            // 0.125 with one decimal gives "12.5%", or "%12.5" when the percent sign goes first. A
            // minus always comes before both.
            string digits = Digits(Math.Abs(percent), decimals, separators);
            string sign = percent < 0 ? "-" : "";
            return new FormattedText(prepend ? sign + "%" + digits : sign + digits + "%");
        }
    }

    /// <summary>ZIP, ZIP+4, phone and social security numbers: the digits, laid
    /// into their fixed picture.</summary>
    private sealed class SpecialFormat(int kind) : FieldFormat
    {
        public override FormattedText Apply(string value)
        {
            // Everything but ASCII digits is dropped, so "(555) 123-4567" gives 5551234567.
            string digits = new(value.Where(char.IsAsciiDigit).ToArray());
            if (digits.Length == 0)
                return new FormattedText(value);

            // Kinds other than 0, 1 and 2 take the social security picture.
            string mask = kind switch
            {
                0 => "99999",
                1 => "99999-9999",
                2 => digits.Length >= 10 ? "(999) 999-9999" : "999-9999",
                _ => "999-99-9999",
            };

            var sb = new StringBuilder(mask.Length);
            int used = 0;
            foreach (char slot in mask)
            {
                // Filling stops at the last digit, before any separator, so "12345" in the ZIP+4
                // picture stays "12345". Digits beyond the picture are dropped.
                if (used >= digits.Length) break;
                sb.Append(slot == '9' ? digits[used++] : slot);
            }
            return new FormattedText(sb.ToString());
        }
    }

    /// <summary>
    /// A template with 9 for a digit, A for a letter, O for either and X for
    /// anything: a value that already fits the template is kept as entered;
    /// otherwise its letters and digits are run along the template.
    /// </summary>
    private sealed class MaskFormat(string mask) : FieldFormat
    {
        public override FormattedText Apply(string value)
        {
            // An empty value, or one already in the template's shape, comes back untouched.
            if (value.Length == 0 || Matches(value))
                return new FormattedText(value);

            // Only letters and digits fill slots; the template writes its own
            // separators.
            char[] typed = value.Where(char.IsLetterOrDigit).ToArray();

            var sb = new StringBuilder(mask.Length);
            int at = 0;
            foreach (char slot in mask)
            {
                // Template literals are written whether or not the value typed them, so template
                // "999-AA" turns "123ab" into "123-ab".
                if (!IsSlot(slot))
                {
                    sb.Append(slot);
                    continue;
                }
                // Running out of typed characters, or one that does not fit its slot, leaves the
                // whole value as entered.
                if (at >= typed.Length || !Fits(slot, typed[at]))
                    return new FormattedText(value); // the pattern calls the format off
                sb.Append(typed[at++]);
            }
            // Characters left over after the last slot also leave the value unchanged. Only
            // letters and digits reach an X slot here; other characters stand in one only when
            // Matches accepts the value.
            return new FormattedText(at == typed.Length ? sb.ToString() : value);
        }

        /// <summary>Whether a template character is a slot to be filled.</summary>
        private static bool IsSlot(char c) => c is '9' or 'A' or 'O' or 'X';

        private static bool Fits(char slot, char c) => slot switch
        {
            '9' => char.IsAsciiDigit(c),
            'A' => char.IsLetter(c),
            'O' => char.IsLetterOrDigit(c),
            _ => true, // X is anything
        };

        /// <summary>Whether the value already has the template's shape.</summary>
        private bool Matches(string value)
        {
            if (value.Length != mask.Length)
                return false;
            for (int i = 0; i < mask.Length; i++)
                if (IsSlot(mask[i]) ? !Fits(mask[i], value[i]) : value[i] != mask[i])
                    return false;
            return true;
        }
    }

    /// <summary>A date or time laid into its pattern, the usual forms of
    /// input understood.</summary>
    private sealed class DateFormat : FieldFormat
    {
        /// <summary>
        /// The pattern in order, as runs and the literals between them.
        /// </summary>
        private readonly List<(char Kind, int Length, string Literal)> _tokens = [];

        /// <summary>
        /// Splits the pattern into runs of one letter and the literals
        /// between them; a backslash escapes the next character.
        /// </summary>
        public DateFormat(string pattern)
        {
            var literal = new StringBuilder();
            for (int i = 0; i < pattern.Length;)
            {
                char c = pattern[i];
                // A backslash at the very end has nothing to escape and is read as an ordinary
                // character.
                if (c == '\\' && i + 1 < pattern.Length)
                {
                    literal.Append(pattern[i + 1]);
                    i += 2;
                    continue;
                }

                int run = 1;
                while (i + run < pattern.Length && pattern[i + run] == c)
                    run++;

                // Runs at a length no token takes, such as "yyy", and runs of any other character,
                // are kept as literal text.
                if (IsToken(c, run))
                {
                    Flush(literal);
                    _tokens.Add((c, run, ""));
                }
                else
                {
                    literal.Append(c, run);
                }
                i += run;
            }
            Flush(literal);
        }

        public override FormattedText Apply(string value)
        {
            // The pattern is tried first and the ISO forms only when it declines, so an m/d/yy
            // field still takes a value keyed as yyyy-MM-dd. ParseExact allows no surrounding
            // space, hence the Trim.
            if (!(TryRead(value, out DateTime date) ||
                  DateTime.TryParseExact(
                      value.Trim(), IsoFormats, CultureInfo.InvariantCulture,
                      DateTimeStyles.None, out date)))
                return new FormattedText(value);

            var sb = new StringBuilder();
            foreach (var (kind, length, literal) in _tokens)
                sb.Append(kind == '\0' ? literal : Print(date, kind, length));
            return new FormattedText(sb.ToString());
        }

        /// <summary>
        /// Lowercase m is the month and uppercase M the minute.
        /// </summary>
        private static bool IsToken(char c, int run) => c switch
        {
            'd' or 'm' => run <= 4,
            'y' => run is 2 or 4,
            'H' or 'M' or 'h' or 's' or 't' => run <= 2,
            _ => false,
        };

        /// <summary>
        /// Three or four d letters print the weekday name, not the day number. On the 12-hour clock
        /// hour 0 prints 12, 13 prints 1 and 12 stays 12.
        /// </summary>
        private static string Print(DateTime date, char kind, int length) => kind switch
        {
            'd' => length switch
            {
                1 => date.Day.ToString(CultureInfo.InvariantCulture),
                2 => date.Day.ToString("00", CultureInfo.InvariantCulture),
                3 => date.ToString("ddd", CultureInfo.InvariantCulture),
                _ => date.ToString("dddd", CultureInfo.InvariantCulture),
            },
            'm' => length switch
            {
                1 => date.Month.ToString(CultureInfo.InvariantCulture),
                2 => date.Month.ToString("00", CultureInfo.InvariantCulture),
                3 => date.ToString("MMM", CultureInfo.InvariantCulture),
                _ => date.ToString("MMMM", CultureInfo.InvariantCulture),
            },
            'y' => length == 2
                ? (date.Year % 100).ToString("00", CultureInfo.InvariantCulture)
                : date.Year.ToString("0000", CultureInfo.InvariantCulture),
            'H' => length == 1
                ? date.Hour.ToString(CultureInfo.InvariantCulture)
                : date.Hour.ToString("00", CultureInfo.InvariantCulture),
            'h' => length == 1
                ? ((date.Hour + 11) % 12 + 1).ToString(CultureInfo.InvariantCulture)
                : ((date.Hour + 11) % 12 + 1).ToString("00", CultureInfo.InvariantCulture),
            'M' => length == 1
                ? date.Minute.ToString(CultureInfo.InvariantCulture)
                : date.Minute.ToString("00", CultureInfo.InvariantCulture),
            's' => length == 1
                ? date.Second.ToString(CultureInfo.InvariantCulture)
                : date.Second.ToString("00", CultureInfo.InvariantCulture),
            _ => length == 1
                ? (date.Hour < 12 ? "a" : "p")
                : (date.Hour < 12 ? "am" : "pm"),
        };

        /// <summary>
        /// Words are the am/pm marker and the day and month names; they are read as letters rather
        /// than digits.
        /// </summary>
        private static bool IsWord(char kind, int length) =>
            kind == 't' || (kind is 'd' or 'm' && length >= 3);

        private void Flush(StringBuilder literal)
        {
            if (literal.Length == 0)
                return;
            _tokens.Add(('\0', 0, literal.ToString()));
            literal.Clear();
        }

        /// <summary>The month a name starts with, by its first three letters,
        /// or 0 when it names none.</summary>
        private static int Month(ReadOnlySpan<char> name)
        {
            // Only the first three letters are compared, ignoring case, so "sep", "Sept" and
            // "September" all give 9.
            if (name.Length < 3)
                return 0;
            string[] abbrev = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
            for (int m = 0; m < 12; m++)
                if (name[..3].Equals(abbrev[m].AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return m + 1;
            return 0;
        }

        /// <summary>
        /// The date and time in a value, separators taken one at a time: a
        /// separator in the pattern matches itself or any character in the
        /// value that is no letter or digit — "8/1/2025 14:30" and "8 1 2025
        /// 14.30" are the same evening.  Leftover input, a part out of range
        /// and a month named that is none of the twelve decline the value.
        /// </summary>
        private bool TryRead(string value, out DateTime date)
        {
            date = default;
            // Parts the pattern lacks keep these values. A time-only pattern reads onto day 1,
            // month 1 of year 2000, and a date-only one onto midnight.
            int year = 2000, month = 1, day = 1, hour = 0, minute = 0, second = 0;
            // Null means the value named neither am nor pm.
            bool? pm = null;

            ReadOnlySpan<char> text = value.AsSpan().Trim();
            for (int t = 0; t < _tokens.Count; t++)
            {
                var (kind, length, literal) = _tokens[t];
                if (kind == '\0')
                {
                    foreach (char c in literal)
                    {
                        // A pattern character matches itself or any character that is no letter or
                        // digit. A differing letter or digit declines the value.
                        if (text.Length > 0 && (text[0] == c || !char.IsLetterOrDigit(text[0])))
                            text = text[1..];
                        else if (!char.IsWhiteSpace(c)) // a space in the pattern may be missing from the value
                            return false;
                    }
                    continue;
                }

                bool word = IsWord(kind, length);

                // When the next token is a number too, a run takes no more
                // digits than the pattern writes, so that numbers keyed
                // together can be told apart; otherwise it takes up to four.
                int next = t + 1 < _tokens.Count &&
                           _tokens[t + 1].Kind != '\0' &&
                           !IsWord(_tokens[t + 1].Kind, _tokens[t + 1].Length)
                                ? length
                                : 4;

                int take = 0;
                // Words take every ASCII letter that follows, with no limit.
                while (take < text.Length &&
                       (word ? char.IsAsciiLetter(text[take])
                             : char.IsAsciiDigit(text[take]) && take < next))
                    take++;
                if (take == 0)
                    return false;

                var part = text[..take];
                text = text[take..];

                if (word)
                {
                    // Only the first letter of the marker counts, so "p", "pm" and "PM" all mean
                    // afternoon. A weekday name is read past and never checked against the date.
                    if (kind == 't') pm = part[0] is 'P' or 'p';
                    else if (kind == 'm' && (month = Month(part)) == 0) return false;
                    continue;
                }

                // At most four ASCII digits reach here, so the parse cannot fail or overflow.
                int n = int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture);
                switch (kind)
                {
                    // A two-digit year below 50 falls in the 2000s and the rest in the 1900s: "49"
                    // is 2049 and "50" is 1950. Three or four digits are taken as written.
                    case 'y': year = take > 2 ? n : n + (n < 50 ? 2000 : 1900); break;
                    case 'm': month = n; break;
                    case 'd': day = n; break;
                    // h and H both set the hour; a marker adjusts it afterwards.
                    case 'H' or 'h': hour = n; break;
                    case 'M': minute = n; break;
                    default: second = n; break;
                }
            }

            // With a marker, 12 am becomes 0, 12 pm stays 12 and 3 pm becomes 15. An hour above 12
            // is left as read.
            if (pm is bool afternoon && hour <= 12)
                hour = hour % 12 + (afternoon ? 12 : 0);

            // The year and month are checked before DaysInMonth, which throws outside years 1 to
            // 9999 or months 1 to 12. The || stops before that call in those cases.
            if (text.Length > 0 ||
                year < 1 || year > 9999 || month is < 1 or > 12 ||
                day < 1 || day > DateTime.DaysInMonth(year, month) ||
                hour > 23 || minute > 59 || second > 59)
                return false;

            date = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
            return true;
        }

        /// <summary>
        /// These are tried with the invariant culture. A form with only a time takes the current
        /// date, as ParseExact does without NoCurrentDateDefault.
        /// </summary>
        private static readonly string[] IsoFormats =
        [
            "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss",
            "yyyyMMdd", "HH:mm", "HH:mm:ss",
        ];
    }
}

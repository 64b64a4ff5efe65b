using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// Resolution of the <c>{field:format}</c> notation of file name patterns, and portable file
/// naming.<br/>
/// <c>{field}</c> inserts the value of <c>field</c>, <c>{field:format}</c> formats it. The
/// <c>#</c> field stands for the position of the record (see <see cref="MergeRecord.Number"/>),
/// unless the record has a field of that name.<br/>
/// The formats are those of <see cref="IFormattable.ToString(string?, IFormatProvider?)"/>, for
/// instance <c>yyyy-MM-dd</c> for a date or <c>D3</c> for a number of at least three digits. The
/// culture is <see cref="CultureInfo.InvariantCulture"/> unless another one is given.
/// </summary>
public static class MergeText
{
    /// <summary>
    /// The longest a component of a file name may be; a longer one is cut by
    /// <see cref="SafePart"/>, keeping its extension.
    /// </summary>
    internal const int MaxFileNamePart = 120;

    /// <summary>
    /// Resolves the notation of a pattern against a record of the data.<br/>
    /// A reference to a field the record lacks is resolved to an empty text.
    /// </summary>
    /// <param name="pattern">
    /// A pattern, for instance <c>{Direction}/{Subject}.pdf</c>. A doubled brace is written as a
    /// single brace.
    /// </param>
    /// <param name="record">The record of the data.</param>
    /// <param name="culture">The culture of the formatting. The invariant culture by default.</param>
    /// <returns>The pattern with all of its placeholders replaced in place.</returns>
    /// <exception cref="ArgumentNullException">A pattern or the record is <see langword="null"/>.</exception>
    /// <exception cref="FormatException">A placeholder is not closed with a <c>}</c>.</exception>
    public static string Format(string pattern, MergeRecord record, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(record);

        // A null culture falls back to the invariant one. Slashes inside values are kept here;
        // only FileName replaces them.
        return Format(pattern, record, culture ?? CultureInfo.InvariantCulture, false);
    }

    /// <summary>
    /// The file name a pattern yields for a record.<br/>
    /// Slashes and backslashes inside a value are replaced, so that a value never creates a
    /// directory of its own; the result is then made safe by <see cref="SafeFileName"/>.
    /// </summary>
    internal static string FileName(string pattern, MergeRecord record, CultureInfo culture)
        => SafeFileName(Format(pattern, record, culture, true));

    /// <summary>
    /// When escapeSeparators is true, every slash in a pattern still separates directories, but a
    /// slash inside a value never does.
    /// </summary>
    private static string Format(string pattern, MergeRecord record, CultureInfo culture, bool escapeSeparators)
    {
        StringBuilder builder = new(pattern.Length + 16);

        for (var index = 0; index < pattern.Length; index++)
        {
            var character = pattern[index];

            // A doubled brace is a brace written as is.
            if (character is '{' or '}' && index + 1 < pattern.Length && pattern[index + 1] == pattern[index])
            {
                // The second brace is skipped, so "{{x}}" yields "{x}". A lone '}' is not an
                // error; it is copied as is by the next branch.
                builder.Append(character);
                index++;
            }
            else if (character != '{')
            {
                builder.Append(character);
            }
            else
            {
                // The first '}' closes the placeholder, so neither a name nor a format can contain
                // one.
                var close = pattern.IndexOf('}', index + 1);

                if (close < 0)
                {
                    throw new FormatException(
                        $"The placeholder at position {index} of \"{pattern}\" is not closed with '}}'.");
                }

                var reference = pattern.AsSpan(index + 1, close - index - 1).Trim();
                var colon = reference.IndexOf(':');
                // The name ends at the first colon and the format may hold further colons:
                // "{Time:HH:mm}" is the field Time with the format "HH:mm".
                var name = (colon < 0 ? reference : reference[..colon]).Trim().ToString();

                // "#" is the number of the record, unless the record has a field of that name.
                string? format = colon < 0 ? null : reference[(colon + 1)..].Trim().ToString();
                string value = FormatValue(
                    name == "#" && !record.Has("#") ? record.Number : record.Get(name),
                    format, culture);

                // With escaping, "{Dir}/x.pdf" with Dir = "A/B" gives "A_B/x.pdf", one directory
                // rather than two.
                builder.Append(escapeSeparators
                    ? value.Replace('/', '_').Replace('\\', '_')
                    : value);
                // The loop's increment then moves past the closing brace.
                index = close;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The names of the fields a pattern refers to, in the order their placeholders appear in.
    /// </summary>
    /// <param name="pattern">A pattern, as for <see cref="Format(string, MergeRecord, CultureInfo?)"/>.</param>
    /// <returns>The name of every field, once each, with the format and <c>#</c> not counted.</returns>
    /// <exception cref="ArgumentNullException">The pattern is <see langword="null"/>.</exception>
    public static IReadOnlyList<string> Fields(string pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        var fields = new List<string>();

        for (var index = 0; index < pattern.Length; index++)
        {
            // A doubled brace is a brace written as is (see Format): it is not read as a
            // placeholder.
            if (pattern[index] is '{' or '}' && index + 1 < pattern.Length && pattern[index + 1] == pattern[index])
            {
                index++;
                continue;
            }

            if (pattern[index] != '{')
            {
                continue;
            }

            var close = pattern.IndexOf('}', index + 1);

            if (close < 0)
            {
                // An unclosed placeholder ends the scan here without error, whereas Format throws
                // a FormatException for the same pattern.
                break;
            }

            var reference = pattern.AsSpan(index + 1, close - index - 1);
            var colon = reference.IndexOf(':');
            var name = (colon < 0 ? reference : reference[..colon]).Trim().ToString();

            // Empty names and "#" are skipped. Duplicates are compared ignoring case, and the
            // first spelling is kept.
            if (name.Length > 0 && name != "#"
                && !fields.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                fields.Add(name);
            }

            index = close;
        }

        return fields;
    }

    /// <summary>
    /// Renders one value in the format of a placeholder.
    /// </summary>
    /// <remarks>
    /// A formattable value is formatted directly. A text that reads as a number is formatted as a
    /// number, and one that reads as a date as a date, both read with the invariant culture. Any
    /// other value comes back as its text.
    /// </remarks>
    internal static string FormatValue(object? value, string? format, CultureInfo culture)
    {
        if (value is null)
        {
            return string.Empty;
        }

        // Without a format the value is always rendered as plain text, even if it could be parsed.
        if (string.IsNullOrEmpty(format))
        {
            return MergeRecord.ToText(value, culture) ?? string.Empty;
        }

        if (value is IFormattable formattable)
        {
            return formattable.ToString(format, culture);
        }

        if (value is string text)
        {
            // The text is read with the invariant culture but written with the given one. With
            // "N2" and a German culture, "1234.5" becomes "1.234,50".
            if (decimal.TryParse(
                    text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            {
                return number.ToString(format, culture);
            }

            // This is tried only after the number parse fails, so a text of digits alone is always
            // formatted as a number. RoundtripKind keeps the UTC or local kind of the text.
            if (DateTime.TryParse(
                    text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out var date))
            {
                return date.ToString(format, culture);
            }
        }

        // A text that is neither a number nor a date, and any value that is not formattable,
        // ignore the format.
        return MergeRecord.ToText(value, culture) ?? string.Empty;
    }

    /// <summary>
    /// Reduces every component of a file name to what a portable file system can store.<br/>
    /// The characters <c>\ : * ? " &lt; &gt; |</c> and control characters are replaced with
    /// <c>_</c>, the name is split on <c>/</c>, each component is trimmed of spaces and trailing
    /// dots, empty and <c>..</c> components are dropped, and each remaining component is made safe
    /// by <see cref="SafePart"/>. A name with no component left becomes <c>record</c>.
    /// </summary>
    internal static string SafeFileName(string name)
    {
        var builder = new StringBuilder(name.Length);

        foreach (var character in name)
        {
            // '/' is left alone because it is the directory separator that the split below relies
            // on.
            builder.Append(
                character is '"' or '*' or ':' or '<' or '>' or '?' or '\\' or '|' || char.IsControl(character)
                    ? '_' : character);
        }

        // Removing empty entries collapses "a//b" and drops a leading '/', so the result is never
        // rooted. Trailing dots and spaces are trimmed, so "report." becomes "report".
        var parts = builder.ToString()
                           .Split('/', StringSplitOptions.RemoveEmptyEntries)
                           .Select(p => p.Trim().TrimEnd('.', ' '))
                           .Where(p => p.Length > 0 && p != "..")
                           .Select(SafePart)
                           .ToArray();

        // A name left with no component, such as "" or "///", becomes "record" so that a file
        // always has a name.
        return parts.Length == 0 ? "record" : string.Join('/', parts);
    }

    /// <summary>
    /// Keeps a component under <see cref="MaxFileNamePart"/>: the stem is cut, an extension of at
    /// most 16 characters kept, and a component whose stem is a device name of Windows is
    /// prefixed with <c>_</c> (see <see cref="IsDeviceName"/>).
    /// </summary>
    private static string SafePart(string part)
    {
        if (part.Length > MaxFileNamePart)
        {
            var extension = Path.GetExtension(part);

            // A long "extension" is not kept, so that the cut is not defeated.
            extension = extension.Length is > 0 and <= 16 ? extension : string.Empty;
            // A 130-character "…x.pdf" keeps its first 116 characters plus ".pdf", making 120, or
            // fewer once trailing dots and spaces are trimmed.
            part = part[..(MaxFileNamePart - extension.Length)].TrimEnd('.', ' ') + extension;
        }

        // The stem ends at the first dot, so "con.tar.gz" is tested as "con" and becomes
        // "_con.tar.gz".
        var dot = part.IndexOf('.', StringComparison.Ordinal);

        return IsDeviceName((dot < 0 ? part : part[..dot]).TrimEnd(' ')) ? "_" + part : part;
    }

    /// <summary>
    /// Whether the stem of a file name is one Windows reserves for a device, however it is
    /// spelled.
    /// </summary>
    private static bool IsDeviceName(string stem)
    {
        var upper = stem.ToUpperInvariant();

        // && binds tighter than ||. The final is-pattern accepts a digit or one of the listed
        // characters in the fourth position, and applies only to four-letter COM and LPT names.
        return upper is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
            || upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal)
                                     || upper.StartsWith("LPT", StringComparison.Ordinal))
            && upper[3] is >= '0' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9';
    }
}

using System.Globalization;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The limit on a standard numeric format's precision. Formatting with a very large
/// precision takes time that grows fast with it, so a format read from outside input is checked
/// against this limit first.</summary>
internal static class FormatLimits
{
    public const int MaxPrecision = 100;

    /// <summary>What is wrong with a numeric format string, or <c>null</c> when it is not one of those at all.</summary>
    public static string? Problem(ReadOnlySpan<char> format)
    {
        // Trimming stops surrounding spaces from hiding a standard format from the check.
        format = format.Trim();
        // A lone letter such as "F" uses the default precision and passes.
        if (format.Length < 2 || !char.IsAsciiLetter(format[0]))
            return null;
        ReadOnlySpan<char> rest = format[1..];
        // Any non-digit after the letter makes it a custom format, such as "yyyy", which is not
        // checked.
        foreach (char c in rest)
            if (!char.IsAsciiDigit(c))
                return null;
        // Leading zeros are dropped, so "F0005" counts as precision 5. Over three digits left is
        // always above 100, and rejecting it before int.Parse keeps long digit runs from
        // overflowing.
        rest = rest.TrimStart('0');
        // An all-zero precision such as "F000" leaves nothing to parse and means 0.
        if (rest.Length > 3 || (rest.Length > 0 && int.Parse(rest, CultureInfo.InvariantCulture) > MaxPrecision))
            return $"its precision is larger than {MaxPrecision}; use a precision from 0 to {MaxPrecision}, such as {format[0]}2.";
        return null;
    }

    /// <summary>Rejects a numeric format string whose precision is above the limit. A
    /// format that is not one of those — a date, or a custom one — passes untouched.</summary>
    public static void Check(string? format)
    {
        if (format is not null && Problem(format) is { } problem)
            throw new FormatException($"The format '{format.Trim()}' is not allowed: {problem}");
    }
}

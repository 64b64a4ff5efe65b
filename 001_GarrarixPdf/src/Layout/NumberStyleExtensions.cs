/*
 * Turns an integer into arabic digits, roman numerals or repeated letters, as the chosen style
 * asks. Format picks the conversion and falls back to invariant-culture digits when the value lies
 * outside what that style can show: 1 to 3999 for roman numerals, 1 upwards for letters. Roman
 * always builds upper case, which LowerRoman then lowers.
 */
using System.Globalization;

namespace Garrarix.Pdf.Layout;

/// <summary>The conversions from a number to its textual form.</summary>
public static class NumberStyleExtensions
{
    /// <summary>Converts a number to its textual form.</summary>
    public static string Format(this NumberStyle style, int value)
        => style switch
        {
            NumberStyle.Arabic => value.ToString(CultureInfo.InvariantCulture),

            NumberStyle.LowerRoman =>
                value is >= 1 and <= 3999 ? Roman(value).ToLowerInvariant()
                                          : value.ToString(CultureInfo.InvariantCulture),

            NumberStyle.UpperRoman =>
                value is >= 1 and <= 3999 ? Roman(value)
                                          : value.ToString(CultureInfo.InvariantCulture),

            NumberStyle.LowerLetter =>
                value >= 1 ? Letters(value, 'a') : value.ToString(CultureInfo.InvariantCulture),

            NumberStyle.UpperLetter =>
                value >= 1 ? Letters(value, 'A') : value.ToString(CultureInfo.InvariantCulture),

            _ => throw new ArgumentOutOfRangeException(nameof(style), style, "Unknown number style.")
        };

    /// <summary>1 to 3999, in upper-case roman numerals.</summary>
    private static string Roman(int value)
    {
        // Paired by index with marks, largest first, with the subtractive pairs such as 900 and 4
        // included, so greedy subtraction gives the usual form; for example 1994 becomes M, CM,
        // XC, IV.
        ReadOnlySpan<int> values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        string[] marks = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
        var result = new System.Text.StringBuilder();

        for (int i = 0; i < values.Length; i++)
        {
            while (value >= values[i])
            {
                result.Append(marks[i]);
                value -= values[i];
            }
        }

        return result.ToString();
    }

    /// <summary>'a' … 'z', then 'aa', 'bb', … the doubling Word uses.</summary>
    private static string Letters(int value, char first)
    {
        // The letter cycles every 26 values and gains one repetition per cycle; for example 28
        // gives 27 % 26 = 1, so 'b', and 27 / 26 + 1 = 2, so "bb".
        char letter = (char)(first + (value - 1) % 26);
        int count = (value - 1) / 26 + 1;

        // Past 64 repetitions of a letter, go back to digits.
        return count > 64 ? value.ToString(CultureInfo.InvariantCulture)
                          : new string(letter, count);
    }
}

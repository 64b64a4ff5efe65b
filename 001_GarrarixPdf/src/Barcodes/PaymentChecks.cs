using System;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The parameter checks the payment codes share: single-line text, an IBAN
/// under mod 97 (ISO 13616), an ISO 11649 creditor reference, and the Swiss
/// QR reference's mod-10 recursive check digit.
/// </summary>
internal static class PaymentChecks
{
    /// <summary>
    /// Checks that a field holds a single line: no line breaks, control
    /// characters or unpaired surrogate halves.
    /// </summary>
    public static void SingleLine(string? text, string parameter)
    {
        var problem = SingleLineProblem(text);
        if (problem != null)
            throw new ArgumentException(problem, parameter);
    }

    public static string? SingleLineProblem(string? text)
    {
        // Null passes, so optional fields can be checked without a guard.
        if (text == null) return null;

        // A surrogate half without its partner is no character at all, so
        // either lone half counts as a problem.
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            // A high half needs a low half right after it, and a low half needs a high half right
            // before it. A proper pair therefore passes on both of its indexes.
            var unpaired = char.IsHighSurrogate(c)
                ? index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])
                : char.IsLowSurrogate(c) && (index == 0 || !char.IsHighSurrogate(text[index - 1]));
            // U+2028 and U+2029 are not control characters, so they are caught here; CR, LF and
            // tab fall under IsControl.
            var separator = char.GetUnicodeCategory(c)
                is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;

            if (char.IsControl(c) || separator || unpaired)
                return $"The text may not hold line breaks or control characters; found U+{(uint)c:X4} at position {index}.";
        }

        return null;
    }

    /// <summary>Checks an IBAN's shape (ISO 13616-1) and mod-97 check digits, returning it without spacing.</summary>
    public static string CompactIban(string iban, string parameter)
    {
        // Only plain spaces are removed; a tab or other whitespace then fails the letter-or-digit
        // test.
        var compact = iban.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        // The length test comes first and short-circuits, so indexing characters 0 to 3 never runs
        // past a short or empty string.
        if (compact.Length is < 15 or > 34 || !char.IsAsciiLetter(compact[0]) ||
            !char.IsAsciiLetter(compact[1]) || !char.IsAsciiDigit(compact[2]) ||
            !char.IsAsciiDigit(compact[3]) || !compact.All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException($"'{iban}' is not an IBAN: two letters, two check digits and up to 30 letters and digits.", parameter);

        // ISO 13616: move the first four characters behind the rest, read the
        // letters A to Z as 10 to 35, and the remainder mod 97 is 1.
        if (Mod97((compact[4..] + compact[..4]).AsSpan()) != 1)
            throw new ArgumentException($"The check digits of the IBAN '{iban}' do not match; check it for typing errors.", parameter);

        return compact;
    }

    /// <summary>Checks a creditor reference (ISO 11649) — RF, two check digits, up to 21 letters and digits — and returns it without spacing.</summary>
    public static string CreditorReference(string reference, string parameter)
    {
        var compact = reference.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        // The length of at least 5 is tested first, so indexes 2 and 3 and the slices are always
        // in range. "RF18ABC" is checked as "ABCRF18".
        var wellFormed = compact.Length is >= 5 and <= 25 && compact.StartsWith("RF", StringComparison.Ordinal) &&
                         char.IsAsciiDigit(compact[2]) && char.IsAsciiDigit(compact[3]) &&
                         compact.All(char.IsAsciiLetterOrDigit) &&
                         Mod97((compact[4..] + compact[..4]).AsSpan()) == 1;
        if (!wellFormed)
            throw new ArgumentException($"'{reference}' is not a creditor reference: RF, two check digits and up to 21 letters and digits (ISO 11649).", parameter);

        return compact;
    }

    /// <summary>
    /// Checks a Swiss QR reference: 27 digits, the last one the recursive
    /// mod-10 check over the rest.
    /// </summary>
    public static string QrReference(string reference, string parameter)
    {
        var compact = reference.Replace(" ", string.Empty, StringComparison.Ordinal);
        // The check digit is computed over the first 26 digits and compared with the numeric value
        // of the 27th.
        var wellFormed = compact.Length == 27 && compact.All(char.IsAsciiDigit) &&
                         Mod10Recursive(digits: compact.AsSpan(0, 26)) == compact[26] - '0';
        if (!wellFormed)
            throw new ArgumentException($"'{reference}' is not a QR reference: 27 digits, the last a recursive mod-10 check digit.", parameter);

        return compact;
    }

    /// <summary>The recursive mod-10 check digit of a digit string.</summary>
    public static int Mod10Recursive(ReadOnlySpan<char> digits)
    {
        ReadOnlySpan<int> table = [0, 9, 4, 6, 8, 2, 7, 1, 3, 5];
        var carry = 0;
        // Only ASCII digits are expected; callers check this first. An empty span yields check
        // digit 0.
        foreach (var c in digits)
            carry = table[(carry + (c - '0')) % 10];

        // The final % 10 maps a carry of 0 to check digit 0 instead of 10.
        return (10 - carry) % 10;
    }

    /// <summary>Mod 97 over a string whose digits are read as numbers and whose letters are first mapped to 10 to 35, the step ISO 13616 and ISO 11649 both build on.</summary>
    public static int Mod97(ReadOnlySpan<char> text)
    {
        var remainder = 0;
        foreach (var c in text)
        {
            // The remainder stays below 97, so remainder * 100 + 35 is at most 9635. A
            // 34-character IBAN never needs big-integer arithmetic.
            if (char.IsAsciiDigit(c))
                remainder = (remainder * 10 + (c - '0')) % 97;
            else
                remainder = (remainder * 100 + (char.ToUpperInvariant(c) - 'A' + 10)) % 97;
        }

        return remainder;
    }
}

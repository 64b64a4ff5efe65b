using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Barcodes;

/// <summary>Check digits MSI Plessey adds, and in what order.</summary>
public enum MsiCheck
{
    None,
    Mod10,
    Mod11,
    Mod10Mod10,
    Mod11Mod10,
}

/// <summary>Building MSI Plessey symbols.</summary>
internal static class MsiPlessey
{
    private const int MaxLength = 60;

    /// <summary>
    /// Builds an MSI Plessey symbol, which encodes one to sixty digits and adds a check digit or two. The pattern of a
    /// final bar and space follows the last digit.
    /// </summary>
    public static LinearBarcode Of(string digits, MsiCheck check = MsiCheck.Mod10)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (!Enum.IsDefined(check))
        {
            throw new ArgumentOutOfRangeException(nameof(check), check, "Unknown MSI check digits.");
        }
        // IsAsciiDigit rather than IsDigit, so every character minus '0' is 0 to 9.
        if (digits.Length is > MaxLength or 0 || !digits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException($"MSI Plessey encodes 1 to {MaxLength} digits.", nameof(digits));
        }
        // The second mod-10 digit is taken over the digits and the first check digit together.
        var shown = check switch
        {
            MsiCheck.Mod10 => digits + Mod10(digits),
            MsiCheck.Mod11 => digits + Mod11(digits),
            MsiCheck.Mod10Mod10 => WithMod10(digits + Mod10(digits)),
            MsiCheck.Mod11Mod10 => WithMod10(digits + Mod11(digits)),
            _ => digits,
        };

        // Twelve modules per digit, three for the start and four for the stop.
        var modules = new List<bool>(shown.Length * (4 * 3) + (3 + 4));
        // The start pattern is a single one bit.
        Bit(modules, true);
        foreach (var digit in shown)
        {
            var value = digit - '0';
            // Most significant bit first.
            for (var bit = 3; bit >= 0; bit--)
            {
                Bit(modules, (value & (1 << bit)) != 0);
            }
        }
        Bit(modules, false);
        modules.Add(true);
        return new LinearBarcode("MSI Plessey", modules.ToArray(), shown, BarUnits: 12);
    }

    /// <summary>The modulo 10 check digit: weight 2 from the right, "0" if the weighted digits sum to a multiple of 10.</summary>
    internal static char Mod10(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Example: for "1234", 4 doubles to 8 and 2 doubles to 4, so the sum is 8 + 3 + 4 + 1
            // = 16 and the check is 4.
            var value = digits[^(1 + i)] - '0';
            if (i % 2 == 0)
            {
                value *= 2;
                // Subtracting 9 adds the two digits of a product over 9: 7 × 2 = 14 gives 5.
                value = value > 9 ? value - 9 : value;
            }
            sum += value;
        }
        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>
    /// The modulo 11 check digit: weight 2 from the right and on to 7, then sum modulo 11, subtracted from eleven.
    /// Ten has no single digit to print.
    /// </summary>
    internal static char Mod11(string digits)
    {
        if (!TryMod11(digits, out var check))
        {
            throw new ArgumentException(digits + " has no single mod-11 check digit (it would be 10). Use a mod-10 check digit.", nameof(digits));
        }
        return check;
    }

    internal static bool TryMod11(ReadOnlySpan<char> digits, out char check)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Weights run 2 to 7 from the right, then restart. "1234" sums 4·2 + 3·3 + 2·4 + 1·5 =
            // 30; 30 mod 11 is 8, so the check is 3.
            sum += (digits[^(1 + i)] - '0') * (i % 6 + 2);
        }
        var value = (11 - sum % 11) % 11;
        check = value == 10 ? '\0' : (char)('0' + value);
        return value != 10;
    }

    private static string WithMod10(string digits) => digits + Mod10(digits);

    private static void Bit(List<bool> modules, bool one)
    {
        // Each bit is a bar, then a bar for one or a space for zero, then a space. A one is a wide
        // bar and a narrow space, and a zero is the reverse.
        modules.Add(true);
        modules.Add(one);
        modules.Add(false);
    }
}

using System.Globalization;
using System.Numerics;
using System.Text;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>USPS Intelligent Mail, the 4-State Customer Barcode.</summary>
/// <remarks>
/// The 65 bars carry a 20-digit tracking code and a routing code of 0, 5, 9 or 11
/// digits, secured by an 11-bit frame check sequence. Each bar shows two bits of the
/// 13-bit characters, as BarMap gives them.
/// </remarks>
static partial class IntelligentMail
{
    /// <summary>Per bar, two character bits "&lt;letter&gt;&lt;bit&gt;&lt;letter&gt;&lt;bit&gt;", separated by spaces.</summary>
    private const string BarMap = "H2E3 B10A0 J12C8 F5G11 I9D1 A1F12 C5B8 E4J11 G3I10 D9H6 F11B4 I5C12 J10A2 H1G7 D6E9 A3I6 G4C7 B1J9 H10F2 E0D8 G2A4 I11B0 J8D12 C6H7 F1E10 B12G9 H3I0 F8J7 E6C10 D4A5 I4F7 H11B9 G0J6 A6E8 C1D2 F9I12 E11G1 J5H4 D3B2 A7C0 B3E1 G10D5 I7J4 C11F6 A8H12 E2I1 F10D0 J3A9 G5C4 H8B7 F0E5 C3A10 G12J2 D11B6 I8H9 F4A11 B5C2 J1E12 I3G6 H0D7 E7H5 A12B11 C9J0 G8F3 D10I2";

    /// <summary>Per bar, its two character bits, each as character · 16 + bit.</summary>
    internal static readonly (int First, int Second)[] Bars = ParseBarMap();

    /// <summary>The 1,287 13-bit values with five ones, in the order of Characters.</summary>
    internal static readonly int[] FiveOf13 = Characters(5, 1287);

    /// <summary>The 78 13-bit values with two ones, likewise.</summary>
    internal static readonly int[] TwoOf13 = Characters(2, 78);

    /// <summary>The bars of a tracking code and routing code; needs the premium barcodes feature and its licence.</summary>
    public static FourStateBarcode Encode(string tracking, string? routing = null)
    {
        // The feature switch is tested before the licence. Build is internal and skips both
        // checks.
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        License.Require(LicensedFeature.BarcodesPremium);
        return Build(tracking, routing);
    }

    /// <param name="tracking">The 20-digit IMb tracking code: barcode identifier (0-94), service type, 6- or 9-digit mailer identifier, serial number.</param>
    /// <param name="routing">The Delivery Point ZIP Code, 5 (ZIP Code), 9 (+4) or 11 (DPC) digits, or none.</param>
    internal static FourStateBarcode Build(string tracking, string? routing)
    {
        ArgumentNullException.ThrowIfNull(tracking);
        // Spaces and hyphens are dropped, so a grouped tracking code counts only its digits.
        var digits = Digits(tracking);
        if (digits is null || digits.Length != 20)
            throw new ArgumentException(
                "An Intelligent Mail tracking code has 20 digits: barcode identifier, service type, mailer identifier and serial number.",
                nameof(tracking));
        // The second digit is compared as a character, so '5' to '9' are refused.
        if (digits[1] > '4')
            throw new ArgumentException(
                $"The second digit of the barcode identifier is 0 to 4; it is {digits[1]}.",
                nameof(tracking));
        // A null routing code reads as empty and gives zero digits, which is allowed.
        var zip = Digits(routing ?? string.Empty);
        if (zip is null || zip.Length is not (0 or 5 or 9 or 11))
            throw new ArgumentException(
                "An Intelligent Mail routing code has 0, 5, 9 or 11 digits.",
                nameof(routing));
        var bars = BarsOf(digits, zip);
        // The routing digits are shown after a space only when there are any.
        return new FourStateBarcode("USPS Intelligent Mail", bars, zip.Length == 0 ? digits : digits + " " + zip,
            FourStateGeometry.IntelligentMail);
    }

    /// <summary>The 11-bit frame check sequence of the low 102 bits of the value, generator 0xF35, starting at 0x7FF.</summary>
    internal static int FrameCheckSequence(UInt128 value)
    {
        // Thirteen bytes hold 104 bits, most significant byte first. Bits of the value above 104
        // are dropped.
        Span<byte> bytes = stackalloc byte[13];
        for (var i = 12; i >= 0; i--)
        {
            bytes[i] = (byte)(value & byte.MaxValue);
            value >>= 8;
        }
        const int generator = 0xF35;
        var crc = 0x7FF;
        for (var i = 0; i < 13; i++)
        {
            // Shifting left by 3 lines bit 7 of the byte up with bit 10 (0x400) of the register.
            // Shifting by j then steps down one data bit at a time.
            var scrap = bytes[i] << 3;
            // The two top bits of the first byte are skipped, leaving 104 − 2 = 102 bits.
            var first = i == 0 ? 2 : 0;
            for (var j = first; j < 8; j++)
            {
                var high = (crc ^ (scrap << j)) & 0x400;
                crc = high != 0 ? (crc << 1) ^ generator : crc << 1;
                // The register stays at 11 bits after each shift.
                crc &= 0x7FF;
            }
        }
        return crc;
    }

    /// <summary>The 13-bit values with the given number of ones: each with its bit reversal from the front, those that are their own reversal from the back.</summary>
    static int[] Characters(int ones, int count)
    {
        // count must equal the number of 13-bit values with that many ones: 1287 for five, 78 for
        // two. A smaller count overruns the array; a larger one leaves zeros between the two ends.
        var values = new int[count];
        var lower = 0;
        var higher = count - 1;
        for (var candidate = 0; candidate < 8192; candidate++)
        {
            if (BitOperations.PopCount((uint)candidate) != ones)
                continue;
            var reversed = 0;
            for (var bit = 0; bit < 13; bit++)
                if ((candidate & (1 << bit)) != 0)
                    reversed |= 1 << (12 - bit);
            // A value whose reversal is smaller was already placed as that value's partner.
            if (reversed < candidate)
                continue;
            // Self-reversed values fill from the back, so the front holds each value next to its
            // reversal.
            if (reversed == candidate)
                values[higher--] = candidate;
            else
            {
                values[lower++] = candidate;
                values[lower++] = reversed;
            }
        }
        return values;
    }

    private static (int First, int Second)[] ParseBarMap()
    {
        // 65 entries "<letter><bit><letter><bit>", separated by spaces.
        var bars = new (int, int)[65];
        var entries = BarMap.Split(' ');
        // Exactly 65 entries are read, one per bar, separated by single spaces.
        for (var n = 0; n < 65; n++)
        {
            var entry = entries[n];
            // The letter is at index 0. The digits after it are the first bit number, and the scan
            // stops at the second letter.
            var split = 1;
            while (entry[split] is >= '0' and <= '9')
                split++;
            bars[n] = (First: Reference(entry.AsSpan(0, split)), Second: Reference(entry.AsSpan(split)));
        }
        return bars;
    }

    /// <summary>
    /// The letter gives the character and the number the bit, e.g. "C5" is 2·16 + 5 = 37. Bit
    /// numbers below 16 keep characters apart.
    /// </summary>
    private static int Reference(ReadOnlySpan<char> entry) =>
        ((entry[0] - 'A') << 4) + int.Parse(entry[1..], NumberStyles.None, CultureInfo.InvariantCulture);

    /// <summary>The digits of a code, skipping spaces and hyphens; none when it holds anything else.</summary>
    private static string? Digits(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // An empty text gives an empty string, not null.
            if (c is >= '0' and <= '9')
                builder.Append(c);
            else if (c is not (' ' or '-'))
                return null;
        }
        return builder.ToString();
    }
}

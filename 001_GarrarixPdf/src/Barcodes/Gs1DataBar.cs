using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The widths of the elements of a GS1 DataBar (ISO/IEC 24724, RSS-14) symbol,
/// and the symbol built from them. A symbol stands for an item by its GTIN,
/// as "(01)" followed by the 14 digits the bar code carries.
/// </summary>
public static class Gs1DataBar
{
    /// <summary>
    /// A GS1 DataBar Omnidirectional (RSS-14) symbol of a GTIN – its 13 digits,
    /// or its 14, whose last digit is the check digit being checked.
    /// </summary>
    public static LinearBarcode Omnidirectional(string gtin)
    {
        // Both checks run before the GTIN is looked at, so a bad GTIN is only reported once the
        // feature is available and licensed.
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(Licensing.LicensedFeature.BarcodesPremium);
        return Build(gtin, "GS1 DataBar Omnidirectional");
    }

    /// <summary>A GS1 DataBar Truncated (RSS-14T) symbol – the same digits, only shallow.</summary>
    public static LinearBarcode Truncated(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(Licensing.LicensedFeature.BarcodesPremium);
        return Build(gtin, "GS1 DataBar Truncated");
    }

    /// <summary>A GS1 DataBar Stacked (RSS-14 Stacked) symbol of a GTIN.</summary>
    public static StackedBarcode Stacked(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(Licensing.LicensedFeature.BarcodesPremium);
        return EncodeStacked(Gtin14(gtin), omnidirectional: false);
    }

    /// <summary>A GS1 DataBar Stacked Omnidirectional symbol of a GTIN.</summary>
    public static StackedBarcode StackedOmnidirectional(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(Licensing.LicensedFeature.BarcodesPremium);
        return EncodeStacked(Gtin14(gtin), omnidirectional: true);
    }

    /// <summary>
    /// A GS1 DataBar Limited (RSS-Limited) symbol of a GTIN whose first digit
    /// is 0 or 1.
    /// </summary>
    public static LinearBarcode Limited(string gtin)
    {
        if (!PremiumBarcodesFeature.IsSupported)
            throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(Licensing.LicensedFeature.BarcodesPremium);
        return EncodeLimited(Gtin14(gtin));
    }

    /// <summary>
    /// The 46 widths – the guard bars, the four data characters and the two
    /// finder patterns. A data character is its odd and its even widths,
    /// interleaved. A GTIN linkage moves the value by 10^13.
    /// </summary>
    internal static int[] Widths(string gtin13, bool linked = false)
    {
        // The value is the 13 digits without the check digit, at most 10^13 − 1, or below 2·10^13
        // when linked.
        var value = long.Parse(gtin13, CultureInfo.InvariantCulture) + (linked ? 10000000000000L : 0);
        // 4537077 = 2841 × 1597. Each half splits into an outside value (quotient, 0 to 2840) and
        // an inside value (remainder, 0 to 1596). Example: 9074159 = 2 × 4537077 + 5 gives the
        // values 0, 2, 0, 5.
        var character0 = (int)(value / 4537077L);
        var character1 = (int)(value % 4537077L);
        var values = new[]
        {
            character0 / 1597, character0 % 1597, character1 / 1597, character1 % 1597,
        };

        // Rows are the interleaved odd and even widths, columns the four data
        // characters.
        var widthPairs = new int[8, 4];
        for (var i = 0; i < 4; i++)
        {
            // Characters 0 and 2 are outside ones and use groups 0 to 4. Characters 1 and 3 are
            // inside ones and use groups 5 to 8.
            var outside = i is 0 or 2;
            var group = Group(values[i], outside);
            var remainder = values[i] - GroupSum[group];
            // Outside characters take the odd pattern number as the quotient, inside ones take the
            // even one. Example: outside value 500 is in group 1, remainder 339, odd 33, even 9.
            var odd = outside ? remainder / Combinations[group] : remainder % Combinations[group];
            var even = outside ? remainder % Combinations[group] : remainder / Combinations[group];
            // noNarrow is set for the odd widths of an outside character and the even widths of an
            // inside one.
            var oddWidths = RssWidths(odd, ModulesOdd[group], 4, WidestOdd[group], outside);
            var evenWidths = RssWidths(even, ModulesEven[group], 4, WidestEven[group], !outside);
            for (var j = 0; j < 4; j++)
            {
                widthPairs[j * 2, i] = oddWidths[j];
                widthPairs[j * 2 + 1, i] = evenWidths[j];
            }
        }

        var checksum = 0;
        for (var pair = 0; pair < 8; pair++)
        {
            checksum += ChecksumWeights[pair] * widthPairs[pair, 0];
            checksum += ChecksumWeights[pair + 8] * widthPairs[pair, 1];
            checksum += ChecksumWeights[pair + 16] * widthPairs[pair, 2];
            checksum += ChecksumWeights[pair + 24] * widthPairs[pair, 3];
        }
        // The sum modulo 79 is spread over 0 to 80, skipping 8 and 72, so the finder pairs (0, 8)
        // and (8, 0) never occur. Example: 75 becomes 76, then 77, which gives finders 8 and 5.
        checksum %= 79;
        if (checksum >= 8) checksum++;
        if (checksum >= 72) checksum++;
        var checksum1 = checksum / 9;
        var checksum2 = checksum % 9;

        // Layout: guards at 0–1 and 44–45, character 0 at 2–9, the left finder at 10–14, character
        // 1 reversed at 15–22, character 3 at 23–30, the right finder reversed at 31–35, and
        // character 2 reversed at 36–43.
        var modules = new int[46];
        modules[0] = 1; modules[1] = 1; modules[44] = 1; modules[45] = 1;
        for (var pair = 0; pair < 8; pair++)
        {
            modules[pair + 2] = widthPairs[pair, 0];
            modules[pair + 15] = widthPairs[7 - pair, 1];
            modules[pair + 23] = widthPairs[pair, 3];
            modules[pair + 36] = widthPairs[7 - pair, 2];
        }
        for (var i = 0; i < 5; i++)
        {
            modules[i + 10] = FinderPatterns[i + 5 * checksum1];
            modules[i + 31] = FinderPatterns[4 - i + 5 * checksum2];
        }

        return modules;
    }

    /// <summary>
    /// The widths of a group of elements that encodes a value, spread over the
    /// given number of modules, none wider than the widest width.
    /// </summary>
    internal static int[] RssWidths(int value, int modules, int elements, int widest, bool noNarrow)
    {
        var widths = new int[elements];
        var narrowMask = 0;
        var bar = 0;
        // Each element but the last takes the narrowest width whose combinations
        // cover the value; the last one takes the modules that are left.
        for (; bar < elements - 1; bar++)
        {
            var elmWidth = 0;
            var subVal = 0;
            // This element's bit in narrowMask is set only while its width is 1, and is cleared on
            // the first widening.
            for (elmWidth = 1, narrowMask |= 1 << bar;
                 ;
                 elmWidth++, narrowMask &= ~(1 << bar))
            {
                subVal = Ways(modules, elmWidth, elements, bar, widest, noNarrow, narrowMask);
                value -= subVal;
                // value counts down by the patterns that start with each narrower width. The first
                // width that takes it below zero is chosen, and its subVal is added back.
                if (value < 0)
                    break;
            }
            value += subVal;
            modules -= elmWidth;
            widths[bar] = elmWidth;
        }
        // Example: 4 modules over 2 elements, with widest 3 or more and noNarrow set, give 1+3,
        // 2+2 and 3+1 for the values 0, 1 and 2.
        widths[bar] = modules;
        return widths;
    }

    /// <summary>The value encoded by a group of widths.</summary>
    internal static int RssValue(ReadOnlySpan<int> widths, int widest, bool noNarrow)
    {
        var elements = widths.Length;
        var modules = 0;
        foreach (var width in widths)
            modules += width;
        var value = 0;
        var narrowMask = 0;
        // This mirrors RssWidths step for step, so RssValue(RssWidths(v, ...)) returns v for the
        // same widest and noNarrow when v is in range.
        for (var bar = 0; bar < elements - 1; bar++)
        {
            var elmWidth = 1;
            narrowMask |= 1 << bar;
            while (elmWidth < widths[bar])
            {
                value += Ways(modules, elmWidth, elements, bar, widest, noNarrow, narrowMask);
                elmWidth++;
                narrowMask &= ~(1 << bar);
            }
            modules -= elmWidth;
        }
        return value;
    }

    /// <summary>
    /// The number of combinations in which the remaining elements can be
    /// arranged when the current element has the given width.
    /// </summary>
    private static int Ways(int modules, int width, int elements, int bar, int widest,
        bool noNarrow, int narrowMask)
    {
        // Choose(m − 1, k − 1) counts the ways to split the m modules left over the k elements
        // left, each at least one module wide.
        var subVal = Choose(modules - width - 1, elements - bar - 2);
        // Without noNarrow, if no element so far is narrow, splits with every remaining element at
        // least 2 wide are removed, so the group always has a width 1.
        if (!noNarrow && narrowMask == 0 && modules - width - (elements - bar - 1) >= elements - bar - 1)
            subVal -= Choose(modules - width - (elements - bar), elements - bar - 2);
        if (elements - bar - 1 > 1)
        {
            var lessVal = 0;
            for (var minorWidth = modules - width - (elements - bar - 2);
                 minorWidth > widest;
                 minorWidth--)
            {
                lessVal += Choose(modules - width - minorWidth - 1, elements - bar - 3);
            }
            // Splits where one remaining element is wider than widest are removed, once for each
            // position it could take.
            subVal -= lessVal * (elements - 1 - bar);
        }
        else if (modules - width > widest)
        {
            // A lone remaining element takes all the modules, and that single split goes if it is
            // too wide.
            subVal--;
        }
        return subVal;
    }

    private static LinearBarcode Build(string gtin, string symbology) =>
        Encode(Gtin14(gtin), symbology);

    internal static LinearBarcode Encode(string digits, string symbology) =>
        Encode(digits, symbology, linked: false);

    internal static LinearBarcode Encode(string digits, string symbology, bool linked)
    {
        // Only the first 13 digits form the value; the check digit appears only in the text.
        var widths = Widths(digits.Substring(0, 13), linked);
        // The widths add up to 96 modules: 4 of guards, 16 per outside character, 15 per inside
        // character and 15 per finder pattern.
        var modules = new List<bool>(96);
        // Widths alternate starting from a space, so every even index is a space.
        var bar = false;
        foreach (var width in widths)
        {
            for (var i = 0; i < width; i++)
                modules.Add(bar);
            bar = !bar;
        }
        return new LinearBarcode(symbology, modules.ToArray(), "(01)" + digits, 0);
    }

    internal static StackedBarcode EncodeStacked(string digits, bool omnidirectional) =>
        EncodeStacked(digits, omnidirectional, linked: false);

    internal static StackedBarcode EncodeStacked(string digits, bool omnidirectional, bool linked)
    {
        var widths = Widths(digits.Substring(0, 13), linked);

        // The top row holds the left half of the widths, ended by a guard bar;
        // the bottom row starts with a guard bar and holds the right half.
        var top = new bool[50];
        // The first 23 widths are 48 modules: two guard widths, character 0, the left finder and
        // character 1. A bar at 48 ends the row.
        var position = Fill(top, 0, widths.AsSpan(0, 23), bar: false);
        top[position] = true;
        var bottom = new bool[50];
        // Width 23 is a bar in the linear symbol, so the row opens with a bar and a space, and the
        // remaining 48 modules run from 2 to 50.
        bottom[0] = true;
        Fill(bottom, 2, widths.AsSpan(23), bar: true);
        var xText = "(01)" + digits;

        if (!omnidirectional)
        {
            // The separator row is the complement where both rows agree and
            // alternates where they differ.
            var guard = new bool[50];
            // Position 0 and positions 46 to 49 stay spaces.
            for (var x = 1; x < 46; x++)
                guard[x] = top[x] == bottom[x] ? !top[x] : !guard[x - 1];
            // The three modules after 0 are forced to spaces, whatever the rows hold.
            guard[1] = guard[2] = guard[3] = false;
            return new StackedBarcode("GS1 DataBar Stacked",
                new[] { top, guard, bottom }, new[] { 5, 1, 7 }, xText);
        }

        // The middle separator row alternates bars and spaces.
        var middle = new bool[50];
        // Bars fall on the odd positions 5 to 45, and all other modules are spaces.
        for (var x = 5; x < 46; x += 2)
            middle[x] = true;
        return new StackedBarcode("GS1 DataBar Stacked Omnidirectional",
            new[] { top, Complement(top, 17, 33), middle, BottomSeparator(bottom), bottom },
            new[] { 33, 1, 1, 1, 33 }, xText);
    }

    /// <summary>
    /// The separator row above the bottom row of an omnidirectional symbol –
    /// its complement, with one pattern of the bottom row adjusted.
    /// </summary>
    internal static bool[] BottomSeparator(bool[] bottom)
    {
        var row = Complement(bottom, 16, 32);
        // For this one exact run in modules 17 to 32 of the bottom row, separator modules 28 and
        // 29 become a space and a bar.
        if (bottom[17] && !bottom[18] && bottom.AsSpan(19, 9).IndexOf(false) < 0
            && !bottom[28] && bottom[29] && bottom[30] && bottom[31] && !bottom[32])
        {
            row[28] = false;
            row[29] = true;
        }
        return row;
    }

    /// <summary>
    /// The complement of a row, with the spaces of a range filled by
    /// alternating bars and spaces and its bars left empty.
    /// </summary>
    internal static bool[] Complement(bool[] row, int from, int to)
    {
        var complement = new bool[row.Length];
        // Only modules 4 to 45 are complemented; 0 to 3 and 46 to 49 stay spaces.
        for (var x = 4; x < 46; x++)
            complement[x] = !row[x];
        var mirrored = true;
        for (var x = from; x < to; x++)
        {
            // Within the range, each bar restarts the alternation, so the first space after a bar
            // becomes a bar.
            if (row[x])
            {
                complement[x] = false;
                mirrored = true;
            }
            else
            {
                complement[x] = mirrored;
                mirrored = !mirrored;
            }
        }
        return complement;
    }

    /// <summary>
    /// Fills a row with alternating runs of the given widths from a position
    /// on; returns the position after them.
    /// </summary>
    private static int Fill(bool[] row, int x, ReadOnlySpan<int> widths, bool bar)
    {
        foreach (var width in widths)
        {
            // AsSpan throws if the widths run past the end of the row.
            row.AsSpan(x, width).Fill(bar);
            x += width;
            bar = !bar;
        }
        return x;
    }

    /// <summary>
    /// A GS1 DataBar Limited symbol – the GTIN's 14 digits, whose first is 0 or
    /// 1, as two data characters and a check character.
    /// </summary>
    internal static LinearBarcode EncodeLimited(string digits) => EncodeLimited(digits, linked: false);

    internal static LinearBarcode EncodeLimited(string digits, bool linked)
    {
        var widths = LimitedWidths(digits, linked);
        var modules = new bool[widths.Sum()];
        Fill(modules, 0, widths, bar: false);
        return new LinearBarcode("GS1 DataBar Limited", modules, "(01)" + digits, 0);
    }

    /// <summary>
    /// The 47 widths of a GS1 DataBar Limited symbol – the guards, the left
    /// character, the check character and the right character.
    /// </summary>
    internal static int[] LimitedWidths(string digits, bool linked = false)
    {
        if (digits[0] != '0' && digits[0] != '1')
            throw new ArgumentException("GS1 DataBar Limited carries GTINs that start with 0 or 1, not " + digits +
                "; use GS1 DataBar Omnidirectional or Expanded.", nameof(digits));
        // A leading 1 adds 10^12, so the value is the first 13 digits read as one number, below
        // 2·10^12 before any linkage.
        var value = long.Parse(digits.AsSpan(1, 12), CultureInfo.InvariantCulture);
        if (digits[0] == '1')
            value += 1_000_000_000_000;
        if (linked)
            value += LimitedLinkage;
        // Characters take values below 1996939 + 16632 = LimitedCharacterValues. Even with the
        // linkage added, the quotient stays under 2,000,000.
        var left = LimitedCharacter((int)(value / LimitedCharacterValues));
        var right = LimitedCharacter((int)(value % LimitedCharacterValues));

        // The check character, over the 28 widths of both characters by the
        // weights 1, 3, 9, ... modulo 89.
        var checksum = 0;
        var weight = 1;
        for (var i = 0; i < 28; i++)
        {
            checksum += weight * (i < 14 ? left[i] : right[i - 14]);
            weight = weight * 3 % 89;
        }
        // checksum is 0 to 88 and selects the 12 digits at checksum × 12.
        checksum %= 89;

        // Layout: guards at 0–1 and 44–45, the left character at 2–15, the check character at
        // 16–29, the right character at 30–43, and a 5-module space at 46.
        var modules = new int[47];
        modules[0] = 1; modules[1] = 1; modules[44] = 1; modules[45] = 1;
        modules[46] = 5;
        left.CopyTo(modules, 2);
        LimitedCheck(checksum).CopyTo(modules, 16);
        right.CopyTo(modules, 30);
        return modules;
    }

    private static int[] LimitedCharacter(int value)
    {
        // Searches down for the last group whose start is not above the value.
        var group = LimitedGroupSum.Length - 1;
        while (value < LimitedGroupSum[group])
            group--;
        value -= LimitedGroupSum[group];
        // The odd pattern number is the quotient by the group's even count and the even number is
        // the remainder. Odd widths use noNarrow and even widths do not.
        var odd = RssWidths(value / LimitedEvenCombinations[group], LimitedModulesOdd[group], 7,
            LimitedWidestOdd[group], noNarrow: true);
        var even = RssWidths(value % LimitedEvenCombinations[group], LimitedModulesEven[group], 7,
            LimitedWidestEven[group], noNarrow: false);
        var widths = new int[14];
        for (var element = 0; element < 7; element++)
        {
            // Odd and even widths alternate, odd first.
            widths[2 * element] = odd[element];
            widths[2 * element + 1] = even[element];
        }
        return widths;
    }

    internal static int[] LimitedCheck(int checksum)
    {
        var widths = new int[14];
        for (var i = 0; i < 12; i++)
            widths[i] = LimitedCheckCharacters[checksum * 12 + i] - '0';
        // The last two widths of a check character are always 1.
        widths[12] = widths[13] = 1;
        return widths;
    }

    /// <summary>The GTIN's check digit computed and checked, as 14 digits.</summary>
    internal static string Gtin14(string gtin)
    {
        ArgumentNullException.ThrowIfNull(gtin);
        if (gtin.Length is not (13 or 14) || !gtin.All(char.IsAsciiDigit))
            throw new ArgumentException("A GS1 DataBar GTIN is 13 digits (the check digit is added) or 14 digits.", nameof(gtin));
        var checkDigit = Gs1Checks.CheckDigit(gtin.AsSpan(0, 13));
        if (gtin.Length == 14 && gtin[13] - '0' != checkDigit)
            throw new ArgumentException($"The check digit of the GTIN {gtin} should be {checkDigit}.", nameof(gtin));
        return gtin[..13] + (char)('0' + checkDigit);
    }

    /// <summary>The group of data characters the outside/inside of a character goes in.</summary>
    private static int Group(int value, bool outside)
    {
        if (outside)
            return value <= 2014 ? value <= 160 ? 0 : value <= 960 ? 1 : 2 : value <= 2714 ? 3 : 4;
        return value <= 1035 ? value <= 335 ? 5 : 6 : value <= 1515 ? 7 : 8;
    }

    /// <summary>The number of ways of choosing r out of n.</summary>
    private static int Choose(int n, int r)
    {
        int small, large;
        if (n - r > r)
        {
            small = r;
            large = n - r;
        }
        else
        {
            small = n - r;
            large = r;
        }
        long value = 1;
        var denominator = 1;
        // Dividing after each multiplication stays exact, because any k consecutive integers
        // multiply to a multiple of k!. Example: Choose(5, 2) gives 5, then 20 / 2 = 10.
        for (var i = n; i > large; i--)
        {
            value *= i;
            if (denominator <= small)
            {
                value /= denominator;
                denominator++;
            }
        }
        while (denominator <= small)
            value /= denominator++;
        return (int)value;
    }

    /// <summary>
    /// Each group's start plus its size is the next start. The outside groups reach 2841 and the
    /// inside groups reach 1597, the two factors of 4537077.
    /// </summary>
    internal static readonly int[] GroupSum = { 0, 161, 961, 2015, 2715, 0, 336, 1036, 1516 };
    internal static readonly int[] Combinations = { 1, 10, 34, 70, 126, 4, 20, 48, 81 };
    /// <summary>
    /// Odd plus even modules make 16 in every outside group and 15 in every inside one.
    /// </summary>
    internal static readonly int[] ModulesOdd = { 12, 10, 8, 6, 4, 5, 7, 9, 11 };
    internal static readonly int[] ModulesEven = { 4, 6, 8, 10, 12, 10, 8, 6, 4 };
    internal static readonly int[] WidestOdd = { 8, 6, 4, 3, 1, 2, 4, 6, 8 };
    internal static readonly int[] WidestEven = { 1, 3, 5, 6, 8, 7, 5, 3, 1 };

    // The check weights of the eight pairs of element widths.
    private static readonly int[] ChecksumWeights =
    {
        1, 3, 9, 27, 2, 6, 18, 54, 4, 12, 36, 29, 8, 24, 72, 58,
        16, 48, 65, 37, 32, 17, 51, 74, 64, 34, 23, 69, 49, 68, 46, 59,
    };

    private static readonly int[] FinderPatterns =
    {
        3, 8, 2, 1, 1, 3, 5, 5, 1, 1, 3, 3, 7, 1, 1, 3, 1, 9, 1, 1,
        2, 7, 4, 1, 1, 2, 5, 6, 1, 1, 2, 3, 8, 1, 1, 1, 5, 7, 1, 1,
        1, 3, 9, 1, 1,
    };

    internal static readonly int[] LimitedGroupSum = { 0, 183064, 820064, 1000776, 1491021, 1979845, 1996939 };
    internal static readonly int[] LimitedEvenCombinations = { 28, 728, 6454, 203, 2408, 1, 16632 };
    internal static readonly int[] LimitedModulesOdd = { 17, 13, 9, 15, 11, 19, 7 };
    /// <summary>
    /// Odd plus even modules make 26 in every group.
    /// </summary>
    internal static readonly int[] LimitedModulesEven = { 9, 13, 17, 11, 15, 7, 19 };
    internal static readonly int[] LimitedWidestOdd = { 6, 5, 3, 5, 4, 8, 1 };
    internal static readonly int[] LimitedWidestEven = { 3, 4, 6, 4, 5, 1, 8 };

    /// <summary>
    /// What a GTIN linkage adds to the combined value of an RSS-Limited pair,
    /// as +10^13 does for the four-character versions (ISO/IEC 24724).
    /// </summary>
    internal const long LimitedLinkage = 2_015_133_531_096;

    /// <summary>The number of values of one RSS-Limited data character.</summary>
    internal const int LimitedCharacterValues = 2_013_571;

    // The first 12 widths of each check character, 12 digits per checksum value.
    private const string LimitedCheckCharacters =
        "111111111133111111111232111111111331111111121132111111121231111111131131111112111132111112111231111112121131111113111131111211111132111211111231111211121131111212111131111311111131121111111132121111111231121111121131121112111131121211111131131111111131111111112123111111112222111111112321111111122122111111122221111111132121111112112122111112112221111112122121111113112121111211112122111211112221111211122121111212112121111311112121121111112122121111112221121111122121121112112121121211112121131111112121111111113113111111113212111111123112111211113112121111113112111111211123111111211222111111211321111111221122111211211122111211211221111211221121111212211121111311211121121111211122121111211221121211211121111121111123111121111222111121111321111121121122111121121221111122111122121121111122121121111221121121121121121122111121121221111121131121111121112111111123112111111222112111111321112111121122112111121221112111131121112112111122112112111221112211111122211111111222211111111321211111121122211111121221211111131121211112111221211112121121211211111221211111112212";
}

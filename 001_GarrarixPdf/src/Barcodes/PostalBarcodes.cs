using System.Collections.Generic;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The Royal Mail four-state customer code (RM4SCC) and the Dutch KIX code. Both use the same
/// bar table over the same alphabet of digits and letters.
/// </summary>
/// <remarks>
/// <para>
/// RM4SCC adds a start bar, a check character and a stop bar around the text. KIX writes the
/// text's bars alone, with no start, stop or check.
/// </para>
/// <para>
/// The text is cleaned first. Spaces are dropped, letters are upper-cased, and it must hold
/// 1 to 50 characters from <see cref="Alphabet"/>.
/// </para>
/// </remarks>
/// <example>
/// <code language="csharp">
/// FourStateBarcode route = PostalBarcodes.RoyalMail("AK05BB");
///
/// foreach (FourStateBar bar in route.Bars)
/// {
///     // Full, Ascender, Descender or tracker
/// }
/// </code>
/// </example>
internal static class PostalBarcodes
{
    /// <summary>
    /// The RM4SCC symbol: a start bar, the text followed by its check character, and a stop bar.
    /// </summary>
    public static FourStateBarcode RoyalMail(string text)
    {
        // The feature check runs before the licence check, so where premium barcodes are
        // unsupported the Unavailable exception is thrown whatever the licence.
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);
        return RoyalMailBars(text);
    }

    /// <summary>
    /// Builds the bars with no feature or licence check; the public RoyalMail method makes those
    /// checks first.
    /// </summary>
    internal static FourStateBarcode RoyalMailBars(string text)
    {
        string data = Clean(text, "An RM4SCC");
        // The check is computed over the cleaned text and appended to it, so Text carries the
        // check character too.
        string encoded = data + RoyalMailCheck(data);

        // The start bar is an ascender and the stop bar is full. "AK05BB" plus its check gives 7
        // characters, so 1 + 7 * 4 + 1 = 30 bars.
        List<FourStateBar> bars = [FourStateBar.Ascender];
        Append(bars, encoded);
        bars.Add(FourStateBar.Full);

        return new FourStateBarcode("RM4SCC", bars.ToArray(), encoded);
    }
    /// <summary>The KIX code on letters to the Netherlands: the text's bars with no start, stop or check.</summary>
    public static FourStateBarcode Kix(string text)
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);
        return KixBars(text);
    }

    internal static FourStateBarcode KixBars(string text)
    {
        string data = Clean(text, "A KIX");

        List<FourStateBar> bars = [];
        Append(bars, data);

        // No geometry is passed, so KIX gets the RoyalMail geometry by default.
        return new FourStateBarcode("KIX", bars.ToArray(), data);
    }

    /// <summary>
    /// The check character of an RM4SCC symbol. The row and column of each character in the six by
    /// six <see cref="Alphabet"/> are summed. Each sum modulo six picks the check character's row
    /// and column, with zero meaning the sixth.
    /// </summary>
    internal static char RoyalMailCheck(string data)
    {
        // For "AB": A gives row 2, column 5 and B gives row 2, column 6. The sums 4 and 11 modulo
        // six are 4 and 5, so the check is Alphabet[3 * 6 + 4], which is 'M'.
        int row = 0, column = 0;
        foreach (char c in data)
        {
            // The data must already have passed Clean, because a character outside Alphabet gives
            // -1 here.
            int value = Alphabet.IndexOf(c, System.StringComparison.Ordinal);
            row += value / 6 + 1;
            column += value % 6 + 1;
        }

        row %= 6; column %= 6;
        int rowCheck = row == 0 ? 6 : row;
        int columnCheck = column == 0 ? 6 : column;

        return Alphabet[(rowCheck - 1) * 6 + columnCheck - 1];
    }

    private static void Append(List<FourStateBar> bars, string data)
    {
        foreach (char c in data)
        {
            // Alphabet and Table share indexes, so this lookup relies on the data having passed
            // Clean.
            string bar = Table[Alphabet.IndexOf(c, System.StringComparison.Ordinal)];
            for (int i = 0; i < bar.Length; i++)
            {
                // Relies on each FourStateBar value equalling its digit in Table.
                bars.Add((FourStateBar)(bar[i] - '0'));
            }
        }
    }

    private static string Clean(string text, string name)
    {
        System.ArgumentNullException.ThrowIfNull(text);

        // Only plain spaces are dropped. Invariant upper-casing keeps the result the same under
        // any current culture.
        string value = text.Replace(" ", string.Empty, System.StringComparison.Ordinal).ToUpperInvariant();
        // The length is checked after spaces are removed, so text of spaces alone is rejected as
        // empty.
        if (value.Length is <= 0 or > 50)
        {
            throw new System.ArgumentException($"{name} code holds 1 to 50 digits and letters.", nameof(text));
        }
        foreach (char c in value)
        {
            if (!Alphabet.Contains(c, System.StringComparison.Ordinal))
            {
                throw new System.ArgumentException($"{name} code holds digits and letters A to Z only; '{c}' is not one of them.", nameof(text));
            }
        }

        return value;
    }

    /// <summary>The digits and letters the two postal symbols accept, in the order of <see cref="Table"/>.</summary>
    internal const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// The four bars of each character of <see cref="Alphabet"/>, at the same index. Each digit is
    /// the <see cref="FourStateBar"/> value of one bar.
    /// </summary>
    internal static readonly string[] Table =
    [
        "3300", "3210", "3201", "2310", "2301", "2211",
        "3120", "3030", "3021", "2130", "2121", "2031",
        "3102", "3012", "3003", "2112", "2103", "2013",
        "1320", "1230", "1221", "0330", "0321", "0231",
        "1302", "1212", "1203", "0312", "0303", "0213",
        "1122", "1032", "1023", "0132", "0123", "0033",
    ];
}

using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The Latin character set the payment QR codes take (the Swiss Payment Standards' set, which the EPC QR
/// code's banks read as well): Basic Latin, Latin-1 Supplement, Latin Extended-A, Ș ș Ț ț and the euro sign.
/// </summary>
internal static class PaymentCharacters
{
    /// <summary>Whether the payment codes take the character.</summary>
    public static bool IsAllowed(Rune rune) => rune.Value is (>= 0x20 and <= 0x7E) or (>= 0xA0 and <= 0x17F)
        or 0x218 or 0x219 or 0x21A or 0x21B or 0x20AC;

    /// <summary>
    /// Why <paramref name="text"/> cannot go into a payment code: the first character outside the set, named
    /// with <paramref name="what"/> and <paramref name="standard"/>; null when every character is allowed.
    /// </summary>
    public static string? Problem(string? text, string what, string standard, string? hint = null)
    {
        if (text is null) return null;
        int index = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (!IsAllowed(rune))
                return $"The {what} holds '{rune}' (U+{rune.Value:X4}) at position {index}, outside the Latin character set of the {standard}."
                    + (hint is null ? string.Empty : " " + hint);
            index += rune.Utf16SequenceLength;
        }
        return null;
    }

    /// <summary>
    /// Plain Latin for free text: accents dropped, ligatures and the sharp s spelled out, the euro sign as EUR,
    /// and any other character outside Basic Latin left out.
    /// </summary>
    public static string Transliterate(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (Rune rune in text.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case >= 0x20 and <= 0x7E:
                    result.Append((char)rune.Value);
                    continue;
                case 'ß': result.Append("ss"); continue;
                case 'æ': result.Append("ae"); continue;
                case 'Æ': result.Append("AE"); continue;
                case 'œ': result.Append("oe"); continue;
                case 'Œ': result.Append("OE"); continue;
                case 'ø': result.Append('o'); continue;
                case 'Ø': result.Append('O'); continue;
                case 'ł': result.Append('l'); continue;
                case 'Ł': result.Append('L'); continue;
                case 'đ': result.Append('d'); continue;
                case 'Đ': result.Append('D'); continue;
                case 'þ': result.Append("th"); continue;
                case 'Þ': result.Append("TH"); continue;
                case 0x20AC: result.Append("EUR"); continue;
                case 0xA0: result.Append(' '); continue;
            }
            // Compatibility decomposition splits off accents and widens forms such as ﬁ into fi.
            foreach (char c in rune.ToString().Normalize(NormalizationForm.FormKD))
                if (c is >= ' ' and <= '~')
                    result.Append(c);
        }
        return result.ToString();
    }
}

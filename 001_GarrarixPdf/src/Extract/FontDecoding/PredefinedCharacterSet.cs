using System.Text;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// The legacy character set a predefined CMap takes its codes from (PDF 32000-1 §9.7.5.2): Shift-JIS,
/// EUC, GBK, Big Five or Unified Hangul codes, and the ISO 2022 row-and-cell codes of the plain
/// <c>H</c>, <c>V</c>, <c>GB-H</c> and <c>KSC-H</c> CMaps. A code is read as text through the matching
/// code page, so a font without a ToUnicode CMap still gives its text.
/// </summary>
internal sealed class PredefinedCharacterSet
{
    private static readonly Lazy<bool> Registered = new(() =>
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return true;
    });

    private readonly Encoding? _encoding;
    private readonly bool _rowCell;

    private PredefinedCharacterSet(int codePage, bool rowCell)
    {
        if (codePage != 0 && Registered.Value)
            _encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        _rowCell = rowCell;
    }

    /// <summary>Whether the set holds only ASCII, so that it gives no text beyond what the codes say themselves.</summary>
    public bool IsAsciiOnly => _encoding is null;

    /// <summary>The character set of a predefined CMap; null for a CMap this library knows no legacy set of.</summary>
    public static PredefinedCharacterSet? For(string cmapName)
    {
        // The writing direction does not change the codes.
        string family = cmapName.EndsWith("-H", StringComparison.Ordinal) || cmapName.EndsWith("-V", StringComparison.Ordinal)
            ? cmapName[..^2]
            : cmapName;
        return family switch
        {
            "H" or "V" or "" => new PredefinedCharacterSet(20932, rowCell: true),
            "Roman" => new PredefinedCharacterSet(0, rowCell: false),
            "Hankaku" or "Hiragana" or "Katakana" => new PredefinedCharacterSet(932, rowCell: false),
            "GB" => new PredefinedCharacterSet(936, rowCell: true),
            "KSC" => new PredefinedCharacterSet(949, rowCell: true),
            "GBK2K" => new PredefinedCharacterSet(54936, rowCell: false),
            _ when family.Contains("RKSJ", StringComparison.Ordinal) => new PredefinedCharacterSet(932, rowCell: false),
            _ when family.EndsWith("EUC", StringComparison.Ordinal) && family.StartsWith("GB", StringComparison.Ordinal) => new PredefinedCharacterSet(936, rowCell: false),
            _ when family.StartsWith("GBK", StringComparison.Ordinal) => new PredefinedCharacterSet(936, rowCell: false),
            _ when family.Contains("B5", StringComparison.Ordinal) => new PredefinedCharacterSet(950, rowCell: false),
            _ when family.StartsWith("KSC", StringComparison.Ordinal) => new PredefinedCharacterSet(949, rowCell: false),
            _ when family.Contains("EUC", StringComparison.Ordinal) => new PredefinedCharacterSet(20932, rowCell: false),
            _ => null
        };
    }

    /// <summary>The text a code of <paramref name="length"/> bytes stands for; null when the set has none for it.</summary>
    public string? GetText(int code, int length)
    {
        if (length is < 1 or > 4)
            return null;
        if (length == 1 && code is >= 0x20 and < 0x7F)
            return ((char)code).ToString();
        if (_encoding is null)
            return null;

        Span<byte> bytes = stackalloc byte[length];
        for (int i = 0; i < length; i++)
        {
            bytes[i] = (byte)(code >> (8 * (length - 1 - i)));
            // ISO 2022 row-and-cell codes are the EUC codes without their high bits.
            if (_rowCell && length == 2)
                bytes[i] |= 0x80;
        }

        try
        {
            string text = _encoding.GetString(bytes);
            return text.Length == 0 || text.Contains('\uFFFD') ? null : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }
}

using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The Shift JIS mapping Kanji mode rests on, from the runtime's code page 932. Where the runtime has no
/// such code page, Kanji mode is not offered at all.
/// </summary>
internal static class QrKanjiTable
{
    private static readonly Encoding? ShiftJisEncoding = Load();

    private static Encoding? Load()
    {
        try
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(932, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Whether the Shift JIS table is available.</summary>
    public static bool IsSupported => ShiftJisEncoding is not null;

    /// <summary>The Shift JIS pair of a character when it lies in the Kanji-mode ranges, else 0.</summary>
    public static ushort ShiftJis(int codePoint)
    {
        if (ShiftJisEncoding is null || codePoint < 0x80 || !Rune.IsValid(codePoint)) return 0;
        Span<byte> bytes = stackalloc byte[4];
        try
        {
            if (ShiftJisEncoding.GetBytes(new Rune(codePoint).ToString(), bytes) != 2) return 0;
        }
        catch (ArgumentException)
        {
            return 0;
        }
        int pair = bytes[0] << 8 | bytes[1];
        return pair is (>= 0x8140 and <= 0x9FFC) or (>= 0xE040 and <= 0xEBBF) ? (ushort)pair : (ushort)0;
    }

    /// <summary>The character of a Shift JIS pair, or '\0' where the table maps none.</summary>
    public static char Character(int shiftJis)
    {
        if (ShiftJisEncoding is null) return '\0';
        try
        {
            string text = ShiftJisEncoding.GetString([(byte)(shiftJis >> 8), (byte)shiftJis]);
            return text.Length == 1 ? text[0] : '\0';
        }
        catch (ArgumentException)
        {
            return '\0';
        }
    }
}

namespace Garrarix.Pdf.Objects;

/// <summary>
/// PDFDocEncoding (ISO 32000-1, Annex D): the single-byte encoding of text strings that carry no
/// byte order mark. It is Latin-1 apart from 0x18-0x1F and 0x80-0xA0.
/// </summary>
internal static class PdfDocEncoding
{
    /// <summary>The characters of bytes 0x80 to 0xA0; 0x9F is undefined.</summary>
    private const string High =
        "\u2022\u2020\u2021\u2026\u2014\u2013\u0192\u2044\u2039\u203A\u2212\u2030\u201E\u201C\u201D\u2018" +
        "\u2019\u201A\u2122\uFB01\uFB02\u0141\u0152\u0160\u0178\u017D\u0131\u0142\u0153\u0161\u017E\uFFFD\u20AC";

    /// <summary>The characters of bytes 0x18 to 0x1F.</summary>
    private const string Accents = "\u02D8\u02C7\u02C6\u02D9\u02DD\u02DB\u02DA\u02DC";

    private static readonly char[] ToChar = CreateTable();

    private static char[] CreateTable()
    {
        var table = new char[256];
        for (var i = 0; i < 256; i++)
            table[i] = (char)i;
        for (var i = 0; i < Accents.Length; i++)
            table[0x18 + i] = Accents[i];
        for (var i = 0; i < High.Length; i++)
            table[0x80 + i] = High[i];
        table[0x7F] = '\uFFFD';
        table[0xAD] = '\uFFFD';
        return table;
    }

    /// <summary>Decodes PDFDocEncoded bytes.</summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        return string.Create(bytes.Length, bytes.ToArray(), static (chars, data) =>
        {
            for (var i = 0; i < data.Length; i++)
                chars[i] = ToChar[data[i]];
        });
    }

    /// <summary>Encodes <paramref name="text"/>; false when a character has no PDFDocEncoding byte.</summary>
    public static bool TryEncode(ReadOnlySpan<char> text, out byte[] bytes)
    {
        bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c < 0x100 && ToChar[c] == c && c is not ('\u007F' or '\u00AD'))
                bytes[i] = (byte)c;
            else if (c != '\uFFFD' && Array.IndexOf(ToChar, c, 0x18, 0xA0 - 0x18 + 1) is var at and >= 0)
                bytes[i] = (byte)at;
            else
            {
                bytes = [];
                return false;
            }
        }
        return true;
    }
}

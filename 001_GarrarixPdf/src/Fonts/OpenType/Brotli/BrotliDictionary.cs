using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;

namespace Garrarix.Pdf.Fonts.OpenType.Brotli;

/// <summary>
/// The default Brotli dictionary, embedded as a zlib-compressed resource and read by direct word lookup
/// (RFC 7932 Appendix A).
/// </summary>
internal static class BrotliDictionary
{
    /// <summary>The shortest dictionary word (RFC 7932 §8, <c>MIN_WORD_LENGTH</c>).</summary>
    public const int MinWordLength = 4;

    /// <summary>The longest dictionary word (RFC 7932 §8, <c>MAX_WORD_LENGTH</c>).</summary>
    public const int MaxWordLength = 24;

    /// <summary>Size of the uncompressed dictionary in bytes.</summary>
    private const int DictionarySize = 122784;

    private static byte[]? _data;

    /// <summary>
    /// Base-2 logarithm of the number of words of each length (RFC 7932 §8, <c>NDBITS</c>).
    /// </summary>
    public static ReadOnlySpan<byte> SizeBits => [0, 0, 0, 0, 10, 10, 11, 11, 10, 10, 10, 10, 10, 9, 9, 8, 7, 7, 8, 7, 7, 6, 6, 5, 5];

    /// <summary>Byte offset of the first word of each length within <see cref="Data"/>.</summary>
    private static readonly int[] Offsets = BuildOffsets();

    /// <summary>Returns the dictionary word of the given length and index.</summary>
    public static ReadOnlySpan<byte> Word(int length, int index) =>
        Data.AsSpan(Offsets[length] + (index * length), length);

    /// <summary>The size of the dictionary in bytes.</summary>
    public static int Size => Offsets[MaxWordLength + 1];

    /// <summary>
    /// Writes the result of applying static transform <paramref name="id"/> to <paramref name="word"/>
    /// (RFC 7932 §8, Appendix B). Returns the number of bytes written.
    /// </summary>
    public static int Transform(Span<byte> destination, ReadOnlySpan<byte> word, int id)
    {
        (string prefix, byte op, string suffix) = Transforms[id];

        int n = 0;
        // Each prefix and suffix char is written as one byte, so table strings must hold only
        // chars up to 0xFF.
        foreach (char c in prefix) destination[n++] = (byte)c;
        // Uppercasing starts here, so a transform's prefix is never uppercased.
        int afterPrefix = n;

        // OmitLast1-9 and OmitFirst1-9 (RFC 7932 §8).
        if (op is >= 1 and <= 9) word = word[..Math.Max(0, word.Length - op)];
        else if (op is >= 12 and <= 20) word = word[Math.Min(word.Length, op - 11)..];

        // After the omit steps the word keeps between 0 bytes and its full length. OmitLast9
        // empties a 4-byte word, and op 14 drops the first 3 bytes. destination must fit prefix,
        // word and suffix; the longest combination in the table is 5 + 24 + 8 = 37 bytes.
        word.CopyTo(destination[n..]);
        n += word.Length;

        // The length check keeps ToUpperCase from reading p[0] of an empty span.
        if (op == 10 && word.Length > 0)
        {
            // UppercaseFirst: uppercase the first character (RFC 7932 §8).
            ToUpperCase(destination[afterPrefix..n]);
        }
        else if (op == 11)
        {
            // UppercaseAll: uppercase every character (RFC 7932 §8).
            for (int i = afterPrefix; i < n;)
            {
                // ToUpperCase returns at least 1 and never more than the bytes left, so i ends
                // exactly at n.
                i += ToUpperCase(destination[i..n]);
            }
        }

        foreach (char c in suffix) destination[n++] = (byte)c;

        return n;
    }

    /// <summary>
    /// Uppercases the first character of <paramref name="p"/> in place, as RFC 7932 §8
    /// defines for the static transforms. Returns the number of bytes the character occupies.
    /// </summary>
    private static int ToUpperCase(Span<byte> p)
    {
        // Bytes below 192, stray continuation bytes included, count as one character, and so does
        // a lone final byte.
        if (p.Length == 1 || p[0] < 192)
        {
            // One byte: a-z -> A-Z; all other bytes pass through.
            if (p[0] is >= 97 and <= 122) p[0] ^= 32;
            return 1;
        }

        if (p[0] < 224)
        {
            // A two-byte character: toggle bit 5 of the second byte.
            p[1] ^= 32;
            return 2;
        }

        // A lead byte of 224 or more with only two bytes left is kept unchanged and consumes both.
        if (p.Length == 2)
        {
            return 2;
        }

        // A three-byte character: toggle the low bits of the third byte.
        p[2] ^= 5;
        // Any lead byte of 224 or more, four-byte leads included, consumes exactly three bytes
        // here.
        return 3;
    }

    private static int[] BuildOffsets()
    {
        // The array has two extra slots, so offsets[length + 1] holds the end of that length's
        // words and offsets[25] is the total size. Entries 0-4 stay 0.
        int[] offsets = new int[MaxWordLength + 2];
        for (int length = MinWordLength; length <= MaxWordLength; length++)
        {
            // Each length holds 1 << SizeBits[length] words of that many bytes. Length 4 gives 4
            // << 10 = 4096 and length 5 adds 5 << 10 = 5120, so offsets[6] = 9216. The sum through
            // length 24 is 122784, equal to DictionarySize.
            offsets[length + 1] = offsets[length] + (length << SizeBits[length]);
        }
        return offsets;
    }

    /// <summary>
    /// Concurrent first use can run Load more than once; every call yields the same bytes, and any
    /// of the arrays may be kept.
    /// </summary>
    private static byte[] Data => _data ??= Load();

    private static byte[] Load()
    {
        using Stream resource = typeof(BrotliDictionary).Assembly.GetManifestResourceStream("Garrarix.Pdf.Fonts.Brotli.dictionary.bin")
            ?? throw new InvalidOperationException("The Brotli dictionary resource is missing.");
        // ZLibStream expects the zlib header and checksum around the deflate data, so the resource
        // must be stored in that framing.
        using var zlib = new ZLibStream(resource, CompressionMode.Decompress);

        var data = new byte[DictionarySize];
        // ReadExactly throws EndOfStreamException when the resource decompresses to fewer than
        // DictionarySize bytes; any extra bytes are ignored.
        zlib.ReadExactly(data);
        return data;
    }

    /// <summary>The 121 static transforms as prefix, operation, and suffix (RFC 7932 §8, Appendix B).</summary>
    private static readonly (string Prefix, byte Op, string Suffix)[] Transforms =
    {
        ("", 0, ""), ("", 0, " "), (" ", 0, " "), ("", 12, ""), ("", 10, " "), ("", 0, " the "), (" ", 0, ""),
        ("s ", 0, " "), ("", 0, " of "), ("", 10, ""), ("", 0, " and "), ("", 13, ""), ("", 1, ""), (", ", 0, " "), ("", 0, ", "), (" ", 10, " "),
        ("", 0, " in "), ("", 0, " to "), ("e ", 0, " "), ("", 0, "\""), ("", 0, "."), ("", 0, "\">"), ("", 0, "\n"), ("", 3, ""), ("", 0, "]"),
        ("", 0, " for "), ("", 14, ""), ("", 2, ""), ("", 0, " a "), ("", 0, " that "), (" ", 10, ""), ("", 0, ". "), (".", 0, ""), (" ", 0, ", "),
        ("", 15, ""), ("", 0, " with "), ("", 0, "'"), ("", 0, " from "), ("", 0, " by "), ("", 16, ""), ("", 17, ""), (" the ", 0, ""), ("", 4, ""),
        ("", 0, ". The "), ("", 11, ""), ("", 0, " on "), ("", 0, " as "), ("", 0, " is "), ("", 7, ""), ("", 1, "ing "), ("", 0, "\n\t"),
        ("", 0, ":"), (" ", 0, ". "), ("", 0, "ed "), ("", 20, ""), ("", 18, ""), ("", 6, ""), ("", 0, "("), ("", 10, ", "), ("", 8, ""), ("", 0, " at "),
        ("", 0, "ly "), (" the ", 0, " of "), ("", 5, ""), ("", 9, ""), (" ", 10, ", "), ("", 10, "\""), (".", 0, "("), ("", 11, " "),
        ("", 10, "\">"), ("", 0, "=\""), (" ", 0, "."), (".com/", 0, ""), (" the ", 0, " of the "), ("", 10, "'"), ("", 0, ". This "), ("", 0, ","),
        (".", 0, " "), ("", 10, "("), ("", 10, "."), ("", 0, " not "), (" ", 0, "=\""), ("", 0, "er "), (" ", 11, " "),
        ("", 0, "al "), (" ", 11, ""), ("", 0, "='"), ("", 11, "\""), ("", 10, ". "), (" ", 0, "("), ("", 0, "ful "), (" ", 10, ". "),
        ("", 0, "ive "), ("", 0, "less "), ("", 11, "'"), ("", 0, "est "), (" ", 10, "."), ("", 11, "\">"), (" ", 0, "='"), ("", 10, ","), ("", 0, "ize "),
        ("", 11, "."), ("\xc2\xa0", 0, ""), (" ", 0, ","), ("", 10, "=\""), ("", 11, "=\""), ("", 0, "ous "), ("", 11, ", "), ("", 10, "='"), (" ", 10, ","),
        (" ", 11, "=\""), (" ", 11, ", "), ("", 11, ","), ("", 11, "("), ("", 11, ". "), (" ", 11, "."), ("", 11, "='"), (" ", 11, ". "), (" ", 10, "=\""),
        (" ", 11, "='"), (" ", 10, "='"),
    };
}

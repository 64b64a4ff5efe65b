using System;
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Decodes a QR symbol from its module matrix: reads the format information (cross-checked against the mirrored
/// copy), unmasks and reassembles the data codeword stream, runs the Reed-Solomon decoder, and parses the data
/// segments.
/// </summary>
internal static partial class QrDecoder
{
    private const int Utf8Eci = 26;

    /// <summary>
    /// Decodes a square module matrix of version 1-40; null when the symbol cannot be read (bad format
    /// information, unrecoverable damage, or malformed segments). Tries the eight orientations so a symbol
    /// captured rotated or mirrored still decodes.
    /// </summary>
    public static QrDecoded? Decode(ModuleMatrix modules) => Decode(modules, false);

    /// <summary>
    /// Decodes a square module matrix; a sampled matrix is tried in the first two orientations only, any other
    /// in all eight. Null when no orientation yields a symbol.
    /// </summary>
    public static QrDecoded? Decode(ModuleMatrix modules, bool sampled)
    {
        ArgumentNullException.ThrowIfNull(modules);

        var size = modules.Width;

        // The side is 17 + 4 * version, so versions 1-40 give sides of 21-177.
        if (modules.Height != size || size < 21 || size > 177 || (size - 17) % 4 != 0)
        {
            return null;
        }

        // A sampled matrix is tried only as read and transposed (orientations 0 and 1).
        var limit = sampled ? 2 : 8;

        // The first orientation that decodes wins, and the later ones are not tried.
        for (var orientation = 0; orientation < limit; orientation++)
        {
            var decoded = DecodeOriented(modules, orientation);

            if (decoded != null)
            {
                return decoded;
            }
        }

        return null;
    }

    private static QrDecoded? DecodeOriented(ModuleMatrix modules, int orientation)
    {
        // The orientation covers the symmetry group of the square: bit 0 transposes, bits 1-2 rotate. Every
        // read goes through Orig(x, y), so the format information and the zigzag work on the matrix as seen
        // in that orientation.
        var size = modules.Width;
        var last = size - 1;

        bool Orig(int x, int y)
        {
            if ((orientation & 1) != 0)
            {
                (x, y) = (y, x);
            }

            return (orientation >> 1) switch
            {
                0 => modules[x, y],
                1 => modules[last - y, x],
                2 => modules[last - x, last - y],
                _ => modules[y, last - x],
            };
        }

        // A 25-module side gives version 2.
        var version = (size - 17) / 4;

        if (ReadFormat((x, y) => Orig(x, y), size) is not var (errorCorrection, mask))
        {
            return null;
        }

        // The function layout comes from a freshly drawn matrix of this version, not from the
        // scan, so damage there cannot move the data positions.
        var functionModules = new QrMatrix(version);

        functionModules.DrawFunctionPatterns();

        var codewords = new byte[QrCode.RawDataModules(version) / 8];
        var index = 0;
        var bitLength = codewords.Length * 8;

        for (var right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds the vertical timing pattern, so from there the pairs shift left by
            // one: (5,4), (3,2), (1,0).
            if (right == 6)
            {
                right = 5;
            }

            for (var vert = 0; vert < size; vert++)
            {
                for (var j = 0; j < 2; j++)
                {
                    var x = right - j;
                    // Pairs alternate direction. In a 21-module symbol, right = 20 runs upward and
                    // 18 downward; after the shift, 8 runs upward and 5 downward.
                    var upward = ((right + 1) & 2) == 0;
                    var y = upward ? size - 1 - vert : vert;

                    // Modules past bitLength are remainder bits, left when RawDataModules is not a
                    // multiple of 8, and are skipped.
                    if (!functionModules.IsFunction(x, y) && index < bitLength)
                    {
                        if (Orig(x, y) ^ QrMatrix.Masked(mask, x, y))
                        {
                            codewords[index >> 3] |= (byte)(0x80 >> (index & 7));
                        }

                        index++;
                    }
                }
            }
        }

        // Null ends this orientation, and Decode then tries the next one.
        var data = Correct(codewords, version, errorCorrection);

        if (data == null)
        {
            return null;
        }

        var text = ReadSegments(data, data.Length * 8, QrSegmentFormat.Qr(version));

        return text == null ? null : new QrDecoded(text, version, errorCorrection);
    }

    /// <summary>
    /// The 32 format words (error correction, mask, BCH-protected) in index order - indices 0-7 are M with
    /// mask 0-7, then L 8-15, H 16-23, Q 24-31.
    /// </summary>
    private static readonly int[] FormatWords = BuildFormatWords();

    /// <summary>
    /// Reads both copies of the format information and picks the valid word closest to either copy; null when
    /// the best match is more than three bits off.
    /// </summary>
    private static (QrErrorCorrection ErrorCorrection, int Mask)? ReadFormat(Func<int, int, bool> dark, int size)
    {
        var first = 0;
        int y;

        // The first copy runs down column 8 and then left along row 8, skipping row 6 and column
        // 6, which hold the timing patterns.
        for (y = 0; y <= 5; y++)
        {
            first |= Bit(dark(8, y), y);
        }

        first |= Bit(dark(8, 7), 6) | Bit(dark(8, 8), 7) | Bit(dark(7, 8), 8);

        for (var x = 9; x < 15; x++)
        {
            first |= Bit(dark(14 - x, 8), x);
        }

        var second = 0;

        // The second copy is split: bits 0-7 run along row 8 from the right edge, and bits 8-14
        // run down column 8 to the bottom row (y = 8 is row size - 7).
        for (var x = 0; x < 8; x++)
        {
            second |= Bit(dark(size - 1 - x, 8), x);
        }

        for (y = 8; y < 15; y++)
        {
            second |= Bit(dark(8, size - 15 + y), y);
        }

        var best = -1;
        var bestDistance = int.MaxValue;

        for (var i = 0; i < FormatWords.Length; i++)
        {
            // A word may match either copy, so one damaged copy alone does not reject the symbol.
            var distance = Math.Min(int.PopCount(first ^ FormatWords[i]), int.PopCount(second ^ FormatWords[i]));

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        // The 15-bit format words lie at least seven bits apart, so three is the most that still
        // points at a single word.
        if (bestDistance > 3)
        {
            return null;
        }

        // Index bits 3-4 are the word's error-correction bits, which map 0 to M, 1 to L, 2 to H
        // and 3 to Q; the default arm stands for 2.
        var errorCorrection = (best >> 3) switch
        {
            0 => QrErrorCorrection.Medium,
            1 => QrErrorCorrection.Low,
            3 => QrErrorCorrection.Quartile,
            _ => QrErrorCorrection.High,
        };

        return (errorCorrection, best & 7);
    }

    private static int Bit(bool dark, int index) => dark ? 1 << index : 0;

    private static int[] BuildFormatWords()
    {
        var words = new int[32];

        for (var data = 0; data < 32; data++)
        {
            var rest = data;

            for (var j = 0; j < 10; j++)
            {
                // rest stays below 1024, so rest >> 9 is 0 or 1 and the generator is subtracted
                // only when bit 10 is set; ten steps leave the check bits for data << 10.
                rest = (rest << 1) ^ ((rest >> 9) * 0x537);
            }

            words[data] = ((data << 10) | rest) ^ 0x5412;
        }

        return words;
    }

    /// <summary>
    /// A big-endian bit reader over a byte array, limited to a bit count; <see cref="Read"/> returns -1 when
    /// fewer bits than requested remain.
    /// </summary>
    private sealed class BitReader(byte[] data, int bits)
    {
        private readonly int _length = Math.Min(bits, data.Length * 8);
        private int _position;

        public int Remaining => _length - _position;

        public int Read(int count)
        {
            if (count > Remaining)
            {
                // A short read consumes the rest, so Remaining drops to 0 and the segment loop
                // stops instead of reading on from a misaligned position.
                _position = _length;
                return -1;
            }

            var result = 0;

            for (var i = 0; i < count; i++)
            {
                result = (result << 1) | ((data[_position >> 3] >> (7 - (_position & 7))) & 1);
                _position++;
            }

            return result;
        }
    }

    /// <summary>
    /// Reads data segments until the terminator (or the bit limit): numeric, alphanumeric, byte and kanji
    /// (Shift JIS), ECI designators, structured append headers, and FNC1 in either position; null on a
    /// structural fault.
    /// </summary>
    internal static string? ReadSegments(byte[] data, int bits, QrSegmentFormat format)
    {
        var reader = new BitReader(data, bits);
        var text = new StringBuilder();
        var eci = -1;
        var separator = false;

        // Fewer bits than a terminator left means the stream ended without one, and the text so
        // far is returned.
        while (reader.Remaining >= format.Terminator)
        {
            // With 4-bit indicators the value is the mode number itself; a value with no case
            // returns null.
            var mode = (QrMode)format.Mode(reader.Read(format.ModeBits));

            switch (mode)
            {
                case QrMode.Terminator:
                    return text.ToString();

                case QrMode.Numeric:
                {
                    var count = reader.Read(format.CountBits(QrMode.Numeric));

                    // For QR this flag is false, so an empty numeric segment adds nothing and
                    // reading goes on.
                    if (count == 0 && format.EndsOnEmptyNumeric)
                    {
                        return text.ToString();
                    }

                    if (!ReadNumeric(reader, count, text))
                    {
                        return null;
                    }

                    break;
                }

                case QrMode.Alphanumeric:
                {
                    var start = text.Length;

                    if (!ReadAlphanumeric(reader, reader.Read(format.CountBits(QrMode.Alphanumeric)), text))
                    {
                        return null;
                    }

                    if (separator)
                    {
                        // FNC1: a lone % separates fields, %% is a literal percent; the segment is converted in
                        // place so the result reads the way the carrying standard defines it.
                        var segment = text.ToString(start, text.Length - start).Replace("%%", "\0", StringComparison.Ordinal).Replace('%', '\u001D').Replace('\0', '%');
                        text.Length = start;
                        text.Append(segment);
                    }

                    break;
                }

                case QrMode.Byte:
                {
                    var count = reader.Read(format.CountBits(QrMode.Byte));

                    // The count is checked against the bits left before allocating, which also
                    // guarantees that Read(8) below never returns -1.
                    if (count < 0 || reader.Remaining < count * 8)
                    {
                        return null;
                    }

                    var bytes = new byte[count];

                    for (var i = 0; i < count; i++)
                    {
                        bytes[i] = (byte)reader.Read(8);
                    }

                    // eci stays in force for every later byte segment until another designator; -1
                    // means none was declared.
                    text.Append(DecodeBytes(bytes, eci));
                    break;
                }

                case QrMode.Kanji:
                    if (!QrKanjiTable.IsSupported || !ReadKanji(reader, reader.Read(format.CountBits(QrMode.Kanji)), text))
                    {
                        return null;
                    }

                    break;

                case QrMode.Eci:
                    eci = ReadEci(reader);

                    if (eci < 0)
                    {
                        return null;
                    }

                    break;

                case QrMode.StructuredAppend:
                    // Skip the sequence and parity bytes.
                    if (reader.Read(16) < 0)
                    {
                        return null;
                    }

                    break;

                case QrMode.FnC1First:
                    separator = true;
                    break;

                case QrMode.FnC1Second:
                    // The 8 bits after FNC1 in second position are read and dropped.
                    if (reader.Read(8) < 0)
                    {
                        return null;
                    }

                    separator = true;
                    break;

                default:
                    return null;
            }
        }

        return text.ToString();
    }

    private static bool ReadNumeric(BitReader reader, int count, StringBuilder text)
    {
        if (count < 0)
        {
            return false;
        }

        while (count > 0)
        {
            var group = Math.Min(3, count);
            // Three digits take 10 bits, two take 7 and one takes 4; values at or above 10^group
            // are rejected. D3 keeps leading zeros, so 7 becomes "007".
            var value = reader.Read((group * 3) + 1);

            if (value < 0 || value >= group switch { 3 => 1000, 2 => 100, _ => 10 })
            {
                return false;
            }

            text.Append(value.ToString(group == 3 ? "D3" : group == 2 ? "D2" : "D1", CultureInfo.InvariantCulture));
            count -= group;
        }

        return true;
    }

    private static bool ReadKanji(BitReader reader, int count, StringBuilder text)
    {
        // Checked up front so Read(13) in the loop never returns -1.
        if (count < 0 || reader.Remaining < count * 13)
        {
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            var value = reader.Read(13);
            // A kanji character is stored as high * 0xC0 + low with an offset removed. For value
            // 0xD9F this gives 18 * 0xC0 + 0x1F, so 0x121F, plus 0x8140 is Shift JIS 0x935F.
            var shiftJis = ((value / 0xC0) << 8) | (value % 0xC0);
            shiftJis += shiftJis < 0x1F00 ? 0x8140 : 0xC140;

            // '\0' marks a code the table does not map, which fails the whole stream.
            var character = QrKanjiTable.Character(shiftJis);

            if (character == '\0')
            {
                return false;
            }

            text.Append(character);
        }

        return true;
    }

    private const string AlphanumericChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    private static bool ReadAlphanumeric(BitReader reader, int count, StringBuilder text)
    {
        if (count < 0)
        {
            return false;
        }

        while (count > 0)
        {
            if (count >= 2)
            {
                // Two characters share 11 bits as first * 45 + second, so "AB" is 10 * 45 + 11 =
                // 461; 2025 and above are invalid.
                var pair = reader.Read(11);

                if (pair < 0 || pair >= 45 * 45)
                {
                    return false;
                }

                text.Append(AlphanumericChars[pair / 45]).Append(AlphanumericChars[pair % 45]);
                count -= 2;
            }
            else
            {
                var value = reader.Read(6);

                if (value is < 0 or >= 45)
                {
                    return false;
                }

                text.Append(AlphanumericChars[value]);
                count--;
            }
        }

        return true;
    }

    /// <summary>ECI designator -> value: single byte (high bit clear), two bytes, or three bytes; -1 if unusable.</summary>
    private static int ReadEci(BitReader reader)
    {
        var first = reader.Read(8);

        if (first < 0)
        {
            return -1;
        }

        // 0xxxxxxx gives 0-127, 10xxxxxx plus a byte gives 14 bits, and 110xxxxx plus two bytes
        // gives 21 bits; a leading 111 is refused.
        if ((first & 0x80) == 0)
        {
            return first;
        }

        if ((first & 0xC0) == 0x80)
        {
            var second = reader.Read(8);
            return second < 0 ? -1 : ((first & 0x3F) << 8) | second;
        }

        if ((first & 0xE0) == 0xC0)
        {
            var rest = reader.Read(16);
            return rest < 0 ? -1 : ((first & 0x1F) << 16) | rest;
        }

        return -1;
    }

    /// <summary>
    /// Byte-data text: ECI 26 is UTF-8, ECI 1/3 Latin-1; undeclared data is decoded as UTF-8 when the bytes
    /// allow it and as Latin-1 otherwise.
    /// </summary>
    private static string DecodeBytes(byte[] bytes, int eci)
    {
        if (eci == Utf8Eci)
        {
            // Encoding.UTF8 substitutes U+FFFD for invalid sequences, so declared UTF-8 never
            // falls back to Latin-1.
            return Encoding.UTF8.GetString(bytes);
        }

        if (eci is 1 or 3)
        {
            return Encoding.Latin1.GetString(bytes);
        }

        try
        {
            // A throwing decoder is needed to reach the fallback; the shared Encoding.UTF8 would
            // substitute instead of throwing.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }
}

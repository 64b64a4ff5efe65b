/*
 * Decodes a DataMatrix module matrix into text. Decode asks DataMatrixPlacement which codeword bit
 * each module of the data regions carries and packs the data codewords most significant bit first.
 * DecodeCodewords then walks that stream in ASCII mode, and hands off to the C40/Text, X12,
 * EDIFACT and Base 256 readers. These readers advance the shared index by ref and, apart from
 * EDIFACT, report whether their segment was well formed. A macro header codeword sets a trailer
 * that is appended when decoding ends.
 */
namespace Garrarix.Pdf.Barcodes;

using System;
using System.Text;

/// <summary>
/// Decodes a DataMatrix module matrix read by <see cref="DataMatrixReader"/>: it works out
/// the layout, gathers the data codewords in placement order and interprets them.
/// </summary>
internal static class DataMatrixDecoder
{
    private const char GroupSeparator = '\u001D';

    /// <summary>
    /// Decodes the data in <paramref name="modules"/>.
    /// </summary>
    /// <returns>The decoded text, or <see langword="null"/> when the matrix is not a
    /// supported symbol or the data cannot be interpreted.</returns>
    public static string? Decode(ModuleMatrix modules)
    {
        ArgumentNullException.ThrowIfNull(modules);

        if (!DataMatrix.TryLayout(modules.Height, modules.Width, out int regionRows, out int regionColumns, out int dataCodewordCount))
        {
            return null;
        }

        // Each data region is framed by one module of finder or timing pattern on every side,
        // hence the +2. For example, a height of 12 with regionRows 10 gives 12 / 12 = 1 region
        // row and 10 mapping rows.
        int rowRegions = modules.Height / (regionRows + 2);
        int columnRegions = modules.Width / (regionColumns + 2);
        int mappingRows = rowRegions * regionRows;
        int mappingColumns = columnRegions * regionColumns;

        DataMatrixPlacement placement = new(mappingRows, mappingColumns);
        placement.Place();

        byte[] codewords = new byte[dataCodewordCount];

        for (int row = 0; row < mappingRows; row++)
        {
            for (int column = 0; column < mappingColumns; column++)
            {
                int cell = placement.Cell(row, column);

                // Negative cells are corner fill modules, and cells at or past dataCodewordCount
                // belong to error-correction codewords; neither is needed for the data.
                if (cell < 0 || (cell >> 3) >= dataCodewordCount)
                {
                    continue;
                }

                // Skips the border modules of each region. For example, with regionColumns 14,
                // mapping column 15 lies in region 1, so 1 × 16 + 1 + 1 = module column 18. The
                // matrix indexer takes the column first.
                int moduleColumn = (column / regionColumns * (regionColumns + 2)) + 1 + (column % regionColumns);
                int moduleRow = (row / regionRows * (regionRows + 2)) + 1 + (row % regionRows);

                if (modules[moduleColumn, moduleRow])
                {
                    // cell >> 3 selects the codeword and cell & 7 the bit, with 0 as the most
                    // significant. Cell 13 sets mask 0x04 in codeword 1.
                    codewords[cell >> 3] |= (byte)(0x80 >> (cell & 7));
                }
            }
        }

        return DecodeCodewords(codewords);
    }

    /// <summary>
    /// Interprets the data codewords of a symbol as text; returns
    /// <see langword="null"/> when the codewords do not form a valid data stream.
    /// </summary>
    internal static string? DecodeCodewords(ReadOnlySpan<byte> codewords)
    {
        StringBuilder text = new();
        // Stays null unless a macro header codeword was read first; appending null to a
        // StringBuilder adds nothing.
        string? pristineTrailer = null;
        int index = 0;
        bool singleShift = false;

        while (index < codewords.Length)
        {
            int codeword = codewords[index++];

            if (singleShift)
            {
                // After the upper-shift codeword 235, values 1–128 map to characters 128–255: 66
                // gives 193.
                if (codeword > 128 || codeword == 0)
                {
                    return null;
                }

                text.Append((char)(codeword - 1 + 128));
                singleShift = false;
                continue;
            }

            switch (codeword)
            {
                case 0:
                    return null;
                // Plain ASCII is stored plus one, so 66 decodes to 'A' (65).
                case <= 128:
                    text.Append((char)(codeword - 1));
                    break;
                case 129:
                    // 129 is the pad codeword; everything after it is ignored.
                    return text.Append(pristineTrailer).ToString();
                case <= 229:
                    // 130–229 encode a digit pair: 175 gives 45, appended as "45".
                    int digits = codeword - 130;
                    text.Append((char)('0' + (digits / 10))).Append((char)('0' + (digits % 10)));
                    break;
                case 230 or 239:
                    if (!ReadC40(codewords, ref index, text, codeword == 239))
                    {
                        return null;
                    }

                    break;
                case 231:
                    if (!ReadBase256(codewords, ref index, text))
                    {
                        return null;
                    }

                    break;
                case 232:
                    // index > 1 means this is not the first codeword; a leading 232 adds nothing.
                    if (index > 1)
                    {
                        text.Append(GroupSeparator);
                    }

                    break;
                case 235:
                    singleShift = true;
                    break;
                case 236 or 237:
                    if (index > 1)
                    {
                        // The macro headers may only appear first.
                        return null;
                    }

                    text.Append("[)>\u001E").Append(codeword == 236 ? "05" : "06").Append(GroupSeparator);
                    pristineTrailer = "\u001E\u0004";
                    break;
                case 238:
                    if (!ReadX12(codewords, ref index, text))
                    {
                        return null;
                    }

                    break;
                case 240:
                    ReadEdifact(codewords, ref index, text);
                    break;
                default:
                    return null;
            }
        }

        return singleShift ? null : text.Append(pristineTrailer).ToString();
    }

    // C40 and Text, with the interleaved Shift 1 / Shift 2 / Shift 3 sets.
    private static bool ReadC40(ReadOnlySpan<byte> codewords, ref int i, StringBuilder text, bool lower)
    {
        int shift = 0;
        bool upperShift = false;
        Span<int> values = stackalloc int[3];

        while (i + 1 < codewords.Length && codewords[i] != 254)
        {
            // Two codewords hold three base-40 values plus one. For example, 0x05 0x00 gives 1280
            // − 1 = 1279, which splits into 0, 31 and 39. The loop stops at the unlatch codeword
            // 254 or when fewer than two codewords remain.
            int bits = ((codewords[i] << 8) + codewords[i + 1]) - 1;
            i += 2;

            if (bits < 0)
            {
                return false;
            }

            values[0] = bits / 1600;
            values[1] = bits / 40 % 40;
            values[2] = bits % 40;

            // The largest pair value, 65534, divides to 40, which is not a valid value.
            if (values[0] > 39)
            {
                return false;
            }

            foreach (int v in values)
            {
                int c;

                switch (shift)
                {
                    // Values 0–2 select shift sets 1–3 for the next value only. Value 3 is a
                    // space, 4–13 are the digits, and 14–39 are letters, so 14 gives 'A', or 'a'
                    // in Text mode.
                    case 0:
                        if (v < 3)
                        {
                            shift = v + 1;
                            continue;
                        }

                        c = v < 14
                            ? v == 3 ? 32 : 48 + v - 4
                            : (lower ? 97 : 65) + v - 14;
                        break;
                    case 1:
                        c = v < 32 ? v : -1;
                        break;
                    case 2:
                        // In shift set 2, 27 emits the group separator and 30 sets upper shift,
                        // which adds 128 to the next character decoded.
                        if (v == 27)
                        {
                            text.Append(GroupSeparator);
                            shift = 0;
                            continue;
                        }

                        if (v == 30)
                        {
                            upperShift = true;
                            shift = 0;
                            continue;
                        }

                        c = v < 22 ? v < 15 ? 33 + v : 58 + v - 15 : v < 27 ? 91 + v - 22 : -1;
                        break;
                    default:
                        c = lower ? v < 27 ? v == 0 ? 96 : 65 + v - 1 : 123 + v - 27 : 96 + v;
                        break;
                }

                if (c is < 0 or > 127)
                {
                    return false;
                }

                text.Append((char)(upperShift ? c + 128 : c));
                upperShift = false;
                shift = 0;
            }
        }

        if (i < codewords.Length && codewords[i] == 254)
        {
            i++;
        }

        // A segment is rejected if it ends inside shift set 2 or 3, or with a pending upper shift.
        return shift <= 1 && !upperShift;
    }

    private static bool ReadX12(ReadOnlySpan<byte> codewords, ref int i, StringBuilder text)
    {
        while (i + 1 < codewords.Length && codewords[i] != 254)
        {
            int bits = ((codewords[i] << 8) + codewords[i + 1]) - 1;
            i += 2;

            if (bits < 0 || bits / 1600 >= 40)
            {
                return false;
            }

            // X12 uses the same base-40 packing. Values 0–3 are CR, '*', '>' and space, 4–13 are
            // digits, and higher values are uppercase letters.
            foreach (int v in new[] { bits / 1600, bits / 40 % 40, bits % 40 })
            {
                text.Append(v switch
                {
                    0 => '\r',
                    1 => '*',
                    2 => '>',
                    3 => ' ',
                    < 14 => (char)('0' + v - 4),
                    _ => (char)('A' + v - 14),
                });
            }
        }

        if (i < codewords.Length && codewords[i] == 254)
        {
            i++;
        }

        return true;
    }

    private static void ReadEdifact(ReadOnlySpan<byte> codewords, ref int i, StringBuilder text)
    {
        while (i + 2 < codewords.Length)
        {
            // Three codewords carry four 6-bit values, with the highest first; fewer than three
            // remaining codewords end the segment.
            int bits = (codewords[i] << 16) | (codewords[i + 1] << 8) | codewords[i + 2];
            i += 3;

            for (int shift = 3; shift >= 0; shift--)
            {
                int v = (bits >> (6 * shift)) & 0x3F;

                if (v == 31)
                {
                    // Unlatch: the following codewords are read in ASCII again.
                    return;
                }

                // Values with bit 0x20 clear are placed in 0x40–0x5F, so 1 gives 'A', while 0x20
                // stays a space.
                text.Append((char)((v & 0x20) == 0 ? v | 0x40 : v));
            }
        }
    }

    private static bool ReadBase256(ReadOnlySpan<byte> codewords, ref int i, StringBuilder text)
    {
        if (i >= codewords.Length)
        {
            return false;
        }

        // Randomisation uses the 1-based codeword position, which is why i + 1 is passed.
        int length = Derandomise(codewords[i], i + 1);
        i++;

        // A length of 0 means the field runs to the end of the codewords.
        if (length == 0)
        {
            length = codewords.Length - i;
        }
        else if (length > 249)
        {
            if (i >= codewords.Length)
            {
                return false;
            }

            // Lengths above 249 take a second byte: a first value of 250 followed by 10 gives 250
            // + 10 = 260.
            length = (250 * (length - 249)) + Derandomise(codewords[i], i + 1);
            i++;
        }

        if (i + length > codewords.Length)
        {
            return false;
        }

        int end = i + length;

        while (i < end)
        {
            text.Append((char)Derandomise(codewords[i], i + 1));
            i++;
        }

        return true;
    }

    // Reverses the 255-state randomising that the encoder applies to Base 256 codewords.
    private static int Derandomise(byte codeword, int position)
    {
        // At position 1, 149 mod 255 = 149, so codeword 150 gives 150 − 149 − 1 = 0; negative
        // results wrap by 256.
        int v = codeword - ((149 * position) % 255) - 1;
        return v < 0 ? v + 256 : v;
    }
}

namespace Garrarix.Pdf.Imaging;

/// <summary>
///     Reads and writes channel samples packed most significant bit first, as with 1, 2
///     and 4-bit channels, as well as 8 and 16-bit ones.
/// </summary>
internal static class SampleBits
{
    /// <summary>
    ///     Reads sample <paramref name="index" /> of a packed row.
    /// </summary>
    public static int Read(ReadOnlySpan<byte> row, int index, int bits)
    {
        int value;
        switch (bits)
        {
            case 8:
                value = row[index];
                break;
            case 16:
                // PDF 16-bit samples are big-endian, most significant byte first.
                value = (row[index * 2] << 8) | row[index * 2 + 1];
                break;
            default:
                // Example: 2-bit samples, index 5. Bit position 10 is in byte 1, shift 8 − 2 − 2 =
                // 4. Samples of 1, 2 or 4 bits never straddle a byte.
                int bitsPos = index * bits;
                int bitsShift = 8 - bits - (bitsPos & 7);
                value = (row[bitsPos >> 3] >> bitsShift) & ((1 << bits) - 1);
                break;
        }

        return value;
    }

    /// <summary>
    ///     Writes sample <paramref name="value" /> at <paramref name="index" />, preserving
    ///     the other samples sharing the byte.
    /// </summary>
    public static void Write(Span<byte> row, int index, int bits, int value)
    {
        switch (bits)
        {
            case 8:
                row[index] = (byte)value;
                break;
            case 16:
                // PDF 16-bit samples are big-endian: most significant byte first.
                row[index * 2] = (byte)(value >> 8);
                row[index * 2 + 1] = (byte)value;
                break;
            default:
                int pos = index * bits;
                int shift = 8 - bits - (pos & 7);
                // The mask covers only this sample's bits. Masking the shifted value keeps
                // oversized values from spilling into neighbouring samples.
                int mask = ((1 << bits) - 1) << shift;
                ref byte b = ref row[pos >> 3];
                b = (byte)((b & ~mask) | ((value << shift) & mask));
                break;
        }
    }
}

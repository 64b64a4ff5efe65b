namespace Garrarix.Pdf.Imaging.Codecs;

using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Normalises raw, sample-interleaved TIFF image data into the 8- or 16-bit
/// samples PDF image XObjects need, converts CIE L*a*b* samples to RGB and
/// decodes old-style LZW data.
/// </summary>
internal static class TiffSamples
{
    /// <summary>
    /// Reads <paramref name="samplesPerRow"/> samples of <paramref name="sourceBits"/>
    /// bits from every row of <paramref name="data"/> and writes each as an
    /// 8-bit sample, or as a big-endian 16-bit one when <paramref name="targetBits"/>
    /// is 16. <paramref name="scale"/> stretches values proportionally so
    /// they use the full target range; when it is false a value is only
    /// clamped to that range, which keeps an inverted (WhiteIsZero) source's meaning.
    /// <para>
    /// <paramref name="floatRange"/> carries the <c>MinSampleValue</c> and
    /// <c>MaxSampleValue</c> of a floating-point source, which map
    /// onto the output rather than onto the integer range.
    /// </para>
    /// </summary>
    public static byte[] Convert(byte[] data, int sourceRowBytes, int rows, int samplesPerRow,
        int sourceBits, int sampleFormat, int targetBits, bool littleEndian, bool scale, (double Minimum, double Maximum)? floatRange = null)
    {
        // Without floatRange, float samples are taken to lie in 0..1, which is then spread over
        // the whole target range.
        double floatMinimum = floatRange?.Minimum ?? 0.0;
        // Example: a range of (-1, 1) gives a span of 2, so a sample of 0 becomes unit 0.5, which
        // is 128 at 8 bits.
        double floatSpan = (floatRange?.Maximum ?? 1.0) - floatMinimum;

        int targetBytes = targetBits / 8;
        // The product is formed in long so that a large rows × samples count cannot wrap before
        // the allocation.
        byte[] result = new byte[(long)rows * samplesPerRow * targetBytes];

        ulong targetMaximum = (1UL << targetBits) - 1;
        // C# masks a ulong shift count to six bits, so 1UL << 64 would give 1 instead of 2^64.
        // That makes the 64-bit case need its own branch.
        ulong sourceMaximum = sourceBits >= 64 ? ulong.MaxValue : (1UL << sourceBits) - 1;

        for (int row = 0; row < rows; row++)
        {
            // The slice is clamped to the data, so rows past a short buffer come out empty. Read
            // then returns 0 for every sample in them.
            Span<byte> source = data.AsSpan(Math.Min(data.Length, row * sourceRowBytes),
                Math.Min(sourceRowBytes, Math.Max(0, data.Length - row * sourceRowBytes)));

            for (int column = 0; column < samplesPerRow; column++)
            {
                ulong value;

                if (sampleFormat == 3)
                {
                    // Floating point: the sample is an IEEE number, and
                    // MinSampleValue / MaxSampleValue say what to map it onto.
                    double floatValue = ReadFloat(source, column, sourceBits, littleEndian);
                    // NaN becomes 0. Values outside Minimum..Maximum stick to the nearest end.
                    double unit = double.IsNaN(floatValue) ? 0 : Math.Clamp((floatValue - floatMinimum) / floatSpan, 0, 1);
                    value = (ulong)Math.Round(unit * targetMaximum);
                }
                else
                {
                    value = Read(source, column, sourceBits, littleEndian);

                    // Example at 8 bits: -128 (0x80) becomes 0, 0 becomes 128 and 127 becomes 255.
                    // The order is kept while the values become unsigned.
                    if (sampleFormat == 2)
                        value ^= 1UL << (sourceBits - 1); // two's-complement signed: flip the sign bit.

                    // With scaling, a 4-bit 15 becomes 255 and a 12-bit 4095 becomes 255 at 8
                    // bits. Without it, the 12-bit 4095 is clamped to 255 and 100 stays 100.
                    value = !scale ? Math.Min(value, targetMaximum)
                        : sourceMaximum == targetMaximum ? value
                        : (ulong)Math.Round(value * (double)targetMaximum / sourceMaximum);
                }

                // This is the output sample index; at 16 bits it is doubled to give a byte offset.
                long index = (long)row * samplesPerRow + column;
                if (targetBits == 16)
                    BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan((int)(index * 2)), (ushort)value);
                else
                    result[index] = (byte)value;
            }
        }

        return result;
    }

    /// <summary>
    /// Converts CIE 1976 L*a*b* samples (TIFF's PhotometricInterpretation 8,
    /// the PDF /Lab colour space) to interleaved sRGB bytes, in place.
    /// <para>
    /// <paramref name="iccLab"/> selects the ICC encoding, in which a* and b*
    /// are unsigned and offset by 128 rather than stored signed. Conversion
    /// follows CIE 1976 with a D50 white point.
    /// </para>
    /// </summary>
    public static void LabToRgb(byte[] samples, int bits, bool iccLab)
    {
        int bytesPerSample = bits / 8;
        // Trailing bytes that do not fill a whole pixel are left unchanged.
        int pixels = samples.Length / (3 * bytesPerSample);

        Span<double> rgb = stackalloc double[3];
        for (int pixel = 0; pixel < pixels; pixel++)
        {
            int offset = pixel * 3 * bytesPerSample;

            double l, a, b;
            if (bits == 16)
            {
                // Unsigned 16-bit, 0..65535 for L*; a* and b* are in units of 1/256.
                ushort rawL = BinaryPrimitives.ReadUInt16BigEndian(samples.AsSpan(offset));
                ushort rawA = BinaryPrimitives.ReadUInt16BigEndian(samples.AsSpan(offset + 2));
                ushort rawB = BinaryPrimitives.ReadUInt16BigEndian(samples.AsSpan(offset + 4));
                // 65535 maps to L* 100.
                l = rawL * 100.0 / 65535;
                if (iccLab)
                {
                    // Example: 0x8000 gives a* = 0 and 0x0000 gives -128.
                    double unsignedA = rawA / 256.0 - 128, unsignedB = rawB / 256.0 - 128;
                    a = unsignedA;
                    b = unsignedB;
                }
                else
                {
                    // Reading the bits as short makes 0xFF00 give -1.0.
                    double signedA = (short)rawA / 256.0, signedB = (short)rawB / 256.0;
                    a = signedA;
                    b = signedB;
                }
            }
            else
            {
                // 255 maps to L* 100.
                l = samples[offset] * 100.0 / 255;
                if (iccLab)
                {
                    // ICC encoding: unsigned, offset by 128.
                    double unsignedA = samples[offset + 1] - 128, unsignedB = samples[offset + 2] - 128;
                    a = unsignedA;
                    b = unsignedB;
                }
                else
                {
                    // Signed bytes.
                    double signedA = (sbyte)samples[offset + 1], signedB = (sbyte)samples[offset + 2];
                    a = signedA;
                    b = signedB;
                }
            }

            LabToSrgb(l, a, b, rgb);

            // All three inputs were read into l, a and b before this point, so overwriting them in
            // place is in order.
            for (int channel = 0; channel < 3; channel++)
            {
                if (bits == 16)
                    BinaryPrimitives.WriteUInt16BigEndian(samples.AsSpan(offset + channel * 2), (ushort)Math.Round(rgb[channel] * 65535));
                else
                    samples[offset + channel] = (byte)Math.Round(rgb[channel] * 255);
            }
        }
    }

    /// <summary>CIE 1976 L*a*b* → sRGB (0..1 components). The white point is D50.</summary>
    internal static void LabToSrgb(double l, double a, double b, Span<double> rgb)
    {
        const double WhiteX = 0.9642, WhiteY = 1.0, WhiteZ = 0.8249; // D50.

        // This inverts f(t) about 6/29 (24/116); the linear branch has slope 3·(6/29)², which is
        // 108/841.
        static double Inverse(double t) => t > 24.0 / 116 ? t * t * t : 108.0 / 841 * (t - 16.0 / 116);

        static double Encode(double linear)
        {
            linear = Math.Clamp(linear, 0, 1);
            // This is the sRGB transfer curve. Out-of-gamut linear values are clamped first, so
            // the output stays within 0..1.
            return linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1.0 / 2.4) - 0.055;
        }

        // Example: L* 100 with a* = b* = 0 gives fx = fy = fz = 1, which yields the D50 white and
        // then RGB (1, 1, 1).
        double fy = (l + 16) / 116;
        double fx = fy + a / 500;
        double fz = fy - b / 200;

        double x = WhiteX * Inverse(fx);
        double y = WhiteY * Inverse(fy);
        double z = WhiteZ * Inverse(fz);

        // The matrix takes D50 XYZ, so the step to sRGB's white is built into its coefficients.
        // The D50 white maps to about (1, 1, 1).
        rgb[0] = Encode(3.1338561 * x - 1.6168667 * y - 0.4906146 * z);
        rgb[1] = Encode(-0.9787684 * x + 1.9161415 * y + 0.0334540 * z);
        rgb[2] = Encode(0.0719453 * x - 0.2289914 * y + 1.4052427 * z);
    }

    /// <summary>
    /// Decodes old-style TIFF LZW: codes are packed LSB first and start at
    /// nine bits; 256 clears the table and 257 ends the data. The bit width
    /// grows only once the table has outgrown the current width.
    /// Decoding stops once <paramref name="expected"/> bytes are produced or
    /// the data runs out.
    /// </summary>
    public static byte[] DecodeOldLzw(ReadOnlySpan<byte> data, int expected)
    {
        // The buffer starts zero-filled, so output cut short by a stop code or by running out of
        // data ends in zeros.
        var result = new byte[expected];

        var prefix = new short[4096];
        var suffix = new byte[4096];
        var length = new short[4096];

        // Root entries have prefix -1, which is what ends the chain walks in First and in the
        // write loop.
        for (int i = 0; i < 256; i++) { suffix[i] = (byte)i; length[i] = 1; prefix[i] = -1; }
        // Codes 256 (clear) and 257 (end) are reserved, so the first new entry is 258.
        int next = 258;

        byte First(int code)
        {
            while (prefix[code] >= 0)
                code = prefix[code];
            return suffix[code];
        }

        void Add(int prefixCode, byte last)
        {
            // A full table keeps decoding with existing codes but adds no more entries.
            if (next >= 4096)
                return;
            prefix[next] = (short)prefixCode;
            suffix[next] = last;
            // The length is capped so it still fits in a short.
            length[next] = (short)Math.Min(32767, length[prefixCode] + 1);
            next++;
        }

        int bits = 9, previous = -1, produced = 0;
        long accumulator = 0;
        int held = 0, position = 0;

        while (produced < expected)
        {
            while (held < bits && position < data.Length)
            {
                // Bytes are appended above the bits already held, so codes are taken from the low
                // end (LSB first).
                accumulator |= (long)data[position++] << held;
                held += 8;
            }
            if (held < bits)
                break;

            // Example: with 9 bits held in 0x1FF and nothing more, the code is 511.
            int code = (int)(accumulator & ((1 << bits) - 1));
            accumulator >>= bits;
            held -= bits;

            if (code == 257)
                break; // stop code
            if (code == 256) // CLEAR: start over.
            {
                next = 258; bits = 9; previous = -1;
                continue;
            }

            int current;
            // Codes up to 255 are literals; above that, only entries with a recorded length count
            // as defined.
            if (code < next && (code < 256 || length[code] > 0))
            {
                current = code;
                // The first code after a clear has no previous code, so it adds no entry.
                if (previous >= 0 && next < 4096)
                    Add(previous, First(code));
            }
            else if (code == next && previous >= 0)
            {
                // The string refers to the code being defined right now.
                Add(previous, First(previous));
                current = code;
            }
            else
            {
                throw new InvalidDataException("The TIFF old-style LZW data is corrupt: a code refers to an entry that does not exist yet.");
            }

            int start = produced;
            // The count is clamped; bytes that would fall past expected are dropped by the check
            // below.
            produced = Math.Min(expected, produced + length[current]);
            int writeAt = current;
            int fill = length[current] - 1;
            // The chain runs from the last byte back to the first, so bytes are written right to
            // left starting at start + length - 1.
            while (writeAt >= 0)
            {
                if (start + fill < expected)
                    result[start + fill] = suffix[writeAt];
                writeAt = prefix[writeAt];
                fill--;
            }

            previous = current;
            // The width grows once the table no longer fits the current width.
            if (next > (1 << bits) - 1 && bits < 12)
                bits++;
        }

        return result;
    }

    private static ulong Read(ReadOnlySpan<byte> row, int index, int bits, bool littleEndian)
    {
        // Byte-aligned widths read whole bytes, honouring byte order; other widths are bit-packed
        // MSB first.
        if (bits % 8 == 0)
        {
            int byteWidth = bits / 8;
            int at = index * byteWidth;
            // A sample that runs past the row reads as 0.
            if (at + byteWidth > row.Length)
                return 0;

            ulong value = 0;
            for (int b = 0; b < byteWidth; b++)
                value = (value << 8) | row[littleEndian ? at + byteWidth - 1 - b : at + b];
            return value;
        }

        // Example: at 4 bits, index 1 starts at bit 4, which is the low nibble of byte 0.
        long bit = (long)index * bits;
        ulong result = 0;
        for (int i = 0; i < bits; i++, bit++)
        {
            long at = bit >> 3;
            // Bits beyond the row count as 0.
            bool set = at < row.Length && (row[(int)at] & (0x80 >> (int)(bit & 7))) != 0;
            result = (result << 1) | (set ? 1u : 0u);
        }
        return result;
    }

    private static double ReadFloat(ReadOnlySpan<byte> row, int index, int bits, bool littleEndian)
    {
        ulong raw = Read(row, index, bits, littleEndian);
        // The width selects half, single or double; any width other than 16 or 32 is read as a
        // double.
        return bits switch
        {
            16 => (double)BitConverter.UInt16BitsToHalf((ushort)raw),
            32 => BitConverter.UInt32BitsToSingle((uint)raw),
            _ => BitConverter.UInt64BitsToDouble(raw),
        };
    }
}

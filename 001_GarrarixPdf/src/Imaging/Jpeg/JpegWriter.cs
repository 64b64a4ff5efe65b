/*
 * Turns interleaved 8-bit samples into a complete baseline JPEG byte array in one pass. Write
 * splits the samples into per-component float planes with Planes and scales both quantization
 * tables with Scale. It then emits the header markers and walks the image MCU by MCU, handing each
 * 8×8 block to EncodeBlock. EncodeBlock transforms, quantizes and Huffman-codes the block with
 * tables built by Codes, and writes bits through a BitWriter that appends to Write's own output
 * list. DC predictors live in Write and are updated by reference, so blocks must be encoded in
 * scan order.
 */
namespace Garrarix.Pdf.Imaging.Jpeg;

/// <summary>
/// Writes baseline JPEG (ITU-T T.81): 8-bit samples, the example quantization tables of Annex K
/// scaled for a quality from 1 to 100, and its example Huffman tables. Gray is written as is, RGB
/// as YCbCr in a JFIF file, with 2×2 subsampled chroma when asked, and CMYK inverted with an
/// Adobe marker, as readers expect of CMYK JPEGs.
/// </summary>
internal static class JpegWriter
{
    /// <summary>
    /// Maps each zigzag position k to the row-major index (row * 8 + column) of the coefficient or
    /// table entry it holds; both the DQT body and the AC run coding read through it.
    /// </summary>
    private static ReadOnlySpan<byte> ZigZag =>
    [
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21,
        28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61,
        54, 47, 55, 62, 63,
    ];

    private static ReadOnlySpan<byte> LuminanceQuantization =>
    [
        16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51,
        87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120,
        101, 72, 92, 95, 98, 112, 100, 103, 99,
    ];

    private static ReadOnlySpan<byte> ChrominanceQuantization =>
    [
        17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99,
    ];

    /// <summary>
    /// Huffman tables as stored in a DHT segment: sixteen counts of codes per length 1 to 16,
    /// followed by the symbols in code order; Codes rebuilds the codes from them.
    /// </summary>
    private static readonly byte[] DcLuminanceCounts = [0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0];
    private static readonly byte[] DcChrominanceCounts = [0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0];
    private static readonly byte[] DcValues = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];

    private static readonly byte[] AcLuminanceCounts = [0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d];

    private static readonly byte[] AcLuminanceValues =
    [
        0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14,
        0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09,
        0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28, 0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a,
        0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65,
        0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88,
        0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9,
        0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca,
        0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea,
        0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
    ];

    private static readonly byte[] AcChrominanceCounts = [0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77];

    private static readonly byte[] AcChrominanceValues =
    [
        0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32,
        0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16,
        0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26, 0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39,
        0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64,
        0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86,
        0x87, 0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
        0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8,
        0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9,
        0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
    ];

    /// <summary>Encodes interleaved 8-bit samples of 1, 3 or 4 components.</summary>
    public static byte[] Write(ReadOnlySpan<byte> samples, int width, int height, int components, int quality, bool subsampleChroma)
    {
        // Any other count has no colour mapping in Planes and no table layout in the markers
        // below.
        if (components is not (1 or 3 or 4))
        {
            throw new ArgumentOutOfRangeException(nameof(components), components, "A JPEG is written with 1, 3 or 4 components.");
        }
        // Planes expects samples to hold width * height * components bytes, pixel after pixel.
        var planes = Planes(samples, width, height, components);
        // Only the chroma of YCbCr is subsampled, and then 2×2.
        int sampling = components == 3 && subsampleChroma ? 2 : 1;
        var luminance = Scale(LuminanceQuantization, quality);
        var chrominance = Scale(ChrominanceQuantization, quality);
        // Only an initial capacity guess; the list grows as needed.
        var output = new List<byte>(width * height / 4 + 1024);
        // Every segment length counts its own two length bytes, so a 14-byte body is written with
        // length 16.
        void Marker(int marker, ReadOnlySpan<byte> body)
        {
            output.Add(0xFF);
            output.Add((byte)marker);
            output.Add((byte)((body.Length + 2) >> 8));
            output.Add((byte)(body.Length + 2));
            foreach (var b in body) output.Add(b);
        }

        output.AddRange([0xFF, 0xD8]);
        if (components == 4)
        {
            // Adobe marker, transform 0: the components are stored as they are, inverted.
            Marker(0xEE, "Adobe\0\x64\0\0\0\0\0"u8);
        }
        else
        {
            Marker(0xE0, "JFIF\0\x01\x01\0\0\x01\0\x01\0\0"u8);
        }
        // The first byte of each table is its id, 0 for luminance and 1 for chrominance, with
        // 8-bit entries; entries go out in zigzag order as the standard requires. Gray and CMYK
        // use table 0 alone.
        var dqt = new List<byte> { 0 };
        foreach (var z in ZigZag) dqt.Add((byte)luminance[z]);
        if (components == 3)
        {
            dqt.Add(1);
            foreach (var z in ZigZag) dqt.Add((byte)chrominance[z]);
        }
        Marker(0xDB, dqt.ToArray());
        // Frame header: precision 8, then height and width as 16-bit big-endian values and the
        // component count.
        var sof = new List<byte> { 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, (byte)components };
        for (int c = 0; c < components; c++)
        {
            // Only the first component carries the 2×2 factor; with subsampling, Y is stored as
            // 0x22 and Cb and Cr as 0x11, so chroma has half the resolution in each direction.
            int factor = c == 0 ? sampling : 1;
            // Components are numbered from 1; the third byte picks quantization table 1 for Cb and
            // Cr and table 0 for everything else.
            sof.AddRange([(byte)(c + 1), (byte)(factor << 4 | factor), (byte)(components == 3 && c > 0 ? 1 : 0)]);
        }
        Marker(0xC0, sof.ToArray());
        var dht = new List<byte>();
        // The class and id byte puts DC in the high nibble 0 and AC in 1, with the table id in the
        // low nibble; so 0x11 is AC table 1.
        void Table(int id, byte[] counts, byte[] values)
        {
            dht.Add((byte)id);
            dht.AddRange(counts);
            dht.AddRange(values);
        }
        Table(0x00, DcLuminanceCounts, DcValues);
        Table(0x10, AcLuminanceCounts, AcLuminanceValues);
        if (components == 3)
        {
            Table(0x01, DcChrominanceCounts, DcValues);
            Table(0x11, AcChrominanceCounts, AcChrominanceValues);
        }
        Marker(0xC4, dht.ToArray());
        // Each component's selector byte names its DC table in the high nibble and its AC table in
        // the low one. These must match the ids given to Table above.
        var sos = new List<byte> { (byte)components };
        for (int c = 0; c < components; c++)
        {
            sos.AddRange([(byte)(c + 1), (byte)(components == 3 && c > 0 ? 0x11 : 0x00)]);
        }
        // Spectral range 0 to 63 and no successive approximation: one sequential scan carries
        // every coefficient.
        sos.AddRange([0, 63, 0]);
        Marker(0xDA, sos.ToArray());

        var dcLuminance = Codes(DcLuminanceCounts, DcValues);
        var acLuminance = Codes(AcLuminanceCounts, AcLuminanceValues);
        var dcChrominance = Codes(DcChrominanceCounts, DcValues);
        var acChrominance = Codes(AcChrominanceCounts, AcChrominanceValues);
        var writer = new BitWriter(output);
        // One DC predictor per component, starting at 0. No restart interval is written, so they
        // are never reset during the scan.
        var predictors = new int[components];
        // With 2×2 subsampling an MCU covers 16×16 pixels: four Y blocks in row-major order, then
        // one Cb and one Cr block. Otherwise it is one 8×8 block per component, in component
        // order.
        int mcuSize = 8 * sampling;
        Span<float> block = stackalloc float[64];
        for (int my = 0; my < height; my += mcuSize)
        {
            for (int mx = 0; mx < width; mx += mcuSize)
            {
                for (int c = 0; c < components; c++)
                {
                    bool chroma = components == 3 && c > 0;
                    var quant = chroma ? chrominance : luminance;
                    var (dc, ac) = chroma ? (dcChrominance, acChrominance) : (dcLuminance, acLuminance);
                    // A luma component emits sampling × sampling blocks per MCU, and each chroma
                    // component emits one.
                    int blocks = chroma ? 1 : sampling;
                    for (int by = 0; by < blocks; by++)
                    {
                        for (int bx = 0; bx < blocks; bx++)
                        {
                            // A subsampled block averages the 2×2 pixels each of its samples covers.
                            int step = chroma ? sampling : 1;
                            for (int y = 0; y < 8; y++)
                            {
                                for (int x = 0; x < 8; x++)
                                {
                                    float sum = 0;
                                    for (int sy = 0; sy < step; sy++)
                                    {
                                        for (int sx = 0; sx < step; sx++)
                                        {
                                            // Clamping to the last column and row repeats edge
                                            // pixels into the part of an MCU past the image. A
                                            // 10-pixel-wide image fills x 10 to 15 of its second
                                            // MCU with column 9.
                                            int px = Math.Min(width - 1, mx + (bx * 8 + x) * step + sx);
                                            int py = Math.Min(height - 1, my + (by * 8 + y) * step + sy);
                                            sum += planes[c][py * width + px];
                                        }
                                    }
                                    // Subtracting 128 level-shifts the samples to −128…127 before
                                    // the DCT, as baseline JPEG requires.
                                    block[y * 8 + x] = sum / (step * step) - 128;
                                }
                            }
                            EncodeBlock(writer, block, quant, dc, ac, ref predictors[c]);
                        }
                    }
                }
            }
        }
        // Flush completes the last partial byte before the end-of-image marker is appended.
        writer.Flush();
        output.AddRange([0xFF, 0xD9]);
        return [.. output];
    }

    /// <summary>The samples as one plane per component: YCbCr for RGB, inverted for CMYK.</summary>
    private static float[][] Planes(ReadOnlySpan<byte> samples, int width, int height, int components)
    {
        int count = width * height;
        var planes = new float[components][];
        for (int c = 0; c < components; c++) planes[c] = new float[count];
        for (int i = 0; i < count; i++)
        {
            if (components == 3)
            {
                float r = samples[i * 3], g = samples[i * 3 + 1], b = samples[i * 3 + 2];
                planes[0][i] = 0.299f * r + 0.587f * g + 0.114f * b;
                planes[1][i] = -0.168736f * r - 0.331264f * g + 0.5f * b + 128;
                planes[2][i] = 0.5f * r - 0.418688f * g - 0.081312f * b + 128;
            }
            else
            {
                for (int c = 0; c < components; c++)
                {
                    byte value = samples[i * components + c];
                    planes[c][i] = components == 4 ? 255 - value : value;
                }
            }
        }
        return planes;
    }

    /// <summary>The quantization table for a quality, as the IJG scales it.</summary>
    private static int[] Scale(ReadOnlySpan<byte> table, int quality)
    {
        // With quality 50 the factor is 100 and the table is unchanged: (16 × 100 + 50) / 100 =
        // 16. Quality 75 gives factor 50, so 16 becomes 8, and quality 25 gives factor 200, so 16
        // becomes 32. The clamp keeps every entry in 1 to 255, so each fits the 8-bit DQT entries.
        int factor = quality < 50 ? 5000 / quality : 200 - quality * 2;
        var scaled = new int[64];
        for (int i = 0; i < 64; i++)
        {
            scaled[i] = Math.Clamp((table[i] * factor + 50) / 100, 1, 255);
        }
        return scaled;
    }

    /// <summary>
    /// Block holds level-shifted samples in row-major order; quant is in row-major order too. The
    /// DC difference is written with the dc codes, and AC coefficients as run/size symbols with the
    /// ac codes.
    /// </summary>
    private static void EncodeBlock(BitWriter writer, Span<float> block, int[] quant, (int Code, int Length)[] dc,
        (int Code, int Length)[] ac, ref int predictor)
    {
        Span<int> coefficients = stackalloc int[64];
        for (int v = 0; v < 8; v++)
        {
            for (int u = 0; u < 8; u++)
            {
                double sum = 0;
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        // A direct 2-D DCT-II: the same cosine table serves the horizontal
                        // frequency u with x and the vertical frequency v with y. That is 4096
                        // multiply-adds per block.
                        sum += block[y * 8 + x] * Cosine[x * 8 + u] * Cosine[y * 8 + v];
                    }
                }
                double cu = u == 0 ? 1 / Math.Sqrt(2) : 1, cv = v == 0 ? 1 / Math.Sqrt(2) : 1;
                double value = 0.25 * cu * cv * sum;
                // Math.Round rounds halves to even by default, so a quotient of exactly 2.5
                // becomes 2.
                coefficients[v * 8 + u] = (int)Math.Round(value / quant[v * 8 + u]);
            }
        }
        // Only the change from the previous block's DC of the same component is coded. A DC of 30
        // after 27 is written as size 2, value 3.
        int difference = coefficients[0] - predictor;
        predictor = coefficients[0];
        int size = Magnitude(difference);
        writer.Write(dc[size]);
        writer.WriteValue(difference, size);
        int zeros = 0;
        for (int k = 1; k < 64; k++)
        {
            int coefficient = coefficients[ZigZag[k]];
            if (coefficient == 0)
            {
                zeros++;
                continue;
            }
            // A run longer than 15 zeros is split with ZRL symbols (0xF0), each standing for 16
            // zeros, before the nonzero coefficient's symbol. A run of 20 gives one ZRL, then run
            // 4.
            while (zeros > 15)
            {
                writer.Write(ac[0xF0]);
                zeros -= 16;
            }
            int bits = Magnitude(coefficient);
            writer.Write(ac[(zeros << 4) | bits]);
            writer.WriteValue(coefficient, bits);
            zeros = 0;
        }
        // Trailing zeros are not spelled out: one end-of-block symbol (0x00) closes the block. A
        // block whose last coefficient is nonzero needs none.
        if (zeros > 0)
        {
            writer.Write(ac[0x00]);
        }
    }

    private static readonly double[] Cosine = BuildCosine();

    private static double[] BuildCosine()
    {
        var table = new double[64];
        for (int x = 0; x < 8; x++)
        {
            for (int u = 0; u < 8; u++)
            {
                table[x * 8 + u] = Math.Cos((2 * x + 1) * u * Math.PI / 16);
            }
        }
        return table;
    }

    /// <summary>
    /// Counts significant bits of the absolute value, which is the JPEG size category: 5 and −5
    /// both give 3, and 0 gives 0.
    /// </summary>
    private static int Magnitude(int value)
    {
        value = Math.Abs(value);
        int bits = 0;
        while (value > 0)
        {
            bits++;
            value >>= 1;
        }
        return bits;
    }

    /// <summary>The code of each symbol of a table given as counts per length and values (Annex C).</summary>
    private static (int Code, int Length)[] Codes(byte[] counts, byte[] values)
    {
        // Indexed by symbol; a symbol not listed in values keeps code 0 with length 0.
        var codes = new (int, int)[256];
        int code = 0, k = 0;
        for (int length = 1; length <= 16; length++)
        {
            for (int i = 0; i < counts[length - 1]; i++)
            {
                // Canonical assignment: codes of one length are consecutive, and moving to the
                // next length shifts the code left by one. For the DC luminance counts, symbol 0
                // gets 00, and symbols 1 to 5 get 010 to 110.
                codes[values[k++]] = (code++, length);
            }
            code <<= 1;
        }
        return codes;
    }

    /// <summary>Collects entropy-coded bits, stuffing a zero after every 0xFF byte.</summary>
    private sealed class BitWriter(List<byte> output)
    {
        /// <summary>
        /// _buffer holds the bits of the byte being built, and _count is how many of them are
        /// filled (0 to 7 between calls).
        /// </summary>
        private int _buffer, _count;

        public void Write((int Code, int Length) code) => Bits(code.Code, code.Length);

        /// <summary>A value in its magnitude category: negative values as their one's complement.</summary>
        public void WriteValue(int value, int bits)
        {
            if (bits == 0) return;
            // A negative value of size n is written as value + 2^n − 1. So −5 with 3 bits becomes
            // 2, binary 010, the one's complement of 101.
            Bits(value < 0 ? value + (1 << bits) - 1 : value, bits);
        }

        /// <summary>
        /// Bits go out most significant first, and a byte is emitted as soon as eight have
        /// collected.
        /// </summary>
        private void Bits(int value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                _buffer = (_buffer << 1) | ((value >> i) & 1);
                if (++_count == 8)
                {
                    Emit();
                }
            }
        }

        private void Emit()
        {
            output.Add((byte)_buffer);
            // The zero after 0xFF keeps entropy-coded data from being read as a marker.
            if (_buffer == 0xFF) output.Add(0);
            _buffer = _count = 0;
        }

        public void Flush()
        {
            // The last byte is padded with ones.
            while (_count != 0)
            {
                // Padding ends at the byte boundary and is never stuffed unless the padded byte
                // becomes 0xFF, in which case Emit stuffs it like any other.
                _buffer = (_buffer << 1) | 1;
                if (++_count == 8) Emit();
            }
        }
    }
}

/*
 * Decodes a JPEG byte stream into interleaved samples. Parse walks the markers in file order and
 * stores the quantization, Huffman and arithmetic-conditioning tables and the restart interval in
 * fields that later scans read, so each table has to arrive before the scan that uses it.
 * ReadFrame sizes each component and charges the estimated working memory to the budget. Only
 * after that does it allocate the coefficient arrays, or the sample planes for a lossless frame.
 * Each SOS segment goes to the Huffman, arithmetic or lossless scan reader, which decodes into
 * those arrays and returns where the next marker starts; progressive scans add bands and bits to
 * coefficients left by earlier scans. After EOI, Output dequantizes and inverse-transforms every
 * stored block, upsamples each plane to the image size, interleaves the planes and applies the
 * colour conversion chosen from the component count, the Adobe marker and the component ids.
 */
namespace Garrarix.Pdf.Imaging.Jpeg;

/// <remarks>
/// Baseline, extended and progressive JPEGs, Huffman or arithmetic coded, at 8 or 12 bits, and
/// lossless JPEGs of 2 to 16 bits. Coefficients are dequantized and transformed back to pixels by
/// libjpeg's integer inverse DCT, and 2x1 and 2x2 chroma is upsampled by its fancy filters.
/// </remarks>
internal sealed partial class JpegDecoder
{
    /// <summary>
    /// Fraction bits of the inverse DCT's fixed-point multipliers. The rounding shifts in both
    /// passes of InverseDct and InverseDct12 are built from this value.
    /// </summary>
    private const int ConstBits = 13;
    private const int Pass1Bits = 2;
    /// <summary>
    /// Parse counts SOS markers against this limit and rejects the file on scan MaxScans + 1.
    /// </summary>
    internal const int MaxScans = 1000;

    // The QM coder's fixed one-half probability state, used for sign and refinement bits.
    private const byte FixedBin = 113;

    /// <summary>
    /// The whole file. The bit readers and the marker walk each keep their own byte position into
    /// this memory instead of copying segments.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// Four slots indexed by the destination in a DQT. Each table holds the 64 quantizers in
    /// natural row-major order, not zigzag order. A later DQT for the same slot replaces the
    /// earlier table.
    /// </summary>
    private readonly ushort[][] _quantTables = new ushort[4][];
    /// <summary>
    /// DC and AC tables by destination. A DHT between scans overwrites a slot, and each scan reads
    /// whatever is in the slot when it runs.
    /// </summary>
    private readonly HuffmanTable?[] _dcTables = new HuffmanTable?[4];
    private readonly HuffmanTable?[] _acTables = new HuffmanTable?[4];
    /// <summary>
    /// Components in frame order. Scans look them up by their one-byte id, and the output
    /// interleaves them in this order.
    /// </summary>
    private Component[] _components = [];
    /// <summary>
    /// Restart interval in MCUs, or zero for none. A DRI between scans changes it for the scans
    /// that follow.
    /// </summary>
    private int _restartInterval;
    private bool _progressive;
    /// <summary>
    /// Largest horizontal and vertical sampling factors. They fix the MCU size and each component's
    /// upsampling ratio.
    /// </summary>
    private byte _maxH, _maxV;
    private byte _precision = 8;
    /// <summary>
    /// MCU grid of the whole image. In DCT frames an MCU covers 8 * _maxH by 8 * _maxV pixels; in
    /// lossless frames it covers _maxH by _maxV samples.
    /// </summary>
    private int _mcusPerLine, _mcusPerColumn;
    /// <summary>
    /// Blocks still covered by the current end-of-band run in a progressive Huffman scan. The run
    /// is carried from block to block and cleared at the start of each scan and each restart
    /// interval.
    /// </summary>
    private int _eobRun;
    private int _scans;
    private bool _arithmetic;
    private bool _lossless;
    /// <summary>
    /// Created on first use by the Arithmetic property. DAC values and statistics therefore persist
    /// across scans; ResetArithmetic clears only the statistics.
    /// </summary>
    private ArithmeticState? _arithmeticState;

    private JpegDecoder(ReadOnlyMemory<byte> data)
    {
        _data = data;
    }

    public int Width { get; private set; }

    public int Height { get; private set; }

    public bool HasAdobe { get; private set; }

    public int AdobeTransform { get; private set; }

    /// <summary>
    /// Entry i is the natural index (row * 8 + column) of the i-th coefficient in zigzag order. It
    /// turns the stream's zigzag order into the row-major layout that InverseDct reads.
    /// </summary>
    private static ReadOnlySpan<byte> ZigZag =>
        [
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
            12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
            58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        ];

    /// <summary>
    /// Per-component frame data and the decode state that scans share. Coefficients hold 64
    /// natural-order values per block, with rows of StorageBlocksPerLine blocks; Samples hold
    /// lossless output row by row.
    /// </summary>
    private sealed class Component
    {
        public byte Id { get; init; }
        public byte H { get; init; }
        public byte V { get; init; }
        public byte QuantTable { get; init; }
        public byte DcTable { get; set; }
        public byte AcTable { get; set; }
        /// <summary>
        /// Size in samples of this component, rounded up from the image size scaled by H / _maxH
        /// and V / _maxV.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// The blocks that cover the component's own samples; a non-interleaved scan visits only
        /// these.
        /// </summary>
        public int BlocksPerLine { get; set; }
        public int BlocksPerColumn { get; set; }
        /// <summary>
        /// Blocks per storage row, padded to whole MCUs so that interleaved scans can write every
        /// block of the last MCU column.
        /// </summary>
        public int StorageBlocksPerLine { get; set; }
        public short[] Coefficients { get; set; } = [];
        public ushort[] Samples { get; set; } = [];
        /// <summary>
        /// The running DC value of Huffman and arithmetic scans, reset to zero at each scan and
        /// restart. It holds the value before the point-transform shift.
        /// </summary>
        public int Predictor { get; set; }
        /// <summary>
        /// Offset of the arithmetic DC statistics chosen by the previous difference: 0, 4, 8, 12 or
        /// 16.
        /// </summary>
        public int DcContext { get; set; }
        public int PointTransform { get; set; }
    }

    /// <summary>
    /// Decodes a JPEG, returning the interleaved samples, the component count, the image size
    /// and the bits per sample: 8, or 16 for wider and lossless JPEGs.
    /// </summary>
    public static (byte[] Samples, int Components, int Width, int Height, int BitsPerSample) Decode(
        ReadOnlyMemory<byte> data, ImageDecodeOptions options, int? colorTransform = null, ImageDecodeBudget? budget = null)
    {
        // The decoder is single-use: every field is filled by this one parse and read back once by
        // the output step.
        var decoder = new JpegDecoder(data);
        try
        {
            // Without a budget from the caller, the options supply one, so the frame's allocations
            // are always charged against something.
            decoder.Parse(options, budget ?? options.CreateBudget());
            // Any precision other than 8, and every lossless frame, goes through the wide path.
            // Only 8-bit DCT frames produce bytes directly.
            var samples = decoder._precision != 8 || decoder._lossless
                ? decoder.OutputWide(colorTransform) : decoder.Output(colorTransform);
            // Bits per sample follow the precision alone. A lossless JPEG of 8 bits or fewer
            // therefore reports 8 even though it took the wide output path.
            return (samples, decoder._components.Length, decoder.Width, decoder.Height,
                decoder._precision <= 8 ? 8 : 16);
        }
        catch (IndexOutOfRangeException e)
        {
            // Truncated or corrupt data runs the readers off the end of their spans.
            throw new InvalidDataException("The JPEG data is truncated or corrupt.", e);
        }
        catch (ArgumentOutOfRangeException e)
        {
            // Slices past the end of a span throw this exception rather than
            // IndexOutOfRangeException, so a truncated segment is reported the same way.
            throw new InvalidDataException("The JPEG data is truncated or corrupt.", e);
        }
    }

    /// <summary>Walks the markers up to EOI, reading the tables, the frame and every scan.</summary>
    private void Parse(ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        // The SOI check needs four bytes so that the first marker after SOI can be read without
        // bounds trouble.
        ReadOnlySpan<byte> data = _data.Span;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        {
            throw new InvalidDataException("The data is not a JPEG file: it does not start with SOI.");
        }

        var position = 2;
        var sawFrame = false;
        // Bytes outside segments that are not 0xFF are skipped one at a time until the next marker
        // prefix.
        while (position < data.Length)
        {
            if (data[position] != 0xFF)
            {
                position++;
                continue;
            }
            // The byte after 0xFF is the marker code; position then moves to the segment's length
            // field, if it has one.
            var marker = data[position + 1];
            position += 2;
            // Markers without a length: TEM, RSTn and the reserved 0x01, and fill bytes.
            if (marker is 0x00 or 0x01 or >= 0xD0 and <= 0xD7)
            {
                continue;
            }
            // 0xFF 0xFF is a fill byte. Stepping back one makes the second 0xFF the prefix of the
            // next marker.
            if (marker == 0xFF)
            {
                position--;
                continue;
            }
            if (marker == 0xD9)
            {
                break;
            }

            // Big-endian length that counts its own two bytes, so the segment body is length - 2
            // bytes. For a length under 2 the body is empty.
            var length = (data[position] << 8) | data[position + 1];
            // A length that runs past the data makes Slice throw, which Decode reports as corrupt
            // data.
            var segment = data.Slice(position + 2, Math.Max(0, length - 2));
            switch (marker)
            {
                // SOF0, SOF1, SOF2, SOF3, SOF9 and SOF10.
                case 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC9 or 0xCA
                    when sawFrame:
                    throw new InvalidDataException("The JPEG has more than one frame header.");
                // SOF0, SOF1 and SOF9 are sequential, SOF2 and SOF10 progressive, SOF3 lossless;
                // the C9 and CA forms use arithmetic coding.
                case 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC9 or 0xCA:
                    ReadFrame(segment, marker, options, budget);
                    sawFrame = true;
                    break;
                // SOF5 to SOF7, SOF11 and SOF13 to SOF15.
                case 0xC5 or 0xC6 or 0xC7 or 0xCB
                    or >= 0xCD and <= 0xCF:
                    throw new InvalidDataException(UnsupportedCoding(marker));
                case 0xCC:
                    ReadArithmeticConditioning(segment);
                    break;
                case 0xC4:
                    ReadHuffmanTables(segment);
                    break;
                case 0xDB:
                    ReadQuantTables(segment);
                    break;
                case 0xDD:
                    // DRI: the interval is the first two body bytes, big-endian. Zero turns
                    // restarts off.
                    _restartInterval = (segment[0] << 8) | segment[1];
                    break;
                // APP14 body: "Adobe", then version and two flag words of two bytes each, which
                // puts the transform byte at index 11.
                case 0xEE when segment.Length >= 12 && segment.StartsWith("Adobe"u8):
                    HasAdobe = true;
                    AdobeTransform = segment[11];
                    break;
                case 0xDA:
                    // Every scan rewrites whole component planes, so the number of scans is capped.
                    if (!sawFrame)
                    {
                        throw new InvalidDataException("The JPEG has a scan before its frame header.");
                    }
                    // The count is checked before decoding, so the scan that would be number
                    // MaxScans + 1 is never read.
                    if (++_scans > MaxScans)
                    {
                        throw new InvalidDataException($"The JPEG has more than {MaxScans} scans.");
                    }
                    // The segment ends at position + 2 + its length. The entropy data starts
                    // there, and ReadScan returns the offset of the marker after it, so the loop
                    // continues from that marker without adding length.
                    position = ReadScan(segment, position + 2 + segment.Length);
                    continue;
            }

            // position still points at the length field, so adding length lands on the byte after
            // the segment.
            position += length;
        }

        if (!sawFrame)
        {
            throw new InvalidDataException("The JPEG has no frame header.");
        }
    }

    /// <remarks>
    /// SOF11 is lossless with arithmetic coding; the other codings rejected here are the
    /// differential frames of the hierarchical process.
    /// </remarks>
    internal static string UnsupportedCoding(int marker) => marker == 0xCB
        ? "JPEG coding SOF11 (lossless with arithmetic coding) is not supported."
        : $"JPEG coding SOF{marker - 0xC0} (hierarchical) is not supported.";

    /// <summary>
    /// The reason a frame's precision cannot be decoded, or null if it can: 8 and 12-bit
    /// DCT-based JPEG, and lossless JPEG of 2 to 16 bits.
    /// </summary>
    internal static string? UnsupportedPrecision(int marker, int precision) => marker == 0xC3
        ? precision is < 2 or > 16
            ? $"Lossless JPEG with {precision}-bit samples is not supported; only 2 to 16 bits." : null
        : precision is 8 or 12 ? null : $"JPEG with {precision}-bit samples is not supported; only 8 and 12-bit.";

    /// <summary>
    /// SOF body: precision, height and width as big-endian 16-bit values, component count, then
    /// three bytes per component (id, H in the high nibble and V in the low nibble, quantization
    /// table). The frame geometry fixed here is what every scan indexes into.
    /// </summary>
    private void ReadFrame(ReadOnlySpan<byte> s, int marker, ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        if (UnsupportedPrecision(marker, s[0]) is { } unsupported)
        {
            throw new InvalidDataException(unsupported);
        }
        _precision = s[0];
        _lossless = marker == 0xC3;
        var progressive = marker is 0xC2 or 0xCA;
        _arithmetic = marker is 0xC9 or 0xCA;
        Height = (s[1] << 8) | s[2];
        Width = (s[3] << 8) | s[4];
        if (Height == 0)
        {
            // A zero height in SOF is allowed, and means the real height comes in a DNL marker
            // after the first scan, which this decoder reads in scan order and does not wait for.
            throw new InvalidDataException("JPEG files that declare their height in a DNL marker are not supported.");
        }
        // The size limit in the options is applied before any allocation that depends on the size.
        options.CheckSize(Width, Height);
        _progressive = progressive;

        var componentCount = s[5];
        if (componentCount != 1 && componentCount != 3 && componentCount != 4)
        {
            throw new InvalidDataException($"JPEG with {componentCount} components is not supported.");
        }

        _components = new Component[componentCount];
        for (var i = 0; i < componentCount; i++)
        {
            var component = s.Slice(6 + (i * 3), 3);
            // Sampling factors outside 1 to 4 are rejected, so each ratio _maxH / H and _maxV / V
            // lies between 1 and 4.
            int h = component[1] >> 4, v = component[1] & 0xF;
            if (h < 1 || h > 4 || v < 1 || v > 4)
            {
                throw new InvalidDataException("A JPEG component has an invalid sampling factor.");
            }
            // Only the low two bits of the quantization selector are kept, so it always indexes
            // one of the four table slots.
            _components[i] = new Component { Id = component[0], H = (byte)h, V = (byte)v, QuantTable = (byte)(component[2] & 3) };
        }
        _maxH = _components.Max(c => c.H);
        _maxV = _components.Max(c => c.V);
        // For example, factors 2 and 3 in one frame fail here, since 3 does not divide into a
        // largest factor of 3 evenly for the component with 2.
        if (_components.Any(c => _maxH % c.H != 0 || _maxV % c.V != 0))
        {
            // Upsampling only handles components whose factors divide the largest ones.
            throw new InvalidDataException("JPEG sampling factors that are not integer ratios of the largest one are not supported.");
        }

        if (_lossless)
        {
            // Lossless MCUs are measured in samples. For example, Width 101 with _maxH 2 gives 51
            // MCUs per line.
            _mcusPerLine = (Width + _maxH - 1) / _maxH;
            _mcusPerColumn = (Height + _maxV - 1) / _maxV;
            // Lossless frames have no coefficient blocks, so only the planes and output are
            // estimated.
            budget.Reserve(WorkingBytes(0));
            foreach (var c in _components)
            {
                // The component size rounds up. For example, Width 101 with H 1 and _maxH 2 gives
                // (101 + 1) / 2 = 51 samples per row.
                c.Width = (Width * c.H + _maxH - 1) / _maxH;
                c.Height = (Height * c.V + _maxV - 1) / _maxV;
                c.Samples = new ushort[c.Width * c.Height];
            }
            return;
        }

        // For example, Width 100 with _maxH 2 spans 16-pixel MCUs: (100 + 15) / 16 = 7 per line.
        _mcusPerLine = (Width + (8 * _maxH) - 1) / (8 * _maxH);
        _mcusPerColumn = (Height + (8 * _maxV) - 1) / (8 * _maxV);
        long blocks = 0;
        foreach (var c in _components)
        {
            c.Width = (Width * c.H + _maxH - 1) / _maxH;
            c.Height = (Height * c.V + _maxV - 1) / _maxV;
            // Continuing the example, chroma 50 samples wide needs 7 blocks and luma 100 wide
            // needs 13. Their storage widths of 7 * 1 = 7 and 7 * 2 = 14 blocks are padded to the
            // MCU grid.
            c.BlocksPerLine = (c.Width + 7) / 8;
            c.BlocksPerColumn = (c.Height + 7) / 8;
            c.StorageBlocksPerLine = _mcusPerLine * c.H;
            // The block count is summed as long so that a huge frame overflows neither this sum
            // nor the estimate. Reserve sees the true size before any array exists.
            blocks += (long)c.StorageBlocksPerLine * _mcusPerColumn * c.V;
        }
        budget.Reserve(WorkingBytes(blocks));
        foreach (var c in _components)
        {
            c.Coefficients = new short[c.StorageBlocksPerLine * _mcusPerColumn * c.V * 64];
        }
    }

    /// <remarks>
    /// An estimate of the bytes a decode allocates: coefficients, working planes and the
    /// output, charged against the budget before any of them is allocated.
    /// </remarks>
    private long WorkingBytes(long blocks)
    {
        // Bytes are estimated from the pixel and component counts in long arithmetic. Wide decodes
        // keep four-byte working values; 8-bit decodes keep one byte.
        long pixels = (long)Width * Height, components = _components.Length;
        var wide = _precision != 8 || _lossless;
        long workingSize = wide ? 4 : 1;
        long sampleSize = _precision <= 8 ? 1 : 2;
        // One plane per component at the final sample size, shared by both estimates.
        long sharedPlane = pixels * components * sampleSize;
        if (_lossless)
        {
            // Lossless decoding holds two bytes per component sample plus working values per
            // sample.
            var lossless = pixels * components * 2 + pixels * components * workingSize;
            return lossless + sharedPlane;
        }
        // Two bytes per stored coefficient, plus a working copy of every block and plane. The
        // extra 16-bit term applies to wide frames only.
        var coefficients = blocks * 64 * 2;
        long working = blocks * 64 * workingSize + pixels * components * workingSize;
        var sixteenBit = wide ? pixels * components * 4 : 0;
        return coefficients + working + sixteenBit + sharedPlane;
    }

    /// <summary>
    /// DQT: one or more tables back to back, each a byte holding precision (high nibble) and
    /// destination (low two bits), then 64 entries of one or two bytes.
    /// </summary>
    private void ReadQuantTables(ReadOnlySpan<byte> s)
    {
        var index = 0;
        while (index < s.Length)
        {
            var precision = s[index] >> 4;
            var destination = s[index] & 3;
            index++;
            var table = new ushort[64];
            for (var i = 0; i < 64; i++)
            {
                // Entries arrive in zigzag order and are stored through ZigZag, so InverseDct can
                // multiply coefficient and quantizer at the same natural index. A 16-bit entry is
                // big-endian.
                table[ZigZag[i]] = precision == 0 ? s[index + i] : (ushort)((s[index + (i * 2)] << 8) | s[index + (i * 2) + 1]);
            }
            _quantTables[destination] = table;
            // Any precision nibble other than 0 is read as two-byte entries, so the cursor steps
            // 128.
            index += precision == 0 ? 64 : 128;
        }
    }

    /// <summary>
    /// DHT: one or more tables, each a class and destination byte, sixteen counts of codes per
    /// length, then the values in code order.
    /// </summary>
    private void ReadHuffmanTables(ReadOnlySpan<byte> s)
    {
        var index = 0;
        while (index < s.Length)
        {
            var tableClass = s[index] >> 4;
            var destination = s[index] & 3;
            // The byte itself and the sixteen counts have to fit before the counts are read.
            if (index + 17 > s.Length)
            {
                throw new InvalidDataException("A JPEG Huffman table is truncated.");
            }
            var counts = s.Slice(index + 1, 16);
            var valueCount = 0;
            foreach (var count in counts)
            {
                valueCount += count;
            }
            // More than 256 values, or values that run past the segment, are rejected before the
            // table is built.
            if (valueCount > 256 || index + 17 + valueCount > s.Length)
            {
                throw new InvalidDataException("A JPEG Huffman table is truncated or has more than 256 codes.");
            }
            // A class other than 0 is taken as AC, and destinations are masked to 0 to 3.
            var table = new HuffmanTable(counts, s.Slice(index + 17, valueCount));
            if (tableClass == 0)
            {
                _dcTables[destination] = table;
            }
            else
            {
                _acTables[destination] = table;
            }
            index += 17 + valueCount;
        }
    }

    /// <summary>
    /// DAC: pairs of class and destination, then a conditioning value. A trailing odd byte is
    /// ignored.
    /// </summary>
    private void ReadArithmeticConditioning(ReadOnlySpan<byte> s)
    {
        for (var i = 0; i + 1 < s.Length; i += 2)
        {
            var tableClass = s[i] >> 4;
            var destination = s[i] & 0xF;
            var value = s[i + 1];
            if (destination > 3 || tableClass > 1)
            {
                throw new InvalidDataException("A JPEG DAC marker names a table that does not exist.");
            }
            if (tableClass == 0)
            {
                // A DC conditioning byte holds the lower bound L in the low nibble and the upper
                // bound U in the high nibble, and L may not exceed U.
                if ((value & 0xF) > value >> 4)
                {
                    throw new InvalidDataException("A JPEG DAC marker gives a lower DC bound above the upper one.");
                }
                Arithmetic.DcL[destination] = (byte)(value & 0xF);
                Arithmetic.DcU[destination] = (byte)(value >> 4);
            }
            else
            {
                if (value is < 1 or > 63)
                {
                    throw new InvalidDataException("A JPEG DAC marker gives an AC conditioning outside 1 to 63.");
                }
                Arithmetic.AcK[destination] = value;
            }
        }
    }

    /// <summary>
    /// SOS body: component count, then per component an id and a byte with the DC table in the high
    /// nibble and the AC table in the low nibble, then Ss, Se and the Ah/Al byte. dataStart is the
    /// first byte of entropy-coded data.
    /// </summary>
    private int ReadScan(ReadOnlySpan<byte> header, int dataStart)
    {
        var componentCount = header[0];
        var scan = new Component[componentCount];
        for (var i = 0; i < componentCount; i++)
        {
            byte id = header[1 + (i * 2)], selectors = header[2 + (i * 2)];
            var component = Array.Find(_components, c => c.Id == id)
                            ?? throw new InvalidDataException($"A JPEG scan refers to unknown component {id}.");
            // Selectors are stored on the shared component, so they apply to this scan and stay
            // there until a later scan names the component again. A selector above 3 indexes past
            // the table arrays and ends as InvalidDataException through Decode.
            component.DcTable = (byte)(selectors >> 4);
            component.AcTable = (byte)(selectors & 0xF);
            scan[i] = component;
        }
        var spectralStart = header[1 + (componentCount * 2)];
        var spectralEnd = header[2 + (componentCount * 2)];
        var successiveApproximation = header[3 + (componentCount * 2)];
        var successiveHigh = successiveApproximation >> 4;
        var successiveLow = successiveApproximation & 0xF;

        // In a lossless scan Ss carries the predictor selection and Al the point transform, so
        // they are passed on under those meanings.
        if (_lossless)
        {
            return ReadLosslessScan(scan, spectralStart, successiveLow, dataStart);
        }

        if (!_progressive)
        {
            // Sequential scans are always the full band with no approximation.
            spectralStart = 0;
            spectralEnd = 63;
            successiveHigh = successiveLow = 0;
        }

        if (_arithmetic)
        {
            // A progressive band is either the DC alone or AC coefficients of a single component.
            if (_progressive && (spectralStart > spectralEnd || spectralEnd > 63
                    || (spectralStart == 0 && spectralEnd != 0) || (spectralStart > 0 && scan.Length != 1)))
            {
                throw new InvalidDataException("A progressive JPEG scan has an invalid spectral band.");
            }
            return ReadArithmeticScan(scan, spectralStart, spectralEnd, successiveHigh, successiveLow, dataStart);
        }

        // The Huffman path for DCT frames, sequential or progressive. Both keep their state in the
        // components and _eobRun.
        var reader = new BitReader(_data.Span, dataStart);
        _eobRun = 0;
        var nonInterleaved = scan.Length == 1;
        // A non-interleaved scan visits the component's own blocks; the padding blocks kept for
        // MCU alignment are left untouched. An interleaved scan visits every MCU of the grid.
        var mcus = nonInterleaved ? scan[0].BlocksPerLine * scan[0].BlocksPerColumn : _mcusPerLine * _mcusPerColumn;
        // Without restarts, the whole scan is one interval.
        var restartInterval = _restartInterval > 0 ? _restartInterval : int.MaxValue;
        var span = _data.Span;

        for (var mcu = 0; mcu < mcus;)
        {
            foreach (var c in scan)
            {
                // Each restart interval begins with DC predictors of zero and no pending
                // end-of-band run.
                c.Predictor = 0;
            }
            _eobRun = 0;
            var end = Math.Min(mcus, mcu + restartInterval);
            for (; mcu < end; mcu++)
            {
                if (nonInterleaved)
                {
                    // A non-interleaved scan walks its own component's blocks in storage rows.
                    var c = scan[0];
                    // For example, with 7 blocks per line and 14 storage blocks per line, scan
                    // block 9 is row 1, column 2, stored at 1 * 14 + 2 = 16.
                    var row = mcu / c.BlocksPerLine;
                    var column = mcu % c.BlocksPerLine;
                    DecodeBlock(ref reader, span, c, (row * c.StorageBlocksPerLine) + column, spectralStart,
                        spectralEnd, successiveHigh, successiveLow);
                    continue;
                }
                var mcuRow = mcu / _mcusPerLine;
                var mcuColumn = mcu % _mcusPerLine;
                foreach (var c in scan)
                {
                    for (var v = 0; v < c.V; v++)
                    {
                        for (var h = 0; h < c.H; h++)
                        {
                            // Each component contributes H by V blocks per MCU, row by row, in the
                            // order the scan lists components.
                            var blockRow = (mcuRow * c.V) + v;
                            var blockColumn = (mcuColumn * c.H) + h;
                            var block = (blockRow * c.StorageBlocksPerLine) + blockColumn;
                            DecodeBlock(ref reader, span, c, block, spectralStart, spectralEnd, successiveHigh, successiveLow);
                        }
                    }
                }
            }
            // After the last interval there is no RSTn to skip. Otherwise the reader drops its
            // buffered bits and resumes after the marker.
            if (mcu < mcus)
            {
                reader.SkipToRestart(span);
            }
        }
        // Returns the offset of the marker that ends the entropy data, where Parse continues.
        return reader.EndPosition(span);
    }

    /// <summary>
    /// Dispatches a block by scan kind: sequential, DC first or refinement (Ss 0), AC first (Ah 0)
    /// or AC refinement. ss, se, ah and al are the scan's band and approximation bits.
    /// </summary>
    private void DecodeBlock(ref BitReader reader, ReadOnlySpan<byte> data, Component c, int block,
        int ss, int se, int ah, int al)
    {
        var coefficients = c.Coefficients.AsSpan(block * 64, 64);
        if (!_progressive)
        {
            DecodeBaseline(ref reader, data, c, coefficients);
            return;
        }
        if (ss == 0)
        {
            if (ah == 0)
            {
                var dc = _dcTables[c.DcTable] ?? throw new InvalidDataException("A JPEG scan uses a missing DC Huffman table.");
                var category = dc.Decode(ref reader, data);
                // The DC category gives the number of extra bits, and Extend turns them into a
                // signed difference.
                var difference = category == 0 ? 0 : Extend(reader.ReadBits(data, category), category);
                c.Predictor += difference;
                // The first DC scan stores the predictor shifted up by Al. Later refinement scans
                // fill the lower bits one at a time.
                coefficients[0] = (short)(c.Predictor << al);
            }
            else if (reader.ReadBit(data) != 0)
            {
                // A DC refinement bit sets bit al of the coefficient and leaves the rest as
                // decoded before.
                coefficients[0] |= (short)(1 << al);
            }
        }
        else if (ah == 0)
        {
            DecodeAcFirst(ref reader, data, c, coefficients, ss, se, al);
        }
        else
        {
            DecodeAcRefine(ref reader, data, c, coefficients, ss, se, al);
        }
    }

    /// <summary>
    /// A whole block in one pass: the DC difference, then AC symbols until end of block or
    /// coefficient 63. The coefficients stay quantized for InverseDct to scale.
    /// </summary>
    private void DecodeBaseline(ref BitReader reader, ReadOnlySpan<byte> data, Component c, Span<short> coefficients)
    {
        var dc = _dcTables[c.DcTable] ?? throw new InvalidDataException("A JPEG scan uses a missing DC Huffman table.");
        var ac = _acTables[c.AcTable] ?? throw new InvalidDataException("A JPEG scan uses a missing AC Huffman table.");
        var t = dc.Decode(ref reader, data);
        var diff = t == 0 ? 0 : Extend(reader.ReadBits(data, t), t);
        c.Predictor += diff;
        coefficients[0] = (short)c.Predictor;
        var k = 1;
        while (k < 64)
        {
            // Each AC symbol packs a zero run r in the high nibble and a magnitude size s in the
            // low nibble.
            var rs = ac.Decode(ref reader, data);
            var s = rs & 0xF;
            var r = rs >> 4;
            if (s == 0)
            {
                // s = 0 with r < 15 is end of block; with r = 15 it is a run of sixteen zeros.
                if (r < 15)
                {
                    break;
                }
                k += 16;
                continue;
            }
            k += r;
            // A run past the last coefficient ends the block instead of writing outside it.
            if (k > 63)
            {
                break;
            }
            coefficients[ZigZag[k]] = (short)Extend(reader.ReadBits(data, s), s);
            k++;
        }
    }

    /// <summary>
    /// First AC pass of a progressive band: coefficients are stored scaled by 2^al, and an
    /// end-of-band run lets the following blocks skip decoding entirely.
    /// </summary>
    private void DecodeAcFirst(ref BitReader reader, ReadOnlySpan<byte> data, Component c, Span<short> coefficients,
        int ss, int se, int al)
    {
        // A block inside a pending run keeps all its band coefficients at zero and reads no bits.
        if (_eobRun > 0)
        {
            _eobRun--;
            return;
        }
        var ac = _acTables[c.AcTable] ?? throw new InvalidDataException("A JPEG scan uses a missing AC Huffman table.");
        for (var k = ss; k <= se; k++)
        {
            var rs = ac.Decode(ref reader, data);
            var s = rs & 0xF;
            var r = rs >> 4;
            if (s == 0)
            {
                if (r < 15)
                {
                    // The run counts this block too, hence the minus one. For example, r = 2 with
                    // extra bits 3 gives 4 - 1 + 3 = 6 further blocks to skip.
                    _eobRun = (1 << r) - 1;
                    if (r > 0)
                    {
                        _eobRun += reader.ReadBits(data, r);
                    }
                    break;
                }
                // Sixteen zeros: fifteen here plus the loop's own increment.
                k += 15;
                continue;
            }
            k += r;
            if (k > 63) break;
            coefficients[ZigZag[k]] = (short)(Extend(reader.ReadBits(data, s), s) * (1 << al));
        }
    }

    /// <summary>
    /// AC refinement of a band. New coefficients of magnitude 2^al are placed in zero positions,
    /// and every coefficient already non-zero that the walk passes gets one correction bit.
    /// </summary>
    private void DecodeAcRefine(ref BitReader reader, ReadOnlySpan<byte> data, Component c, Span<short> coefficients,
        int ss, int se, int al)
    {
        // The two values one refinement step adds, ±2^al. They are also the values a newly found
        // coefficient takes.
        var positive = (short)(1 << al);
        var negative = (short)(-1 << al);
        var k = ss;
        if (_eobRun <= 0)
        {
            var ac = _acTables[c.AcTable] ?? throw new InvalidDataException("A JPEG scan uses a missing AC Huffman table.");
            for (; k <= se; k++)
            {
                var rs = ac.Decode(ref reader, data);
                var s = rs & 0xF;
                var r = rs >> 4;
                // Zero means no new coefficient comes with this symbol: either a run of sixteen
                // zero positions (r = 15) or, with r < 15, an end of band.
                short historyCorrection = 0;
                if (s == 0)
                {
                    // An end-of-band run: the rest of this block is refined below.
                    if (r < 15)
                    {
                        // Unlike the first pass, the run includes this block, and the trailing
                        // loop refines the rest of this block and then counts the block off.
                        _eobRun = 1 << r;
                        if (r > 0)
                        {
                            _eobRun += reader.ReadBits(data, r);
                        }
                        break;
                    }
                }
                else
                {
                    // One bit gives the sign of the new coefficient: set means +2^al.
                    historyCorrection = reader.ReadBit(data) != 0 ? positive : negative;
                }

                // Walks forward through the band. Coefficients with history take a correction bit
                // and do not count toward the run; r zero positions are skipped, and the next zero
                // position takes the new coefficient. For example, r = 2 places it at the third
                // zero reached.
                for (; k <= se; k++)
                {
                    var z = ZigZag[k];
                    if (coefficients[z] != 0)
                    {
                        RefineBit(ref reader, data, coefficients, z, positive, negative);
                    }
                    else
                    {
                        if (r == 0)
                        {
                            if (historyCorrection != 0)
                            {
                                coefficients[z] = historyCorrection;
                            }
                            break;
                        }
                        r--;
                    }
                }
            }
        }
        // Reached either with a run already pending on entry or after an end-of-band symbol above.
        // Only coefficients with history are refined, and then one block is counted off the run.
        if (_eobRun > 0)
        {
            for (; k <= se; k++)
            {
                var z = ZigZag[k];
                if (coefficients[z] != 0)
                {
                    RefineBit(ref reader, data, coefficients, z, positive, negative);
                }
            }
            _eobRun--;
        }
    }

    /// <summary>
    /// Reads one correction bit. When the bit is set and bit al of the coefficient is clear, the
    /// magnitude grows by 2^al in the coefficient's own sign.
    /// </summary>
    private static void RefineBit(ref BitReader reader, ReadOnlySpan<byte> data, Span<short> coefficients, int z,
        short positive, short negative)
    {
        if (reader.ReadBit(data) != 0 && (coefficients[z] & positive) == 0)
        {
            coefficients[z] += (short)(coefficients[z] >= 0 ? positive : negative);
        }
    }

    /// <summary>
    /// Turns the size-bit value into a signed number. Values with the top bit set are positive as
    /// they stand; the rest map below zero. For example, 3 bits: 5 stays 5, 2 becomes 2 - 8 + 1 =
    /// -5.
    /// </summary>
    private static int Extend(int value, int bits) => value >= 1 << (bits - 1) ? value : value - (1 << bits) + 1;

    /// <summary>
    /// The samples are interleaved, one plane per component, at the size of the image.
    /// Four component images with an Adobe marker are inverted back to their true colours.
    /// </summary>
    private byte[] Output(int? colorTransformOverride)
    {
        // Each component becomes one image-sized byte plane. The stack buffer is the IDCT
        // workspace, reused for every block.
        var planes = new byte[_components.Length][];
        Span<int> tmp = stackalloc int[64];
        for (var i = 0; i < _components.Length; i++)
        {
            var c = _components[i];
            var table = _quantTables[c.QuantTable] ?? throw new InvalidDataException("A JPEG component uses a missing quantization table.");
            // Planes cover every stored block, padding included, so the transform can write whole
            // 8 by 8 blocks. Upsample later crops to the image size.
            var planeWidth = c.StorageBlocksPerLine * 8;
            // The number of block rows is taken back from the array size, which ReadFrame set to
            // _mcusPerColumn * V rows.
            var blockRows = c.Coefficients.Length / 64 / c.StorageBlocksPerLine;
            var plane = new byte[planeWidth * blockRows * 8];
            for (var row = 0; row < blockRows; row++)
            {
                for (var col = 0; col < c.StorageBlocksPerLine; col++)
                {
                    InverseDct(c.Coefficients.AsSpan(((row * c.StorageBlocksPerLine) + col) * 64, 64), table, tmp,
                        plane.AsSpan((row * 8 * planeWidth) + (col * 8)), planeWidth);
                }
            }
            planes[i] = Upsample(c, plane, planeWidth);
        }

        var components = _components.Length;
        // Output is pixel-major: each pixel's components sit next to each other in frame order.
        var output = new byte[Width * Height * components];
        var size = Width * Height;
        for (var i = 0; i < components; i++)
        {
            var plane = planes[i];
            for (var p = 0; p < size; p++)
            {
                output[(p * components) + i] = plane[p];
            }
        }

        // A three-component JPEG carries YCbCr unless an Adobe APP14 marker with transform
        // zero says otherwise or its components are the RGB ids 'R','G','B'. An explicit
        // colour transform overrides both.
        var transform = components switch
        {
            3 => colorTransformOverride ?? (HasAdobe ? AdobeTransform : IsRgbIds() ? 0 : 1),
            // A four-component JPEG carries YCCK when its Adobe marker says transform 2, CMYK otherwise.
            4 => HasAdobe && AdobeTransform == 2 ? 2 : 0,
            _ => 0
        };
        if (transform != 0)
        {
            ConvertYcc(output, components);
        }
        // This runs after any YCCK conversion and flips all four channels, including the CMY that
        // ConvertYcc had already inverted.
        if (components == 4 && HasAdobe)
        {
            // Adobe writers store CMYK inverted.
            for (var i = 0; i < output.Length; i++)
            {
                output[i] = (byte)(255 - output[i]);
            }
        }
        return output;
    }

    /// <summary>
    /// Compares the first three frame ids with the characters 'R', 'G' and 'B'; it is called only
    /// when there are three components.
    /// </summary>
    private bool IsRgbIds()
    {
        return _components[0].Id == 'R' && _components[1].Id == 'G' && _components[2].Id == 'B';
    }

    /// <remarks>
    /// The fixed-point YCbCr to RGB conversion; a fourth component (YCCK) leaves the first
    /// three as inverted CMY.
    /// </remarks>
    private static void ConvertYcc(byte[] samples, int n)
    {
        // Converts n-sample pixels in place and reads only the first three samples of each.
        // Multipliers are scaled by 65536 and rounded by adding 32768 before the shift.
        for (var start = 0; start < samples.Length; start += n)
        {
            int y = samples[start], cb = samples[start + 1] - 128, cr = samples[start + 2] - 128;
            // For example, Y 100 and Cr +10 add (918810 + 32768) >> 16 = 14, giving red 114.
            samples[start] = Clamp(y + ((91881 * cr + 32768) >> 16));
            samples[start + 1] = Clamp(y + ((-22554 * cb - 46802 * cr + 32768) >> 16));
            samples[start + 2] = Clamp(y + ((116130 * cb + 32768) >> 16));
            if (n == 4)
            {
                // YCCK comes out as CMY inverted the same way Adobe writers store it.
                samples[start] = (byte)(255 - samples[start]);
                samples[start + 1] = (byte)(255 - samples[start + 1]);
                samples[start + 2] = (byte)(255 - samples[start + 2]);
            }
        }
    }

    /// <remarks>
    /// 2x1 and 2x2 chroma is interpolated with libjpeg's fancy filters, which weight the nearer
    /// sample three to one; the edge columns repeat the unpaired sample. Other ratios are
    /// nearest-neighbour.
    /// </remarks>
    private byte[] Upsample(Component c, byte[] plane, int planeWidth)
    {
        // Integer ratios, since ReadFrame admits only factors that divide the largest ones; for
        // example, chroma with H 1 under _maxH 2 has rh 2.
        var rh = _maxH / c.H;
        var rv = _maxV / c.V;
        var result = new byte[Width * Height];
        if (rh == 1 && rv == 1)
        {
            for (var row = 0; row < Height; row++)
            {
                // Full-resolution components need only a crop of the padded plane to Width by
                // Height.
                plane.AsSpan(row * planeWidth, Width).CopyTo(result.AsSpan(row * Width));
            }
            return result;
        }
        // The filters write 2 * c.Width samples, which can be more than Width when the chroma
        // width was rounded up, so the row buffer covers both.
        var near = new byte[Math.Max(c.Width * rh, Width) + 2];
        if (rh == 2 && rv == 1 && _maxH % c.H == 0)
        {
            for (var row = 0; row < Height; row++)
            {
                FancyH2V1(plane.AsSpan(row * planeWidth, c.Width), near);
                // Only the first Width filtered samples are kept.
                near.AsSpan(0, Width).CopyTo(result.AsSpan(row * Width));
            }
            return result;
        }
        if (rh == 2 && rv == 2 && _maxH % c.H == 0 && _maxV % c.V == 0)
        {
            for (var row = 0; row < Height; row++)
            {
                // y is the chroma row this output row lies nearest to.
                var y = row / 2;
                // The other chroma row blended in is the one above for even output rows and the
                // one below for odd rows, clamped to the plane's edges. For example, row 0 blends
                // chroma row 0 with itself.
                var parity = (row & 1) == 0 ? Math.Max(0, y - 1) : Math.Min(c.Height - 1, y + 1);
                FancyH2V2(plane.AsSpan(y * planeWidth, c.Width), plane.AsSpan(parity * planeWidth, c.Width),
                    near);
                near.AsSpan(0, Width).CopyTo(result.AsSpan(row * Width));
            }
            return result;
        }
        // The sampling factors the fancy filters do not exist for (3:1, 4:x and so on)
        // are nearest-neighbour.
        for (var row = 0; row < Height; row++)
        {
            // Source row and column come from the scaled index, clamped to the stored plane. For
            // example, rh 4 maps output columns 0 to 3 onto chroma column 0.
            var source = plane.AsSpan(Math.Min(row * c.V / _maxV, plane.Length / planeWidth - 1) * planeWidth,
                planeWidth);
            for (var column = 0; column < Width; column++)
            {
                result[(row * Width) + column] = source[Math.Min(column * c.H / _maxH, planeWidth - 1)];
            }
        }
        return result;
    }

    /// <summary>
    /// Doubles a row: each output sample is three parts its nearest input sample and one part
    /// the next one out; the first and last samples are copied.
    /// </summary>
    private static void FancyH2V1(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // A one-sample row simply doubles.
        var width = input.Length;
        if (width == 1)
        {
            output[0] = output[1] = input[0];
            return;
        }
        output[0] = input[0];
        // For example, input [10, 20] gives [10, (30 + 20 + 2) >> 2 = 13, (60 + 10 + 1) >> 2 = 17,
        // 20]. The rounding alternates between 1 and 2.
        output[1] = (byte)((input[0] * 3 + input[1] + 2) >> 2);
        for (var i = 1; i < width - 1; i++)
        {
            var center = input[i] * 3;
            output[2 * i] = (byte)((center + input[i - 1] + 1) >> 2);
            output[(2 * i) + 1] = (byte)((center + input[i + 1] + 2) >> 2);
        }
        output[(2 * width) - 2] = (byte)((input[width - 1] * 3 + input[width - 2] + 1) >> 2);
        output[(2 * width) - 1] = input[width - 1];
    }

    /// <summary>
    /// The two-by-two filter: each column a 3:1 blend of the nearer and the farther row, and
    /// each output sample a 3:1 blend of its nearest column and the next, rounded by 8 and 7.
    /// </summary>
    private static void FancyH2V2(ReadOnlySpan<byte> near, ReadOnlySpan<byte> far, Span<byte> output)
    {
        var width = near.Length;
        int wrote;
        {
            var nearColumn = near[0];
            var farColumn = far[0];
            // Each column sum weighs the nearer row three times and the farther row once, so a sum
            // is four times a row value. Output then divides by 16 after the horizontal 3:1
            // weighting.
            var verticalDelta = nearColumn * 3 + farColumn;
            if (width == 1)
            {
                output[0] = (byte)((verticalDelta * 4 + 8) >> 4);
                output[1] = (byte)((verticalDelta * 4 + 7) >> 4);
                return;
            }
            var horizontalDelta = near[1] * 3 + far[1];
            // The outer columns weigh their own column sum four times. For example, with rows [10,
            // 20] above and below, the sums are 40 and 80, and the output is [10, (120 + 80 + 7)
            // >> 4 = 12, (240 + 40 + 8) >> 4 = 18, 20].
            output[0] = (byte)((verticalDelta * 4 + 8) >> 4);
            output[1] = (byte)((verticalDelta * 3 + horizontalDelta + 7) >> 4);
            int previousVertical = verticalDelta, nextVertical = horizontalDelta;
            // The loop carries the previous and current column sums, so each input column is
            // summed only once.
            for (var i = 1; i < width - 1; i++)
            {
                horizontalDelta = near[i + 1] * 3 + far[i + 1];
                output[2 * i] = (byte)((nextVertical * 3 + previousVertical + 8) >> 4);
                output[(2 * i) + 1] = (byte)((nextVertical * 3 + horizontalDelta + 7) >> 4);
                previousVertical = nextVertical;
                nextVertical = horizontalDelta;
            }
            wrote = (2 * width) - 2;
            output[wrote] = (byte)((nextVertical * 3 + previousVertical + 8) >> 4);
            output[wrote + 1] = (byte)((nextVertical * 4 + 7) >> 4);
        }
    }

    /// <summary>
    /// libjpeg's integer slow inverse DCT, with the dequantization folded into it.
    /// </summary>
    internal static void InverseDct(
        ReadOnlySpan<short> input, ReadOnlySpan<ushort> quant, Span<int> ws, Span<byte> output, int stride)
    {
        // Pass one works down each of the eight columns of the natural-order block, dequantizing
        // as it reads, and writes scaled intermediate values to ws in the same layout.
        for (var x = 0; x < 8; x++)
        {
            // When rows 1 to 7 of a column are zero, its inverse transform is the dequantized DC
            // spread down the column. The << 2 keeps it at the scale of the >> 11 below.
            if (input[8 + x] == 0 && input[16 + x] == 0 && input[24 + x] == 0 && input[32 + x] == 0
                && input[40 + x] == 0 && input[48 + x] == 0 && input[56 + x] == 0)
            {
                // An all-AC-zero column is a constant.
                var dcval = (input[x] * quant[x]) << 2;
                for (var y = 0; y < 8; y++)
                {
                    ws[(y * 8) + x] = dcval;
                }
                continue;
            }

            int tmp0, tmp1, tmp2, tmp3;
            // Even part from coefficients 2 and 6, computed with multipliers scaled by
            // 2^ConstBits.
            tmp0 = input[16 + x] * quant[16 + x];
            tmp1 = input[48 + x] * quant[48 + x];
            var z1 = (tmp0 + tmp1) * 4433;
            tmp2 = z1 + (tmp1 * -15137);
            tmp3 = z1 + (tmp0 * 6270);

            tmp0 = input[x] * quant[x];
            tmp1 = input[32 + x] * quant[32 + x];
            // Coefficients 0 and 4 are shifted up by ConstBits to match the scale of the products.
            var tmp10 = (tmp0 + tmp1) << ConstBits;
            var tmp11 = (tmp0 - tmp1) << ConstBits;
            int tmp12 = tmp10 + tmp3, tmp13 = tmp10 - tmp3, tmp14 = tmp11 + tmp2, tmp15 = tmp11 - tmp2;

            tmp0 = input[56 + x] * quant[56 + x];
            tmp1 = input[40 + x] * quant[40 + x];
            tmp2 = input[24 + x] * quant[24 + x];
            tmp3 = input[8 + x] * quant[8 + x];
            OddPart(ref tmp0, ref tmp1, ref tmp2, ref tmp3);

            // The shift of 11 is ConstBits minus two, with half of 2^11 added for rounding. Two
            // fraction bits are left for pass two.
            ws[x] = (tmp12 + tmp3 + 1024) >> 11;
            ws[56 + x] = (tmp12 - tmp3 + 1024) >> 11;
            ws[8 + x] = (tmp14 + tmp2 + 1024) >> 11;
            ws[48 + x] = (tmp14 - tmp2 + 1024) >> 11;
            ws[16 + x] = (tmp15 + tmp1 + 1024) >> 11;
            ws[40 + x] = (tmp15 - tmp1 + 1024) >> 11;
            ws[24 + x] = (tmp13 + tmp0 + 1024) >> 11;
            ws[32 + x] = (tmp13 - tmp0 + 1024) >> 11;
        }

        // Pass two transforms each row of ws and writes eight bytes per output row, stride bytes
        // apart in the plane.
        for (var y = 0; y < 8; y++)
        {
            var row = ws.Slice(y * 8, 8);
            var target = output.Slice(y * stride, 8);
            // A row that is all zero apart from its first value is flat. (x + 16) >> 5 removes the
            // two pass-one bits and the divide by 8, and + 128 restores the level. For example, DC
            // 8 with quantizer 16 is 512 in ws and gives 16 + 128 = 144.
            if (row[1] == 0 && row[2] == 0 && row[3] == 0 && row[4] == 0 && row[5] == 0 && row[6] == 0 && row[7] == 0)
            {
                target.Fill(Clamp(((row[0] + 16) >> 5) + 128));
                continue;
            }

            int tmp0, tmp1, tmp2, tmp3;
            tmp2 = row[2];
            tmp3 = row[6];
            var z1 = (tmp2 + tmp3) * 4433;
            tmp2 = z1 + (tmp3 * -15137);
            tmp3 = z1 + (row[2] * 6270);

            // Same structure as pass one, with the row's values read directly because they are
            // already dequantized.
            tmp0 = (row[0] + row[4]) << ConstBits;
            tmp1 = (row[0] - row[4]) << ConstBits;
            int tmp10 = tmp0 + tmp3, tmp13 = tmp0 - tmp3, tmp11 = tmp1 + tmp2, tmp14 = tmp1 - tmp2;

            tmp0 = row[7];
            tmp1 = row[5];
            tmp2 = row[3];
            tmp3 = row[1];
            OddPart(ref tmp0, ref tmp1, ref tmp2, ref tmp3);

            // The shift of 18 is ConstBits plus the two pass-one bits plus 3 for the divide by 8,
            // with 2^17 added for rounding. The result is level-shifted by 128 and clamped to a
            // byte.
            target[0] = Clamp(((tmp10 + tmp3 + 131072) >> 18) + 128);
            target[7] = Clamp(((tmp10 - tmp3 + 131072) >> 18) + 128);
            target[1] = Clamp(((tmp11 + tmp2 + 131072) >> 18) + 128);
            target[6] = Clamp(((tmp11 - tmp2 + 131072) >> 18) + 128);
            target[2] = Clamp(((tmp14 + tmp1 + 131072) >> 18) + 128);
            target[5] = Clamp(((tmp14 - tmp1 + 131072) >> 18) + 128);
            target[3] = Clamp(((tmp13 + tmp0 + 131072) >> 18) + 128);
            target[4] = Clamp(((tmp13 - tmp0 + 131072) >> 18) + 128);
        }
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    // The QM-coder probability estimation table of ITU-T T.81, packed as libjpeg packs it: Qe in
    // the upper half, the next state after an MPS in the second byte, the MPS switch flag in
    // bit 7 and the next state after an LPS below it. State 113 is the fixed one-half state.
    private static ReadOnlySpan<int> ArithmeticStates =>
        [
            1511850369, 629539342, 286524176, 134939666, 64488724, 31065623, 15009561, 7276572,
            3541278, 1706529, 854819, 396297, 199946, 68876, 1518276495, 1059393572,
            754061606, 545002023, 398005032, 293737514, 216995115, 161551917, 120526638, 89921584,
            67508529, 50534963, 37755700, 28384310, 21241144, 16064057, 12001083, 9052220,
            6824254, 5120575, 3875616, 2885921, 1524704677, 1212950080, 973940545, 787556419,
            639576388, 523446853, 430451526, 353905736, 293023049, 242495050, 201011019, 167260237,
            140587342, 117846607, 97334064, 81671218, 68105522, 56833587, 47462196, 39598133,
            33044790, 27540023, 23083832, 19217465, 16137530, 13319739, 11222845, 9379901,
            1527923137, 1292124752, 1093419857, 936920146, 803751251, 691816020, 595150678, 517949527,
            447301975, 391006792, 337922888, 295455818, 258690378, 223432267, 196497229, 171978829,
            1479692752, 1293701720, 1133400921, 1004360794, 888034651, 783177308, 697980765, 622217046,
            1433426392, 1286167135, 1155095392, 1042439265, 941907299, 850681443, 773281373, 1453875423,
            1330012517, 1206215270, 1104110439, 1010656360, 928931171, 1378969193, 1276077930, 1178167403,
            1096704871, 1445423849, 1357343596, 1267033965, 1435987310, 1347382127, 1511026670, 1428319600,
            1508601840, 1511879025
        ];

    /// <summary>
    /// Decodes a lossless scan straight into the component sample planes. Each sample is a
    /// Huffman-coded difference added to a prediction from its already decoded neighbours.
    /// </summary>
    private int ReadLosslessScan(Component[] scan, int predictor, int pointTransform, int dataStart)
    {
        // Predictor 0 is valid only in hierarchical mode, which is rejected, so 1 to 7 are
        // accepted.
        if (predictor is < 1 or > 7)
        {
            throw new InvalidDataException($"Lossless JPEG predictor {predictor} is not supported; only 1 to 7.");
        }
        if (pointTransform >= _precision)
        {
            throw new InvalidDataException("The lossless JPEG point transform is not smaller than the precision.");
        }

        var nonInterleaved = scan.Length == 1;
        // Interleaved scans step over MCUs of H by V samples per component; a single-component
        // scan steps over single samples.
        var columns = nonInterleaved ? scan[0].Width : _mcusPerLine;
        var rows = nonInterleaved ? scan[0].Height : _mcusPerColumn;
        var rowsPerRestart = 0;
        if (_restartInterval > 0)
        {
            // Restarts are handled only at row boundaries. For example, 640 columns with an
            // interval of 1280 gives a restart every two rows.
            if (_restartInterval % columns != 0)
            {
                throw new InvalidDataException("Lossless JPEG restart intervals that do not end on a row are not supported.");
            }
            rowsPerRestart = _restartInterval / columns;
        }

        var tables = new HuffmanTable[scan.Length];
        for (var i = 0; i < scan.Length; i++)
        {
            tables[i] = _dcTables[scan[i].DcTable] ?? throw new InvalidDataException("A JPEG scan uses a missing DC Huffman table.");
            scan[i].PointTransform = pointTransform;
        }

        var data = _data.Span;
        var reader = new BitReader(data, dataStart);
        // The prediction for the first sample of a restart interval is half the range after the
        // point transform. For example, 12-bit samples with Pt 2 start at 1 << 9 = 512.
        var initial = 1 << (_precision - pointTransform - 1);
        for (var row = 0; row < rows; row++)
        {
            // Before the first row of each new interval, the reader moves past the RSTn marker and
            // drops its buffered bits.
            if (rowsPerRestart > 0 && row > 0 && row % rowsPerRestart == 0)
            {
                reader.SkipToRestart(data);
            }
            for (var column = 0; column < columns; column++)
            {
                for (var i = 0; i < scan.Length; i++)
                {
                    var c = scan[i];
                    var v = nonInterleaved ? 1 : c.V;
                    var h = nonInterleaved ? 1 : c.H;
                    for (var dy = 0; dy < v; dy++)
                    {
                        var y = (row * v) + dy;
                        for (var dx = 0; dx < h; dx++)
                        {
                            var x = (column * h) + dx;
                            // Lossless differences reuse the DC tables. Categories above 16 cannot
                            // be represented and are rejected.
                            var category = tables[i].Decode(ref reader, data);
                            if (category > 16)
                            {
                                throw new InvalidDataException("A lossless JPEG difference has a category above 16.");
                            }
                            // Category 16 has no extra bits and always means 32768.
                            var difference = category switch
                            {
                                0 => 0,
                                16 => 32768,
                                _ => Extend(reader.ReadBits(data, category), category)
                            };
                            // Padding samples of an edge MCU are still decoded, to keep the
                            // bitstream in step, but they are not stored.
                            if (x < c.Width && y < c.Height)
                            {
                                // The first row of each restart interval is predicted as the image's first row.
                                var firstRow = rowsPerRestart > 0 ? y % (rowsPerRestart * v) == 0 : y == 0;
                                // The sum wraps modulo 65536. For example, a prediction of 65535
                                // plus a difference of 1 stores 0.
                                c.Samples[(y * c.Width) + x] = (ushort)((Predict(c.Samples, c.Width, x, y, firstRow,
                                    predictor, initial) + difference) & 0xFFFF);
                            }
                        }
                    }
                }
            }
        }
        return reader.EndPosition(data);
    }

    /// <summary>
    /// Computes the lossless prediction for sample (x, y) of a plane of the given width from
    /// samples already written to its left and above.
    /// </summary>
    private static int Predict(ushort[] plane, int width, int x, int y, bool firstRow, int predictor, int initial)
    {
        var index = (y * width) + x;
        // First row: the left neighbour, or the initial value at column 0.
        if (firstRow)
        {
            return x != 0 ? plane[index - 1] : initial;
        }
        // First column below the first row: the sample above, whatever the predictor.
        if (x == 0)
        {
            return plane[index - width];
        }
        int left = plane[index - 1], above = plane[index - width], aboveLeft = plane[index - width - 1];
        // For example, left 100, above 110 and above-left 105 give 105 under predictor 4, 102
        // under 5 and 107 under 6; the default is predictor 7, which gives 105.
        return predictor switch
        {
            1 => left,
            2 => above,
            3 => aboveLeft,
            4 => left + above - aboveLeft,
            5 => left + ((above - aboveLeft) >> 1),
            6 => above + ((left - aboveLeft) >> 1),
            _ => (left + above) >> 1
        };
    }

    /// <summary>
    /// Clears the statistics a scan uses, and its DC predictors and contexts, at the start of
    /// the scan and at each restart.
    /// </summary>
    private void ResetArithmetic(Component[] scan, bool dc, bool ac)
    {
        // DC statistics, predictors and contexts are cleared only for scans that decode first DC
        // values, and AC statistics only for scans that decode AC. Tables shared by several
        // components are cleared once per component, with the same result.
        foreach (var c in scan)
        {
            if (dc)
            {
                Array.Clear(Arithmetic.DcStats[c.DcTable]);
                c.Predictor = 0;
                c.DcContext = 0;
            }
            if (ac)
            {
                Array.Clear(Arithmetic.AcStats[c.AcTable]);
            }
        }
    }

    /// <summary>
    /// Lazily created, so DAC markers and arithmetic scans share one set of conditioning values and
    /// statistics.
    /// </summary>
    private ArithmeticState Arithmetic => _arithmeticState ??= new ArithmeticState();

    // Thrown when a magnitude overflows or a run passes the end of the band.
    private static InvalidDataException CorruptArithmetic() =>
        new("The JPEG arithmetic-coded data is corrupt.");

    /// <summary>
    /// Canonical Huffman decoder. Codes of up to LookupBits bits are resolved by one table lookup;
    /// longer codes are matched bit by bit against the largest code of each length.
    /// </summary>
    private sealed class HuffmanTable
    {
        private const int LookupBits = 9;
        private readonly byte[] _values;
        private readonly int[] _maxCode = new int[18];
        private readonly int[] _valueOffset = new int[18];
        /// <summary>
        /// Each entry packs the code length in the high byte and the value in the low byte. Zero
        /// means the peeked bits start no code of nine bits or fewer.
        /// </summary>
        private readonly ushort[] _lookup = new ushort[1 << LookupBits];

        public HuffmanTable(ReadOnlySpan<byte> counts, ReadOnlySpan<byte> values)
        {
            _values = values.ToArray();
            var code = 0;
            var index = 0;
            for (var length = 1; length <= 16; length++)
            {
                var count = counts[length - 1];
                // Codes are assigned in increasing order within each length. More codes than
                // 2^length can hold is rejected.
                if (code + count > 1 << length)
                {
                    throw new InvalidDataException($"A JPEG Huffman table is over-subscribed: {code + count} codes of length {length}.");
                }
                // Subtracting the first code of this length turns a code into an index into
                // _values. For example, if length 3 starts at code 2 and value index 1, the offset
                // is -1, and code 4 maps to value 3.
                _valueOffset[length] = index - code;
                if (count > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        // For example, a two-bit code 00 fills lookup entries 0 to 127, since
                        // every 9-bit peek starting with 00 decodes to it.
                        if (length <= LookupBits)
                        {
                            // Every lookup index that starts with this code holds its length and value.
                            var shift = LookupBits - length;
                            for (var fill = 0; fill < 1 << shift; fill++)
                            {
                                _lookup[(code << shift) | fill] = (ushort)((length << 8) | _values[index]);
                            }
                        }
                        code++;
                        index++;
                    }
                    // The largest code of this length; -1 when the length has no codes, so no code
                    // can match.
                    _maxCode[length] = code - 1;
                }
                else
                {
                    _maxCode[length] = -1;
                }
                // Doubling moves to the first code of the next length, as canonical codes require.
                code <<= 1;
            }
            _maxCode[17] = int.MaxValue;
        }

        public int Decode(ref BitReader reader, ReadOnlySpan<byte> data)
        {
            // Past the end of the data, the peek is padded with zero bits.
            var peek = reader.PeekBits(data, LookupBits);
            var entry = _lookup[peek];
            if (entry != 0)
            {
                // Only the code's own length is consumed; the remaining peeked bits stay buffered.
                reader.Skip(entry >> 8);
                return entry & 0xFF;
            }
            // Nothing was consumed on the fast path, so the slow path reads the code again from
            // its first bit.
            var code = 0;
            for (var length = 1; length <= 16; length++)
            {
                code = (code << 1) | reader.ReadBit(data);
                if (code <= _maxCode[length])
                {
                    return _values[code + _valueOffset[length]];
                }
            }
            throw new InvalidDataException("The JPEG data contains an invalid Huffman code.");
        }
    }

    /// <summary>
    /// Reads entropy-coded bits most significant first. Stuffed bytes are removed as it goes, and
    /// zeros are supplied once a marker or the end is reached. It is passed by ref, so each call
    /// advances the caller's position.
    /// </summary>
    private ref struct BitReader
    {
        private int _position;
        /// <summary>
        /// Valid bits are left-aligned, with the next bit in bit 31 and _count bits valid.
        /// </summary>
        private uint _buffer;
        private int _count;

        public BitReader(ReadOnlySpan<byte> data, int position)
        {
            _buffer = 0;
            _count = 0;
            _position = position;
        }

        public int PeekBits(ReadOnlySpan<byte> data, int bits)
        {
            Fill(data, bits);
            // Peeking fills the buffer but consumes nothing; Skip then drops the length actually
            // used.
            return (int)(_buffer >> (32 - bits));
        }

        public void Skip(int bits)
        {
            _buffer <<= bits;
            _count -= bits;
        }

        public int ReadBit(ReadOnlySpan<byte> data)
        {
            Fill(data, 1);
            var bit = _buffer >> 31;
            _buffer <<= 1;
            _count--;
            return (int)bit;
        }

        public int ReadBits(ReadOnlySpan<byte> data, int bits)
        {
            if (bits == 0)
            {
                return 0;
            }
            Fill(data, bits);
            var value = _buffer >> (32 - bits);
            _buffer <<= bits;
            _count -= bits;
            return (int)value;
        }

        /// <summary>Drops the buffered bits and moves past the next RSTn marker.</summary>
        public void SkipToRestart(ReadOnlySpan<byte> data)
        {
            _buffer = 0;
            _count = 0;
            // Scans byte by byte for the next RSTn. If none is found, position stays near the end
            // and later reads return zeros.
            while (_position + 1 < data.Length)
            {
                if (data[_position] == 0xFF && data[_position + 1] is >= 0xD0 and <= 0xD7)
                {
                    _position += 2;
                    return;
                }
                _position++;
            }
        }

        public readonly int EndPosition(ReadOnlySpan<byte> data)
        {
            var p = _position;
            // Moves past data bytes, stuffed 0xFF 0x00 pairs and RSTn markers, and stops on the
            // 0xFF of the first other marker, so Parse reads that marker next.
            while (p + 1 < data.Length && (data[p] != 0xFF || data[p + 1] is >= 0xD0 and <= 0xD7 or 0))
            {
                p++;
            }
            return p;
        }

        /// <summary>
        /// Adds whole bytes until at least bits are buffered. At most 16 bits are requested, so a
        /// byte placed at 24 - _count always fits in the 32-bit buffer.
        /// </summary>
        private void Fill(ReadOnlySpan<byte> data, int bits)
        {
            while (_count < bits)
            {
                // A stuffed 0xFF 0x00 is one 0xFF byte; at a marker or past the end, zeros are read.
                uint next = 0;
                if (_position < data.Length)
                {
                    var b = data[_position];
                    if (b == 0xFF)
                    {
                        // An 0xFF not followed by 0x00 is a marker. The position does not advance
                        // past it, so every later fill reads zeros there.
                        var following = _position + 1 >= data.Length ? 0 : data[_position + 1];
                        if (following == 0)
                        {
                            next = 0xFF;
                            _position += 2;
                        }
                    }
                    else
                    {
                        next = b;
                        _position++;
                    }
                }
                _buffer |= next << (24 - _count);
                _count += 8;
            }
        }
    }

    /// <summary>
    /// Arithmetic decoding state shared by the scans of one decoder. DcL, DcU and AcK start at the
    /// values that apply when no DAC marker sets them.
    /// </summary>
    private sealed class ArithmeticState
    {
        public byte[] DcL { get; } = new byte[4];
        public byte[] DcU { get; } = [1, 1, 1, 1];
        public byte[] AcK { get; } = [5, 5, 5, 5];
        /// <summary>
        /// Per table: DC bins for the zero, sign and first-magnitude decisions at context offsets 0
        /// to 19, with magnitude categories from 20. AC bins are three per coefficient index from
        /// 0, with categories at 189 and 217. Magnitude bits sit 14 above their category.
        /// </summary>
        public byte[][] DcStats { get; } = [new byte[64], new byte[64], new byte[64], new byte[64]];
        public byte[][] AcStats { get; } = [new byte[256], new byte[256], new byte[256], new byte[256]];
        /// <summary>
        /// A field so that it can be passed by ref to Decode, like the statistics bins, for sign
        /// and refinement decisions.
        /// </summary>
        public byte FixedBin = JpegDecoder.FixedBin;
    }

    /// <summary>
    /// QM-coder arithmetic decoder over the data span. _c is the code register, _a the interval
    /// size and _ct the count of bits left before the next byte is shifted in.
    /// </summary>
    private ref struct ArithmeticReader
    {
        private int _position;
        private bool _marker;
        private long _c;
        private long _a;
        private int _ct;

        public ArithmeticReader(int position)
        {
            _position = position;
            // A count of -16 makes the first Decode shift in two bytes before it sets up the
            // interval.
            _ct = -16;
        }

        /// <summary>The next bit, adapting the bin's state as the QM coder does.</summary>
        public int Decode(ReadOnlySpan<byte> data, ref byte st)
        {
            // Renormalizes: the interval is doubled until it reaches 0x8000. A new byte enters the
            // code register whenever the bit count runs out.
            while (_a < 0x8000)
            {
                if (--_ct < 0)
                {
                    // Past the end of the data, or at a marker, the coder is fed zeros.
                    _c = (_c << 8) + NextByte(data);
                    if ((_ct += 8) < 0 && ++_ct == 0)
                    {
                        // The two initial bytes are in: start the interval.
                        _a = 0x8000;
                    }
                }
                _a <<= 1;
            }
            // Bit 7 of a statistics bin holds the current more probable symbol, and the low seven
            // bits hold the index into ArithmeticStates.
            int state = st;
            var entry = ArithmeticStates[state & 0x7F];
            int nextIfLps = entry & 0xFF, nextIfMps = (entry >> 8) & 0xFF;
            // Qe, the estimated size of the less probable symbol's part, is the entry's upper
            // half. The interval left for the more probable symbol is what remains.
            long qe = (uint)entry >> 16;
            _a -= qe;
            // The code register holds _ct more bits than the interval, so the boundary is shifted
            // up to line up with it.
            var threshold = _a << _ct;
            // At or above the boundary is the less probable symbol's part, unless that part is the
            // larger one. In that case the symbols are exchanged and the more probable symbol is
            // decoded.
            if (_c >= threshold)
            {
                _c -= threshold;
                // The conditional exchange of the two symbols.
                if (_a < qe)
                {
                    _a = qe;
                    st = (byte)((state & 0x80) ^ nextIfMps);
                }
                else
                {
                    _a = qe;
                    // The next state comes from the LPS column. Its bit 7, the switch flag, flips
                    // the stored more probable symbol through the XOR.
                    st = (byte)((state & 0x80) ^ nextIfLps);
                    state ^= 0x80;
                }
            }
            else if (_a < 0x8000)
            {
                if (_a < qe)
                {
                    st = (byte)((state & 0x80) ^ nextIfLps);
                    state ^= 0x80;
                }
                else
                {
                    st = (byte)((state & 0x80) ^ nextIfMps);
                }
            }
            // The symbol decoded: the bin's more probable symbol, flipped when the less probable
            // symbol was chosen.
            return state >> 7;
        }

        /// <summary>Moves past the next restart marker and discards the coder's registers.</summary>
        public void Restart(ReadOnlySpan<byte> data)
        {
            // Searches from the current byte for an RSTn and then skips its two bytes. Without
            // one, the position ends at the end of the data.
            while (_position + 1 < data.Length
                   && !(data[_position] == 0xFF && data[_position + 1] is >= 0xD0 and <= 0xD7))
            {
                _position++;
            }
            _position = Math.Min(data.Length, _position + 2);
            _marker = false;
            _c = 0;
            _a = 0;
            // Clearing the registers and the marker flag makes the next Decode reload two bytes,
            // as at the start of a scan.
            _ct = -16;
        }

        public readonly int EndPosition(ReadOnlySpan<byte> data)
        {
            var p = _position;
            // Like the Huffman reader's end search, except that 0xFF 0xFF fill pairs are also
            // passed over before a marker.
            while (p + 1 < data.Length && (data[p] != 0xFF
                   || data[p + 1] is >= 0xD0 and <= 0xD7 or 0xFF or 0))
            {
                p++;
            }
            return p;
        }

        private int NextByte(ReadOnlySpan<byte> data)
        {
            if (_marker || _position >= data.Length)
            {
                return 0;
            }
            var b = data[_position];
            if (b != 0xFF)
            {
                _position++;
                return b;
            }
            // An 0xFF is either stuffed as 0xFF 0x00, after any fill bytes, or starts the
            // marker that ends the segment, after which zeros are read.
            var p = _position + 1;
            // Fill 0xFF bytes between a stuffed byte's prefix and its 0x00 are skipped.
            while (p < data.Length && data[p] == 0xFF)
            {
                p++;
            }
            if (p < data.Length && data[p] == 0x00)
            {
                _position = p + 1;
                return 0xFF;
            }
            // At a marker, the position is left on the last 0xFF before the marker code, and every
            // later call returns zero without reading.
            _marker = true;
            _position = p - 1;
            return 0;
        }
    }

    /// <summary>
    /// The arithmetic path for DCT frames, sequential or progressive. It decodes a scan's blocks in
    /// the same MCU and block order as the Huffman path.
    /// </summary>
    private int ReadArithmeticScan(Component[] scan, int ss, int se, int ah, int al, int dataStart)
    {
        var data = _data.Span;
        bool dc;
        // DC statistics belong to scans that decode first DC values. DC refinement scans use only
        // the fixed bin and never touch the DC statistics.
        dc = !_progressive || ss == 0 && ah == 0;
        bool ac;
        ac = !_progressive || ss != 0;
        ResetArithmetic(scan, dc, ac);
        var reader = new ArithmeticReader(dataStart);
        var nonInterleaved = scan.Length == 1;
        var mcus = nonInterleaved ? scan[0].BlocksPerLine * scan[0].BlocksPerColumn : _mcusPerLine * _mcusPerColumn;
        // Without restarts, the scan is one interval covering every MCU.
        var restartInterval = _restartInterval > 0 ? _restartInterval : mcus;
        for (var mcu = 0; mcu < mcus;)
        {
            var end = Math.Min(mcus, mcu + restartInterval);
            for (; mcu < end; mcu++)
            {
                if (nonInterleaved)
                {
                    var c = scan[0];
                    var block = (mcu / c.BlocksPerLine * c.StorageBlocksPerLine) + (mcu % c.BlocksPerLine);
                    DecodeArithmeticBlock(ref reader, data, c, c.Coefficients.AsSpan(block * 64, 64), ss, se, ah, al);
                    continue;
                }
                var mcuRow = mcu / _mcusPerLine;
                var mcuColumn = mcu % _mcusPerLine;
                foreach (var c in scan)
                {
                    for (var v = 0; v < c.V; v++)
                    {
                        for (var h = 0; h < c.H; h++)
                        {
                            var block = (((mcuRow * c.V) + v) * c.StorageBlocksPerLine) + (mcuColumn * c.H) + h;
                            DecodeArithmeticBlock(ref reader, data, c, c.Coefficients.AsSpan(block * 64, 64), ss, se,
                                ah, al);
                        }
                    }
                }
            }
            if (mcu < mcus)
            {
                // Between intervals, the coder skips the RSTn marker and then clears its
                // registers, the statistics, and the DC predictors and contexts this scan uses.
                reader.Restart(data);
                ResetArithmetic(scan, dc, ac);
            }
        }
        return reader.EndPosition(data);
    }

    /// <summary>
    /// Chooses the arithmetic procedure for one block by scan kind, the same way DecodeBlock does
    /// for Huffman scans.
    /// </summary>
    private void DecodeArithmeticBlock(ref ArithmeticReader reader, ReadOnlySpan<byte> data, Component c,
        Span<short> coefficients, int ss, int se, int ah, int al)
    {
        if (!_progressive)
        {
            // Sequential: the DC, then the whole AC band.
            ArithmeticDc(ref reader, data, c, coefficients, 0);
            ArithmeticAcFirst(ref reader, data, c, coefficients, 1, 63, 0);
            return;
        }
        if (ss == 0)
        {
            if (ah == 0)
            {
                ArithmeticDc(ref reader, data, c, coefficients, al);
            }
            else if (reader.Decode(data, ref Arithmetic.FixedBin) != 0)
            {
                coefficients[0] |= (short)(1 << al);
            }
            return;
        }
        if (ah == 0)
        {
            ArithmeticAcFirst(ref reader, data, c, coefficients, ss, se, al);
        }
        else
        {
            ArithmeticAcRefine(ref reader, data, c, coefficients, ss, se, al);
        }
    }

    /// <summary>The DC difference: zero or not, its sign, its magnitude class in unary, and its bits.</summary>
    private void ArithmeticDc(ref ArithmeticReader reader, ReadOnlySpan<byte> data, Component c,
        Span<short> coefficients, int al)
    {
        var table = c.DcTable;
        var arithmetic = Arithmetic;
        var stats = arithmetic.DcStats[table];
        var context = c.DcContext;
        // Decodes with the bins chosen by the previous difference's context. A zero difference
        // resets the context to zero and leaves the predictor unchanged.
        if (reader.Decode(data, ref stats[context]) == 0)
        {
            c.DcContext = 0;
        }
        else
        {
            var sign = reader.Decode(data, ref stats[context + 1]);
            var st = context + 2 + sign;
            // The first magnitude bin depends on the sign. A zero there means the difference is
            // ±1.
            var magnitude = reader.Decode(data, ref stats[st]);
            if (magnitude != 0)
            {
                // Further magnitude doublings use bins counting up from 20 and end at the first
                // zero. A magnitude reaching 0x8000 is rejected.
                st = 20;
                while (reader.Decode(data, ref stats[st]) != 0)
                {
                    if ((magnitude <<= 1) == 0x8000)
                    {
                        throw CorruptArithmetic();
                    }
                    st++;
                }
            }
            // The next context is set by comparing the magnitude with half of 2^L and half of 2^U.
            // For example, with L 0 and U 1 a difference of +5 reaches magnitude 4, which exceeds
            // 1, so the context becomes 12.
            c.DcContext = magnitude < 1 << arithmetic.DcL[table] >> 1
                ? 0
                : magnitude > 1 << arithmetic.DcU[table] >> 1 ? 12 + (sign * 4) : 4 + (sign * 4);
            // The bits below the top one are decoded from the bins 14 above the last category bin.
            // For example, magnitude 4 reads two bits; bits 0 and 0 give value 4, stored as 5
            // after the increment.
            int value = magnitude, st2 = st + 14;
            while ((magnitude >>= 1) != 0)
            {
                if (reader.Decode(data, ref stats[st2]) != 0)
                {
                    value |= magnitude;
                }
            }
            value++;
            // The predictor accumulates the signed difference before it is shifted by al, the same
            // way the Huffman DC path does.
            c.Predictor = (short)(c.Predictor + (sign != 0 ? -value : value));
        }
        coefficients[0] = (short)(c.Predictor << al);
    }

    private void ArithmeticAcFirst(ref ArithmeticReader reader, ReadOnlySpan<byte> data, Component c,
        Span<short> coefficients, int ss, int se, int al)
    {
        var table = c.AcTable;
        var arithmetic = Arithmetic;
        byte[] stats = arithmetic.AcStats[table];
        // For coefficient k, bin 3 * (k - 1) decides end of band, the next bin decides zero or
        // not, and the third starts the magnitude. A zero run advances k and the bin base
        // together.
        for (var k = ss; k <= se; k++)
        {
            // End of band.
            var st = 3 * (k - 1);
            if (reader.Decode(data, ref stats[st]) != 0)
            {
                return;
            }
            // The run of zero coefficients before the next non-zero one.
            while (reader.Decode(data, ref stats[st + 1]) == 0)
            {
                st += 3;
                if (++k > se)
                {
                    throw CorruptArithmetic();
                }
            }
            // The sign comes from the fixed bin, not from the table's statistics.
            var sign = reader.Decode(data, ref arithmetic.FixedBin);
            st += 2;
            // The same bin is decoded twice. First 0 gives magnitude 1; 1 then 0 gives 2; 1 then 1
            // moves on to the category bins.
            int value = reader.Decode(data, ref stats[st]);
            if (value != 0 && reader.Decode(data, ref stats[st]) != 0)
            {
                value <<= 1;
                // Low coefficient indexes, up to the DAC's Kx, use category bins from 189; higher
                // indexes use those from 217.
                st = k <= arithmetic.AcK[table] ? 189 : 217;
                while (reader.Decode(data, ref stats[st]) != 0)
                {
                    if ((value <<= 1) == 0x8000)
                    {
                        throw CorruptArithmetic();
                    }
                    st++;
                }
            }
            // As in ArithmeticDc, the bits below the top bit are read from bins 14 above the last
            // category bin. The result is incremented and then signed.
            int extraValue = value, st2 = st + 14;
            while ((value >>= 1) != 0)
            {
                if (reader.Decode(data, ref stats[st2]) != 0)
                {
                    extraValue |= value;
                }
            }
            extraValue++;
            // The signed magnitude is scaled by 2^al and stored at its natural position.
            coefficients[ZigZag[k]] = (short)((sign != 0 ? -extraValue : extraValue) << al);
        }
    }

    private void ArithmeticAcRefine(ref ArithmeticReader reader, ReadOnlySpan<byte> data, Component c,
        Span<short> coefficients, int ss, int se, int al)
    {
        byte[] stats = Arithmetic.AcStats[c.AcTable];
        var positive = (short)(1 << al);
        var negative = (short)(-1 << al);
        // The last coefficient already non-zero: no end of band can come before it.
        var kex = se;
        // kex is the last index in the band whose coefficient already has a value. End of band is
        // decoded only after it, since a coefficient with history still needs its correction bit.
        while (kex > 0 && coefficients[ZigZag[kex]] == 0)
        {
            kex--;
        }
        for (var k = ss; k <= se; k++)
        {
            var st = 3 * (k - 1);
            // Bin 3 * (k - 1) is the end-of-band decision. Once decoded as set, the rest of the
            // band is left as it is.
            if (k > kex && reader.Decode(data, ref stats[st]) != 0)
            {
                break;
            }
            for (;;)
            {
                ref var coefficient = ref coefficients[ZigZag[k]];
                // A coefficient with history gets one correction bit from its third bin. When set,
                // the magnitude grows by 2^al away from zero.
                if (coefficient != 0)
                {
                    if (reader.Decode(data, ref stats[st + 2]) != 0)
                    {
                        coefficient += (short)(coefficient < 0 ? negative : positive);
                    }
                    break;
                }
                // A zero coefficient either becomes ±2^al, with the sign from the fixed bin where
                // set means negative, or stays zero, and the walk moves to the next index. Running
                // past the band end is rejected.
                if (reader.Decode(data, ref stats[st + 1]) != 0)
                {
                    coefficient = reader.Decode(data, ref Arithmetic.FixedBin) != 0 ? negative : positive;
                    break;
                }
                st += 3;
                if (++k > se)
                {
                    throw CorruptArithmetic();
                }
            }
        }
    }

    /// <remarks>
    /// The fixed-point YCbCr conversion at any sample depth, the chroma centred on half the range.
    /// </remarks>
    private static void ConvertYccWide(int[] samples, int n, int max)
    {
        // Chroma is centred on half the range; for example, 12-bit samples have max 4095 and a
        // centre of 2048. The arithmetic is long, so wide values cannot overflow the scaled
        // products.
        var half = (long)(max + 1) / 2;
        for (var start = 0; start < samples.Length; start += n)
        {
            long y = samples[start], cb = samples[start + 1] - half, cr = samples[start + 2] - half;
            var red = y + ((91881 * cr + 32768) >> 16);
            var green = y + ((-22554 * cb - 46802 * cr + 32768) >> 16);
            var blue = y + ((116130 * cb + 32768) >> 16);
            samples[start] = (int)Math.Clamp(red, 0, max);
            samples[start + 1] = (int)Math.Clamp(green, 0, max);
            samples[start + 2] = (int)Math.Clamp(blue, 0, max);
            if (n == 4)
            {
                samples[start] = max - samples[start];
                samples[start + 1] = max - samples[start + 1];
                samples[start + 2] = max - samples[start + 2];
            }
        }
    }

    /// <remarks>
    /// Upsample over wide samples, with the same filters.
    /// </remarks>
    private int[] UpsampleWide(Component c, int[] plane, int planeWidth)
    {
        // Follows the same shapes as Upsample: crop at ratio 1, fancy filters at 2x1 and 2x2,
        // nearest-neighbour otherwise.
        var rh = _maxH / c.H;
        var rv = _maxV / c.V;
        var result = new int[Width * Height];
        if (rh == 1 && rv == 1)
        {
            for (var row = 0; row < Height; row++)
            {
                plane.AsSpan(row * planeWidth, Width).CopyTo(result.AsSpan(row * Width));
            }
            return result;
        }
        var near = new int[Math.Max(c.Width * rh, Width) + 2];
        if (rh == 2 && rv == 1)
        {
            for (var row = 0; row < Height; row++)
            {
                FancyH2V1(plane.AsSpan(row * planeWidth, c.Width), near);
                near.AsSpan(0, Width).CopyTo(result.AsSpan(row * Width));
            }
            return result;
        }
        if (rh == 2 && rv == 2)
        {
            for (var row = 0; row < Height; row++)
            {
                var y = row / 2;
                var parity = (row & 1) == 0 ? Math.Max(0, y - 1) : Math.Min(c.Height - 1, y + 1);
                FancyH2V2(plane.AsSpan(y * planeWidth, c.Width), plane.AsSpan(parity * planeWidth, c.Width),
                    near);
                near.AsSpan(0, Width).CopyTo(result.AsSpan(row * Width));
            }
            return result;
        }
        // The sampling factors the fancy filters do not exist for are nearest-neighbour.
        for (var row = 0; row < Height; row++)
        {
            var source = plane.AsSpan(Math.Min(row * c.V / _maxV, plane.Length / planeWidth - 1) * planeWidth,
                planeWidth);
            for (var column = 0; column < Width; column++)
            {
                result[(row * Width) + column] = source[Math.Min(column * c.H / _maxH, planeWidth - 1)];
            }
        }
        return result;
    }

    /// <summary>
    /// The int twin of the byte filter, with the same weights and rounding, so its output stays in
    /// the input's range.
    /// </summary>
    private static void FancyH2V1(ReadOnlySpan<int> input, Span<int> output)
    {
        var width = input.Length;
        if (width == 1)
        {
            output[0] = output[1] = input[0];
            return;
        }
        output[0] = input[0];
        output[1] = (input[0] * 3 + input[1] + 2) >> 2;
        for (var i = 1; i < width - 1; i++)
        {
            var center = input[i] * 3;
            output[2 * i] = (center + input[i - 1] + 1) >> 2;
            output[(2 * i) + 1] = (center + input[i + 1] + 2) >> 2;
        }
        output[(2 * width) - 2] = (input[width - 1] * 3 + input[width - 2] + 1) >> 2;
        output[(2 * width) - 1] = input[width - 1];
    }

    /// <summary>
    /// The int twin of the byte two-by-two filter, with the same column sums and rounding.
    /// </summary>
    private static void FancyH2V2(ReadOnlySpan<int> near, ReadOnlySpan<int> far, Span<int> output)
    {
        var width = near.Length;
        int wrote;
        {
            var nearColumn = near[0];
            var farColumn = far[0];
            var verticalDelta = nearColumn * 3 + farColumn;
            if (width == 1)
            {
                output[0] = (verticalDelta * 4 + 8) >> 4;
                output[1] = (verticalDelta * 4 + 7) >> 4;
                return;
            }
            var horizontalDelta = near[1] * 3 + far[1];
            output[0] = (verticalDelta * 4 + 8) >> 4;
            output[1] = (verticalDelta * 3 + horizontalDelta + 7) >> 4;
            int previousVertical = verticalDelta, nextVertical = horizontalDelta;
            for (var i = 1; i < width - 1; i++)
            {
                horizontalDelta = near[i + 1] * 3 + far[i + 1];
                output[2 * i] = (nextVertical * 3 + previousVertical + 8) >> 4;
                output[(2 * i) + 1] = (nextVertical * 3 + horizontalDelta + 7) >> 4;
                previousVertical = nextVertical;
                nextVertical = horizontalDelta;
            }
            wrote = (2 * width) - 2;
            output[wrote] = (nextVertical * 3 + previousVertical + 8) >> 4;
            output[wrote + 1] = (nextVertical * 4 + 7) >> 4;
        }
    }

    /// <summary>The 12-bit counterpart of <see cref="InverseDct"/>, in 64-bit arithmetic.</summary>
    internal static void InverseDct12(
        ReadOnlySpan<short> input, ReadOnlySpan<ushort> quant, Span<int> ws, Span<int> output, int stride)
    {
        // The shift of 17 is ConstBits plus one pass-one bit plus 3 for the divide by 8, with 2^16
        // added for rounding. The result is level-shifted by 2048 and clamped to 12 bits.
        int Out(long value) => (int)Math.Clamp(((value + 65536) >> 17) + 2048, 0, 4095);
        for (var x = 0; x < 8; x++)
        {
            if (input[8 + x] == 0 && input[16 + x] == 0 && input[24 + x] == 0 && input[32 + x] == 0
                && input[40 + x] == 0 && input[48 + x] == 0 && input[56 + x] == 0)
            {
                // A constant column keeps one extra fraction bit here, matching the >> 12 of the
                // full path.
                var dcval = (int)(input[x] * (long)quant[x] << 1);
                for (var y = 0; y < 8; y++)
                {
                    ws[(y * 8) + x] = dcval;
                }
                continue;
            }

            long tmp0, tmp1, tmp2, tmp3;
            tmp0 = input[16 + x] * (long)quant[16 + x];
            tmp1 = input[48 + x] * (long)quant[48 + x];
            var z1 = (tmp0 + tmp1) * 4433L;
            tmp2 = z1 + (tmp1 * -15137L);
            tmp3 = z1 + (tmp0 * 6270L);

            tmp0 = input[x] * (long)quant[x];
            tmp1 = input[32 + x] * (long)quant[32 + x];
            long tmp10 = (tmp0 + tmp1) << ConstBits, tmp11 = (tmp0 - tmp1) << ConstBits;
            long tmp12 = tmp10 + tmp3, tmp13 = tmp10 - tmp3, tmp14 = tmp11 + tmp2, tmp15 = tmp11 - tmp2;

            tmp0 = input[56 + x] * (long)quant[56 + x];
            tmp1 = input[40 + x] * (long)quant[40 + x];
            tmp2 = input[24 + x] * (long)quant[24 + x];
            tmp3 = input[8 + x] * (long)quant[8 + x];
            OddPartWide(ref tmp0, ref tmp1, ref tmp2, ref tmp3);

            // The shift of 12 is ConstBits minus one, leaving one fraction bit for pass two.
            ws[x] = (int)((tmp12 + tmp3 + 2048) >> 12);
            ws[56 + x] = (int)((tmp12 - tmp3 + 2048) >> 12);
            ws[8 + x] = (int)((tmp14 + tmp2 + 2048) >> 12);
            ws[48 + x] = (int)((tmp14 - tmp2 + 2048) >> 12);
            ws[16 + x] = (int)((tmp15 + tmp1 + 2048) >> 12);
            ws[40 + x] = (int)((tmp15 - tmp1 + 2048) >> 12);
            ws[24 + x] = (int)((tmp13 + tmp0 + 2048) >> 12);
            ws[32 + x] = (int)((tmp13 - tmp0 + 2048) >> 12);
        }

        for (var y = 0; y < 8; y++)
        {
            var row = ws.Slice(y * 8, 8);
            var target = output.Slice(y * stride, 8);
            if (row[1] == 0 && row[2] == 0 && row[3] == 0 && row[4] == 0 && row[5] == 0 && row[6] == 0 && row[7] == 0)
            {
                // A flat row drops one fraction bit and divides by 8 through the >> 4. For
                // example, DC 8 with quantizer 16 is 256 in ws and gives 16 + 2048 = 2064.
                target.Fill(Math.Clamp(((row[0] + 8) >> 4) + 2048, 0, 4095));
                continue;
            }

            long tmp0, tmp1, tmp2, tmp3;
            tmp2 = row[2];
            tmp3 = row[6];
            var z1 = (tmp2 + tmp3) * 4433L;
            tmp2 = z1 + (tmp3 * -15137L);
            tmp3 = z1 + (row[2] * 6270L);

            tmp0 = ((long)row[0] + row[4]) << ConstBits;
            tmp1 = ((long)row[0] - row[4]) << ConstBits;
            long tmp10 = tmp0 + tmp3, tmp13 = tmp0 - tmp3, tmp11 = tmp1 + tmp2, tmp14 = tmp1 - tmp2;

            tmp0 = row[7];
            tmp1 = row[5];
            tmp2 = row[3];
            tmp3 = row[1];
            OddPartWide(ref tmp0, ref tmp1, ref tmp2, ref tmp3);

            target[0] = Out(tmp10 + tmp3);
            target[7] = Out(tmp10 - tmp3);
            target[1] = Out(tmp11 + tmp2);
            target[6] = Out(tmp11 - tmp2);
            target[2] = Out(tmp14 + tmp1);
            target[5] = Out(tmp14 - tmp1);
            target[3] = Out(tmp13 + tmp0);
            target[4] = Out(tmp13 - tmp0);
        }
    }

    /// <summary>The odd half of the inverse DCT, shared by both passes of <see cref="InverseDct"/>.</summary>
    internal static void OddPart(ref int tmp0, ref int tmp1, ref int tmp2, ref int tmp3)
    {
        // The inputs are coefficients 7, 5, 3 and 1 of a column or row. On return, tmp3 pairs with
        // outputs 0 and 7, tmp2 with 1 and 6, tmp1 with 2 and 5, and tmp0 with 3 and 4, as
        // InverseDct adds and subtracts them. The multipliers carry ConstBits fraction bits.
        var z1 = tmp0 + tmp3;
        var z2 = tmp1 + tmp2;
        var z3 = tmp0 + tmp2;
        var z4 = tmp1 + tmp3;
        var z5 = (z3 + z4) * 9633;
        tmp0 *= 2446;
        tmp1 *= 16819;
        tmp2 *= 25172;
        tmp3 *= 12299;
        z1 *= -7373;
        z2 *= -20995;
        z3 = (z3 * -16069) + z5;
        z4 = (z4 * -3196) + z5;
        tmp0 += z1 + z3;
        tmp1 += z2 + z4;
        tmp2 += z2 + z3;
        tmp3 += z1 + z4;
    }

    /// <summary>The 64-bit twin of <see cref="OddPart"/>, for the 12-bit transform.</summary>
    internal static void OddPartWide(ref long tmp0, ref long tmp1, ref long tmp2, ref long tmp3)
    {
        // Identical steps to OddPart in long arithmetic. The wider dequantized 12-bit values times
        // these multipliers can exceed the int range.
        var z1 = tmp0 + tmp3;
        var z2 = tmp1 + tmp2;
        var z3 = tmp0 + tmp2;
        var z4 = tmp1 + tmp3;
        var z5 = (z3 + z4) * 9633L;
        tmp0 *= 2446L;
        tmp1 *= 16819L;
        tmp2 *= 25172L;
        tmp3 *= 12299L;
        z1 *= -7373L;
        z2 *= -20995L;
        z3 = (z3 * -16069L) + z5;
        z4 = (z4 * -3196L) + z5;
        tmp0 += z1 + z3;
        tmp1 += z2 + z4;
        tmp2 += z2 + z3;
        tmp3 += z1 + z4;
    }
}

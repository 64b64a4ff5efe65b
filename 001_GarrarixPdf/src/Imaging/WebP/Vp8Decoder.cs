/*
 * Decodes a VP8 key frame into 4:2:0 YUV planes, and optionally into interleaved 8-bit RGB. Run
 * checks the frame tag and allocates planes padded to whole 16×16 macroblocks. It then reads
 * segment, filter, quantizer and coefficient-probability settings from the first partition through
 * a boolean decoder, slices the token partitions for DecodeMacroblocks, and runs the loop filter
 * when the level is nonzero. Per-macroblock helpers turn tokens into dequantized coefficients,
 * predict each block from pixels above and to the left, and add the inverse transform. For that
 * reason blocks above and to the left must already be rebuilt. DecodeYuv crops the padded planes,
 * and Decode converts them to RGB with interpolated chroma.
 */
namespace Garrarix.Pdf.Imaging.WebP;

internal sealed partial class Vp8Decoder
{
    /// <summary>
    /// Whole-block prediction modes for 16×16 luma and 8×8 chroma; Predict handles DcPred, VPred
    /// and HPred explicitly and sends every other value, TmPred included, to the TrueMotion branch.
    /// </summary>
    private const int DcPred = 0;
    private const int TmPred = 1;
    private const int VPred = 2;
    private const int HPred = 3;

    /// <summary>
    /// Numbers for the ten 4×4 subblock prediction modes, carried per subblock in the modes span
    /// that Reconstruct passes to PredictSubblock.
    /// </summary>
    private const int BDc = 0;
    private const int BTm = 1;
    private const int BVe = 2;
    private const int BHe = 3;
    private const int BRd = 4;
    private const int BVr = 5;
    private const int BLd = 6;
    private const int BVl = 7;
    private const int BHd = 8;
    private const int BHu = 9;

    /// <summary>
    /// Maps a coefficient's position in scan order to its raster index inside a 4×4 block;
    /// GetCoefficients writes output[ZigZag[n]].
    /// </summary>
    private static ReadOnlySpan<byte> ZigZag => new byte[] { 0, 1, 4, 8, 5, 2, 3, 6, 9, 12, 13, 10, 7, 11, 14, 15 };

    /// <summary>
    /// Maps a scan position to a probability band. The seventeenth entry lets GetCoefficients read
    /// Bands[n + 1] after decoding the coefficient at position 15 without going out of range.
    /// </summary>
    private static ReadOnlySpan<byte> Bands => new byte[] { 0, 1, 2, 3, 6, 4, 5, 6, 6, 6, 6, 6, 6, 6, 6, 7, 0 };

    /// <summary>
    /// Fixed probabilities for the extra bits of the large-value categories, read most significant
    /// bit first: 3, 4, 5 and 11 bits for categories 3 to 6.
    /// </summary>
    private static ReadOnlySpan<byte> Cat3 => new byte[] { 173, 148, 140 };
    private static ReadOnlySpan<byte> Cat4 => new byte[] { 176, 155, 140, 135 };
    private static ReadOnlySpan<byte> Cat5 => new byte[] { 180, 157, 141, 134, 130 };
    private static ReadOnlySpan<byte> Cat6 => new byte[] { 254, 254, 243, 230, 196, 177, 153, 140, 133, 130, 129 };

    /// <summary>
    /// Per-frame copy of the default token probabilities, so header updates never change the shared
    /// defaults; indexed through ProbabilityOffset.
    /// </summary>
    private readonly byte[] _coefficientProbabilities = WebPTables.DefaultCoefficientProbabilities.ToArray();
    /// <summary>
    /// Dequantizer steps per segment: column 0 Y DC, 1 Y AC, 2 Y2 DC, 3 Y2 AC, 4 chroma DC, 5
    /// chroma AC.
    /// </summary>
    private readonly int[,] _quant = new int[4, 6];
    private readonly int[] _segmentQuantizer = new int[4];
    private readonly int[] _segmentFilter = new int[4];
    /// <summary>
    /// Segment-tree probabilities; 255 is kept for any entry the header does not send.
    /// </summary>
    private readonly int[] _segmentProbabilities = { 255, 255, 255 };
    private readonly int[] _refDelta = new int[4];
    private readonly int[] _modeDelta = new int[4];
    /// <summary>
    /// Indexed [segment, inter]; Limit is 2 × level + InnerLimit.
    /// </summary>
    private readonly (int Limit, int InnerLimit, int HevThreshold)[,] _filterStrengths = new (int, int, int)[4, 2];
    /// <summary>
    /// One entry per macroblock in raster order (index mbY × _mbWidth + mbX), read by LoopFilter; a
    /// Level of 0 skips that macroblock.
    /// </summary>
    private (int Level, int InnerLimit, int HevThreshold, bool IsI4x4)[] _mbFilter = Array.Empty<(int, int, int, bool)>();
    private int _width;
    private int _height;
    private int _mbWidth;
    private int _mbHeight;
    private bool _segmentation;
    private bool _updateMap;
    private bool _absoluteDeltas;
    private bool _simpleFilter;
    private int _filterLevel;
    private int _sharpness;
    private bool _useLfDelta;
    /// <summary>
    /// Stays -1 unless the header's flag bit is set and an 8-bit probability follows.
    /// </summary>
    private int _skipProbability = -1;
    /// <summary>
    /// Planes padded to whole macroblocks and addressed with _yStride and _uvStride, so edge
    /// macroblocks can be written without bounds checks; DecodeYuv crops them afterwards.
    /// </summary>
    private byte[] _y = Array.Empty<byte>();
    private byte[] _u = Array.Empty<byte>();
    private byte[] _v = Array.Empty<byte>();
    private int _yStride;
    private int _uvStride;

    /// <summary>
    /// Copies only the visible width × height area out of the padded planes. Chroma sizes round up:
    /// a 5×3 frame gives 3×2 chroma planes.
    /// </summary>
    public static (byte[] Y, byte[] U, byte[] V, int Width, int Height) DecodeYuv(ReadOnlySpan<byte> data, ImageDecodeOptions options)
    {
        var decoder = new Vp8Decoder();
        decoder.Run(data, options);
        var width = decoder._width;
        var height = decoder._height;
        var chromaWidth = (width + 1) / 2;
        var chromaHeight = (height + 1) / 2;
        var y = new byte[width * height];
        var u = new byte[chromaWidth * chromaHeight];
        var v = new byte[chromaWidth * chromaHeight];
        for (var row = 0; row < height; row++)
        {
            decoder._y.AsSpan(row * decoder._yStride, width).CopyTo(y.AsSpan(row * width));
        }

        for (var row = 0; row < chromaHeight; row++)
        {
            decoder._u.AsSpan(row * decoder._uvStride, chromaWidth).CopyTo(u.AsSpan(row * chromaWidth));
            decoder._v.AsSpan(row * decoder._uvStride, chromaWidth).CopyTo(v.AsSpan(row * chromaWidth));
        }

        return (y, u, v, width, height);
    }

    /// <summary>
    /// Returns RGB with 3 bytes per pixel, row by row, from the cropped planes.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) Decode(ReadOnlySpan<byte> data, ImageDecodeOptions options)
    {
        var (y, u, v, width, height) = DecodeYuv(data, options);
        return (YuvToRgb(y, u, v, width, height), width, height);
    }

    private void Run(ReadOnlySpan<byte> data, ImageDecodeOptions options)
    {
        // Ten bytes cover the 3-byte frame tag, the 3-byte start code and two 16-bit dimensions
        // read below.
        if (data.Length < 10)
        {
            throw new InvalidDataException("The VP8 data is too short.");
        }

        // The 24-bit little-endian tag carries the frame-type flag in bit 0, where 0 means a key
        // frame. Bits 5 and up hold the first partition size.
        var tag = (uint)(data[0] | (data[1] << 8) | (data[2] << 16));
        if ((tag & 1) != 0)
        {
            throw new InvalidDataException("The VP8 data is not a key frame.");
        }

        var firstPartitionSize = (int)(tag >> 5);
        if (data[3] != 0x9D || data[4] != 0x01 || data[5] != 0x2A)
        {
            throw new InvalidDataException("The VP8 key frame start code is missing.");
        }

        // Only the low 14 bits are the size; the top two bits of each 16-bit field are dropped.
        _width = (data[6] | (data[7] << 8)) & 0x3FFF;
        _height = (data[8] | (data[9] << 8)) & 0x3FFF;
        options.CheckSize(_width, _height);
        // Dimensions are rounded up to whole macroblocks. Example: width 100 gives _mbWidth 7,
        // _yStride 112 and _uvStride 56.
        _mbWidth = (_width + 15) >> 4;
        _mbHeight = (_height + 15) >> 4;
        _yStride = _mbWidth * 16;
        _uvStride = _mbWidth * 8;
        _y = new byte[_yStride * _mbHeight * 16];
        _u = new byte[_uvStride * _mbHeight * 8];
        _v = new byte[_uvStride * _mbHeight * 8];

        var firstPartitionOffset = 10;
        // The first partition starts right after the 10-byte frame header and must fit in the
        // data.
        if (firstPartitionOffset + firstPartitionSize > data.Length)
        {
            throw new InvalidDataException("The VP8 first partition is truncated.");
        }

        var header = new BoolDecoder(data.Slice(firstPartitionOffset, firstPartitionSize));
        ReadHeader(ref header);
        // Two bits give the token partition count as a power of two: 0 gives 1 partition, 3 gives
        // 8.
        var logPartitionCount = 1 << header.Literal(2);
        ReadQuantizers(ref header);
        // One header bit is read and discarded so the following fields stay aligned.
        _ = header.Literal(1);

        // Each probability is replaced only when its update flag, coded with the matching
        // CoefficientUpdateProbabilities entry, is true; otherwise the default stays.
        for (var i = 0; i < _coefficientProbabilities.Length; i++)
        {
            if (header.Bool(WebPTables.CoefficientUpdateProbabilities[i]))
            {
                _coefficientProbabilities[i] = (byte)header.Literal(8);
            }
        }

        if (header.Literal(1) == 1)
        {
            _skipProbability = header.Literal(8);
        }

        var partitionTableOffset = firstPartitionOffset + firstPartitionSize;
        // All partitions but the last have a 3-byte little-endian size in this table; the last one
        // takes whatever data remains.
        var tableLength = 3 * (logPartitionCount - 1);
        if (partitionTableOffset + tableLength > data.Length)
        {
            throw new InvalidDataException("The VP8 partition table is truncated.");
        }

        var partitions = new (int Offset, int Size)[logPartitionCount];
        var partitionOffset = partitionTableOffset + tableLength;
        for (var i = 0; i < logPartitionCount; i++)
        {
            var size = i < logPartitionCount - 1
                ? data[partitionTableOffset + i * 3] | (data[partitionTableOffset + i * 3 + 1] << 8) | (data[partitionTableOffset + i * 3 + 2] << 16)
                : data.Length - partitionOffset;
            // Sizes are clamped to the bytes left. Example: with 1000 bytes, offset 900 and a
            // declared size 500, the size becomes 100, and any later partitions get offset 1000
            // and size 0.
            size = Math.Clamp(size, 0, Math.Max(0, data.Length - partitionOffset));
            partitions[i] = (partitionOffset, size);
            partitionOffset += size;
        }

        DecodeMacroblocks(ref header, data, partitions);
        // A frame filter level of 0 skips filtering entirely.
        if (_filterLevel > 0)
        {
            LoopFilter();
        }
    }

    /// <summary>
    /// Reads fields in bitstream order, so the order of these reads must not change. The first two
    /// bits are read and ignored. Segment quantizer and filter values are kept as given;
    /// ReadQuantizers and PrecomputeFilterStrengths later treat them as absolute or as deltas
    /// depending on _absoluteDeltas.
    /// </summary>
    private void ReadHeader(ref BoolDecoder br)
    {
        _ = br.Literal(1);
        _ = br.Literal(1);
        _segmentation = br.Literal(1) == 1;
        if (_segmentation)
        {
            _updateMap = br.Literal(1) == 1;
            if (br.Literal(1) == 1)
            {
                _absoluteDeltas = br.Literal(1) == 1;
                for (var i = 0; i < 4; i++)
                {
                    _segmentQuantizer[i] = br.Literal(1) == 1 ? br.Signed(7) : 0;
                }

                for (var i = 0; i < 4; i++)
                {
                    _segmentFilter[i] = br.Literal(1) == 1 ? br.Signed(6) : 0;
                }
            }

            if (_updateMap)
            {
                for (var i = 0; i < 3; i++)
                {
                    // An absent probability falls back to 255.
                    _segmentProbabilities[i] = br.Literal(1) == 1 ? br.Literal(8) : 255;
                }
            }
        }

        _simpleFilter = br.Literal(1) == 1;
        _filterLevel = br.Literal(6);
        _sharpness = br.Literal(3);
        _useLfDelta = br.Literal(1) == 1;
        // Delta values are replaced only when the update bit is set; otherwise the earlier value
        // (initially 0) stays.
        if (_useLfDelta && br.Literal(1) == 1)
        {
            for (var i = 0; i < 4; i++)
            {
                if (br.Literal(1) == 1)
                {
                    _refDelta[i] = br.Signed(6);
                }
            }

            for (var i = 0; i < 4; i++)
            {
                if (br.Literal(1) == 1)
                {
                    _modeDelta[i] = br.Signed(6);
                }
            }
        }
    }

    /// <summary>
    /// Builds all six dequantizer steps for each of the four segments from one 7-bit base index
    /// plus optional signed deltas. Without segmentation, all four rows are equal.
    /// </summary>
    private void ReadQuantizers(ref BoolDecoder br)
    {
        // Clamps a table index into 0..max.
        static int Clip(int v, int max) => v < 0 ? 0 : Math.Min(v, max);
        var baseQ = br.Literal(7);
        var dcDelta = br.Literal(1) == 1 ? br.Signed(4) : 0;
        var y2DcDelta = br.Literal(1) == 1 ? br.Signed(4) : 0;
        var y2AcDelta = br.Literal(1) == 1 ? br.Signed(4) : 0;
        var uvDcDelta = br.Literal(1) == 1 ? br.Signed(4) : 0;
        var uvAcDelta = br.Literal(1) == 1 ? br.Signed(4) : 0;
        for (var i = 0; i < 4; i++)
        {
            // Example: base 10 and a relative segment value of -5 give index 5; with absolute
            // deltas the segment value alone is used.
            var q = _segmentation ? _segmentQuantizer[i] + (_absoluteDeltas ? 0 : baseQ) : baseQ;
            _quant[i, 0] = WebPTables.DcQuant[Clip(q + dcDelta, 127)];
            _quant[i, 1] = WebPTables.AcQuant[Clip(q, 127)];
            // Y2 steps are scaled: DC doubled, AC by 155/100 with a floor of 8.
            _quant[i, 2] = WebPTables.DcQuant[Clip(q + y2DcDelta, 127)] * 2;
            _quant[i, 3] = Math.Max(8, WebPTables.AcQuant[Clip(q + y2AcDelta, 127)] * 155 / 100);
            // The chroma DC index is capped at 117 rather than 127.
            _quant[i, 4] = WebPTables.DcQuant[Clip(q + uvDcDelta, 117)];
            _quant[i, 5] = WebPTables.AcQuant[Clip(q + uvAcDelta, 127)];
        }
    }

    /// <summary>
    /// Fills _filterStrengths for each segment and the two inter values, using the first reference
    /// delta and, for inter 1, the first mode delta. The interior limit is shrunk by sharpness and
    /// never below 1. Example: level 20 with sharpness 3 gives interior 20 &gt;&gt; 1 = 10, capped
    /// at 9 - 3 = 6, so Limit is 46 and the HEV threshold is 1.
    /// </summary>
    private void PrecomputeFilterStrengths()
    {
        if (_filterLevel == 0)
        {
            return;
        }

        for (var segment = 0; segment < 4; segment++)
        {
            var baseLevel = _segmentation ? _segmentFilter[segment] + (_absoluteDeltas ? 0 : _filterLevel) : _filterLevel;
            for (var inter = 0; inter < 2; inter++)
            {
                var level = baseLevel;
                if (_useLfDelta)
                {
                    level += _refDelta[0];
                    if (inter == 1)
                    {
                        level += _modeDelta[0];
                    }
                }

                level = Math.Clamp(level, 0, 63);
                if (level > 0)
                {
                    var interiorLimit = level;
                    if (_sharpness > 0)
                    {
                        interiorLimit >>= _sharpness > 4 ? 2 : 1;
                        if (interiorLimit > 9 - _sharpness)
                        {
                            interiorLimit = 9 - _sharpness;
                        }
                    }

                    if (interiorLimit < 1)
                    {
                        interiorLimit = 1;
                    }

                    // The HEV threshold is 2 from level 40, 1 from level 15, otherwise 0.
                    _filterStrengths[segment, inter] = (2 * level + interiorLimit, interiorLimit, level >= 40 ? 2 : level >= 15 ? 1 : 0);
                }
                else
                {
                    _filterStrengths[segment, inter] = (0, 0, 0);
                }
            }
        }
    }

    /// <summary>
    /// Decodes all 25 residual blocks of one macroblock into coefficients: 16 luma blocks of 16
    /// values, then U blocks 16–19 and V blocks 20–23. It returns whether any block has a nonzero
    /// value. topNz and leftNz hold per-edge "had coefficients" flags: indexes 0–3 for luma, 4–5
    /// for U, 6–7 for V, 8 for Y2. They are updated in place so the next macroblock gets its
    /// context.
    /// </summary>
    private bool ParseResiduals(ref BoolDecoderState tokens, ReadOnlySpan<byte> tokenData, int segment, bool isI4x4, Span<short> coefficients, Span<byte> topNz, Span<byte> leftNz)
    {
        var nonZero = false;
        int firstCoefficient;
        int type;
        // Without 4×4 prediction, luma DC values come from a separate Y2 block (token type 1) that
        // is spread over the 16 luma blocks. Those blocks then start at coefficient 1 with type 0.
        if (!isI4x4)
        {
            Span<short> dc = stackalloc short[16];
            var dcContext = topNz[8] + leftNz[8];
            var dcNonZeroCoefficients = GetCoefficients(ref tokens, tokenData, 1, dcContext, _quant[segment, 2], _quant[segment, 3], 0, dc);
            topNz[8] = leftNz[8] = (byte)(dcNonZeroCoefficients > 0 ? 1 : 0);
            // With only the first coefficient present, the inverse WHT reduces to one value.
            // Example: dc[0] = 40 gives (40 + 3) >> 3 = 5 in every block's DC.
            if (dcNonZeroCoefficients > 1)
            {
                InverseWht(dc, coefficients);
            }
            else
            {
                var value = (short)((dc[0] + 3) >> 3);
                for (var i = 0; i < 16; i++)
                {
                    coefficients[i * 16] = value;
                }
            }

            firstCoefficient = 1;
            type = 0;
        }
        else
        {
            firstCoefficient = 0;
            type = 3;
        }

        for (var y = 0; y < 4; y++)
        {
            // The left context flows along the row, and each column's flag in topNz is replaced as
            // the row is decoded.
            int context = leftNz[y];
            for (var x = 0; x < 4; x++)
            {
                var block = coefficients.Slice((y * 4 + x) * 16, 16);
                var topContext = context + topNz[x];
                var nonZeroCoefficients = GetCoefficients(ref tokens, tokenData, type, topContext, _quant[segment, 0], _quant[segment, 1], firstCoefficient, block);
                // A block counts as nonzero only if decoding went past the starting position; for
                // Y2-fed blocks, a DC from the WHT also sets nonZero.
                context = nonZeroCoefficients > firstCoefficient ? 1 : 0;
                topNz[x] = (byte)context;
                nonZero |= nonZeroCoefficients > firstCoefficient || block[0] != 0;
            }

            leftNz[y] = (byte)context;
        }

        // The outer loop picks the plane (U, then V). Within it, planeX selects a block row using
        // leftNz, and y a block column using topNz. All chroma blocks use token type 2 and the
        // chroma steps.
        for (var planeY = 0; planeY < 2; planeY++)
        {
            var tableY = 4 + planeY * 2;
            for (var planeX = 0; planeX < 2; planeX++)
            {
                int context = leftNz[tableY + planeX];
                for (var y = 0; y < 2; y++)
                {
                    var block = coefficients.Slice((16 + planeY * 4 + planeX * 2 + y) * 16, 16);
                    var topContext = context + topNz[tableY + y];
                    var nonZeroCoefficients = GetCoefficients(ref tokens, tokenData, 2, topContext, _quant[segment, 4], _quant[segment, 5], 0, block);
                    context = nonZeroCoefficients > 0 ? 1 : 0;
                    topNz[tableY + y] = (byte)context;
                    nonZero |= nonZeroCoefficients > 0;
                }

                leftNz[tableY + planeX] = (byte)context;
            }
        }

        return nonZero;
    }

    /// <summary>
    /// Reads tokens for one block from position n up to 16, writing dequantized values in raster
    /// order and leaving positions it does not decode untouched. It returns the position where
    /// end-of-block was read, or 16. The first coefficient gets dcQuant and the rest acQuant. p
    /// always points at the 11 probabilities for the current type, band and context.
    /// </summary>
    private int GetCoefficients(ref BoolDecoderState br, ReadOnlySpan<byte> data, int type, int ctx, int dcQuant, int acQuant, int n, Span<short> output)
    {
        var p = ProbabilityOffset(type, Bands[n], ctx);
        for (; n < 16; n++)
        {
            if (!br.Bool(data, _coefficientProbabilities[p]))
            {
                return n;
            }

            // Zero tokens advance the position using context 0. After a zero, no end-of-block
            // check follows, so the loop goes straight on to the next zero-or-not test.
            while (!br.Bool(data, _coefficientProbabilities[p + 1]))
            {
                n++;
                if (n == 16)
                {
                    return 16;
                }

                p = ProbabilityOffset(type, Bands[n], 0);
            }

            int value;
            // The next coefficient's context is 1 after a value of 1 and 2 after anything larger.
            if (!br.Bool(data, _coefficientProbabilities[p + 2]))
            {
                value = 1;
                p = ProbabilityOffset(type, Bands[n + 1], 1);
            }
            else
            {
                value = LargeValue(ref br, data, p);
                p = ProbabilityOffset(type, Bands[n + 1], 2);
            }

            var sign = br.Bool(data, 128);
            var signed = sign ? -value : value;
            output[ZigZag[n]] = (short)(signed * (n > 0 ? acQuant : dcQuant));
        }

        return 16;
    }

    /// <summary>
    /// Addresses a flat table ordered type, band, context, then 11 tree probabilities. Example:
    /// type 1, band 0, context 2 gives ((8 + 0) × 3 + 2) × 11 = 286.
    /// </summary>
    private static int ProbabilityOffset(int type, int band, int ctx) => ((type * 8 + band) * 3 + ctx) * 11;

    /// <summary>
    /// Decodes magnitudes of 2 and above down the token tree: 2, 3 or 4 first, then 5–6 and 7–10
    /// with fixed probabilities. Beyond those, categories 3 to 6 add extra bits from the Cat tables
    /// to a base of 3 + (8 &lt;&lt; category). That gives 11–18, 19–34, 35–66 and 67–2114.
    /// </summary>
    private int LargeValue(ref BoolDecoderState br, ReadOnlySpan<byte> data, int p)
    {
        var probabilities = _coefficientProbabilities;
        if (!br.Bool(data, probabilities[p + 3]))
        {
            return br.Bool(data, probabilities[p + 4]) ? 3 + (br.Bool(data, probabilities[p + 5]) ? 1 : 0) : 2;
        }

        if (!br.Bool(data, probabilities[p + 6]))
        {
            return br.Bool(data, probabilities[p + 7])
                ? 7 + 2 * (br.Bool(data, 165) ? 1 : 0) + (br.Bool(data, 145) ? 1 : 0)
                : 5 + (br.Bool(data, 159) ? 1 : 0);
        }

        var bit1 = br.Bool(data, probabilities[p + 8]) ? 1 : 0;
        var bit0 = br.Bool(data, probabilities[p + 9 + bit1]) ? 1 : 0;
        var category = 2 * bit1 + bit0;
        var table = category switch
        {
            0 => Cat3,
            1 => Cat4,
            2 => Cat5,
            _ => Cat6
        };
        var value = 0;
        foreach (var probability in table)
        {
            value = value + value + (br.Bool(data, probability) ? 1 : 0);
        }

        return value + 3 + (8 << category);
    }

    /// <summary>
    /// Inverse Walsh–Hadamard transform of the 16 Y2 values: columns first, then rows with +3
    /// rounding and a shift by 3. Each result lands in the DC slot (index 0) of one of the 16 luma
    /// blocks, which are 16 shorts apart.
    /// </summary>
    private static void InverseWht(ReadOnlySpan<short> input, Span<short> coefficients)
    {
        Span<int> tmp = stackalloc int[16];
        for (var i = 0; i < 4; i++)
        {
            var a = input[i] + input[12 + i];
            var b = input[4 + i] + input[8 + i];
            var c = input[4 + i] - input[8 + i];
            var d = input[i] - input[12 + i];
            tmp[i] = a + b;
            tmp[8 + i] = a - b;
            tmp[4 + i] = d + c;
            tmp[12 + i] = d - c;
        }

        for (var i = 0; i < 4; i++)
        {
            var o = i * 4;
            var dc = tmp[o] + 3;
            var a = dc + tmp[o + 3];
            var b = tmp[o + 1] + tmp[o + 2];
            var c = tmp[o + 1] - tmp[o + 2];
            var d = dc - tmp[o + 3];
            coefficients[i * 4 * 16] = (short)((a + b) >> 3);
            coefficients[(i * 4 + 1) * 16] = (short)((d + c) >> 3);
            coefficients[(i * 4 + 2) * 16] = (short)((a - b) >> 3);
            coefficients[(i * 4 + 3) * 16] = (short)((d - c) >> 3);
        }
    }

    /// <summary>
    /// Fixed-point multipliers with 16 fractional bits used by the inverse DCT. Mul1 adds a × 20091
    /// / 65536 back onto a, and Mul2 keeps a × 35468 / 65536.
    /// </summary>
    private static int Mul1(int a) => ((a * 20091) >> 16) + a;
    private static int Mul2(int a) => (a * 35468) >> 16;

    /// <summary>
    /// Inverse 4×4 DCT whose result is added to the four predicted rows at destination, stride
    /// apart, and clipped to 0..255. The first pass goes over columns into tmp, the second over
    /// rows with +4 rounding before the shift by 3.
    /// </summary>
    private static void InverseDctAdd(ReadOnlySpan<short> input, Span<byte> destination, int stride)
    {
        Span<int> tmp = stackalloc int[16];
        for (var i = 0; i < 4; i++)
        {
            var a = input[i] + input[8 + i];
            var b = input[i] - input[8 + i];
            var c = Mul2(input[4 + i]) - Mul1(input[12 + i]);
            var d = Mul1(input[4 + i]) + Mul2(input[12 + i]);
            tmp[i * 4] = a + d;
            tmp[i * 4 + 1] = b + c;
            tmp[i * 4 + 2] = b - c;
            tmp[i * 4 + 3] = a - d;
        }

        for (var i = 0; i < 4; i++)
        {
            var dc = tmp[i] + 4;
            var a = dc + tmp[8 + i];
            var b = dc - tmp[8 + i];
            var c = Mul2(tmp[4 + i]) - Mul1(tmp[12 + i]);
            var d = Mul1(tmp[4 + i]) + Mul2(tmp[12 + i]);
            var row = destination.Slice(i * stride, 4);
            row[0] = Clip8(row[0] + ((a + d) >> 3));
            row[1] = Clip8(row[1] + ((b + c) >> 3));
            row[2] = Clip8(row[2] + ((b - c) >> 3));
            row[3] = Clip8(row[3] + ((a - d) >> 3));
        }
    }

    private static byte Clip8(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    /// <summary>
    /// Rebuilds one macroblock in place: predict, then add residuals. Luma uses one 16×16
    /// prediction or 16 subblock predictions in raster order; each subblock is predicted before its
    /// residual is added so the next subblock sees rebuilt pixels. Both chroma planes share uvMode.
    /// </summary>
    private void Reconstruct(int mbX, int mbY, bool isI4x4, int yMode, ReadOnlySpan<byte> modes, int uvMode, ReadOnlySpan<short> coefficients)
    {
        var y = mbY * 16 * _yStride + mbX * 16;
        if (!isI4x4)
        {
            Predict(_y, y, _yStride, 16, mbX, mbY, yMode);
            for (var i = 0; i < 16; i++)
            {
                InverseDctAdd(coefficients.Slice(i * 16, 16), _y.AsSpan(y + (i >> 2) * 4 * _yStride + (i & 3) * 4), _yStride);
            }
        }
        else
        {
            // Four above-right pixels for subblocks: 127 on the top row, pixel 15 of the row above
            // repeated in the last column, otherwise the first four pixels above the next
            // macroblock.
            Span<byte> top = stackalloc byte[4];
            if (mbY == 0)
            {
                top.Fill(127);
            }
            else if (mbX == _mbWidth - 1)
            {
                top.Fill(_y[y - _yStride + 15]);
            }
            else
            {
                _y.AsSpan(y - _yStride + 16, 4).CopyTo(top);
            }

            for (var i = 0; i < 16; i++)
            {
                var x = i & 3;
                var subY = i >> 2;
                var blockOffset = y + subY * 4 * _yStride + x * 4;
                PredictSubblock(blockOffset, mbX, mbY, x, subY, top, modes[i]);
                InverseDctAdd(coefficients.Slice(i * 16, 16), _y.AsSpan(blockOffset), _yStride);
            }
        }

        var uv = mbY * 8 * _uvStride + mbX * 8;
        Predict(_u, uv, _uvStride, 8, mbX, mbY, uvMode);
        Predict(_v, uv, _uvStride, 8, mbX, mbY, uvMode);
        for (var i = 0; i < 4; i++)
        {
            var block = uv + (i >> 1) * 4 * _uvStride + (i & 1) * 4;
            InverseDctAdd(coefficients.Slice((16 + i) * 16, 16), _u.AsSpan(block), _uvStride);
            InverseDctAdd(coefficients.Slice((20 + i) * 16, 16), _v.AsSpan(block), _uvStride);
        }
    }

    /// <summary>
    /// Fills a size×size block from its top row and left column. Missing edges are replaced by 127
    /// above and 129 on the left. The corner is 127 on the top row, 129 in the left column,
    /// otherwise the real pixel.
    /// </summary>
    private static void Predict(byte[] plane, int offset, int stride, int size, int mbX, int mbY, int mode)
    {
        Span<byte> above = stackalloc byte[16];
        Span<byte> left = stackalloc byte[16];
        above = above.Slice(0, size);
        left = left.Slice(0, size);
        if (mbY > 0)
        {
            var row = plane.AsSpan(offset - stride, size);
            row.CopyTo(above);
        }
        else
        {
            above.Fill(127);
        }

        for (var y = 0; y < size; y++)
        {
            left[y] = mbX > 0 ? plane[offset + y * stride - 1] : (byte)129;
        }

        var topLeft = mbY == 0 ? 127 : mbX == 0 ? 129 : plane[offset - stride - 1];
        var log2Size = size == 16 ? 4 : 3;
        switch (mode)
        {
            case DcPred:
            {
                int dc;
                int sum;
                // DC averages the available edges with rounding. Example: both edges at size 16
                // give (sum of 32 values + 16) >> 5. Only one edge gives (sum + 8) >> 4. Neither
                // gives 128.
                if (mbX > 0 && mbY > 0)
                {
                    sum = 0;
                    for (var i = 0; i < size; i++)
                    {
                        sum += above[i] + left[i];
                    }

                    dc = (sum + size) >> (log2Size + 1);
                }
                else if (mbY > 0)
                {
                    sum = 0;
                    foreach (var value in above)
                    {
                        sum += value;
                    }

                    dc = (sum + (size >> 1)) >> log2Size;
                }
                else if (mbX > 0)
                {
                    sum = 0;
                    foreach (var value in left)
                    {
                        sum += value;
                    }

                    dc = (sum + (size >> 1)) >> log2Size;
                }
                else
                {
                    dc = 128;
                }

                for (var row = 0; row < size; row++)
                {
                    plane.AsSpan(offset + row * stride, size).Fill((byte)dc);
                }

                break;
            }

            case VPred:
                for (var row = 0; row < size; row++)
                {
                    above.CopyTo(plane.AsSpan(offset + row * stride, size));
                }

                break;

            case HPred:
                for (var row = 0; row < size; row++)
                {
                    plane.AsSpan(offset + row * stride, size).Fill(left[row]);
                }

                break;

            default:
                for (var y = 0; y < size; y++)
                {
                    for (var x = 0; x < size; x++)
                    {
                        // TrueMotion: above + left - corner, clipped to 0..255.
                        plane[offset + y * stride + x] = Clip8(above[x] + left[y] - topLeft);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Helpers write into a 4×4 block stored with stride 4, so position (x, y) is index y × 4 + x.
    /// </summary>
    private static void Set(Span<byte> d, byte value, params ReadOnlySpan<(int X, int Y)> positions)
    {
        foreach (var (x, y) in positions)
        {
            d[y * 4 + x] = value;
        }
    }

    internal static void FillRow(Span<byte> d, int y, byte value)
    {
        d.Slice(y * 4, 4).Fill(value);
    }

    internal static void SetPixel(Span<byte> d, int x, int y, byte value)
    {
        d[y * 4 + x] = value;
    }

    /// <summary>
    /// Rounded weighted averages. Example: Avg3(10, 20, 30) = (10 + 40 + 30 + 2) &gt;&gt; 2 = 20,
    /// and Avg2(3, 4) = 4.
    /// </summary>
    private static byte Avg3(int a, int b, int c) => (byte)((a + 2 * b + c + 2) >> 2);
    private static byte Avg2(int a, int b) => (byte)((a + b + 1) >> 1);

    /// <summary>
    /// Filters macroblocks in raster order over the rebuilt planes. Within each one: left edge,
    /// inner vertical edges, top edge, then inner horizontal edges. The order matters because each
    /// pass changes pixels that later passes read. Edges at the frame border are skipped, and inner
    /// edges are filtered only for 4×4-predicted macroblocks.
    /// </summary>
    private void LoopFilter()
    {
        for (var mbY = 0; mbY < _mbHeight; mbY++)
        {
            for (var mbX = 0; mbX < _mbWidth; mbX++)
            {
                var filter = _mbFilter[mbY * _mbWidth + mbX];
                if (filter.Level == 0)
                {
                    continue;
                }

                var y = mbY * 16 * _yStride + mbX * 16;
                var u = mbY * 8 * _uvStride + mbX * 8;
                var v = u;
                // The simple filter touches luma only and then moves straight to the next
                // macroblock.
                if (_simpleFilter)
                {
                    if (mbX > 0)
                    {
                        SimpleFilter(_y, y, 1, _yStride, 16, filter.Level + 4);
                    }

                    if (filter.IsI4x4)
                    {
                        for (var i = 4; i < 16; i += 4)
                        {
                            SimpleFilter(_y, y + i, 1, _yStride, 16, filter.Level);
                        }
                    }

                    if (mbY > 0)
                    {
                        SimpleFilter(_y, y, _yStride, 1, 16, filter.Level + 4);
                    }

                    if (filter.IsI4x4)
                    {
                        for (var i = 4; i < 16; i += 4)
                        {
                            SimpleFilter(_y, y + i * _yStride, _yStride, 1, 16, filter.Level);
                        }
                    }

                    continue;
                }

                if (mbX > 0)
                {
                    EdgeFilter(_y, y, 1, _yStride, 16, filter.Level + 4, filter.InnerLimit, filter.HevThreshold, macroblockEdge: true);
                    EdgeFilter(_u, u, 1, _uvStride, 8, filter.Level + 4, filter.InnerLimit, filter.HevThreshold, macroblockEdge: true);
                    EdgeFilter(_v, v, 1, _uvStride, 8, filter.Level + 4, filter.InnerLimit, filter.HevThreshold, macroblockEdge: true);
                }

                if (filter.IsI4x4)
                {
                    for (var i = 4; i < 16; i += 4)
                    {
                        EdgeFilter(_y, y + i, 1, _yStride, 16, filter.Level, filter.InnerLimit, filter.HevThreshold, macroblockEdge: false);
                    }

                    EdgeFilter(_u, u + 4, 1, _uvStride, 8, filter.Level, filter.InnerLimit, filter.HevThreshold, macroblockEdge: false);
                    EdgeFilter(_v, v + 4, 1, _uvStride, 8, filter.Level, filter.InnerLimit, filter.HevThreshold, macroblockEdge: false);
                }

                if (mbY > 0)
                {
                    EdgeFilter(_y, y, _yStride, 1, 16, filter.Level + 4, filter.InnerLimit, filter.HevThreshold, macroblockEdge: true);
                    EdgeFilter(_u, u, _uvStride, 1, 8, filter.Level + 4, filter.InnerLimit, filter.HevThreshold, macroblockEdge: true);
                    EdgeFilter(_v, v, _uvStride, 1, 8, filter.Level + 4, filter.InnerLimit, filter.HevThreshold, macroblockEdge: true);
                }

                if (filter.IsI4x4)
                {
                    for (var i = 4; i < 16; i += 4)
                    {
                        EdgeFilter(_y, y + i * _yStride, _yStride, 1, 16, filter.Level, filter.InnerLimit, filter.HevThreshold, macroblockEdge: false);
                    }

                    EdgeFilter(_u, u + 4 * _uvStride, _uvStride, 1, 8, filter.Level, filter.InnerLimit, filter.HevThreshold, macroblockEdge: false);
                    EdgeFilter(_v, v + 4 * _uvStride, _uvStride, 1, 8, filter.Level, filter.InnerLimit, filter.HevThreshold, macroblockEdge: false);
                }
            }
        }
    }

    /// <summary>
    /// Walks count positions along an edge. step is the distance across the edge: 1 for a vertical
    /// edge, the stride for a horizontal one. along moves to the next position on the edge.
    /// Example: threshold 10 gives mask 21; p1 = 99, p0 = 100, q0 = 104, q1 = 105 sum to 16 + 6 =
    /// 22, so that position is left alone.
    /// </summary>
    private static void SimpleFilter(byte[] p, int offset, int step, int along, int count, int threshold)
    {
        var mask = 2 * threshold + 1;
        for (var i = 0; i < count; i++)
        {
            var o = offset + i * along;
            var p1 = p[o - step * 2];
            var p0 = p[o - step];
            var q0 = p[o];
            var q1 = p[o + step];
            if (4 * Math.Abs(p0 - q0) + Math.Abs(p1 - q1) <= mask)
            {
                Filter2(p, o, step);
            }
        }
    }

    /// <summary>
    /// Uses the simple filter's edge test, plus a rule that every step among p3..q3 on each side
    /// stays within innerLimit. High edge variance on either side changes only p0 and q0; otherwise
    /// macroblock edges get the six-pixel filter and inner edges the four-pixel one.
    /// </summary>
    private static void EdgeFilter(byte[] p, int offset, int step, int along, int count, int threshold, int innerLimit, int hevThreshold, bool macroblockEdge)
    {
        var mask = 2 * threshold + 1;
        for (var i = 0; i < count; i++)
        {
            var o = offset + i * along;
            var p3 = p[o - step * 4];
            var p2 = p[o - step * 3];
            var p1 = p[o - step * 2];
            var p0 = p[o - step];
            var q0 = p[o];
            var q1 = p[o + step];
            var q2 = p[o + step * 2];
            var q3 = p[o + step * 3];
            if (4 * Math.Abs(p0 - q0) + Math.Abs(p1 - q1) <= mask &&
                Math.Abs(p3 - p2) <= innerLimit &&
                Math.Abs(p2 - p1) <= innerLimit &&
                Math.Abs(p1 - p0) <= innerLimit &&
                Math.Abs(q3 - q2) <= innerLimit &&
                Math.Abs(q2 - q1) <= innerLimit &&
                Math.Abs(q1 - q0) <= innerLimit)
            {
                if (Math.Abs(p1 - p0) > hevThreshold || Math.Abs(q1 - q0) > hevThreshold)
                {
                    Filter2(p, o, step);
                }
                else if (macroblockEdge)
                {
                    Filter6(p, o, step);
                }
                else
                {
                    Filter4(p, o, step);
                }
            }
        }
    }

    /// <summary>
    /// Clamp to the signed 8-bit range and to -16..15 respectively.
    /// </summary>
    private static int SClip1(int v) => v < -128 ? -128 : v > 127 ? 127 : v;
    private static int SClip2(int v) => v < -16 ? -16 : v > 15 ? 15 : v;

    /// <summary>
    /// Moves p0 and q0 toward each other; the +4 and +3 roundings split the correction. Example: p1
    /// = p0 = 100 and q0 = q1 = 110 give a = 30 - 10 = 20, b = 3 and c = 2, so p0 becomes 102 and
    /// q0 becomes 107.
    /// </summary>
    private static void Filter2(byte[] p, int o, int step)
    {
        var p1 = p[o - step * 2];
        var p0 = p[o - step];
        var q0 = p[o];
        var q1 = p[o + step];
        var a = 3 * (q0 - p0) + SClip1(p1 - q1);
        var b = SClip2(a + 4 >> 3);
        var c = SClip2(a + 3 >> 3);
        p[o - step] = Clip8(p0 + c);
        p[o] = Clip8(q0 - b);
    }

    /// <summary>
    /// Like Filter2 but without the p1 - q1 term, and half the correction also goes to p1 and q1.
    /// Example: p0 = 100, q0 = 110 give f1 = f2 = 4 and outer = 2.
    /// </summary>
    private static void Filter4(byte[] p, int o, int step)
    {
        var p1 = p[o - step * 2];
        var p0 = p[o - step];
        var q0 = p[o];
        var q1 = p[o + step];
        var a = 3 * (q0 - p0);
        var f1 = SClip2(a + 4 >> 3);
        var f2 = SClip2(a + 3 >> 3);
        var outer = (f1 + 1) >> 1;
        p[o - step * 2] = Clip8(p1 + outer);
        p[o - step] = Clip8(p0 + f2);
        p[o] = Clip8(q0 - f1);
        p[o + step] = Clip8(q1 - outer);
    }

    /// <summary>
    /// Spreads a clamped correction over three pixels on each side with weights 27, 18 and 9 out of
    /// 128. Example: a = 20 gives b = 4, c = 3, d = 1.
    /// </summary>
    private static void Filter6(byte[] p, int o, int step)
    {
        var p2 = p[o - step * 3];
        var p1 = p[o - step * 2];
        var p0 = p[o - step];
        var q0 = p[o];
        var q1 = p[o + step];
        var q2 = p[o + step * 2];
        var a = SClip1(3 * (q0 - p0) + SClip1(p1 - q1));
        var b = (27 * a + 63) >> 7;
        var c = (18 * a + 63) >> 7;
        var d = (9 * a + 63) >> 7;
        p[o - step * 3] = Clip8(p2 + d);
        p[o - step * 2] = Clip8(p1 + c);
        p[o - step] = Clip8(p0 + b);
        p[o] = Clip8(q0 - b);
        p[o + step] = Clip8(q1 - c);
        p[o + step * 2] = Clip8(q2 - d);
    }

    /// <summary>
    /// Converts 4:2:0 planes to RGB with 14-bit fixed-point BT.601 math. MultHi drops 8 bits, and
    /// YuvClip drops 6 more, clamping values outside 0..16383. Example: Y = U = V = 128 gives 8378
    /// &gt;&gt; 6 = 130 for red and blue and 8377 &gt;&gt; 6 = 130 for green. Despite their names,
    /// near receives upsampled U and far upsampled V.
    /// </summary>
    internal static byte[] YuvToRgb(byte[] y, byte[] u, byte[] v, int width, int height)
    {
        static int MultHi(int value, int coefficient) => (value * coefficient) >> 8;
        static byte YuvClip(int value) => (value & ~((1 << 14) - 1)) == 0 ? (byte)(value >> 6) : value < 0 ? (byte)0 : (byte)255;
        var chromaWidth = (width + 1) / 2;
        var chromaHeight = (height + 1) / 2;
        var pixels = new byte[width * height * 3];
        var near = new int[width];
        var far = new int[width];
        for (var j = 0; j < height; j++)
        {
            int nearRow;
            int farRow;
            // Picks the chroma row closest to this output row (weighted 3) and the next closest
            // (weighted 1). Example: row 3 uses chroma rows 1 and 2, and row 4 uses rows 2 and 1.
            // Row 0 uses row 0 twice, and odd rows cap the far row at the last chroma row.
            if (j == 0)
            {
                nearRow = farRow = 0;
            }
            else if ((j & 1) == 1)
            {
                nearRow = (j - 1) >> 1;
                farRow = Math.Min(chromaHeight - 1, (j + 1) >> 1);
            }
            else
            {
                nearRow = j >> 1;
                farRow = (j >> 1) - 1;
            }

            UpsampleRow(u.AsSpan(nearRow * chromaWidth, chromaWidth), u.AsSpan(farRow * chromaWidth, chromaWidth), near, width);
            UpsampleRow(v.AsSpan(nearRow * chromaWidth, chromaWidth), v.AsSpan(farRow * chromaWidth, chromaWidth), far, width);
            for (var i = 0; i < width; i++)
            {
                var yy = y[j * width + i];
                var uu = near[i];
                var vv = far[i];
                var o = (j * width + i) * 3;
                pixels[o] = YuvClip(MultHi(yy, 19077) + MultHi(vv, 26149) - 14234);
                pixels[o + 1] = YuvClip(MultHi(yy, 19077) - MultHi(uu, 6419) - MultHi(vv, 13320) + 8708);
                pixels[o + 2] = YuvClip(MultHi(yy, 19077) + MultHi(uu, 33050) - 17685);
            }
        }

        return pixels;
    }

    /// <summary>
    /// Upsamples one chroma row pair to width values. Inside pixels mix four neighbours as 9:3:3:1
    /// out of 16, and the first pixel (plus the last one for even widths) mixes only vertically as
    /// 3:1. Example: width 4 uses chroma columns 0 and 1 and writes outputs 0 to 2 in the loop and
    /// output 3 afterwards.
    /// </summary>
    private static void UpsampleRow(ReadOnlySpan<byte> near, ReadOnlySpan<byte> far, Span<int> output, int width)
    {
        var pairs = (width - 1) >> 1;
        var topLeft = near[0];
        var bottomLeft = far[0];
        output[0] = (3 * topLeft + bottomLeft + 2) >> 2;
        for (var i = 1; i <= pairs; i++)
        {
            var top = near[i];
            var bottom = far[i];
            var di = topLeft + top + bottomLeft + bottom + 8;
            output[2 * i - 1] = (((di + 2 * (top + bottomLeft)) >> 3) + topLeft) >> 1;
            output[2 * i] = (((di + 2 * (topLeft + bottom)) >> 3) + top) >> 1;
            topLeft = top;
            bottomLeft = bottom;
        }

        if ((width & 1) == 0)
        {
            output[width - 1] = (3 * topLeft + bottomLeft + 2) >> 2;
        }
    }

    /// <summary>
    /// Wraps one partition's bytes with a decoder state, adding the fixed-probability literal
    /// readers used for header fields.
    /// </summary>
    private ref struct BoolDecoder
    {
        private readonly ReadOnlySpan<byte> _data;
        private BoolDecoderState _state;

        public BoolDecoder(ReadOnlySpan<byte> data)
        {
            _data = data;
            _state = BoolDecoderState.Start(data);
        }

        public bool Bool(int probability) => _state.Bool(_data, probability);
        /// <summary>
        /// Reads bits most significant first, each with probability 128.
        /// </summary>
        public int Literal(int bits)
        {
            var value = 0;
            for (var i = 0; i < bits; i++)
            {
                value = value << 1 | (_state.Bool(_data, 128) ? 1 : 0);
            }

            return value;
        }

        /// <summary>
        /// Magnitude first, then a sign bit. Example: Signed(4) reading 0101 then 1 returns -5.
        /// </summary>
        public int Signed(int bits)
        {
            var value = Literal(bits);
            return Literal(1) == 1 ? -value : value;
        }
    }

    /// <summary>
    /// Kept apart from the data span so a token partition's position can be carried by ref while
    /// its bytes are passed on each call. _value holds a 16-bit window whose top byte is compared
    /// with the split.
    /// </summary>
    private struct BoolDecoderState
    {
        private uint _value;
        private uint _range;
        private int _bitCount;
        private int _position;

        public static BoolDecoderState Start(ReadOnlySpan<byte> data)
        {
            var state = new BoolDecoderState { _range = 255, _position = 0 };
            for (var i = 0; i < 2; i++)
            {
                // Primes the 16-bit window with two bytes; bytes past the end read as 0.
                state._value = (state._value << 8) | (state._position < data.Length ? data[state._position] : (byte)0);
                state._position++;
            }

            return state;
        }

        /// <summary>
        /// Splits the range in proportion to probability out of 256 and returns true when the value
        /// falls in the upper part. It then doubles the range until it is at least 128, loading a
        /// new byte after every 8 shifts. Example: range 255 and probability 128 give split 128; a
        /// true bit leaves range 127, which one doubling brings back to 254.
        /// </summary>
        public bool Bool(ReadOnlySpan<byte> data, int probability)
        {
            var split = 1 + ((_range - 1) * (uint)probability >> 8);
            var bigSplit = split << 8;
            bool bit;
            if (_value >= bigSplit)
            {
                _range -= split;
                _value -= bigSplit;
                bit = true;
            }
            else
            {
                _range = split;
                bit = false;
            }

            while (_range < 128)
            {
                _value <<= 1;
                _range <<= 1;
                if (++_bitCount == 8)
                {
                    _bitCount = 0;
                    _value |= _position < data.Length ? data[_position] : (byte)0;
                    _position++;
                }
            }

            return bit;
        }
    }
}

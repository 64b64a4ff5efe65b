namespace Garrarix.Pdf.Imaging.WebP;

/// <summary>
/// The macroblock layer of the key frame (RFC 6386, sections 11, 12 and 19.3): each
/// macroblock's segment, skip flag and intra modes from the first partition, its residuals
/// from its row's token partition, and the 4x4 subblock predictors.
/// </summary>
internal sealed partial class Vp8Decoder
{
    /// <summary>
    /// The tree of the 4x4 luma modes (RFC 6386, section 11.2, <c>bmode_tree</c>), with this
    /// decoder's mode numbers as leaves. Node i reads probability i / 2.
    /// </summary>
    private static ReadOnlySpan<sbyte> SubblockModeTree => new sbyte[]
    {
        -BDc, 2,
        -BTm, 4,
        -BVe, 6,
        8, 12,
        -BHe, 10,
        -BRd, -BVr,
        -BLd, 14,
        -BVl, 16,
        -BHd, -BHu,
    };

    /// <summary>
    /// Decodes every macroblock in raster order and reconstructs it into the planes, keeping
    /// each one's loop filter settings for <see cref="LoopFilter"/>. Macroblock row r takes its
    /// tokens from partition r modulo the partition count.
    /// </summary>
    private void DecodeMacroblocks(ref BoolDecoder header, ReadOnlySpan<byte> data, (int Offset, int Size)[] partitions)
    {
        PrecomputeFilterStrengths();
        _mbFilter = new (int, int, int, bool)[_mbWidth * _mbHeight];
        var tokens = new BoolDecoderState[partitions.Length];
        for (var i = 0; i < partitions.Length; i++)
        {
            tokens[i] = BoolDecoderState.Start(data.Slice(partitions[i].Offset, partitions[i].Size));
        }

        // Non-zero flags and subblock modes of the macroblock row above: 9 flags and 4 modes
        // a column. Outside the frame the flags are 0 and the modes B_DC_PRED.
        var topNz = new byte[_mbWidth * 9];
        var topModes = new byte[_mbWidth * 4];
        Span<byte> leftNz = stackalloc byte[9];
        Span<byte> leftModes = stackalloc byte[4];
        Span<byte> modes = stackalloc byte[16];
        Span<short> coefficients = stackalloc short[24 * 16];
        for (var mbY = 0; mbY < _mbHeight; mbY++)
        {
            leftNz.Clear();
            leftModes.Clear();
            var partition = mbY % partitions.Length;
            var tokenData = data.Slice(partitions[partition].Offset, partitions[partition].Size);
            ref var tokenState = ref tokens[partition];
            for (var mbX = 0; mbX < _mbWidth; mbX++)
            {
                // Without a map update every macroblock of a key frame is in segment 0.
                var segment = 0;
                if (_updateMap)
                {
                    segment = !header.Bool(_segmentProbabilities[0])
                        ? (header.Bool(_segmentProbabilities[1]) ? 1 : 0)
                        : (header.Bool(_segmentProbabilities[2]) ? 3 : 2);
                }

                var skip = _skipProbability >= 0 && header.Bool(_skipProbability);
                var topMode = topModes.AsSpan(mbX * 4, 4);
                // kf_ymode_tree with kf_ymode_prob { 145, 156, 163, 128 }: a 0 first bit is
                // B_PRED, the 4x4 modes.
                var isI4x4 = !header.Bool(145);
                var yMode = DcPred;
                if (!isI4x4)
                {
                    yMode = header.Bool(156)
                        ? (header.Bool(128) ? TmPred : HPred)
                        : (header.Bool(163) ? VPred : DcPred);
                    // A whole-block mode counts as the subblock mode of the same prediction for
                    // the neighbours' contexts; the numbers of DC, TM, V and H match B_DC, B_TM,
                    // B_VE and B_HE.
                    topMode.Fill((byte)yMode);
                    leftModes.Fill((byte)yMode);
                }
                else
                {
                    for (var y = 0; y < 4; y++)
                    {
                        int left = leftModes[y];
                        for (var x = 0; x < 4; x++)
                        {
                            var probabilities = WebPTables.SubblockModeProbabilities.Slice((topMode[x] * 10 + left) * 9, 9);
                            var mode = ReadTree(ref header, SubblockModeTree, probabilities);
                            modes[y * 4 + x] = (byte)mode;
                            topMode[x] = (byte)mode;
                            left = mode;
                        }

                        leftModes[y] = (byte)left;
                    }
                }

                // uv_mode_tree with kf_uv_mode_prob { 142, 114, 183 }.
                var uvMode = !header.Bool(142) ? DcPred : !header.Bool(114) ? VPred : !header.Bool(183) ? HPred : TmPred;

                coefficients.Clear();
                var nz = topNz.AsSpan(mbX * 9, 9);
                var nonZero = false;
                if (!skip)
                {
                    nonZero = ParseResiduals(ref tokenState, tokenData, segment, isI4x4, coefficients, nz, leftNz);
                }
                else
                {
                    // A skipped macroblock has no coefficients; the Y2 flags stay as they are
                    // for a 4x4-mode macroblock, which has no Y2 block.
                    nz[..8].Clear();
                    leftNz[..8].Clear();
                    if (!isI4x4)
                    {
                        nz[8] = 0;
                        leftNz[8] = 0;
                    }
                }

                Reconstruct(mbX, mbY, isI4x4, yMode, modes, uvMode, coefficients);

                // The subblock edges inside are filtered for 4x4 modes and for any macroblock
                // with coefficients (RFC 6386, section 15).
                var strength = _filterStrengths[segment, isI4x4 ? 1 : 0];
                _mbFilter[mbY * _mbWidth + mbX] = (strength.Limit, strength.InnerLimit, strength.HevThreshold, isI4x4 || nonZero);
            }
        }
    }

    /// <summary>
    /// Reads one value with a tree whose positive entries lead to further nodes and whose
    /// other entries are negated leaves (RFC 6386, section 8.1, <c>treed_read</c>).
    /// </summary>
    private static int ReadTree(ref BoolDecoder br, ReadOnlySpan<sbyte> tree, ReadOnlySpan<byte> probabilities)
    {
        var i = 0;
        while ((i = tree[i + (br.Bool(probabilities[i >> 1]) ? 1 : 0)]) > 0)
        {
        }

        return -i;
    }

    /// <summary>
    /// Predicts the 4x4 luma subblock (x, y) of macroblock (mbX, mbY) at offset in the luma
    /// plane (RFC 6386, section 12.3). Above the frame the edge is 127, left of it 129, and the
    /// corner takes 127 on the top row and 129 in the left column. Subblocks of the right column
    /// take their above-right pixels from <paramref name="topRight"/>, the pixels above and right
    /// of the macroblock.
    /// </summary>
    private void PredictSubblock(int offset, int mbX, int mbY, int x, int y, ReadOnlySpan<byte> topRight, int mode)
    {
        var plane = _y;
        var stride = _yStride;
        Span<byte> above = stackalloc byte[8];
        Span<byte> left = stackalloc byte[4];
        if (mbY == 0 && y == 0)
        {
            above.Fill(127);
        }
        else
        {
            plane.AsSpan(offset - stride, 4).CopyTo(above);
            if (x == 3)
            {
                topRight.CopyTo(above[4..]);
            }
            else
            {
                plane.AsSpan(offset - stride + 4, 4).CopyTo(above[4..]);
            }
        }

        for (var row = 0; row < 4; row++)
        {
            left[row] = mbX == 0 && x == 0 ? (byte)129 : plane[offset + row * stride - 1];
        }

        int p = mbY == 0 && y == 0 ? 127 : mbX == 0 && x == 0 ? 129 : plane[offset - stride - 1];
        int a = above[0], b = above[1], c = above[2], d = above[3], e = above[4], f = above[5], g = above[6], h = above[7];
        int i = left[0], j = left[1], k = left[2], l = left[3];

        Span<byte> block = stackalloc byte[16];
        switch (mode)
        {
            case BDc:
                block.Fill((byte)((a + b + c + d + i + j + k + l + 4) >> 3));
                break;

            case BTm:
                for (var row = 0; row < 4; row++)
                {
                    for (var column = 0; column < 4; column++)
                    {
                        SetPixel(block, column, row, Clip8(left[row] + above[column] - p));
                    }
                }

                break;

            case BVe:
                for (var row = 0; row < 4; row++)
                {
                    SetPixel(block, 0, row, Avg3(p, a, b));
                    SetPixel(block, 1, row, Avg3(a, b, c));
                    SetPixel(block, 2, row, Avg3(b, c, d));
                    SetPixel(block, 3, row, Avg3(c, d, e));
                }

                break;

            case BHe:
                FillRow(block, 0, Avg3(p, i, j));
                FillRow(block, 1, Avg3(i, j, k));
                FillRow(block, 2, Avg3(j, k, l));
                FillRow(block, 3, Avg3(k, l, l));
                break;

            case BRd:
                Set(block, Avg3(j, k, l), (0, 3));
                Set(block, Avg3(i, j, k), (1, 3), (0, 2));
                Set(block, Avg3(p, i, j), (2, 3), (1, 2), (0, 1));
                Set(block, Avg3(a, p, i), (3, 3), (2, 2), (1, 1), (0, 0));
                Set(block, Avg3(b, a, p), (3, 2), (2, 1), (1, 0));
                Set(block, Avg3(c, b, a), (3, 1), (2, 0));
                Set(block, Avg3(d, c, b), (3, 0));
                break;

            case BVr:
                Set(block, Avg2(p, a), (0, 0), (1, 2));
                Set(block, Avg2(a, b), (1, 0), (2, 2));
                Set(block, Avg2(b, c), (2, 0), (3, 2));
                Set(block, Avg2(c, d), (3, 0));
                Set(block, Avg3(k, j, i), (0, 3));
                Set(block, Avg3(j, i, p), (0, 2));
                Set(block, Avg3(i, p, a), (0, 1), (1, 3));
                Set(block, Avg3(p, a, b), (1, 1), (2, 3));
                Set(block, Avg3(a, b, c), (2, 1), (3, 3));
                Set(block, Avg3(b, c, d), (3, 1));
                break;

            case BLd:
                Set(block, Avg3(a, b, c), (0, 0));
                Set(block, Avg3(b, c, d), (1, 0), (0, 1));
                Set(block, Avg3(c, d, e), (2, 0), (1, 1), (0, 2));
                Set(block, Avg3(d, e, f), (3, 0), (2, 1), (1, 2), (0, 3));
                Set(block, Avg3(e, f, g), (3, 1), (2, 2), (1, 3));
                Set(block, Avg3(f, g, h), (3, 2), (2, 3));
                Set(block, Avg3(g, h, h), (3, 3));
                break;

            case BVl:
                Set(block, Avg2(a, b), (0, 0));
                Set(block, Avg2(b, c), (1, 0), (0, 2));
                Set(block, Avg2(c, d), (2, 0), (1, 2));
                Set(block, Avg2(d, e), (3, 0), (2, 2));
                Set(block, Avg3(a, b, c), (0, 1));
                Set(block, Avg3(b, c, d), (1, 1), (0, 3));
                Set(block, Avg3(c, d, e), (2, 1), (1, 3));
                Set(block, Avg3(d, e, f), (3, 1), (2, 3));
                // The last two break the pattern of the others (RFC 6386, section 12.3).
                Set(block, Avg3(e, f, g), (3, 2));
                Set(block, Avg3(f, g, h), (3, 3));
                break;

            case BHd:
                Set(block, Avg2(i, p), (0, 0), (2, 1));
                Set(block, Avg2(j, i), (0, 1), (2, 2));
                Set(block, Avg2(k, j), (0, 2), (2, 3));
                Set(block, Avg2(l, k), (0, 3));
                Set(block, Avg3(a, b, c), (3, 0));
                Set(block, Avg3(p, a, b), (2, 0));
                Set(block, Avg3(i, p, a), (1, 0), (3, 1));
                Set(block, Avg3(j, i, p), (1, 1), (3, 2));
                Set(block, Avg3(k, j, i), (1, 2), (3, 3));
                Set(block, Avg3(l, k, j), (1, 3));
                break;

            default: // BHu
                Set(block, Avg2(i, j), (0, 0));
                Set(block, Avg2(j, k), (2, 0), (0, 1));
                Set(block, Avg2(k, l), (2, 1), (0, 2));
                Set(block, Avg3(i, j, k), (1, 0));
                Set(block, Avg3(j, k, l), (3, 0), (1, 1));
                Set(block, Avg3(k, l, l), (3, 1), (1, 2));
                Set(block, (byte)l, (3, 2), (2, 2), (0, 3), (1, 3), (2, 3), (3, 3));
                break;
        }

        for (var row = 0; row < 4; row++)
        {
            block.Slice(row * 4, 4).CopyTo(plane.AsSpan(offset + row * stride, 4));
        }
    }
}

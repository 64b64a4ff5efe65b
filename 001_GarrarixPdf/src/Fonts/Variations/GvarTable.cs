using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Variations;

/// <summary>
/// Applies the point adjustments of the <c>gvar</c> table to the outline of a glyph: the deltas that distinguish one
/// instance of a variable font from another. Each tuple is a peak on the axes, pushed the fraction of the design space
/// it covers along its region; the shifted points of every active tuple are summed and added to the coordinates.
/// </summary>
internal sealed class GvarTable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _axisCount;
    private readonly int _sharedTuples;
    private readonly int _sharedTupleCount;
    private readonly int _glyphCount;
    private readonly bool _longOffsets;
    private readonly int _dataArray;

    /// <summary>
    /// Also bounds the per-tuple stack buffers in Apply and in CvarTable.
    /// </summary>
    internal const int MaxAxes = 64;

    public GvarTable(ReadOnlyMemory<byte> data, int fvarAxisCount)
    {
        _data = data;
        var span = data.Span;
        _axisCount = BigEndian.U16(span, 4);
        // Peaks are read with this count, so it must agree with the axes the coordinates are given
        // for.
        if (_axisCount != fvarAxisCount || _axisCount > MaxAxes)
            throw new InvalidDataException("The gvar axis count does not match fvar or exceeds the supported maximum.");

        _sharedTupleCount = BigEndian.U16(span, 6);
        _sharedTuples = BigEndian.Offset32(span, 8);
        _glyphCount = BigEndian.U16(span, 12);
        _longOffsets = (BigEndian.U16(span, 14) & 1) != 0;
        _dataArray = BigEndian.Offset32(span, 16);

        // Shared tuples are peaks of one signed word per axis, looked up by index in Apply.
        BigEndian.Check(span, _sharedTuples, _sharedTupleCount * _axisCount * 2);
        // There is one more offset than glyphs, since a glyph's data ends where the next one's
        // begins.
        BigEndian.Check(span, 20, (_glyphCount + 1) * (_longOffsets ? 4 : 2));
    }

    /// <summary>
    /// Short offsets are stored halved: a stored 10 means byte 20 of the data array.
    /// </summary>
    private int GlyphOffset(ReadOnlySpan<byte> span, int glyph) =>
        _longOffsets ? BigEndian.Offset32(span, 20 + 4 * glyph) : BigEndian.U16(span, 20 + 2 * glyph) * 2;

    /// <summary>Whether a glyph has adjustment data at all.</summary>
    public bool HasData(int glyph)
    {
        if ((uint)glyph >= (uint)_glyphCount)
            return false;

        var span = _data.Span;
        // Equal neighbouring offsets mean the glyph has no adjustment data.
        return GlyphOffset(span, glyph + 1) > GlyphOffset(span, glyph);
    }

    /// <summary>The number of tuples a glyph's adjustment data declares.</summary>
    public int TupleCount(int glyph)
    {
        if (!HasData(glyph))
            return 0;

        var span = _data.Span;
        return BigEndian.U16(span, _dataArray + GlyphOffset(span, glyph)) & 0x0FFF;
    }

    /// <summary>
    /// Adds the variation deltas of a glyph, at the given coordinates, to its point coordinates: the raw outline
    /// points followed by the four phantom points.
    /// </summary>
    public void Apply(int glyph, ReadOnlySpan<int> coords, ReadOnlySpan<(double X, double Y)> original, ReadOnlySpan<int> contourEnds, Span<double> dx, Span<double> dy)
    {
        // With no coordinates the instance is the default one, which needs no deltas.
        if (!HasData(glyph) || coords.IsEmpty)
            return;

        var span = _data.Span;
        var start = _dataArray + GlyphOffset(span, glyph);
        var end = _dataArray + GlyphOffset(span, glyph + 1);
        // Offsets inside the glyph data, including the data offset, count from its start.
        var data = BigEndian.Slice(span, start, end - start);

        // The point count includes the four phantom points, so delta indices reach them too.
        var pointCount = original.Length;
        var tupleWord = BigEndian.U16(data, 0);
        var tupleCount = tupleWord & 0x0FFF;
        var dataOffset = BigEndian.U16(data, 2);

        var tupleHeaderPos = 4;
        int dataPos = dataOffset;
        int[]? sharedPoints = null;
        if ((tupleWord & 0x8000) != 0)
            sharedPoints = ReadPoints(data, ref dataPos, pointCount);

        Span<int> peak = stackalloc int[_axisCount];
        Span<int> start_ = stackalloc int[_axisCount];
        Span<int> end_ = stackalloc int[_axisCount];

        // These are scratch buffers for sparse tuples, allocated once and cleared for each tuple.
        var deltasX = new double[pointCount];
        var deltasY = new double[pointCount];
        var touched = new bool[pointCount];

        for (var i = 0; i < tupleCount; i++)
        {
            var size = BigEndian.U16(data, tupleHeaderPos);
            var tupleIndex = BigEndian.U16(data, tupleHeaderPos + 2);
            tupleHeaderPos += 4;

            if ((tupleIndex & 0x8000) != 0)
            {
                for (var axis = 0; axis < _axisCount; axis++)
                    peak[axis] = BigEndian.I16(data, tupleHeaderPos + 2 * axis);
                tupleHeaderPos += 2 * _axisCount;
            }
            else
            {
                // The low 12 bits index the shared tuple list.
                var sharedIndex = tupleIndex & 0x0FFF;
                if (sharedIndex >= _sharedTupleCount)
                    throw new InvalidDataException("A gvar tuple refers to a missing shared tuple.");

                for (var axis = 0; axis < _axisCount; axis++)
                    peak[axis] = BigEndian.I16(span, _sharedTuples + (sharedIndex * _axisCount + axis) * 2);
            }

            var intermediate = (tupleIndex & 0x4000) != 0;
            if (intermediate)
            {
                for (var axis = 0; axis < _axisCount; axis++)
                {
                    start_[axis] = BigEndian.I16(data, tupleHeaderPos + 2 * axis);
                    end_[axis] = BigEndian.I16(data, tupleHeaderPos + 2 * (_axisCount + axis));
                }

                tupleHeaderPos += 4 * _axisCount;
            }

            var dataStart = dataPos;
            // Advance past this tuple first, so that skipping it for a zero scale still leaves the
            // next tuple's data found.
            dataPos += size;
            BigEndian.Check(data, dataStart, size);

            // A tuple that carries no weight at this instance has no effect, so its data is skipped unread.
            var scale = 1.0;
            for (var axis = 0; axis < _axisCount && scale != 0; axis++)
            {
                var peakCoord = peak[axis];
                var startCoord = intermediate ? start_[axis] : Math.Min(peakCoord, 0);
                var endCoord = intermediate ? end_[axis] : Math.Max(peakCoord, 0);
                scale *= ItemVariationStore.AxisScalar(
                    axis < coords.Length ? coords[axis] : 0,
                    startCoord,
                    peakCoord,
                    endCoord,
                    intermediate);
            }

            if (scale == 0)
                continue;

            var pos = dataStart;
            // A private point list sits at the head of the tuple's data, and the X deltas and then
            // the Y deltas follow it.
            var points = (tupleIndex & 0x2000) != 0 ? ReadPoints(data, ref pos, pointCount) : sharedPoints;
            var deltaCount = points?.Length ?? pointCount;
            var dxs = new int[deltaCount];
            var dys = new int[deltaCount];
            ReadDeltas(data, ref pos, dxs);
            ReadDeltas(data, ref pos, dys);

            // Null means one delta per point in order, so both arrays match the point count.
            if (points == null)
            {
                // The common case, and the one that matters for speed: every point of a full tuple.
                for (var p = 0; p < pointCount; p++)
                {
                    dx[p] += scale * dxs[p];
                    dy[p] += scale * dys[p];
                }

                continue;
            }

            // Untouched points must start at zero before inference fills them.
            Array.Clear(deltasX);
            Array.Clear(deltasY);
            Array.Clear(touched);
            for (var i2 = 0; i2 < deltaCount; i2++)
            {
                var p = points[i2];
                // Point numbers past the last point are ignored; a repeated number adds its deltas
                // again.
                if ((uint)p >= (uint)pointCount)
                    continue;

                deltasX[p] += dxs[i2];
                deltasY[p] += dys[i2];
                touched[p] = true;
            }

            // Points left untouched take the movement of the run between their two touched neighbours.
            if (!contourEnds.IsEmpty)
                InferUntouched(original, contourEnds, touched, deltasX, deltasY);

            // Inference works on unscaled deltas, and the scale is applied afterwards. Points
            // after the last contour end, such as the phantom points, keep only their explicit
            // deltas.
            for (var p = 0; p < pointCount; p++)
            {
                dx[p] += scale * deltasX[p];
                dy[p] += scale * deltasY[p];
            }
        }
    }

    /// <summary>
    /// Gives each untouched point of a contour a delta interpolated from the touched points around it; a contour with
    /// no touched point stays put.
    /// </summary>
    private static void InferUntouched(ReadOnlySpan<(double X, double Y)> original, ReadOnlySpan<int> contourEnds, bool[] touched, double[] dx, double[] dy)
    {
        var first = 0;
        for (var c = 0; c < contourEnds.Length; c++)
        {
            var end = contourEnds[c];
            // An end beyond the points, or before the contour's start, stops inference for this
            // contour and every later one.
            if (end >= touched.Length || end < first)
                break;

            var touchedFirst = -1;
            for (var i = first; i <= end; i++)
            {
                if (!touched[i])
                    continue;

                touchedFirst = i;
                break;
            }

            if (touchedFirst >= 0)
            {
                var fromPoint = touchedFirst;
                var fromIndex = touchedFirst;
                // The walk goes once round the contour from the first touched point, pairing each
                // touched point with the next. In points 0 to 5 with 1 and 4 touched, the pair 1
                // to 4 fills 2 and 3, and the pair 4 to 1 fills 5 and 0.
                do
                {
                    var toIndex = fromIndex == end ? first : fromIndex + 1;
                    if (touched[toIndex])
                    {
                        // Adjacent touched points have nothing between them. With a single touched
                        // point the pair is that point with itself, so every other point takes its
                        // delta.
                        if (toIndex != Next(fromPoint, first, end))
                            Interpolate(original, fromPoint, toIndex, first, end, dx, dy);

                        fromPoint = toIndex;
                    }

                    fromIndex = toIndex;
                }
                while (fromIndex != touchedFirst);
            }

            first = end + 1;
        }
    }

    private static int Next(int i, int first, int end) => i == end ? first : i + 1;

    private static void Interpolate(ReadOnlySpan<(double X, double Y)> original, int a, int b, int first, int end, double[] dx, double[] dy)
    {
        for (var i = Next(a, first, end); i != b; i = Next(i, first, end))
        {
            dx[i] = InterpolateAxis(original[i].X, original[a].X, original[b].X, dx[a], dx[b]);
            dy[i] = InterpolateAxis(original[i].Y, original[a].Y, original[b].Y, dy[a], dy[b]);
        }
    }

    private static double InterpolateAxis(double v, double v1, double v2, double d1, double d2)
    {
        // When both references share one coordinate, equal deltas are copied and differing ones
        // give no movement.
        if (v1 == v2)
            return d1 == d2 ? d1 : 0;

        // Order the references so that v1 is the lower.
        if (v1 > v2)
        {
            (v1, v2, d1, d2) = (v2, v1, d2, d1);
        }

        // Points outside the span take the delta of the nearer reference.
        if (v <= v1)
            return d1;
        if (v >= v2)
            return d2;

        // Between the references the delta is linear: with v1 0, v2 100, d1 10 and d2 20, a point
        // at 25 gets 12.5.
        return d1 + (v - v1) * (d2 - d1) / (v2 - v1);
    }

    /// <summary>
    /// Reads a packed point number list: a zero count means every point, and each run is a control byte followed by
    /// that many byte or word increments.
    /// </summary>
    internal static int[]? ReadPoints(ReadOnlySpan<byte> span, ref int pos, int pointCount)
    {
        // A zero count is the all-points case. A set top bit makes a 15-bit count with the next
        // byte, so 0x81 0x02 gives 258.
        int count = BigEndian.U8(span, pos++);
        if (count == 0)
            return null;

        if ((count & 0x80) != 0)
            count = ((count & 0x7F) << 8) | BigEndian.U8(span, pos++);

        // Every point appears at most once, so a count above the point count only means a malformed table; the cap
        // keeps a corrupt one from allocating a list as large as its own length field.
        if (count > Math.Max(pointCount, 1) * 4 + 1024)
            throw new InvalidDataException($"A gvar point list declares {count} points.");

        // With 10 points the cap above is 1064 entries.
        var points = new int[count];
        var i = 0;
        var acc = 0;
        while (i < count)
        {
            var control = BigEndian.U8(span, pos++);
            var words = (control & 0x80) != 0;
            // The run length is the low 7 bits plus one, and the top bit selects words over bytes.
            var run = (control & 0x7F) + 1;
            for (var k = 0; k < run && i < count; k++)
            {
                int value;
                if (words)
                {
                    value = BigEndian.U16(span, pos);
                    pos += 2;
                }
                else
                {
                    value = BigEndian.U8(span, pos++);
                }

                // Values are increments carried across runs: the bytes 3, 1, 2 give points 3, 4,
                // 6.
                acc += value;
                points[i++] = acc;
            }
        }

        return points;
    }

    /// <summary>Reads a packed delta run: per run, a count, a width flag, and the deltas at that width.</summary>
    internal static void ReadDeltas(ReadOnlySpan<byte> span, ref int pos, Span<int> deltas)
    {
        var i = 0;
        while (i < deltas.Length)
        {
            var control = BigEndian.U8(span, pos++);
            // The run length is the low 6 bits plus one, and the top two bits pick the width.
            var run = (control & 0x3F) + 1;
            var kind = control & 0xC0;
            // A run longer than the remaining deltas stops early, leaving pos just after the last
            // delta read.
            for (var k = 0; k < run && i < deltas.Length; k++)
            {
                switch (kind)
                {
                    // These runs are zeros with no stored bytes.
                    case 0x80:
                        deltas[i++] = 0;
                        break;
                    case 0x40:
                        deltas[i++] = BigEndian.I16(span, pos);
                        pos += 2;
                        break;
                    case 0xC0:
                        deltas[i++] = BigEndian.I32(span, pos);
                        pos += 4;
                        break;
                    default:
                        // Plain runs hold signed bytes.
                        deltas[i++] = unchecked((sbyte)BigEndian.U8(span, pos++));
                        break;
                }
            }
        }
    }
}

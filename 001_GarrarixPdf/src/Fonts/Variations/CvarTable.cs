using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Variations;

/// <summary>
/// The <c>cvar</c> table: deltas applied to the <c>cvt </c> control values before instructions run. With variations
/// off, a table-sealed font runs its program on values that were never adjusted. The layout mirrors <c>gvar</c>'s
/// without any glyph offsets: a tuple-count word, the offset of the serialized point data, and then the tuple headers
/// themselves.
/// </summary>
internal sealed class CvarTable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _axisCount;

    public CvarTable(ReadOnlyMemory<byte> data, int axisCount)
    {
        _data = data;
        _axisCount = axisCount;
        if (axisCount > GvarTable.MaxAxes)
            throw new InvalidDataException($"The cvar table is for {axisCount} axes, more than the supported {GvarTable.MaxAxes}.");

        // Apply reads the tuple word and data offset from bytes 4 to 7, so the first eight bytes
        // must exist.
        BigEndian.Check(data.Span, 0, 8);
    }

    /// <summary>
    /// Returns the control values with their deltas applied: one signed 16-bit word per control value, with the
    /// deltas rounded and clamped. Unchanged at the default instance.
    /// </summary>
    public byte[] Apply(ReadOnlySpan<byte> cvt, ReadOnlySpan<int> coords)
    {
        var valueCount = cvt.Length / 2;
        var deltas = new double[valueCount];
        var span = _data.Span;

        var tupleWord = BigEndian.U16(span, 4);
        // The low 12 bits count the tuples. The top bit says shared point numbers open the
        // serialized data, so they are read before any tuple's own data.
        var tupleCount = tupleWord & 0x0FFF;
        var dataOffset = BigEndian.U16(span, 6);
        int dataPos = dataOffset;
        var serializedPointsPresent = (tupleWord & 0x8000) != 0;

        var tupleHeaderPos = 8;
        int[]? sharedPoints = null;
        if (serializedPointsPresent)
            sharedPoints = GvarTable.ReadPoints(span, ref dataPos, valueCount);

        // The constructor caps the axis count at GvarTable.MaxAxes, which bounds these stack
        // buffers.
        Span<int> peak = stackalloc int[_axisCount];
        Span<int> start = stackalloc int[_axisCount];
        Span<int> end = stackalloc int[_axisCount];

        for (var i = 0; i < tupleCount; i++)
        {
            var size = BigEndian.U16(span, tupleHeaderPos);
            var tupleIndex = BigEndian.U16(span, tupleHeaderPos + 2);
            tupleHeaderPos += 4;

            // cvar has no shared tuple list, so a tuple without its own peak cannot be resolved.
            if ((tupleIndex & 0x8000) == 0)
                throw new InvalidDataException("A cvar tuple has no embedded peak (cvar has no shared tuples).");

            for (var axis = 0; axis < _axisCount; axis++)
                peak[axis] = BigEndian.I16(span, tupleHeaderPos + 2 * axis);

            tupleHeaderPos += 2 * _axisCount;
            var intermediate = (tupleIndex & 0x4000) != 0;
            if (intermediate)
            {
                for (var axis = 0; axis < _axisCount; axis++)
                {
                    start[axis] = BigEndian.I16(span, tupleHeaderPos + 2 * axis);
                    end[axis] = BigEndian.I16(span, tupleHeaderPos + 2 * (_axisCount + axis));
                }

                // An intermediate region stores every start coordinate, then every end coordinate.
                tupleHeaderPos += 4 * _axisCount;
            }

            var dataStart = dataPos;
            // The data position moves past this tuple even when it is skipped below, so the next
            // tuple's data is still found.
            dataPos += size;
            BigEndian.Check(span, dataStart, size);

            var scale = 1.0;
            for (var axis = 0; axis < _axisCount && scale != 0; axis++)
            {
                var peakCoord = peak[axis];
                // Without an intermediate region a tuple spans from zero to its peak: a peak of
                // 8192 covers 0 to 8192, and a peak of -8192 covers -8192 to 0.
                var startCoord = intermediate ? start[axis] : Math.Min(peakCoord, 0);
                var endCoord = intermediate ? end[axis] : Math.Max(peakCoord, 0);
                // Axes beyond the given coordinates count as zero, the default position.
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
            // With no private list the shared one applies; null from either means one delta per
            // control value, in order.
            var points = (tupleIndex & 0x2000) != 0 ? GvarTable.ReadPoints(span, ref pos, valueCount) : sharedPoints;
            var deltaCount = points?.Length ?? valueCount;
            var values = new int[deltaCount];
            GvarTable.ReadDeltas(span, ref pos, values);

            for (var i2 = 0; i2 < values.Length; i2++)
            {
                // For cvt values, each delta applies to the value with that index directly.
                var valueIndex = points == null ? i2 : points[i2];
                // Indices past the last control value are ignored.
                if ((uint)valueIndex < (uint)valueCount)
                    deltas[valueIndex] += scale * values[i2];
            }
        }

        // Copying keeps any trailing odd byte as it was.
        var adjusted = cvt.ToArray();
        for (var i = 0; i < valueCount; i++)
        {
            // Deltas from all tuples are summed and rounded only once, with halves away from zero:
            // 2.5 gives 3 and -2.5 gives -3.
            var value = BigEndian.I16(cvt, 2 * i) + (int)Math.Round(deltas[i], MidpointRounding.AwayFromZero);
            // A result outside the signed 16-bit range saturates: 32760 plus 20 becomes 32767.
            var clamped = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(adjusted.AsSpan(2 * i), clamped);
        }

        return adjusted;
    }
}

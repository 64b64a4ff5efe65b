/*
 * Reads the variation tables of an OpenType variable font from big-endian bytes and computes the
 * metric deltas a location in the design space adds. FvarTable lists the axes and named instances,
 * and AvarTable remaps one normalized coordinate per axis. HvarTable turns a glyph id into an
 * outer and inner index through a DeltaSetIndexMap, then asks the ItemVariationStore for the delta
 * at those indices. The store weights every region by the given coordinates and keeps the scalars
 * of the most recent location in a one-entry cache. Coordinates are integers in the same units as
 * the region records' start, peak and end values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Variations;

/// <summary>The item variation store: the deltas one location adds to each metric.</summary>
internal sealed class ItemVariationStore
{
    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// An absolute position in _data, like each entry of _dataOffsets, because the constructor adds
    /// the store's own offset to every stored offset.
    /// </summary>
    private readonly int _regionList;
    private readonly int _axisCount;
    private readonly int _regionCount;
    /// <summary>
    /// Start of each item variation data subtable, indexed by the outer index.
    /// </summary>
    private readonly int[] _dataOffsets;

    public ItemVariationStore(ReadOnlyMemory<byte> data, int offset)
    {
        _data = data;
        var span = data.Span;

        var format = BigEndian.U16(span, offset);
        if (format != 1)
            throw new InvalidDataException($"An item variation store has the unknown format {format}.");

        // The region list holds the axis count, the region count, then regionCount × axisCount
        // records of 6 bytes (start, peak, end).
        _regionList = offset + BigEndian.Offset32(span, offset + 2);
        _axisCount = BigEndian.U16(span, _regionList);
        _regionCount = BigEndian.U16(span, _regionList + 2);
        BigEndian.Check(span, _regionList + 4, _axisCount * _regionCount * 6);

        // The subtable count sits at offset + 6, and its 32-bit offsets follow from offset + 8.
        var count = BigEndian.U16(span, offset + 6);
        _dataOffsets = new int[count];
        for (var i = 0; i < count; i++)
            _dataOffsets[i] = offset + BigEndian.Offset32(span, offset + 8 + 4 * i);
    }

    /// <summary>The number of variation data subtables.</summary>
    public int OuterCount => _dataOffsets.Length;

    /// <summary>The number of regions one subtable refers to.</summary>
    public int RegionCount(int outer)
    {
        // The unsigned comparison rejects negative indices as well as those past the end.
        if ((uint)outer >= (uint)_dataOffsets.Length) return 0;
        return BigEndian.U16(_data.Span, _dataOffsets[outer] + 4);
    }

    /// <summary>The weight each of one subtable's regions gives at a location.</summary>
    public void GetRegionScalars(int outer, ReadOnlySpan<int> coords, Span<double> scalars)
    {
        // Scalars for every region in the store, which this subtable's region indices then pick
        // from.
        var all = RegionScalars(coords);
        var span = _data.Span;
        var offset = _dataOffsets[outer];
        var count = BigEndian.U16(span, offset + 4);
        // Bounded by both lengths, so scalars entries beyond the subtable's region count are left
        // as they were.
        for (var i = 0; i < count && i < scalars.Length; i++)
        {
            var region = BigEndian.U16(span, offset + 6 + 2 * i);
            // Here an out-of-range region index gets weight 0, whereas GetDelta throws for the
            // same case.
            scalars[i] = region < all.Length ? all[region] : 0;
        }
    }

    /// <summary>The delta one item of one subtable adds at a location.</summary>
    public double GetDelta(int outer, int inner, ReadOnlySpan<int> coords)
    {
        // No coordinates means the default location, where every delta is zero.
        if ((uint)outer >= (uint)_dataOffsets.Length || coords.IsEmpty) return 0;
        var span = _data.Span;
        var offset = _dataOffsets[outer];

        var itemCount = BigEndian.U16(span, offset);
        if ((uint)inner >= (uint)itemCount) return 0;

        var wordDeltaCount = BigEndian.U16(span, offset + 2);
        // The top bit selects 32-bit words and 16-bit short deltas; the low 15 bits count the word
        // deltas. For example, 0x8002 with 5 regions gives a row of 2 × 4 + 3 × 2 = 14 bytes.
        var longWords = (wordDeltaCount & 0x8000) != 0;
        var wordCount = wordDeltaCount & 0x7FFF;
        var totalDeltaCount = BigEndian.U16(span, offset + 4);
        if (wordCount > totalDeltaCount)
            throw new InvalidDataException("An item variation data subtable has more word deltas than regions.");

        var wordSize = longWords ? 4 : 2;
        var smallSize = longWords ? 2 : 1;
        var rowSize = wordCount * wordSize + (totalDeltaCount - wordCount) * smallSize;
        // Rows start after the 6-byte header and the 2-byte region index per region.
        var position = offset + 6 + 2 * totalDeltaCount + inner * rowSize;
        BigEndian.Check(span, position, rowSize);

        var regions = RegionScalars(coords);
        double result = 0;
        for (var region = 0; region < totalDeltaCount; region++)
        {
            var regionIndex = BigEndian.U16(span, offset + 6 + 2 * region);
            if (regionIndex >= regions.Length)
                throw new InvalidDataException(
                    "An item variation data subtable refers to a missing region.");
            var scalar = regions[regionIndex];

            int delta;
            if (region < wordCount)
            {
                delta = longWords ? BigEndian.I32(span, position) : BigEndian.I16(span, position);
                position += wordSize;
            }
            else
            {
                delta = longWords ? BigEndian.I16(span, position) : unchecked((sbyte)span[position]);
                position += smallSize;
            }

            // Skipping zero weights avoids the multiply for regions this location lies outside.
            if (scalar != 0) result += scalar * delta;
        }
        return result;
    }

    /// <summary>
    /// Holds the scalars of the last location only, so repeated lookups at one location reuse them
    /// and a new location replaces the whole entry.
    /// </summary>
    private Cache? _cache;

    private double[] RegionScalars(ReadOnlySpan<int> coords)
    {
        var cached = _cache;
        if (cached is not null && coords.SequenceEqual(cached.Coords))
            return cached.Scalars;

        var span = _data.Span;
        var scalars = new double[_regionCount];
        for (var region = 0; region < _regionCount; region++)
        {
            double scalar = 1;
            // A region's scalar is the product over its axes, so the loop stops once an axis gives
            // zero.
            for (var axis = 0; axis < _axisCount && scalar != 0; axis++)
            {
                var record = _regionList + 4 + (region * _axisCount + axis) * 6;
                var start = BigEndian.I16(span, record);
                var peak = BigEndian.I16(span, record + 2);
                var end = BigEndian.I16(span, record + 4);
                // Axes without a coordinate are taken at the default, 0.
                var coord = axis < coords.Length ? coords[axis] : 0;
                scalar *= AxisScalar(coord, start, peak, end, checkRange: true);
            }
            scalars[region] = scalar;
        }
        _cache = new Cache(coords.ToArray(), scalars);
        return scalars;
    }

    /// <summary>The weight one axis gives a value, where the region spans start through end.</summary>
    public static double AxisScalar(int coord, int start, int peak, int end, bool checkRange)
    {
        // A peak of 0 leaves the axis unconstrained, and the peak itself gets full weight.
        if (peak == 0 || coord == peak) return 1;
        // A malformed region (start after peak, peak after end, or spanning both sides of zero) is
        // treated as not constraining the axis.
        if (checkRange && (start > peak || peak > end || (start < 0 && end > 0))) return 1;

        if (coord <= start || coord >= end) return 0;
        // Linear ramps up to and down from the peak. With start 0, peak 8192 and end 16384, coord
        // 4096 gives 0.5 and coord 12288 gives (16384 − 12288) / 8192 = 0.5.
        return coord < peak
            ? (double)(coord - start) / (peak - start)
            : (double)(end - coord) / (end - peak);
    }

    private sealed record Cache(int[] Coords, double[] Scalars);
}

/// <summary>A delta-set index map: which delta set one glyph or axis uses.</summary>
internal readonly struct DeltaSetIndexMap
{
    /// <summary>
    /// The default struct has empty data, which is what IsEmpty detects.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _offset;

    public DeltaSetIndexMap(ReadOnlyMemory<byte> data, int offset)
    {
        _data = data;
        _offset = offset;
        var format = BigEndian.U8(data.Span, offset);
        if (format > 1)
            throw new InvalidDataException($"A delta-set index map has the unknown format {format}.");
    }

    /// <summary>True for the map an absent table stands for.</summary>
    public bool IsEmpty => _data.IsEmpty;

    /// <summary>The outer index and inner index a glyph or axis maps to.</summary>
    public (int Outer, int Inner) Map(int index)
    {
        var span = _data.Span;
        var format = BigEndian.U8(span, _offset);
        var entrySize = BigEndian.U8(span, _offset + 1);
        // Format 0 stores a 16-bit map count and format 1 a 32-bit one, which shifts where the
        // entries begin.
        var mapCount = format == 0 ? BigEndian.U16(span, _offset + 2) : BigEndian.Offset32(span, _offset + 2);
        var data = _offset + (format == 0 ? 4 : 6);

        // An empty map passes the index through as the inner index of subtable 0.
        if (mapCount == 0) return (0, index);
        // Indices past the end reuse the last entry.
        if (index >= mapCount) index = mapCount - 1;

        // Bits 4–5 of entrySize give the entry's byte width, 1–4, and the low 4 bits give the
        // inner index's bit count, 1–16. With 0x13, an entry 0x0125 is 2 bytes and splits into
        // outer 18 and inner 5.
        var width = ((entrySize >> 4) & 3) + 1;
        var innerBits = (entrySize & 15) + 1;
        var p = data + index * width;
        BigEndian.Check(span, p, width);

        var entry = 0;
        for (var i = 0; i < width; i++)
            entry = (entry << 8) | span[p + i];

        return (entry >> innerBits, entry & ((1 << innerBits) - 1));
    }
}

/// <summary>The axes and named instances the font file defines.</summary>
internal sealed class FvarTable
{
    public FvarTable(ReadOnlySpan<byte> data, Func<int, string?> names)
    {
        // Header fields: axes offset at 4, then axis count, axis size, instance count and instance
        // size at 8 to 14.
        var axesArrayOffset = BigEndian.U16(data, 4);
        var axisCount = BigEndian.U16(data, 8);
        var axisSize = BigEndian.U16(data, 10);
        var instanceCount = BigEndian.U16(data, 12);
        var instanceSize = BigEndian.U16(data, 14);
        // An axis record needs 20 bytes; an instance needs 4 bytes of name id and flags plus 4 per
        // axis coordinate.
        if (axisSize < 20 || instanceSize < 4 + 4 * axisCount)
            throw new InvalidDataException("The fvar table has inconsistent record sizes.");

        var axes = new FontVariationAxis[axisCount];
        for (var i = 0; i < axisCount; i++)
        {
            // Records are stepped by the declared size, so bytes beyond those read are skipped.
            var record = axesArrayOffset + i * axisSize;
            var tag = BigEndian.Tag(data, record);
            var min = BigEndian.Fixed(data, record + 4);
            var def = BigEndian.Fixed(data, record + 8);
            var max = BigEndian.Fixed(data, record + 12);
            var flags = BigEndian.U16(data, record + 16);
            var nameId = BigEndian.U16(data, record + 18);

            // Tolerate the axes being recorded with the default outside the range.
            min = Math.Min(min, def);
            max = Math.Max(max, def);

            // The tag stands in for the name where the name lookup yields null.
            axes[i] = new FontVariationAxis(tag, names(nameId) ?? tag, min, def, max,
                (flags & 1) != 0);
        }

        var instances = new FontNamedInstance[instanceCount];
        // Instance records follow the axis records directly.
        var instancesOffset = axesArrayOffset + axisCount * axisSize;
        for (var i = 0; i < instanceCount; i++)
        {
            var record = instancesOffset + i * instanceSize;
            var nameId = BigEndian.U16(data, record);
            var coords = new FontVariationSetting[axisCount];
            for (var ax = 0; ax < axisCount; ax++)
                coords[ax] = new FontVariationSetting(axes[ax].Tag, BigEndian.Fixed(data, record + 4 + 4 * ax));

            string? postscript = null;
            // The PostScript name id is present only when a record has 2 bytes beyond its
            // coordinates; 0 and 0xFFFF mean none.
            if (instanceSize >= 6 + 4 * axisCount)
            {
                var psNameId = BigEndian.U16(data, record + 4 + 4 * axisCount);
                if (psNameId != 0 && psNameId != 0xFFFF) postscript = names(psNameId);
            }

            // Unnamed instances get a 1-based fallback name.
            instances[i] = new FontNamedInstance(
                names(nameId) ?? $"Instance {i + 1}", postscript, coords);
        }

        Axes = axes;
        Instances = instances;
    }

    public IReadOnlyList<FontVariationAxis> Axes { get; }
    public IReadOnlyList<FontNamedInstance> Instances { get; }
}

/// <summary>The axis normalization map.</summary>
internal sealed class AvarTable
{
    /// <summary>
    /// Per axis, the (from, to) pairs in 2.14 fixed point.
    /// </summary>
    private readonly (int From, int To)[][] _maps;

    public AvarTable(ReadOnlySpan<byte> data, int axisCount)
    {
        var mappedCount = BigEndian.U16(data, 6);
        // Segments for axes beyond axisCount are still parsed to advance the position but are not
        // kept; if the table maps fewer axes, the later ones stay null and Map returns their
        // values unchanged.
        _maps = new (int, int)[Math.Min(mappedCount, axisCount)][];
        var position = 8;
        for (var axis = 0; axis < mappedCount; axis++)
        {
            var pairCount = BigEndian.U16(data, position);
            var pairs = new (int, int)[pairCount];
            for (var i = 0; i < pairCount; i++)
                pairs[i] = (BigEndian.I16(data, position + 2 + 4 * i),
                    BigEndian.I16(data, position + 4 + 4 * i));
            if (axis < _maps.Length) _maps[axis] = pairs;
            // Each axis segment is a 2-byte count plus 4 bytes per pair.
            position += 2 + 4 * pairCount;
        }
    }

    /// <summary>Maps one normalized coordinate through its axis.</summary>
    public double Map(int axis, double value)
    {
        // An axis with no pairs maps to itself.
        if (axis >= _maps.Length || _maps[axis] is not { Length: > 0 } map) return value;

        var coordinate = value * 16384;
        // Below the first pair, the value is shifted by that pair's offset rather than
        // interpolated.
        if (coordinate <= map[0].From) return (coordinate + (map[0].To - map[0].From)) / 16384;
        for (var i = 1; i < map.Length; i++)
        {
            if (coordinate < map[i].From)
            {
                var (fromLow, toLow) = map[i - 1];
                var (fromHigh, toHigh) = map[i];
                // Interpolates within the segment. With pairs (0,0), (8192,4096) and
                // (16384,16384), the value 0.75 becomes 12288, which maps to 4096 + 12288 × 4096 /
                // 8192 = 10240, i.e. 0.625.
                return (toLow + (toHigh - toLow) * (coordinate - fromLow) / (fromHigh - fromLow)) / 16384;
            }
        }
        // Values at or above the last pair's from are shifted by that pair's offset.
        var (from, to) = map[^1];
        return (coordinate + (to - from)) / 16384;
    }
}

/// <summary>The horizontal metrics variation table.</summary>
internal sealed class HvarTable
{
    private readonly ItemVariationStore _store;
    private readonly DeltaSetIndexMap _advanceMap;
    private readonly DeltaSetIndexMap _bearingMap;
    private readonly DeltaSetIndexMap _originMap;

    public HvarTable(ReadOnlyMemory<byte> data, bool vertical = false)
    {
        var span = data.Span;
        // The vertical variations table is the same with a vertical-origin map over the advances; an
        // absent map stands for the identity one.
        BigEndian.Check(span, 0, vertical ? 24 : 20);
        // Header offsets: store at 4, advance map at 8, bearing map at 12 and, for the vertical
        // table, origin map at 20.
        _store = new ItemVariationStore(data, BigEndian.Offset32(span, 4));
        _advanceMap = Map(data, BigEndian.Offset32(span, 8));
        _bearingMap = Map(data, BigEndian.Offset32(span, 12));
        _originMap = vertical ? Map(data, BigEndian.Offset32(span, 20)) : default;
    }

    /// <summary>The change a location gives one glyph's advance.</summary>
    public double AdvanceDelta(int glyph, ReadOnlySpan<int> coords)
    {
        // Without an advance map, the glyph id is the inner index into subtable 0.
        var (outer, inner) = _advanceMap.IsEmpty ? (0, glyph) : _advanceMap.Map(glyph);
        return _store.GetDelta(outer, inner, coords);
    }

    /// <summary>The change a location gives one glyph's side bearing, where the font has one.</summary>
    public bool TryGetBearingDelta(int glyph, ReadOnlySpan<int> coords, out double delta)
    {
        delta = 0;
        // Returning false lets a caller tell an absent bearing map from a zero delta.
        if (_bearingMap.IsEmpty) return false;
        var (outer, inner) = _bearingMap.Map(glyph);
        delta = _store.GetDelta(outer, inner, coords);
        return true;
    }

    /// <summary>The change a location gives one glyph's vertical origin; zero where the font has no map.</summary>
    public double OriginDelta(int glyph, ReadOnlySpan<int> coords)
    {
        if (_originMap.IsEmpty) return 0;
        var (outer, inner) = _originMap.Map(glyph);
        return _store.GetDelta(outer, inner, coords);
    }

    /// <summary>
    /// An offset of 0 means the map is absent and yields the empty default map.
    /// </summary>
    private static DeltaSetIndexMap Map(ReadOnlyMemory<byte> data, int offset)
        => offset == 0 ? default : new DeltaSetIndexMap(data, offset);
}

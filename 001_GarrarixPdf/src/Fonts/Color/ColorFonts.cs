namespace Garrarix.Pdf.Fonts.Color;

using System;
using System.Buffers.Binary;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.Variations;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

/// <summary>One CPAL color.</summary>
internal readonly record struct PaletteColor(byte Red, byte Green, byte Blue, byte Alpha);

/// <summary>
/// CPAL: palettes of colors. Entries are stored BGRA; decoding swaps to RGBA. Version 1 adds a
/// type array (user palettes) and label ids, which nothing here needs.
/// </summary>
internal sealed class CpalTable
{
    /// <summary>
    /// Colors are held as one flat array shared by all palettes, and each palette is a start index
    /// into it.
    /// </summary>
    private readonly PaletteColor[] _colors;
    private readonly int[] _firstIndices;

    public CpalTable(ReadOnlySpan<byte> data)
    {
        BigEndian.Check(data, 0, 12);
        EntryCount = BigEndian.U16(data, 2);
        ushort paletteCount = BigEndian.U16(data, 4);
        ushort colorCount = BigEndian.U16(data, 6);
        int colorArray = BigEndian.Offset32(data, 8);
        // The header's palette start array has one u16 per palette, right after the 12-byte
        // header.
        BigEndian.Check(data, 12, 2 * paletteCount);
        BigEndian.Check(data, colorArray, 4 * colorCount);

        _colors = new PaletteColor[colorCount];
        for (int i = 0; i < colorCount; i++)
        {
            int o = colorArray + 4 * i;
            // Stored order is blue, green, red, alpha. The bytes 10 20 30 FF become red 0x30,
            // green 0x20, blue 0x10, alpha 0xFF.
            _colors[i] = new PaletteColor(data[o + 2], data[o + 1], data[o], data[o + 3]);
        }

        _firstIndices = new int[paletteCount];
        for (int p = 0; p < paletteCount; p++)
            _firstIndices[p] = BigEndian.U16(data, 12 + 2 * p);
    }

    public int EntryCount { get; }

    public int PaletteCount => _firstIndices.Length;

    /// <summary>
    /// An entry, or opaque black for a bad palette, entry, or foreground index: black is
    /// the best guess for an unusable reference.
    /// </summary>
    public PaletteColor Get(int palette, int entry)
    {
        if ((uint)palette >= (uint)_firstIndices.Length || (uint)entry >= (uint)EntryCount)
            return new PaletteColor(0, 0, 0, 255);
        // EntryCount is the size of each palette. For example, palette 1 starting at 4 with entry
        // 2 reads color 6. A start index that runs past the array still falls back to black.
        int index = _firstIndices[palette] + entry;
        return (uint)index < (uint)_colors.Length ? _colors[index] : new PaletteColor(0, 0, 0, 255);
    }
}

/// <summary>
/// COLR: v0 base glyph and layer records, and from version 1 the base glyph list, layer list,
/// clip list, delta-set index map and item variation store. Record arrays are bounds-checked
/// on construction; paint offsets are checked as they are handed out.
/// </summary>
internal sealed class ColrTable
{
    public const int ForegroundIndex = 0xFFFF;

    private readonly int _baseRecords;
    private readonly int _baseRecordCount;
    private readonly int _layerRecords;
    private readonly int _layerRecordCount;
    private readonly int _baseGlyphList;
    private readonly int _baseGlyphCount;
    private readonly int _layerList;
    private readonly int _layerCount;
    private readonly int _clipList;
    private readonly int _clipCount;
    private readonly DeltaSetIndexMap _varIndexMap;
    private readonly ItemVariationStore _store;

    public ColrTable(ReadOnlyMemory<byte> data)
    {
        Data = data;
        var span = data.Span;
        BigEndian.Check(span, 0, 14);
        Version = BigEndian.U16(span, 0);
        _baseRecordCount = BigEndian.U16(span, 2);
        _baseRecords = BigEndian.Offset32(span, 4);
        _layerRecords = BigEndian.Offset32(span, 8);
        _layerRecordCount = BigEndian.U16(span, 12);
        BigEndian.Check(span, _baseRecords, 6 * _baseRecordCount);
        BigEndian.Check(span, _layerRecords, 4 * _layerRecordCount);

        // The v1 header is 34 bytes, 14 plus five 32-bit offsets. An older or shorter table leaves
        // every v1 count at zero, so paint, clip and delta lookups find nothing.
        if (Version < 1 || span.Length < 34)
            return;

        _baseGlyphList = BigEndian.Offset32(span, 14);
        if (_baseGlyphList != 0)
        {
            // The base glyph list starts with a u32 count, followed by 6-byte records of a glyph
            // id and a paint offset.
            _baseGlyphCount = BigEndian.Offset32(span, _baseGlyphList);
            BigEndian.CheckArray(span, _baseGlyphList + 4, _baseGlyphCount, 6);
        }

        _layerList = BigEndian.Offset32(span, 18);
        if (_layerList != 0)
        {
            _layerCount = BigEndian.Offset32(span, _layerList);
            BigEndian.CheckArray(span, _layerList + 4, _layerCount, 4);
        }

        _clipList = BigEndian.Offset32(span, 22);
        if (_clipList != 0)
        {
            // The clip list starts with a format byte and then a u32 count. Each clip record is 7
            // bytes: start glyph, end glyph and a 24-bit offset.
            _clipCount = BigEndian.Offset32(span, _clipList + 1);
            BigEndian.CheckArray(span, _clipList + 5, _clipCount, 7);
        }

        int varIndexMap = BigEndian.Offset32(span, 26);
        if (varIndexMap != 0)
            _varIndexMap = new DeltaSetIndexMap(data, varIndexMap);

        int store = BigEndian.Offset32(span, 30);
        if (store != 0)
            _store = new ItemVariationStore(data, store);
    }

    public ReadOnlyMemory<byte> Data { get; }

    public int Version { get; }

    public int LayerCount => _layerCount;

    /// <summary>Layer glyph ids and palette indices, or none for a glyph without layers.</summary>
    public (int Glyph, int Palette)[] GetLayers(int glyph)
    {
        var span = Data.Span;
        // base glyph records are sorted by glyph id
        int low = 0, high = _baseRecordCount - 1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            int p = _baseRecords + 6 * mid;
            ushort g = BigEndian.U16(span, p);
            if (g < glyph)
                low = mid + 1;
            else if (g > glyph)
                high = mid - 1;
            else
            {
                int first = BigEndian.U16(span, p + 2);
                int count = BigEndian.U16(span, p + 4);
                // The layer range is clamped to the records checked in the constructor. For
                // example, first 8 and count 5 with 10 records gives 2 layers, and a first index
                // past the end gives none.
                if (first + count > _layerRecordCount)
                    count = Math.Max(0, _layerRecordCount - first);
                var layers = new (int, int)[count];
                for (int i = 0; i < count; i++)
                {
                    int q = _layerRecords + 4 * (first + i);
                    layers[i] = (BigEndian.U16(span, q), BigEndian.U16(span, q + 2));
                }
                return layers;
            }
        }

        return Array.Empty<(int, int)>();
    }

    /// <summary>The v1 base paint for a glyph, validated, or -1 when it has none.</summary>
    public int GetBasePaint(int glyph)
    {
        var span = Data.Span;
        int low = 0, high = _baseGlyphCount - 1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            int record = _baseGlyphList + 4 + 6 * mid;
            ushort g = BigEndian.U16(span, record);
            if (g < glyph)
                low = mid + 1;
            else if (g > glyph)
                high = mid - 1;
            else
                return CheckPaint(_baseGlyphList + BigEndian.Offset32(span, record + 2));
        }

        return -1;
    }

    /// <summary>A v1 layer paint for index, validated; index comes from a base paint node.</summary>
    public int GetLayerPaint(int index)
    {
        if ((uint)index >= (uint)_layerCount)
            return -1;
        // Layer paint offsets are relative to the start of the layer list.
        return CheckPaint(_layerList + BigEndian.Offset32(Data.Span, _layerList + 4 + 4 * index));
    }

    /// <summary>
    /// The clip box for a glyph: format 2 boxes add deltas from their varIndexBase, format 1
    /// boxes have only the rectangle. Raw coordinates in font design units; the renderer's
    /// y negation is the caller's.
    /// </summary>
    public (double XMin, double YMin, double XMax, double YMax)? GetClipBox(
        int glyph, ReadOnlySpan<int> coords)
    {
        var span = Data.Span;
        // Ranges are scanned in order, and the first one that covers the glyph wins.
        for (int i = 0; i < _clipCount; i++)
        {
            int record = _clipList + 5 + 7 * i;
            if (glyph < BigEndian.U16(span, record) || glyph > BigEndian.U16(span, record + 2))
                continue;
            int p = _clipList + BigEndian.U24(span, record + 4);
            BigEndian.Check(span, p, 9);
            byte format = span[p];
            double xMin = BigEndian.I16(span, p + 1);
            double yMin = BigEndian.I16(span, p + 3);
            double xMax = BigEndian.I16(span, p + 5);
            double yMax = BigEndian.I16(span, p + 7);
            // A format 2 box needs 13 bytes: format, four i16 values and a u32 base. If the data
            // is shorter, the box is used without deltas.
            if (format == 2 && span.Length >= p + 13)
            {
                uint varBase = BigEndian.U32(span, p + 9);
                // Delta indices 0 to 3 follow the field order xMin, yMin, xMax, yMax.
                xMin += Delta(varBase, 0, coords);
                yMin += Delta(varBase, 1, coords);
                xMax += Delta(varBase, 2, coords);
                yMax += Delta(varBase, 3, coords);
            }
            return (xMin, yMin, xMax, yMax);
        }

        return null;
    }

    /// <summary>
    /// The delta for varIndexBase + index at the given coordinates. Without a map the index
    /// splits into outer and inner halves; the 0xFFFFFFFF base, a 0xFFFF/0xFFFF mapping and
    /// an outer index past the store all give no delta.
    /// </summary>
    public double Delta(uint varIndexBase, int index, ReadOnlySpan<int> coords)
    {
        if (coords.IsEmpty || _store == null || varIndexBase == uint.MaxValue)
            return 0;
        uint combined = varIndexBase + (uint)index;
        (int outer, int inner) = _varIndexMap.IsEmpty
            ? ((int)combined >>> 16, (int)combined & ForegroundIndex)
            : _varIndexMap.Map((int)Math.Min(combined, int.MaxValue));
        if (outer == ForegroundIndex && inner == ForegroundIndex)
            return 0;
        return outer >= _store.OuterCount ? 0 : _store.GetDelta(outer, inner, coords);
    }

    // bounds-checks the paint's format byte before its position is handed out
    private int CheckPaint(int position)
    {
        BigEndian.Check(Data.Span, position, 1);
        return position;
    }
}

/// <summary>
/// An embedded JPEG bitmap, scanned from its own header and turned into an image XObject
/// without re-encoding.
/// </summary>
internal static class JpegBitmap
{
    /// <summary>
    /// Dimensions and components from the first frame header, and whether an Adobe APP14
    /// marker came first (which flips CMYK polarity), or null if the data is not a baseline
    /// or progressive 8-bit JPEG.
    /// </summary>
    public static (int Width, int Height, int Components, bool Inverted)? ReadHeader(
        ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return null;
        bool inverted = false;
        int p = 2;
        while (p + 4 <= data.Length)
        {
            if (data[p] != 0xFF)
                return null;
            byte marker = data[p + 1];
            // 0xFF fill bytes before a marker are skipped one at a time.
            if (marker == 0xFF)
            {
                p++;
                continue;
            }
            // no fixed length: image bytes follow, or malformed input
            if (marker is 0xD9 or 0xDA)
                return null;
            // The segment length counts its own two bytes, so the next marker starts at p + 2 +
            // length.
            int length = (data[p + 2] << 8) | data[p + 3];
            if (length < 2 || p + 2 + length > data.Length)
                return null;
            var payload = data.Slice(p + 4, length - 2);
            // The scan stops at the frame header, so only an APP14 that comes before it sets the
            // flag.
            if (marker == 0xEE && payload.StartsWith("Adobe"u8))
                inverted = true;
            // C0 to CF are frame headers, except C4, C8 and CC, which are other segments.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                // Only C0, C1 and C2 with 8-bit precision are accepted. The payload holds
                // precision, then height, then width, then the component count.
                if (marker is not (0xC0 or 0xC1 or 0xC2) || payload.Length < 6
                    || payload[0] != 8)
                    return null;
                int h = (payload[1] << 8) | payload[2], w = (payload[3] << 8) | payload[4];
                byte n = payload[5];
                if (w <= 0 || h <= 0 || n is not (1 or 3 or 4))
                    return null;
                return (w, h, n, inverted);
            }
            p += 2 + length;
        }
        return null;
    }

    public static PdfImageXObject Create(ReadOnlyMemory<byte> jpeg,
        long maxPixels = long.MaxValue)
    {
        var header = ReadHeader(jpeg.Span);
        // The pixel count is computed as a long so that large dimensions cannot overflow int
        // before being compared with maxPixels.
        if (header is not (int w, int h, int n, bool inverted) || (long)w * h > maxPixels
            || w > 4096 || h > 4096)
            return null;
        var space = n switch
        {
            1 => DeviceColorSpace.Gray,
            3 => DeviceColorSpace.Rgb,
            _ => DeviceColorSpace.Cmyk,
        };
        // the JPEG bytes are embedded as they are, decoded by DCTDecode
        var image = PdfImageXObject.FromEncoded(w, h, space, 8, jpeg.ToArray(), PdfName.DCTDecode);
        image.Interpolate = true;
        if (n == 4 && inverted)
            image.Decode = InvertedCmyk;
        return image;
    }

    // Adobe polarity: the stored values are already inverted, Decode restores them
    private static readonly double[] InvertedCmyk = { 1, 0, 1, 0, 1, 0, 1, 0 };
}

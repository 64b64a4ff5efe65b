/*
 * Builds a converter from the device colour values of an embedded ICC profile to sRGB. TryCreate
 * reads the profile bytes, Read checks the header and finds an A2B0 or A2B1 tag through the tag
 * table, and ReadLut parses either a legacy mft1/mft2 table or an mAB tag into input curves, a
 * colour lookup grid, optional middle curves with a matrix, and output curves, each curve being an
 * IccCurve. Malformed data turns into a null converter rather than an exception. Convert then maps
 * one set of component values and keeps results in a per-instance cache keyed by the quantised
 * inputs.
 */
using System.Buffers.Binary;
using System.Text;
using Garrarix.Pdf.Objects;
using PdfValue = Garrarix.Pdf.Extract.ContentStreams.PdfValue;

namespace Garrarix.Pdf.Extract.Images;

/// <summary>One ICC curve.</summary>
/// <remarks>
/// Either a lookup table, one gamma, or a parametric curve in one of the five ICC forms.
/// </remarks>
internal sealed class IccCurve
{
    /// <summary>
    /// Caps the entry count of a sampled curve, checked before the count sizes any allocation.
    /// </summary>
    private const int MaxCurveEntries = 65536;

    private readonly double[] _table;
    /// <summary>
    /// Parametric form 0 to 4, or -1 for identity; it is not consulted when _table is set.
    /// </summary>
    private readonly int _function;
    /// <summary>
    /// Holds g, a, b, c, d, e, f in that order; parametric curves always get seven slots, so
    /// parameters their form does not store stay zero.
    /// </summary>
    private readonly double[] _p;

    private IccCurve(double[] table, int function, double[] parameters)
    {
        _table = table;
        _function = function;
        _p = parameters;
    }

    /// <summary>A lookup table with <paramref name="size"/>-byte entries at this point.</summary>
    public static IccCurve Table(ReadOnlySpan<byte> data, int size)
    {
        // Each big-endian unsigned entry is scaled to 0..1 by its maximum, 65535 for two-byte and
        // 255 for one-byte entries; a trailing partial entry is dropped by the integer division.
        double[] values = new double[data.Length / size];
        for (int i = 0; i < values.Length; i++)
            values[i] = size == 2 ? BinaryPrimitives.ReadUInt16BigEndian(data[(2 * i)..]) / 65535.0 : data[i] / 255.0;
        return new IccCurve(values, -1, []);
    }

    /// <summary>A curve and the number of bytes that encode it.</summary>
    /// <remarks>The padding to a four-byte boundary is left to the caller.</remarks>
    public static IccCurve Read(ReadOnlySpan<byte> data, out int length)
    {
        // A curv tag has its entry count at byte 8 and entries from byte 12: no entries gives
        // identity, one entry is a gamma in 8.8 fixed point (512 gives 2.0), and more give a
        // sampled table.
        if (data[..4].SequenceEqual("curv"u8))
        {
            uint count = BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
            if (count > MaxCurveEntries) throw new FormatException("The ICC curve is too long.");
            length = 12 + 2 * (int)count;
            if (count == 0) return Identity;
            return count == 1
                ? new IccCurve(null, 0, [BinaryPrimitives.ReadUInt16BigEndian(data[12..]) / 256.0])
                : Table(data.Slice(12, 2 * (int)count), 2);
        }
        // A para tag has its function number at byte 8 and its 15.16 parameters from byte 12.
        if (!data[..4].SequenceEqual("para"u8)) throw new FormatException("The ICC curve has an unknown type.");
        int function = BinaryPrimitives.ReadUInt16BigEndian(data[8..]);
        // The number of parameters each of the five forms stores, in the order g, a, b, c, d, e,
        // f.
        int parameters = function switch
        {
            0 => 1,
            1 => 3,
            2 => 4,
            3 => 5,
            4 => 7,
            _ => throw new FormatException("The ICC parametric curve has an unknown function."),
        };
        double[] values = new double[7];
        for (int i = 0; i < parameters; i++) values[i] = Fixed(data[(12 + 4 * i)..]);
        length = 12 + 4 * parameters;
        return new IccCurve(null, function, values);
    }

    public static IccCurve Identity { get; } = new(null, -1, []);

    public double Evaluate(double x)
    {
        if (_table is not null)
        {
            // Linear interpolation between neighbouring entries: with entries [0, 0.5, 1] and x =
            // 0.75, position is 1.5, index 1, fraction 0.5, giving 0.75; at x = 1 the index is
            // held at Length - 2 and fraction becomes 1, giving the last entry.
            double position = x * (_table.Length - 1);
            int index = Math.Min((int)position, _table.Length - 2);
            double fraction = position - index;
            return _table[index] + fraction * (_table[index + 1] - _table[index]);
        }
        // Parameters a form does not use read as zero through P, and the identity curve, whose
        // parameter array is empty, gets a gamma of 1.
        double g = _p.Length is 0 ? 1 : _p[0], a = P(1), b = P(2), c = P(3), d = P(4), e = P(5), f = P(6);
        double value = _function switch
        {
            -1 => x,
            0 => Math.Pow(x, g),
            1 => a != 0 && x >= -b / a ? Power(a * x + b, g) : 0.0,
            2 => a != 0 && x >= -b / a ? Power(a * x + b, g) + c : c,
            3 => x >= d ? Power(a * x + b, g) : c * x,
            _ => x >= d ? Power(a * x + b, g) + e : c * x + f,
        };
        // Every curve result is kept in 0..1, and NaN or infinity becomes 0.
        return double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    }

    private double P(int index) => _p.Length > index ? _p[index] : 0;

    private static double Power(double value, double exponent) => value > 0 ? Math.Pow(value, exponent) : 0;

    /// <summary>An ICC signed 15.16 fixed-point number.</summary>
    internal static double Fixed(ReadOnlySpan<byte> data) => BinaryPrimitives.ReadInt32BigEndian(data) / 65536.0;
}

/// <summary>
/// A device colour space, carried out by its ICC profile.
/// </summary>
/// <remarks>
/// Only the A2B0 and A2B1 lookup tags are read; a profile without a usable one is rejected.
/// </remarks>
internal sealed partial class IccToSrgb
{
    /// <summary>
    /// Caps the number of lookup-table values, three per grid point, checked while the grid sizes
    /// are multiplied.
    /// </summary>
    private const long MaxClutValues = 16_000_000;
    internal const int MaxProfileBytes = 16 * 1024 * 1024;

    // The D50 white point.
    private const double WhiteX = 0.9642;
    private const double WhiteZ = 0.8249;
    /// <summary>
    /// The cache stops taking new entries at this size; existing entries are never evicted.
    /// </summary>
    private const int MaxCached = 65_536;

    /// <summary>
    /// One curve per device component, applied first; its length is the component count the
    /// converter accepts.
    /// </summary>
    private readonly IccCurve[] _input;
    /// <summary>
    /// Grid points per input dimension; empty when the profile has no lookup table.
    /// </summary>
    private readonly int[] _grid;
    /// <summary>
    /// Grid samples with _clutOutputs values per point, the last input dimension varying fastest;
    /// null without a lookup table.
    /// </summary>
    private readonly double[] _clut;
    private readonly int _clutOutputs;
    /// <summary>
    /// Set together with _matrix only when an mAB tag has both middle curves and a matrix,
    /// otherwise both are null.
    /// </summary>
    private readonly IccCurve[] _middle;
    /// <summary>
    /// Twelve 15.16 values from the mAB matrix element, read in profile order.
    /// </summary>
    private readonly double[] _matrix;
    private readonly IccCurve[] _output;
    private readonly bool _lab;
    /// <summary>
    /// True only for an mft2 table.
    /// </summary>
    private readonly bool _legacyLab;
    private readonly Dictionary<long, (double R, double G, double B)> _cache = [];

    private IccToSrgb(
        IccCurve[] input,
        int[] grid,
        double[] clut,
        int clutOutputs,
        IccCurve[] middle,
        double[] matrix,
        IccCurve[] output,
        bool lab,
        bool legacyLab)
    {
        _input = input;
        _grid = grid;
        _clut = clut;
        _clutOutputs = clutOutputs;
        _middle = middle;
        _matrix = matrix;
        _output = output;
        _lab = lab;
        _legacyLab = legacyLab;
    }

    public int Components => _input.Length;

    /// <summary>A converter for a profile stream, or null when it cannot be used.</summary>
    public static IccToSrgb? TryCreate(PdfStream stream, int components, bool perceptual)
    {
        try
        {
            using System.IO.Stream input = stream.OpenDecoded();
            using MemoryStream buffer = new();
            byte[] chunk = new byte[81_920];
            int count;
            while ((count = input.Read(chunk)) > 0)
            {
                // Rejects the profile before the buffer grows past MaxProfileBytes.
                if (buffer.Length + count > MaxProfileBytes) return null;
                buffer.Write(chunk, 0, count);
            }
            // GetBuffer exposes the underlying array without a copy, so the span is cut to the
            // written length because the array can be longer.
            return TryCreate(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), components, perceptual);
        }
        catch (Exception exception) when (PdfValue.IsRecoverable(exception)) { return null; }
    }

    public static IccToSrgb? TryCreate(ReadOnlySpan<byte> profile, int components, bool perceptual)
    {
        // Offsets and counts come from the profile, so reads past the data surface as these
        // exceptions and give null.
        try { return Read(profile, components, perceptual); }
        catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        { return null; }
    }

    public (double R, double G, double B) Convert(ReadOnlySpan<double> values)
    {
        // Each component is clamped and quantised to 16 bits and shifted in: inputs (1, 0.5) give
        // 65535 and 32768, so key = 65535 << 16 | 32768. Inputs closer than about 1/65535 share
        // one key.
        long key = 0;
        for (int i = 0; i < _input.Length; i++)
            key = (key << 16) | (uint)Math.Round(Math.Clamp(values[i], 0, 1) * 65535);
        // Only up to four components fit in 64 bits, so profiles with more inputs always
        // recompute.
        if (_input.Length <= 4 && _cache.TryGetValue(key, out var cached)) return cached;
        var converted = Evaluate(values);
        if (_input.Length <= 4 && _cache.Count < MaxCached) _cache[key] = converted;
        return converted;
    }

    /// <summary>
    /// Inverse of the CIE Lab companding function: cubes above 6/29 and uses the linear segment
    /// with slope 3·(6/29)² below it.
    /// </summary>
    private static double LabInverse(double t) => t > 6.0 / 29.0 ? t * t * t : 108.0 / 841.0 * (t - 4.0 / 29.0);

    /// <summary>
    /// The sRGB transfer encoding, linear below 0.0031308 and a 1/2.4 power above.
    /// </summary>
    private static double Gamma(double linear)
    {
        double v = Math.Clamp(linear, 0, 1);
        return v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
    }

    private void Interpolate(ReadOnlySpan<double> inputs, Span<double> outputs)
    {
        int n = inputs.Length;
        Span<int> lower = stackalloc int[n];
        Span<double> fractions = stackalloc double[n];
        Span<int> strides = stackalloc int[n];

        // Strides run from the last input, whose stride is the output count, outward: three inputs
        // on a 17-point grid give strides [867, 51, 3].
        int stride = _clutOutputs;
        for (int i = n - 1; i >= 0; i--)
        {
            strides[i] = stride;
            stride *= _grid[i];
        }
        for (int i = 0; i < n; i++)
        {
            // A position at input 1 clamps lower to grid − 2 with fraction 1, so index + 1 never
            // leaves the grid.
            double position = Math.Clamp(inputs[i], 0, 1) * (_grid[i] - 1);
            lower[i] = Math.Min((int)position, _grid[i] - 2);
            fractions[i] = position - lower[i];
        }
        outputs[..3].Clear();
        // Multilinear interpolation over all 2^n cell corners; bit n − 1 − i of mask chooses the
        // upper or lower point of input i, and the corner weight is the product of the matching
        // fractions.
        for (int mask = 0; mask < 1 << n; mask++)
        {
            double weight = 1;
            int index = 0;
            for (int i = 0; i < n; i++)
            {
                int high = (mask >> (n - 1 - i)) & 1;
                weight *= high == 1 ? fractions[i] : 1 - fractions[i];
                index += (lower[i] + high) * strides[i];
            }
            // Corners with zero weight are skipped, so an input at exactly 1 never reads past the
            // grid.
            if (weight == 0) continue;
            for (int i = 0; i < 3; i++) outputs[i] += weight * _clut[index + i];
        }
    }

    private static IccToSrgb? Read(ReadOnlySpan<byte> profile, int components, bool perceptual)
    {
        // The header is 128 bytes plus the 4-byte tag count, with the acsp signature at byte 36.
        if (profile.Length < 132 || !profile.Slice(36, 4).SequenceEqual("acsp"u8)) return null;
        // The data colour space must match the device colour space of the stream.
        var space = components switch { 4 => "CMYK"u8, 3 => "RGB "u8, 1 => "GRAY"u8, _ => default };
        // Byte 16 holds the data colour space and byte 20 the connection space, which must be Lab
        // or XYZ.
        if (space.IsEmpty || !profile.Slice(16, 4).SequenceEqual(space)) return null;
        bool lab = profile.Slice(20, 4).SequenceEqual("Lab "u8);
        if (!lab && !profile.Slice(20, 4).SequenceEqual("XYZ "u8)) return null;

        var tags = Tags(profile);
        // Perceptual intent tries A2B0 first, otherwise A2B1 first; the first tag that parses into
        // a converter is used.
        foreach (var name in perceptual ? new[] { "A2B0", "A2B1" } : new[] { "A2B1", "A2B0" })
        {
            if (!tags.TryGetValue(name, out var location)) continue;
            var result = ReadLut(profile.Slice(location.Offset, location.Size), components, lab);
            if (result is not null) return result;
        }
        return null;
    }

    private static Dictionary<string, (int Offset, int Size)> Tags(ReadOnlySpan<byte> profile)
    {
        uint count = BinaryPrimitives.ReadUInt32BigEndian(profile[128..]);
        // Each tag entry is 12 bytes, so the count cannot exceed the bytes left after the header.
        if (count > (uint)((profile.Length - 132) / 12)) throw new FormatException("The ICC tag table is longer than the profile.");
        var tags = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            var entry = profile.Slice(132 + 12 * i, 12);
            uint offset = BinaryPrimitives.ReadUInt32BigEndian(entry[4..]);
            uint size = BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
            // Entries whose data would lie outside the profile are skipped, and for a repeated
            // signature the first entry is kept.
            if (offset >= profile.Length || size > profile.Length - offset) continue;
            tags.TryAdd(Encoding.ASCII.GetString(entry[..4]), ((int)offset, (int)size));
        }
        return tags;
    }

    private static IccToSrgb? ReadLut(ReadOnlySpan<byte> tag, int components, bool lab)
    {
        // Byte 8 is the input channel count, which must match the components, and byte 9 the
        // output count, which must be 3.
        if (tag.Length < 32 || tag[8] != components || tag[9] != 3) return null;
        var type = tag[..4];
        if (type.SequenceEqual("mft2"u8) || type.SequenceEqual("mft1"u8)) return ReadLegacyLut(tag, components, lab, wide: type[3] == '2');
        if (!type.SequenceEqual("mAB "u8)) return null;
        return ReadAToB(tag, components, lab);
    }

    private static IccToSrgb ReadLegacyLut(ReadOnlySpan<byte> tag, int components, bool lab, bool wide)
    {
        int grid = tag[10];
        if (grid < 2) throw new FormatException("The ICC lookup table has fewer than two grid points.");
        // An mft2 tag stores its input and output table lengths at bytes 48 and 50 and its tables
        // from byte 52; an mft1 tag always has 256 one-byte entries from byte 48.
        int inputEntries = wide ? BinaryPrimitives.ReadUInt16BigEndian(tag[48..]) : 256;
        int outputEntries = wide ? BinaryPrimitives.ReadUInt16BigEndian(tag[50..]) : 256;
        if (inputEntries < 2 || outputEntries < 2) throw new FormatException("An ICC curve table has fewer than two entries.");
        int size = wide ? 2 : 1;
        int offset = wide ? 52 : 48;

        var input = new IccCurve[components];
        for (int i = 0; i < components; i++)
        {
            input[i] = IccCurve.Table(tag.Slice(offset, inputEntries * size), size);
            offset += inputEntries * size;
        }
        var grids = Enumerable.Repeat(grid, components).ToArray();
        // The lookup table follows all input tables, and the output tables follow the lookup
        // table, so each offset advances by the bytes just read.
        double[] clut = ReadClut(tag[offset..], grids, size, out int clutBytes);
        offset += clutBytes;
        var output = new IccCurve[3];
        for (int i = 0; i < 3; i++)
        {
            output[i] = IccCurve.Table(tag.Slice(offset, outputEntries * size), size);
            offset += outputEntries * size;
        }
        return new IccToSrgb(input, grids, clut, 3, null, null, output, lab, legacyLab: wide);
    }

    private static IccToSrgb? ReadAToB(ReadOnlySpan<byte> tag, int components, bool lab)
    {
        // The mAB header holds offsets to the B curves, matrix, M curves, lookup table and A
        // curves; zero marks an absent element.
        int outputs = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[12..]);
        int matrix = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[16..]);
        int middle = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[20..]);
        int clut = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[24..]);
        int inputs = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[28..]);
        // B curves are required, a lookup table is needed unless there are three inputs, and a
        // lookup table needs A curves.
        if (outputs <= 0 || (clut <= 0 && components != 3) || (clut > 0 && inputs <= 0)) return null;

        var output = ReadCurves(tag, outputs, 3);
        // Without A curves, which only happens with no lookup table, the inputs pass through
        // unchanged.
        var input = inputs > 0 ? ReadCurves(tag, inputs, components) : Enumerable.Repeat(IccCurve.Identity, components).ToArray();
        int[] grid = [];
        double[]? values = null;
        if (clut > 0)
        {
            // The lookup-table header gives 16 grid sizes, one per input in use, then the
            // precision in bytes at byte 16, with data starting at byte 20.
            var definition = tag.Slice(clut, 20);
            grid = new int[components];
            for (int i = 0; i < components; i++)
            {
                grid[i] = definition[i];
                if (grid[i] < 2) throw new FormatException("The ICC lookup table has fewer than two grid points.");
            }
            int size = definition[16];
            if (size is not 1 and not 2) throw new FormatException("The ICC lookup table has an unknown precision.");
            values = ReadClut(tag[(clut + 20)..], grid, size, out _);
        }
        IccCurve[]? middleCurves = null;
        double[]? middleMatrix = null;
        if (middle > 0 && matrix > 0)
        {
            middleCurves = ReadCurves(tag, middle, 3);
            middleMatrix = new double[12];
            for (int i = 0; i < 12; i++) middleMatrix[i] = Fixed(tag[(matrix + 4 * i)..]);
        }
        return new IccToSrgb(input, grid, values, 3, middleCurves, middleMatrix, output, lab, legacyLab: false);
    }

    private static double[] ReadClut(ReadOnlySpan<byte> data, int[] grid, int size, out int bytes)
    {
        // Every grid point holds three output values, so a 17-point grid over four inputs gives 3
        // × 17⁴ = 250,563 values.
        long count = 3;
        foreach (int value in grid)
        {
            count *= value;
            if (count > MaxClutValues) throw new FormatException("The ICC lookup table is too large.");
        }
        bytes = (int)count * size;
        var table = data[..bytes];
        var values = new double[count];
        for (int i = 0; i < values.Length; i++)
            values[i] = size == 2 ? BinaryPrimitives.ReadUInt16BigEndian(table[(2 * i)..]) / 65535.0 : table[i] / 255.0;
        return values;
    }

    private static IccCurve[] ReadCurves(ReadOnlySpan<byte> tag, int offset, int count)
    {
        var curves = new IccCurve[count];
        for (int i = 0; i < count; i++)
        {
            curves[i] = IccCurve.Read(tag[offset..], out int length);
            // Curves are padded to four-byte boundaries: a one-entry curv of 14 bytes advances the
            // offset by 16.
            offset += (length + 3) & ~3;
        }
        return curves;
    }

    private static double Fixed(ReadOnlySpan<byte> data) => IccCurve.Fixed(data);
}

using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A sampled function (PDF §7.10.2, type 0): a table of values sampled on a regular grid
/// over its domain. The values are packed at <see cref="BitsPerSample"/> bits each, one
/// per output, read across each row of the grid. Input between two grid points is
/// interpolated linearly; input outside the grid is clamped to it.
/// </summary>
/// <remarks>
/// Its <see cref="Samples"/> are the stream's data, so <see cref="PdfResourceWriter"/>
/// compresses them with Flate when it compresses streams.
///
/// <para><see cref="FromValues"/> and <see cref="FromFunction"/> write order 1.</para>
/// </remarks>
public sealed class PdfSampledFunction : PdfFunction
{
    private readonly double[] _domain;
    private readonly double[] _range;
    private readonly int[] _size;

    /// <summary>
    /// Creates the function from the samples it already has, exactly as its stream holds them.
    /// </summary>
    /// <param name="domain">The input ranges — a minimum and a maximum for each input.</param>
    /// <param name="range">The output ranges — a minimum and a maximum for each output — which
    /// clamp the decoded samples.</param>
    /// <param name="size">How many grid points there are on each input's axis.</param>
    /// <param name="bitsPerSample">1, 2, 4, 8, 12, 16, 24 or 32.</param>
    /// <param name="samples">The values, packed most significant bit first with the last
    /// byte padded: one per output for every grid point, first input varying fastest.</param>
    /// <exception cref="ArgumentException"><paramref name="samples"/> is not the size the
    /// grid, the outputs and <paramref name="bitsPerSample"/> require.</exception>
    public PdfSampledFunction(
        IReadOnlyList<double> domain, IReadOnlyList<double> range, IReadOnlyList<int> size,
        int bitsPerSample, ReadOnlyMemory<byte> samples)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(size);
        if (bitsPerSample is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32))
        {
            throw new ArgumentOutOfRangeException(nameof(bitsPerSample), bitsPerSample, "Bits per sample must be 1, 2, 4, 8, 12, 16, 24 or 32.");
        }
        // Pairs returns a new array and _size below is a copy, so later changes to the caller's
        // lists do not reach the function.
        _domain = Pairs(domain, nameof(domain));
        _range = Pairs(range, nameof(range));
        if (size.Count != _domain.Length / 2 || size.Any(s => s < 1))
        {
            throw new ArgumentException($"The size needs one positive sample count per input ({_domain.Length / 2}).", nameof(size));
        }
        _size = size.ToArray();
        BitsPerSample = bitsPerSample;
        // Example: a 3 × 3 grid, 1 output and 4 bits make 36 bits. That rounds up to 5 bytes, the
        // last 4 bits padding.
        long expected = ExpectedBytes(_size, _range.Length / 2, bitsPerSample);
        // The length must match exactly. Trailing extra bytes are refused too.
        if (samples.Length != expected)
        {
            throw new ArgumentException($"{string.Join(" × ", _size)} grid points with {_range.Length / 2} output(s) at {bitsPerSample} bits need {expected} bytes, got {samples.Length}.", nameof(samples));
        }
        // The memory is kept, not copied. Changing its underlying buffer later changes the
        // samples.
        Samples = samples;
    }

    /// <inheritdoc />
    public override int InputCount => _domain.Length / 2;

    /// <inheritdoc />
    public override int OutputCount => _range.Length / 2;

    /// <summary>The input ranges: the minimum and maximum again for each input. Input is clamped to them.</summary>
    public IReadOnlyList<double> Domain => _domain;

    /// <summary>The output ranges: the minimum and maximum again for each output. Output is
    /// clamped to them after decoding, as what was stored in the file need not fit.</summary>
    public IReadOnlyList<double> Range => _range;

    /// <summary>How many grid points there are on each of <see cref="Domain"/>'s axes, the
    /// first axis varying fastest in the samples. Each is at least 1; a single point
    /// makes its axis constant.</summary>
    public IReadOnlyList<int> Size => _size;

    /// <summary>The width of each sample: 1, 2, 4, 8, 12, 16, 24 or 32.</summary>
    public int BitsPerSample { get; }

    /// <summary>The packed values, most significant bit first within each byte, the last
    /// byte padded. One per output for every grid point, first input varying fastest.
    /// <see cref="FromValues"/> packs values given as numbers.</summary>
    public ReadOnlyMemory<byte> Samples { get; }

    /// <summary>1 for multilinear interpolation between grid points, 3 for cubic. 1 by default.</summary>
    /// <remarks>Only 1 and 3 are valid.</remarks>
    public int Order { get; init => field = value is 1 or 3 ? value : throw new ArgumentOutOfRangeException(nameof(Order), value, "The order must be 1 or 3."); } = 1;

    /// <summary>How the samples are mapped to output values, as pairs of minimums and
    /// maximums, one pair per output. Null by default, in which case no decode array is written.</summary>
    /// <exception cref="ArgumentException">Not two finite numbers per output.</exception>
    public IReadOnlyList<double>? Decode
    {
        get;
        init
        {
            // Init runs after the constructor, so _range is set. Its length is two per output, the
            // same as a decode array needs.
            if (value is not null && (value.Count != _range.Length || value.Any(v => !double.IsFinite(v))))
            {
                throw new ArgumentException($"The decode array needs {_range.Length} finite numbers.", nameof(Decode));
            }
            // Copied, so the caller's list can change without affecting the function.
            field = value is null ? null : (IReadOnlyList<double>)[.. value];
        }
    }

    /// <summary>
    /// Creates a function whose grid is written whole, one value per output at each point,
    /// first input varying fastest: the samples a renderer sees are these, each the nearest
    /// representable one to the value given.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="values"/> is not one per grid point
    /// and output.</exception>
    public static PdfSampledFunction FromValues(
        IReadOnlyList<double> domain, IReadOnlyList<double> range, IReadOnlyList<int> size,
        IReadOnlyList<double> values, int bitsPerSample = 16)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(size);
        ArgumentNullException.ThrowIfNull(values);
        int outputs = range.Count / 2;
        long points = 1;
        foreach (int s in size)
        {
            points *= Math.Max(1, s);
        }
        // A zero output count is refused here, before i % outputs below could divide by zero.
        if (outputs == 0 || values.Count != points * outputs)
        {
            throw new ArgumentException($"{points} grid points with {outputs} output(s) need {points * outputs} values, got {values.Count}.", nameof(values));
        }
        // Checked before the shift below uses the width.
        if (bitsPerSample is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32))
        {
            throw new ArgumentOutOfRangeException(nameof(bitsPerSample), bitsPerSample, "Bits per sample must be 1, 2, 4, 8, 12, 16, 24 or 32.");
        }
        int bits = bitsPerSample;
        // The largest code at this width: 255 at 8 bits, 65535 at 16.
        ulong full = (1UL << bits) - 1;
        byte[] packed = new byte[ExpectedBytes(size.ToArray(), outputs, bits)];
        for (int i = 0; i < values.Count; i++)
        {
            // Outputs are interleaved per grid point, so i % outputs picks the pair for this
            // value.
            double low = range[2 * (i % outputs)], high = range[2 * (i % outputs) + 1];
            double value = PdfValues.Finite(values[i], nameof(values));
            // Example: range 0 to 10, value 2.5, 8 bits. The fraction is 0.25, 0.25 × 255 = 63.75,
            // so the code is 64. Out-of-range values become 0 or full. Math.Round sends an exact
            // midpoint to the even code.
            double fraction = high == low ? 0 : Math.Clamp((value - low) / (high - low), 0, 1);
            // The bit offset is computed as long so i × bits cannot overflow int. Values follow
            // each other with no padding between rows.
            WriteBits(packed, (long)i * bits, bits, (ulong)Math.Round(fraction * full));
        }
        // The constructor validates domain, range and size and checks the packed length.
        return new(domain, range, size, bits, packed);
    }

    /// <summary>
    /// Computes the grid from a function, one point at a time.
    /// </summary>
    /// <param name="domain">The input ranges.</param>
    /// <param name="range">The output ranges; each value is clamped to its pair.</param>
    /// <param name="size">How many grid points there are on each input's axis. First varies fastest.</param>
    /// <param name="function">Any function of the same number of inputs and outputs.</param>
    /// <param name="bitsPerSample">1, 2, 4, 8, 12, 16, 24 or 32: 16 by default, which is 65 536 levels.</param>
    public static PdfSampledFunction FromFunction(
        IReadOnlyList<double> domain, IReadOnlyList<double> range, IReadOnlyList<int> size,
        PdfFunctionCallback function, int bitsPerSample = 16)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(size);
        ArgumentNullException.ThrowIfNull(function);
        int inputs = domain.Count / 2;
        int outputs = range.Count / 2;
        if (inputs == 0 || size.Count != inputs || size.Any(s => s < 1))
        {
            throw new ArgumentException($"The size needs one positive sample count per input ({inputs}).", nameof(size));
        }
        long points = 1;
        foreach (int s in size)
        {
            // Checked, so an oversized grid throws rather than wrapping.
            points = checked(points * s);
        }
        // The array length must fit an int. A larger product throws.
        double[] values = new double[checked((int)(points * outputs))];
        double[] position = new double[inputs];
        int[] index = new int[inputs];
        for (long point = 0; point < points; point++)
        {
            for (int input = 0; input < inputs; input++)
            {
                double low = domain[2 * input], high = domain[2 * input + 1];
                // Example: domain 0 to 1 with size 5 gives 0, 0.25, 0.5, 0.75 and 1. A single
                // point uses the minimum and avoids dividing by zero.
                position[input] = size[input] == 1 ? low : low + (high - low) * index[input] / (size[input] - 1);
            }
            // The callback writes straight into this point's slice. Outputs it leaves unset stay
            // 0.
            function((ReadOnlySpan<double>)position, values.AsSpan((int)(point * outputs), outputs));
            // Counts like an odometer with the first input fastest. Size [2, 3] visits (0,0),
            // (1,0), (0,1), (1,1), (0,2), (1,2).
            for (int input = 0; input < inputs && ++index[input] == size[input]; index[input++] = 0) { }
        }
        return FromValues(domain, range, size, values, bitsPerSample);
    }

    /// <summary>Writes the function as a stream: the grid's shape in its dictionary, the
    /// samples as its data.</summary>
    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        PdfDictionary stream = new()
        {
            { GraphicsNames.FunctionType, PdfInteger.Of(0) },
            { GraphicsNames.Domain, PdfValues.Numbers(_domain) },
            { GraphicsNames.Range, PdfValues.Numbers(_range) },
            { PdfName.Size, new PdfArray([.. _size.Select(s => (PdfObject)PdfInteger.Of(s))]) },
            { GraphicsNames.BitsPerSample, PdfInteger.Of(BitsPerSample) },
        };
        // Order 1 is left out of the dictionary.
        if (Order != 1)
        {
            stream.Add(GraphicsNames.Order, PdfInteger.Of(Order));
        }
        if (Decode is { } decode)
        {
            stream.Add(GraphicsNames.Decode, PdfValues.Numbers(new(decode.ToArray())));
        }
        // The dictionary has no /Filter, so the samples are compressed whenever the writer
        // compresses streams.
        return writer.CreateStream(stream, Samples.Span);
    }

    private static long ExpectedBytes(int[] size, int outputs, int bits)
    {
        long count = 1;
        foreach (int s in size)
        {
            count = checked(count * s);
        }
        return (count * outputs * bits + 7) / 8;
    }

    private static double[] Pairs(IReadOnlyList<double> values, string name)
    {
        if (values.Count == 0 || values.Count % 2 != 0)
        {
            throw new ArgumentException("A min and a max are needed for each input or output.", name);
        }
        double[] pairs = new double[values.Count];
        for (int i = 0; i < values.Count; i += 2)
        {
            pairs[i] = PdfValues.Finite(values[i], name);
            pairs[i + 1] = PdfValues.Finite(values[i + 1], name);
            // Equal bounds are refused, so high − low is never zero once constructed.
            if (!(pairs[i] < pairs[i + 1]))
            {
                throw new ArgumentException("Each min must be less than its max.", name);
            }
        }
        return pairs;
    }

    private static void WriteBits(byte[] data, long bitPosition, int bits, ulong value)
    {
        // Most significant bit first, matching the packing the constructor documents.
        for (int bit = bits - 1; bit >= 0; bit--, bitPosition++)
        {
            if ((value >> bit & 1) != 0)
            {
                // Example: bit 12 sets mask 0x08 in byte 1. Bits are only ever OR-ed in, so the
                // buffer must start zeroed.
                data[bitPosition >> 3] |= (byte)(0x80 >> (int)(bitPosition & 7));
            }
        }
    }
}

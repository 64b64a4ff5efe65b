/*
 * Evaluates PDF function objects to arrays of doubles: exponential (type 2), stitching (type 3),
 * sampled (type 0) and calculator (type 4) dictionaries or streams, plus arrays of single-output
 * functions. The public entry points start one shared visit counter. A private recursive
 * dispatcher resolves the object and routes arrays, streams and bare dictionaries to a
 * per-dictionary evaluator, which clamps inputs to Domain and switches on FunctionType. Stream
 * bytes come only through the caller's samples delegate. Sampled data is unpacked by bit-level
 * helpers, and calculator programs are handed to InkPostScript.Run. Any failure surfaces as null
 * all the way up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Evaluation of PDF Functions (PDF 32000-1:2008 §7.10).
/// <para>Types 0, 2, 3 and 4 are evaluated here, over any number of inputs (the general evaluator is exposed
/// as well as the single-input convenience form used by the inks): a function that cannot be evaluated
/// yields null.
/// </para>
/// </summary>
internal static class InkFunctions
{
    /// <summary>
    /// Budget for the total number of function nodes evaluated in one top-level call, counting
    /// array members and stitched children together; the next visit past it returns null.
    /// </summary>
    private const int MaxVisits = 1024;

    /// <summary>Evaluates the function over a single input.</summary>
    /// <param name="function">The function, may be null.</param>
    /// <param name="x">The input.</param>
    /// <param name="samples">How to decode a stream's samples.</param>
    /// <returns>The outputs, or null when not evaluable.</returns>
    public static double[] Evaluate(PdfObject? function, double x, Func<PdfStream, byte[]?> samples)
        => Evaluate(function, [x], samples);

    /// <summary>Evaluates the function over N inputs (the general case).</summary>
    public static double[]? Evaluate(PdfObject? function, double[] inputs, Func<PdfStream, byte[]?> samples)
    {
        // The counter is passed by ref through every recursive call, so the cap limits the whole
        // evaluation tree rather than each branch separately.
        var visits = 0;
        return Evaluate(function, inputs, samples, ref visits, 0);
    }

    private static double[]? Evaluate(PdfObject? function, double[] inputs, Func<PdfStream, byte[]?> samples, ref int visits, int depth)
    {
        // A Type-3 stitching function can chain back into itself through its Functions array
        // (PDF 32000-1:2008 §7.10.4 imposes no DAG constraint), and a crafted cross-resolving
        // reference can fan a shallow nest out exponentially — both bounded by the visit
        // counter and the depth cap.
        if (depth > 8 || ++visits > MaxVisits || inputs.Length == 0)
        {
            // A null here propagates: an array member or stitched child that returns null makes
            // every enclosing call return null as well.
            return null;
        }

        // Indirect references are resolved before the type test, so a reference to an array,
        // stream or dictionary dispatches like the object itself.
        function = function?.Resolve();
        switch (function)
        {
            case PdfArray arrayOfFunctions:
                // Every member gets the same inputs and contributes only its first output, e.g.
                // members returning [0.2] and [0.7, 0.1] give [0.2, 0.7]; an empty array yields an
                // empty result.
                var outputs = new List<double>();
                foreach (var member in arrayOfFunctions)
                {
                    var part = Evaluate(member, inputs, samples, ref visits, depth + 1);
                    if (part is not { Length: > 0 })
                    {
                        return null;
                    }

                    outputs.Add(part[0]);
                }

                return outputs.ToArray();
            case PdfStream stream:
                // Streams carry both the dictionary and the data that types 0 and 4 need; a bare
                // dictionary passes a null stream, so those two types fail for it.
                return Evaluate(stream.Dictionary, stream, inputs, samples, ref visits, depth);
            case PdfDictionary dictionary:
                return Evaluate(dictionary, null, inputs, samples, ref visits, depth);
            default:
                return null;
        }
    }

    private static double[]? Evaluate(
        PdfDictionary dictionary,
        PdfStream? stream,
        double[] inputs,
        Func<PdfStream, byte[]?> samples,
        ref int visits,
        int depth)
    {
        // Domain defaults to [0 1]; an input with no Domain pair is left unbounded, and a NaN
        // input takes the low bound (0 with the default Domain).
        var domain = Numbers(dictionary.GetArray(PdfName.Of("Domain")), [0, 1]);
        var inputValues = new double[inputs.Length];
        for (var input = 0; input < inputs.Length; input++)
        {
            var low = 2 * input < domain.Length ? domain[2 * input] : double.NegativeInfinity;
            var high = 2 * input + 1 < domain.Length ? domain[2 * input + 1] : double.PositiveInfinity;
            // Min/Max order each pair, so a reversed pair still clamps, e.g. Domain [1 0] with
            // input 1.5 gives 1.
            inputValues[input] = double.IsNaN(inputs[input])
                ? low
                : Math.Clamp(inputs[input], Math.Min(low, high), Math.Max(low, high));
        }

        // Types 2 and 3 and one-dimensional type 0 read only this first clamped input; type 4 and
        // multi-dimensional type 0 use all of them.
        var x = inputValues[0];
        switch (dictionary.GetInt(PdfName.Of("FunctionType"), -1))
        {
            case 2:
            {
                // The output count follows C0's length, and a C1 shorter than C0 is padded with 1.
                var c0 = Numbers(dictionary.GetArray(PdfName.Of("C0")), [0]);
                var c1 = Numbers(dictionary.GetArray(PdfName.Of("C1")), [1]);
                // N is 1 when absent or non-numeric.
                var exponent = dictionary.Get(PdfName.Of("N")) switch
                {
                    PdfInteger integer => integer.Value,
                    PdfReal real => real.Value,
                    _ => 1.0,
                };
                // Example: C0 [0], C1 [1], N 2, x 0.5 gives term 0.25 and output [0.25]; a
                // negative x with a fractional N makes Math.Pow return NaN.
                var term = Math.Pow(x, exponent);
                return c0.Select((low, index) =>
                    low + term * ((index < c1.Length ? c1[index] : 1) - low)).ToArray();
            }
            case 3:
            {
                if (dictionary.GetArray(PdfName.Of("Functions")) is not { Count: > 0 } functions)
                {
                    return null;
                }

                var bounds = Numbers(dictionary.GetArray(PdfName.Of("Bounds")), []);
                var encode = Numbers(dictionary.GetArray(PdfName.Of("Encode")), []);
                var part = 0;
                // Picks the first bound strictly above x, so x equal to a bound belongs to the
                // later part; with Bounds [0.5], x 0.75 selects part 1.
                while (part < bounds.Length && x >= bounds[part])
                {
                    part++;
                }

                // Keeps the index valid when Bounds has more entries than there are functions
                // after the first.
                part = Math.Min(part, functions.Count - 1);
                var partStart = part == 0 ? domain[0] : bounds[part - 1];
                var partEnd = part < bounds.Length ? bounds[part] : (domain.Length > 1 ? domain[1] : 1);
                var encodedLow = 2 * part < encode.Length ? encode[2 * part] : 0;
                var encodedHigh = 2 * part + 1 < encode.Length ? encode[2 * part + 1] : 1;
                // Maps the part's interval onto its Encode pair, defaulting to 0..1. Example:
                // Domain [0 1], Bounds [0.5], Encode [0 1 1 0], x 0.75 gives 1 + 0.25 × (−1) / 0.5
                // = 0.5. A zero-width part yields encodedLow.
                var partInput = partEnd > partStart
                    ? encodedLow + (x - partStart) * (encodedHigh - encodedLow) / (partEnd - partStart)
                    : encodedLow;
                // The child receives a single input and one more level of depth.
                return Evaluate(functions[part], [partInput], samples, ref visits, depth + 1);
            }
            case 0:
            {
                if (stream is null)
                {
                    return null;
                }

                var size = Numbers(dictionary.GetArray(PdfName.Of("Size")), []);
                var data = samples(stream);
                // A one-entry Size takes the nearest-sample path on x; any other Size goes to
                // SampledMulti, which rejects fewer than two dimensions.
                return size.Length == 1
                    ? Sampled(dictionary, data, x, domain)
                    : SampledMulti(dictionary, data, inputValues, domain);
            }
            case 4:
            {
                if (stream is null)
                {
                    return null;
                }

                var range = Numbers(dictionary.GetArray(PdfName.Of("Range")), []);
                var data = samples(stream);
                // The output count passed to the calculator is the number of Range pairs, and a
                // null program or result fails the function.
                var output = data is null ? null : InkPostScript.Run(data, inputValues, range.Length / 2);
                return output is null ? null : ClipToRange(output, range);
            }
            default:
                return null;
        }
    }

    /// <summary>Clamps a calculator's outputs to its declared Range.</summary>
    private static double[] ClipToRange(double[] output, double[] range)
    {
        // Clipping happens in place; outputs without a Range pair are left as they are, and
        // reversed pairs are ordered first.
        for (var index = 0; index < output.Length && 2 * index + 1 < range.Length; index++)
        {
            output[index] = Math.Clamp(output[index], Math.Min(range[2 * index], range[2 * index + 1]), Math.Max(range[2 * index], range[2 * index + 1]));
        }

        return output;
    }

    /// <summary>Evaluates a multi-dimensional Sampled function over any number of inputs (PDF 32000-1:2008
    /// §7.10.3): a multilinear interpolation over the encoded corner cells — encoded per-input, the corner
    /// cells read and interpolated, then each output decoded. The dimension count is capped at 8 (so at most
    /// 256 corners), and the sample count is checked against the data length before any sample is read.</summary>
    private static double[]? SampledMulti(PdfDictionary dictionary, byte[]? data, double[] inputs, double[] domain)
    {
        if (data is null)
        {
            return null;
        }

        var size = Numbers(dictionary.GetArray(PdfName.Of("Size")), []);
        var range = Numbers(dictionary.GetArray(PdfName.Of("Range")), []);
        var bits = dictionary.GetInt(PdfName.Of("BitsPerSample"), 8);
        var dimensions = size.Length;
        // side >= 1 is negated so that a NaN side is rejected too; the int limit keeps the later
        // long casts exact.
        if (dimensions is < 2 or > 8 || inputs.Length < dimensions || range.Length < 2
            || bits is not (1 or 2 or 4 or 8 or 12 or 16 or 24 or 32)
            || size.Any(side => !(side >= 1) || side > int.MaxValue))
        {
            return null;
        }

        var outputs = range.Length / 2;
        // Encode defaults to [0, side − 1] for each dimension, and Decode defaults to Range.
        var encode = Numbers(dictionary.GetArray(PdfName.Of("Encode")), [.. size.SelectMany(side => new[] { 0d, side - 1 })]);
        var decode = Numbers(dictionary.GetArray(PdfName.Of("Decode")), range);
        var floor = new long[dimensions];
        var fraction = new double[dimensions];
        var stride = new long[dimensions];
        long samples = 1;
        for (var dimension = 0; dimension < dimensions; dimension++)
        {
            var count = (long)size[dimension];
            // The grid is stored with the first dimension varying fastest, so stride[d] is the
            // product of the sizes before d; Size [3 4] gives strides [1 3].
            stride[dimension] = samples;
            // Once the product would leave int range, a sentinel is stored that stays put in later
            // rounds and always fails the length check below.
            samples = samples > int.MaxValue / count ? long.MaxValue / 2 : samples * count;
            var inputLow = 2 * dimension < domain.Length ? domain[2 * dimension] : 0d;
            var inputHigh = 2 * dimension + 1 < domain.Length ? domain[2 * dimension + 1] : 1d;
            var encodedLow = 2 * dimension < encode.Length ? encode[2 * dimension] : 0d;
            var encodedHigh = 2 * dimension + 1 < encode.Length ? encode[2 * dimension + 1] : count - 1;
            // Unlike the Domain clamp above, a missing Domain pair here defaults to 0..1.
            var position = inputHigh != inputLow ? encodedLow + (inputs[dimension] - inputLow) * (encodedHigh - encodedLow) / (inputHigh - inputLow) : encodedLow;
            position = Math.Clamp(double.IsNaN(position) ? 0 : position, 0, count - 1);
            floor[dimension] = (long)Math.Floor(position);
            // At the last grid index the fraction is forced to 0, so the upper neighbour gets no
            // weight, e.g. position 2 of 3 gives floor 2 and fraction 0, while 1.25 gives floor 1
            // and fraction 0.25.
            fraction[dimension] = floor[dimension] < count - 1 ? position - floor[dimension] : 0;
        }

        // The data must hold samples × outputs × bits bits before any read.
        if (outputs == 0 || samples > data.Length * 8L / ((long)outputs * bits))
        {
            return null;
        }

        var result = new double[outputs];
        // Bit d of corner chooses the upper neighbour in dimension d, and the weight is the
        // product of the chosen fractions; with fractions 0.25 and 0.5, corner 3 weighs 0.125.
        for (var corner = 0; corner < 1 << dimensions; corner++)
        {
            double weight = 1;
            long position = 0;
            for (var dimension = 0; dimension < dimensions; dimension++)
            {
                var high = (corner >> dimension & 1) == 1;
                weight *= high ? fraction[dimension] : 1 - fraction[dimension];
                position += (floor[dimension] + (high ? 1 : 0)) * stride[dimension];
            }

            // Skipping zero-weight corners also avoids touching the out-of-grid neighbour at an
            // upper edge.
            if (weight == 0)
            {
                continue;
            }

            for (var output = 0; output < outputs; output++)
            {
                // The outputs of each grid point are interleaved, so output k of point p sits at p
                // × outputs + k.
                if (Sample(data, position * outputs + output, bits) is not { } raw)
                {
                    return null;
                }

                result[output] += weight * Decoded(decode, output, raw, bits);
            }
        }

        return result;
    }

    /// <summary>The sample at a position: bits MSB-first, as PDF 32000-1:2008 §7.10.3 packs them within the
    /// byte stream. Null on overrun.</summary>
    private static long? Sample(byte[] data, long position, int bits)
    {
        var bit = position * bits;
        // The offset check also catches a negative position.
        if (bit < 0 || bit + bits > data.Length * 8L)
        {
            return null;
        }

        // Byte-aligned widths are assembled big-endian from whole bytes, e.g. 16 bits at position
        // 3 read data[6] then data[7].
        if (bits % 8 == 0)
        {
            var at = (int)(bit / 8);
            long sample = 0;
            for (var part = 0; part < bits / 8; part++)
            {
                sample = sample << 8 | data[at + part];
            }

            return sample;
        }

        // Other widths, 12 among them, are read bit by bit from the most significant bit; 4 bits
        // at position 1 give the low nibble of byte 0.
        long value = 0;
        for (long index = 0; index < bits; index++)
        {
            var b = bit + index;
            value = value << 1 | (data[b >> 3] >> (7 - (int)(b & 7)) & 1);
        }

        return value;
    }

    /// <summary>Scales one raw sample through Decode (PDF 32000-1:2008 §7.10.3: Decode defaults to Range).</summary>
    private static double Decoded(double[] decode, int output, long raw, int bits)
    {
        var maximum = (1L << bits) - 1;
        var low = 2 * output < decode.Length ? decode[2 * output] : 0;
        var high = 2 * output + 1 < decode.Length ? decode[2 * output + 1] : 1;
        // Maps 0..2^bits − 1 onto the Decode pair, with a missing pair read as 0..1; with 8 bits
        // and Decode [0 1], raw 51 gives 0.2.
        return low + raw * (high - low) / maximum;
    }

    /// <summary>Evaluates a single-input Sampled function (multi-output: each output scaled through
    /// Decode/Range independently within the sample's own slot).</summary>
    private static double[]? Sampled(PdfDictionary dictionary, byte[]? data, double x, double[] domain)
    {
        var size = Numbers(dictionary.GetArray(PdfName.Of("Size")), []);
        var range = Numbers(dictionary.GetArray(PdfName.Of("Range")), []);
        var bits = dictionary.GetInt(PdfName.Of("BitsPerSample"), 8);
        // This path accepts fewer widths than SampledMulti: no 12, 24 or 32.
        if (data is null || size.Length != 1 || range.Length < 2 || bits is not (1 or 2 or 4 or 8 or 16))
        {
            return null;
        }

        var outputs = range.Length / 2;
        var sampleCount = (int)size[0];
        var encode = Numbers(dictionary.GetArray(PdfName.Of("Encode")), [0, sampleCount - 1]);
        var decode = Numbers(dictionary.GetArray(PdfName.Of("Decode")), range);
        // A reversed or short Domain falls back to a width of 1.
        var domainWidth = domain.Length > 1 && domain[1] > domain[0] ? domain[1] - domain[0] : 1;
        // Picks the nearest sample without interpolating; Math.Round rounds halves to even, so
        // Size [5] with Domain [0 1] maps x 0.6 to 2.4, giving index 2, and x 0.625 to 2.5, also
        // index 2.
        var encoded = Math.Clamp(Math.Round(encode[0] + (x - domain[0])
            * ((encode.Length > 1 ? encode[1] : sampleCount - 1) - encode[0]) / domainWidth), 0, Math.Max(0, sampleCount - 1));
        var index = (int)encoded;
        var result = new double[outputs];
        for (var output = 0; output < outputs; output++)
        {
            if (Sample(data, (long)index * outputs + output, bits) is not { } raw)
            {
                return null;
            }

            result[output] = Decoded(decode, output, raw, bits);
        }

        return result;
    }

    /// <summary>Reads a numeric array, the fallback returned when the array is absent.</summary>
    internal static double[] Numbers(PdfArray? array, double[] fallback)
    {
        if (array is null)
        {
            return fallback;
        }

        var values = new double[array.Count];
        for (var index = 0; index < array.Count; index++)
        {
            // Each element is resolved first, and non-numeric entries read as 0; a present but
            // empty array is returned empty rather than replaced by the fallback.
            values[index] = array[index].Resolve() switch
            {
                PdfInteger integer => integer.Value,
                PdfReal real => real.Value,
                _ => 0,
            };
        }

        return values;
    }
}

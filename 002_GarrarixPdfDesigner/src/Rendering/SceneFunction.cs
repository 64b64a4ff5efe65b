/*
 * Reads PDF function objects into an immutable tree of SceneFunction nodes and evaluates them on
 * one input. The public Read starts a fresh ReadContext and walks the object through Read,
 * ReadNode and ReadSampled; that context bounds the walk by depth and by node count, and caches
 * each object's result by reference. Each node carries a cost that Read rejects above MaxCost, so
 * evaluating any returned function stays bounded. Evaluate clamps its input to the domain,
 * dispatches on the node type, recurses into children for arrays and stitching, and finally clamps
 * each output to Range when one is given.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// PDF's functions (FunctionType 0, 2 and 3): exponential interpolation, stitching and
/// sampled functions — the rules behind tint transforms and shadings. Anything outside
/// those three types reads as null.
/// </summary>
internal sealed class SceneFunction
{
    /// <summary>The most function objects one read may visit.</summary>
    internal const int MaxNodes = 256;

    /// <summary>The most work one evaluation of a function may take.</summary>
    internal const int MaxCost = 1024;

    /// <summary>
    /// Nesting deeper than this reads as null; a function that refers back to itself ends here and
    /// fails.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>
    /// Caps the Size of a Type 0 function, so one function holds at most 2²⁰ sample positions.
    /// </summary>
    private const int MaxSamples = 1 << 20;
    private const int MaxOutputs = 32;
    private SceneFunction[] _functions = [];
    private double[] _bounds = [];
    private double[] _encode = [];
    private double[] _samples = [];
    private double[] _domain = [0, 1];
    private double[]? _range;
    /// <summary>
    /// The Type 2 defaults C0 = [0] and C1 = [1] give the identity ramp from 0 to 1.
    /// </summary>
    private double[] _c0 = [0];
    private double[] _c1 = [1];
    private double _exponent = 1;
    private int _outputs = 1;
    /// <summary>
    /// The cost of one evaluation: 1 per node, the sum over an array's parts, and 1 plus the
    /// costliest part for a stitch, since a stitch evaluates only one part per call.
    /// </summary>
    private long _cost = 1;

    private SceneFunction()
    {
    }

    /// <summary>
    /// Reads a function: a dictionary defines Types 2 and 3; a Type 0 carries its samples in
    /// a stream; an array, used as a tint transform, is every output's function applied to
    /// the same input.
    /// </summary>
    public static SceneFunction? Read(PdfObject? value)
    {
        return Read(value, 0, new ReadContext());
    }

    private static SceneFunction? Read(PdfObject? value, int depth, ReadContext context)
    {
        value = value?.Resolve();
        if (depth > MaxDepth || value is null)
        {
            return null;
        }

        // A cached null returns here too, so a failed object is never read twice within one read.
        if (context.Read.TryGetValue(value, out var read))
        {
            return read;
        }

        // Bounded by the objects one read visits, so a deep or shared chain of functions
        // cannot make reading expensive.
        if (++context.Nodes > MaxNodes)
        {
            return null;
        }

        // A function that cannot be read once will not read given another go: remembering
        // the failure keeps a shared, unreadable function from being read over and over.
        var function = ReadNode(value, depth, context);
        // Example: an array of three Type 2 functions costs 1 + 3 = 4, well under MaxCost;
        // stitches nested deeply over wide arrays can exceed it.
        if (function is not null && function._cost > MaxCost)
        {
            function = null;
        }

        context.Read[value] = function;
        return function;
    }

    private static SceneFunction? ReadNode(PdfObject? value, int depth, ReadContext context)
    {
        if (value is PdfArray array)
        {
            // Type -1 marks an array: output i is the first output of part i, and the domain is
            // taken from the first part.
            var functions = new SceneFunction[array.Count];
            for (int i = 0; i < functions.Length; i++)
            {
                // If any part fails, the whole array fails.
                if (Read(PdfObjects.Item(array, i), depth + 1, context) is not { } f)
                {
                    return null;
                }

                functions[i] = f;
            }

            return new SceneFunction
            {
                _type = -1,
                _functions = functions,
                _domain = functions.Length != 0 ? functions[0]._domain : [0, 1],
                _outputs = functions.Length,
                _cost = 1 + functions.Sum(p => p._cost),
            };
        }

        if (value is not (PdfDictionary or PdfStream))
        {
            return null;
        }

        // A stream's dictionary holds its keys; only Type 0 needs the stream itself, for its
        // samples.
        var dictionary = value is PdfStream stream ? stream.Dictionary : (PdfDictionary)value;
        var function = new SceneFunction
        {
            _type = (int)(PdfObjects.Number(dictionary, "FunctionType") ?? -2),
            _domain = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Domain")) is { Length: >= 2 } domain
                ? domain
                : [0, 1],
            _range = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Range")) is { Length: >= 2 } range ? range : null,
        };
        switch (function._type)
        {
            case 2:
                function._c0 = PdfObjects.Numbers(PdfObjects.Array(dictionary, "C0")) is { Length: > 0 } c0 ? c0 : [0];
                function._c1 = PdfObjects.Numbers(PdfObjects.Array(dictionary, "C1")) is { Length: > 0 } c1 ? c1 : [1];
                function._exponent = PdfObjects.Number(dictionary, "N") ?? 1;
                // With unequal C0 and C1 lengths, the shorter one sets the output count, so
                // Evaluate never indexes past either array.
                function._outputs = Math.Min(function._c0.Length, function._c1.Length);
                return function;
            case 3:
                if (PdfObjects.Array(dictionary, "Functions") is not { Count: > 0 } functions)
                {
                    return null;
                }

                function._functions = new SceneFunction[functions.Count];
                for (int i = 0; i < functions.Count; i++)
                {
                    if (Read(PdfObjects.Item(functions, i), depth + 1, context) is not { } part)
                    {
                        return null;
                    }

                    function._functions[i] = part;
                }

                function._bounds = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Bounds"));
                function._encode = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Encode"));
                function._outputs = function._functions[0]._outputs;
                function._cost = 1 + function._functions.Max(p => p._cost);
                // Bounds must hold exactly one entry fewer than Functions; only then can Evaluate
                // read _bounds[index] and _functions[index] safely.
                return function._bounds.Length != functions.Count - 1 ? null : function;
            case 0:
                return value is PdfStream sampled && ReadSampled(function, sampled) ? function : null;
            default:
                return null;
        }
    }

    private static bool ReadSampled(SceneFunction function, PdfStream stream)
    {
        var dictionary = stream.Dictionary;
        // Sampled functions are read only as one-input functions, and Range is required because it
        // sets the output count.
        if (function._domain.Length != 2 || function._range is null)
        {
            return false;
        }

        int bits = (int)(PdfObjects.Number(dictionary, "BitsPerSample") ?? 8);
        if (PdfObjects.Numbers(PdfObjects.Array(dictionary, "Size")) is not { Length: 1 } size || size[0] < 1 ||
            bits is not (8 or 16) ||
            PdfObjects.Decode(stream) is not { } data)
        {
            return false;
        }

        // Each output takes one Range pair: Range [0 1 0 1 0 1] gives three outputs.
        function._outputs = function._range.Length / 2;
        function._sampleCount = (int)Math.Min(size[0], MaxSamples);
        int bytes = bits / 8;
        if (function._outputs > MaxOutputs)
        {
            return false;
        }

        long expected = (long)function._sampleCount * function._outputs;
        // Samples interleave outputs per position, so the data must hold sampleCount × outputs
        // values at 1 or 2 bytes each.
        if (data.Length < expected * bytes)
        {
            return false;
        }

        double maximum = bits == 8 ? 255.0 : 65535.0;
        double[]? decode = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Decode"));
        // Decode, when present, replaces Range as the map from raw sample values to output values.
        double[] ranges = decode is { Length: > 0 } ? decode : function._range;
        if (ranges.Length < 2 * function._outputs)
        {
            return false;
        }

        function._samples = new double[expected];
        for (int i = 0; i < function._samples.Length; i++)
        {
            // 16-bit samples are read big-endian, high byte first.
            int raw = bytes == 1 ? data[i] : (data[2 * i] << 8) | data[2 * i + 1];
            int output = i % function._outputs;
            function._samples[i] =
                ranges[2 * output] + raw / maximum * (ranges[2 * output + 1] - ranges[2 * output]);
        }

        // The default Encode maps the domain onto sample positions 0 to Size−1.
        function._encode = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Encode")) is { Length: 2 } encode
            ? encode
            : [0, size[0] - 1];
        return true;
    }

    /// <summary>The function's evaluation over one input.</summary>
    public double[] Evaluate(ReadOnlySpan<double> input)
    {
        // Only the first input is used; an empty span evaluates at 0.
        double x = input.Length > 0 ? input[0] : 0;
        return Evaluate(x);
    }

    public double[] Evaluate(double x)
    {
        // Min and Max let a reversed domain clamp just as a forward one does.
        x = Math.Clamp(x, Math.Min(DomainStart, DomainEnd), Math.Max(DomainStart, DomainEnd));
        double[] output;
        switch (_type)
        {
            case -1:
                output = new double[_functions.Length];
                for (int i = 0; i < _functions.Length; i++)
                {
                    var v = _functions[i].Evaluate(x);
                    output[i] = v.Length > 0 ? v[0] : 0;
                }

                break;
            case 2:
                output = new double[_outputs];
                // Example: C0 [0], C1 [1], N 2 at x = 0.5 gives t = 0.25, so the output is 0.25.
                double t = _exponent == 1 ? x : Math.Pow(x, _exponent);
                for (int i = 0; i < _outputs; i++)
                {
                    output[i] = _c0[i] + t * (_c1[i] - _c0[i]);
                }

                break;
            case 3:
            {
                int index = 0;
                // Finds the subdomain containing x; a value equal to a bound belongs to the
                // subdomain to its right.
                while (index < _bounds.Length && x >= _bounds[index])
                {
                    index++;
                }

                double low = index == 0 ? DomainStart : _bounds[index - 1];
                double high = index == _bounds.Length ? DomainEnd : _bounds[index];
                double encodeLow = 2 * index < _encode.Length ? _encode[2 * index] : 0;
                // Encode pairs missing from the array fall back to 0 and 1.
                double encodeHigh = 2 * index + 1 < _encode.Length ? _encode[2 * index + 1] : 1;
                // A repeated bound leaves an empty subdomain: it maps to the start of its
                // encode range.
                double mapped = high == low
                    ? encodeLow
                    : encodeLow + (x - low) / (high - low) * (encodeHigh - encodeLow);
                output = _functions[index].Evaluate(mapped);
                break;
            }
            case 0:
            {
                // Linear interpolation between the two neighbouring samples.
                output = new double[_outputs];
                // A zero-width domain divides by 1 instead of 0. Example: Size 5, Domain [0 1] and
                // the default Encode [0 4] at x = 0.3 give position 1.2.
                double position = Math.Clamp(
                    _encode[0] + (x - DomainStart) / (DomainEnd - DomainStart == 0 ? 1 : DomainEnd - DomainStart) *
                        (_encode[1] - _encode[0]), 0, _sampleCount - 1);
                int left = (int)Math.Floor(position);
                // At the last sample, right equals left, so the end point returns that sample
                // unchanged.
                int right = Math.Min(left + 1, _sampleCount - 1);
                // In the example, left = 1 and frac = 0.2, giving 0.8 × sample 1 + 0.2 × sample 2.
                double frac = position - left;
                for (int i = 0; i < _outputs; i++)
                {
                    output[i] = _samples[left * _outputs + i] * (1 - frac) +
                                _samples[right * _outputs + i] * frac;
                }

                break;
            }
            default:
                output = new double[1];
                break;
        }

        if (_range is not null)
        {
            // Outputs beyond the Range pairs are left as computed; each reversed pair clamps
            // through Min and Max.
            for (int i = 0; i < output.Length && 2 * i + 1 < _range.Length; i++)
            {
                output[i] = Math.Clamp(output[i], Math.Min(_range[2 * i], _range[2 * i + 1]),
                    Math.Max(_range[2 * i], _range[2 * i + 1]));
            }
        }

        return output;
    }

    private int _type;
    private int _sampleCount;

    /// <summary>The interior stitch boundaries, in domain units.</summary>
    public IReadOnlyList<double> Breaks => _type == 3 ? _bounds : [];

    public double DomainStart => _domain.Length > 0 ? _domain[0] : 0;
    public double DomainEnd => _domain.Length > 1 ? _domain[1] : 1;

    /// <summary>
    /// The state of one read: the objects visited so far and the functions already read, by object.
    /// </summary>
    private sealed class ReadContext
    {
        public int Nodes { get; set; }
        /// <summary>
        /// Keys compare by reference, so only the identical resolved object hits the cache, not an
        /// equal copy of it.
        /// </summary>
        public Dictionary<PdfObject, SceneFunction?> Read { get; } = new(ReferenceEqualityComparer.Instance);
    }
}

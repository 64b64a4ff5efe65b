using System.Text;
using Garrarix.Pdf.Objects;

using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A function this library serialises as a function dictionary
/// (ISO 32000-2 §7.10): <see cref="InputCount"/> number(s) in,
/// <see cref="OutputCount"/> number(s) out.
/// </summary>
public abstract class PdfFunction : PdfGraphicsObject
{
    public abstract int InputCount { get; }

    public abstract int OutputCount { get; }

    /// <summary>
    /// private protected: only this assembly can derive, so every function type is one defined
    /// here.
    /// </summary>
    private protected PdfFunction()
    {
    }
}
/// <summary>A type 2 exponential interpolation between two colour stops (ISO 32000-2 §7.10.3).</summary>
public sealed class PdfExponentialFunction : PdfFunction
{
    private readonly double[] _c0;
    private readonly double[] _c1;

    public PdfExponentialFunction(IReadOnlyList<double> c0, IReadOnlyList<double> c1, double exponent = 1)
    {
        ArgumentNullException.ThrowIfNull(c0);
        ArgumentNullException.ThrowIfNull(c1);
        // The counts must match, since OutputCount is taken from C0 alone.
        if (c0.Count == 0 || c0.Count != c1.Count)
        {
            throw new ArgumentException("C0 and C1 must be non-empty and of the same length.", nameof(c1));
        }
        // !(exponent > 0) also rejects NaN. Keeping N positive and the domain at [0 1] means x^N
        // never sees a negative base or zero to a negative power.
        if (!(exponent > 0) || !double.IsFinite(exponent))
        {
            throw new ArgumentOutOfRangeException(nameof(exponent), exponent, "The exponent must be a positive number.");
        }

        _c0 = c0.Select(v => PdfValues.Finite(v, nameof(c0))).ToArray();
        _c1 = c1.Select(v => PdfValues.Finite(v, nameof(c1))).ToArray();
        Exponent = exponent;
    }

    public IReadOnlyList<double> C0 => _c0;

    public IReadOnlyList<double> C1 => _c1;

    public double Exponent { get; }

    public override int InputCount => 1;

    public override int OutputCount => _c0.Length;

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        return new PdfDictionary
        {
            { GraphicsNames.FunctionType, PdfInteger.Of(2) },
            { GraphicsNames.Domain, PdfValues.Numbers([0, 1]) },
            { GraphicsNames.C0, PdfValues.Numbers(_c0) },
            { GraphicsNames.C1, PdfValues.Numbers(_c1) },
            { PdfName.N, PdfValues.Number(Exponent) },
        };
    }
}

/// <summary>
/// A type 3 function that runs one of its child functions over each
/// sub-range of its domain (ISO 32000-2 §7.10.4).
/// </summary>
public sealed class PdfStitchingFunction : PdfFunction
{
    private readonly PdfFunction[] _functions;
    private readonly double[] _bounds;
    private readonly double[]? _encode;

    /// <summary><paramref name="bounds"/> must number <c>functions.Count - 1</c> and increase strictly through (0, 1).</summary>
    public PdfStitchingFunction(IReadOnlyList<PdfFunction> functions, IReadOnlyList<double> bounds)
    {
        ArgumentNullException.ThrowIfNull(functions);
        ArgumentNullException.ThrowIfNull(bounds);
        if (functions.Count == 0)
        {
            throw new ArgumentException("A stitching function needs at least one function.", nameof(functions));
        }
        var outputs = functions[0].OutputCount;
        // Every child must map one input to the same number of outputs as the first, because
        // OutputCount reports functions[0].
        if (functions.Any(f => f is null || f.InputCount != 1 || f.OutputCount != outputs))
        {
            throw new ArgumentException(
                "All stitched functions must have one input and the same number of outputs.", nameof(functions));
        }
        if (bounds.Count != functions.Count - 1)
        {
            throw new ArgumentException(
                $"{functions.Count} functions need {functions.Count - 1} bound(s).", nameof(bounds));
        }
        // Starting from 0 makes the first bound exceed 0. !(bound > previous) also rejects NaN.
        var previous = 0.0;
        foreach (var bound in bounds)
        {
            // Bounds [0.3, 0.7] with three children give sub-domains [0 0.3], [0.3 0.7] and [0.7
            // 1].
            if (!(bound > previous) || !(bound < 1))
            {
                throw new ArgumentException(
                    "Bounds must increase strictly and lie strictly between 0 and 1.", nameof(bounds));
            }
            previous = bound;
        }

        _functions = functions.ToArray();
        _bounds = bounds.ToArray();
    }

    /// <remarks>The reader shape, which carries each child's encode pair instead of deriving them.</remarks>
    internal PdfStitchingFunction(
        IReadOnlyList<PdfFunction> functions, IReadOnlyList<double> bounds, IReadOnlyList<double> encode)
        : this(functions, bounds)
    {
        // This runs after the chained constructor, so functions and bounds are already validated.
        if (encode.Count != 2 * functions.Count || encode.Any(v => !double.IsFinite(v)))
        {
            throw new ArgumentException("The encode array needs two finite numbers per function.", nameof(encode));
        }
        _encode = encode.ToArray();
    }

    public IReadOnlyList<PdfFunction> Functions => _functions;

    public IReadOnlyList<double> Bounds => _bounds;

    public override int InputCount => 1;

    public override int OutputCount => _functions[0].OutputCount;

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var functions = new PdfArray();
        // With a stored encode array the entries are already complete. Otherwise each child gets
        // [0 1], which stretches its sub-domain over its own 0..1 input.
        var encode = _encode is null ? new PdfArray() : PdfValues.Numbers(_encode);
        foreach (var child in _functions)
        {
            functions.Add(writer.Write(child));
            if (_encode is null)
            {
                encode.Add(PdfInteger.Of(0));
                encode.Add(PdfInteger.Of(1));
            }
        }
        return new PdfDictionary
        {
            { GraphicsNames.FunctionType, PdfInteger.Of(3) },
            { GraphicsNames.Domain, PdfValues.Numbers([0, 1]) },
            { GraphicsNames.Functions, functions },
            { GraphicsNames.Bounds, PdfValues.Numbers(_bounds) },
            { GraphicsNames.Encode, encode },
        };
    }
}

/// <summary>
/// A PostScript calculator function (ISO 32000-2 §7.10.5). The code is an
/// ASCII program enclosed in balanced braces.
/// </summary>
public sealed class PdfPostScriptFunction : PdfFunction
{
    private readonly double[] _domain;
    private readonly double[] _range;

    public PdfPostScriptFunction(IReadOnlyList<double> domain, IReadOnlyList<double> range, string code)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(code);
        // Each input and output needs a min and a max, so an odd count cannot be split into pairs.
        if (domain.Count == 0 || domain.Count % 2 != 0 || range.Count == 0 || range.Count % 2 != 0)
        {
            throw new ArgumentException("Domain and range need a min and a max for each input and output.", nameof(domain));
        }
        // The trimmed code is both what is checked and what is stored, so the stream starts with
        // '{' and ends with '}'.
        var trimmedCode = code.Trim();
        if (!IsBalancedProgram(trimmedCode))
        {
            throw new ArgumentException(
                "The code must be ASCII and enclosed in balanced braces, such as \"{ 1 exch sub }\".", nameof(code));
        }

        _domain = domain.Select(v => PdfValues.Finite(v, nameof(domain))).ToArray();
        _range = range.Select(v => PdfValues.Finite(v, nameof(range))).ToArray();
        Code = trimmedCode;
    }

    public string Code { get; }

    public override int InputCount => _domain.Length / 2;

    public override int OutputCount => _range.Length / 2;

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var dict = new PdfDictionary
        {
            { GraphicsNames.FunctionType, PdfInteger.Of(4) },
            { GraphicsNames.Domain, PdfValues.Numbers(_domain) },
            { GraphicsNames.Range, PdfValues.Numbers(_range) },
        };
        // IsBalancedProgram admits only ASCII characters, so this conversion loses nothing.
        return writer.CreateStream(dict, Encoding.ASCII.GetBytes(Code));
    }

    /// <summary>
    /// The tint transform of a DeviceN space whose colorants overprint: each colorant at full
    /// tint is one of <paramref name="fullTints"/>, and tints combine as inks do, multiplying
    /// what each lets through: in a subtractive space its coverage, in an additive one its light.
    /// </summary>
    internal static PdfPostScriptFunction Overprint(PdfColorSpace alternate, IReadOnlyList<PdfColor> fullTints)
    {
        var inputs = fullTints.Count;
        var outputs = alternate.ComponentCount;
        var code = new StringBuilder("{ ");
        var full = new double[outputs];
        var range = new double[outputs * 2];
        for (var j = 0; j < outputs; j++)
        {
            (range[2 * j], range[2 * j + 1]) = alternate.GetRange(j);
        }
        for (var j = 0; j < outputs; j++)
        {
            code.Append("1 ");
            for (var i = 0; i < inputs; i++)
            {
                fullTints[i].CopyTo(full);
                var (low, high) = (range[2 * j], range[2 * j + 1]);
                // The ink's share of the component: its coverage in a subtractive space, the
                // light it takes away in an additive one, on a 0 to 1 scale.
                var share = (full[j] - low) / (high - low);
                if (!alternate.IsSubtractive) share = 1 - share;
                // Input i lies below the inputs after it, the outputs pushed so far and the
                // running product.
                var depth = inputs - 1 - i + j + 1;
                code.Append(depth).Append(" index ").Append(Format(share)).Append(" mul 1 exch sub mul ");
            }
            // Subtractive: 1 − Π(1 − t·share); additive: Π(1 − t·share); then back to the range.
            if (alternate.IsSubtractive) code.Append("1 exch sub ");
            else code.Append("");
            var span = range[2 * j + 1] - range[2 * j];
            if (span != 1 || range[2 * j] != 0)
            {
                code.Append(Format(span)).Append(" mul ").Append(Format(range[2 * j])).Append(" add ");
            }
        }
        // The outputs are rolled under the inputs, which are then dropped.
        code.Append(inputs + outputs).Append(' ').Append(outputs).Append(" roll ");
        for (var i = 0; i < inputs; i++) code.Append("pop ");
        code.Append('}');
        var domain = new double[inputs * 2];
        for (var i = 0; i < inputs; i++) domain[2 * i + 1] = 1;
        return new PdfPostScriptFunction(domain, range, code.ToString());
    }

    private static string Format(double value)
    {
        Span<byte> buffer = stackalloc byte[24];
        var written = ContentSyntax.FormatNumber(value, buffer);
        return Encoding.ASCII.GetString(buffer[..written]);
    }

    private static bool IsBalancedProgram(string code)
    {
        // The outermost braces must be the first and last characters.
        if (code.Length < 2 || code[0] != '{' || code[^1] != '}')
        {
            return false;
        }
        var depth = 0;
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            // Only printable ASCII, tab, CR and LF are allowed.
            if (c > '~' || (c < ' ' && c != '\n' && c != '\r' && c != '\t'))
            {
                return false;
            }
            depth += c == '{' ? 1 : c == '}' ? -1 : 0;
            // Reaching depth 0 before the end rejects two programs side by side, such as "{ 1 } {
            // 2 }". It also means depth can never go negative.
            if (depth == 0 && i != code.Length - 1)
            {
                return false;
            }
        }
        return depth == 0;
    }
}

using System.Globalization;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Turns a CSS <c>transform</c> list — what <c>style="transform:…"</c> carries —
/// into the <see cref="PdfMatrix3D"/> it stands for.
/// </summary>
/// <remarks>
/// <para>
/// The functions are CSS Transforms Level 1/2: <c>matrix()</c>, <c>matrix3d()</c>,
/// <c>translate()</c>, <c>translate3d()</c>, <c>translateX/Y/Z()</c>,
/// <c>scale()</c>, <c>scale3d()</c>, <c>scaleX/Y/Z()</c>, <c>rotate()</c>,
/// <c>rotateX/Y/Z()</c>, <c>rotate3d()</c>, <c>skew()</c>, <c>skewX/Y()</c> and
/// <c>perspective()</c>. They combine left to right, and the result is the product
/// read in that order — the first on the <em>outside</em>, exactly as the CSS
/// specification composes them.
/// </para>
/// <para>
/// Lengths bind in the user space of the PDF page: no <c>transform-origin</c> is read,
/// so the matrix is pure. Figures with no unit are points, and <c>px</c> become points
/// at 96 dpi; percentages resolve against the reference <paramref name="width"/>
/// and <paramref name="height"/>, which the caller supplies from its own coordinate
/// system (an SVG <c>width</c>/<c>height</c>, or a page box). Angles accept
/// <c>deg</c>, <c>rad</c>, <c>grad</c> and <c>turn</c>, an unknown unit naming itself.
/// Other CSS length units are accepted with their absolute definitions;
/// <c>em</c> and <c>ex</c> must be resolved by the caller's style system because
/// their reference is the element's computed font.
/// </para>
/// </remarks>
internal static class CssTransformParser
{
    /// <summary>One CSS pixel, in points: CSS reference-pixel 96 dpi.</summary>
    internal const double PointsPerPixel = 0.75;

    /// <summary>The ±10¹² bound on lengths, matrix entries and distances.</summary>
    private const double MaximumCoordinate = 1e12;

    /// <summary>Parses a transform list.</summary>
    /// <param name="text">The CSS value; <c>none</c> and the empty string mean no transform.</param>
    /// <param name="width">The reference width for <c>%</c> on translations and skews.</param>
    /// <param name="height">The reference height for <c>%</c> on translations.</param>
    public static PdfMatrix3D Parse(string text, double width, double height)
    {
        // Surrounding whitespace is dropped first, so a blank string and '  none ' both give the
        // identity without reaching the function loop.
        var value = text.AsSpan().Trim();
        if (value.IsEmpty || value.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return PdfMatrix3D.Identity;
        }
        var functions = new List<PdfMatrix3D>();
        var i = 0;
        while (i < value.Length)
        {
            // Functions may be separated by any whitespace or by none at all, so
            // 'scale(2)rotate(5deg)' parses too.
            while (i < value.Length && char.IsWhiteSpace(value[i]))
            {
                i++;
            }
            if (i >= value.Length)
            {
                break;
            }
            var start = i;
            // A name is ASCII letters, digits and hyphens, lower-cased so that case does not
            // matter: rotateY and ROTATEY reach the same case below.
            while (i < value.Length && (char.IsAsciiLetterOrDigit(value[i]) || value[i] == '-'))
            {
                i++;
            }
            var name = value[start..i].ToString().ToLowerInvariant();
            // The '(' must follow the name directly, so 'rotate (5deg)' fails here, as do a stray
            // comma and a value with no function. The reported position is one-based.
            if (name.Length == 0 || i >= value.Length || value[i] != '(')
            {
                throw new FormatException(
                    $"Expected a transform function such as rotateY(25deg) at position {start + 1} of '{text}'.");
            }
            // close counts from the '(' itself. For 'rotate(5deg)', '(' is at 6 and close is 5, so
            // the arguments are the 4 characters from 7 and i moves to 12, just past ')'. The
            // first ')' ends the function, so an argument cannot hold parentheses of its own.
            var close = value[i..].IndexOf(')');
            if (close < 0)
            {
                throw new FormatException($"The transform function '{name}' in '{text}' is missing its closing parenthesis.");
            }
            var args = Split(value.Slice(i + 1, close - 1));
            i += close + 1;
            functions.Add(Function(name, args, width, height, text));
        }
        // Left to right, the first applied to the point composes outermost:
        // each function wraps the result of those before it.
        var matrix = PdfMatrix3D.Identity;
        foreach (var transform in functions)
        {
            matrix = transform * matrix;
        }
        // Each factor passes its own checks, yet the product can still leave the bound: scale(1e7)
        // scale(1e7) gives 1e14 on the diagonal. The whole matrix is therefore checked once more.
        if (!InRange(matrix))
        {
            throw new FormatException(
                $"The transform '{text}' is too large: its matrix has entries beyond " +
                $"±{MaximumCoordinate:0}, the range of numbers a page can hold.");
        }
        return matrix;
    }

    /// <summary>
    /// Whether every entry of the matrix is finite and within the ±10¹² bound.
    /// </summary>
    internal static bool InRange(PdfMatrix3D m)
    {
        ReadOnlySpan<double> values =
        [
            m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44,
        ];
        foreach (var value in values)
        {
            // IsFinite is needed as well as the bound, because NaN fails every comparison and
            // would otherwise pass.
            if (!double.IsFinite(value) || Math.Abs(value) > MaximumCoordinate)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Parses one CSS length, or a percentage of <paramref name="reference"/>, into
    /// PDF points: the behaviour <see cref="Parse"/> gives every length of a
    /// transform.
    /// </summary>
    public static double Length(string value, double reference, string context)
    {
        var text = value.AsSpan().Trim();
        // A percentage scales the reference as given, in the caller's units, so '50%' of 200 is
        // 100. Unit conversion applies only to absolute lengths.
        if (text.EndsWith("%"))
        {
            return Checked(Number(text[..^1], context) / 100 * reference, value, context);
        }
        var split = text.Length;
        // The unit is the run of trailing ASCII letters and the number is everything before it.
        // '1e3px' splits into '1e3' and 'px', giving 750 pt; '10mm' gives 10 × 72 / 25.4 ≈ 28.35
        // pt.
        while (split > 0 && char.IsAsciiLetter(text[split - 1]))
        {
            split--;
        }
        var number = Number(text[..split], context);
        var unit = text[split..].ToString().ToLowerInvariant();
        return Checked(unit switch
        {
            "pt" or "" => number,
            "px" => number * PointsPerPixel,
            "mm" => number * 72 / 25.4,
            "cm" => number * 72 / 2.54,
            "q" => number * 72 / 101.6,
            "in" => number * 72,
            "pc" => number * 12,
            _ => throw new FormatException(
                $"Unknown length unit '{unit}' in {context}; use pt, px, mm, cm, in, pc or q."),
        }, value, context);
    }

    /// <summary>
    /// Refuses a length beyond the ±10¹² bound it shares with every matrix and
    /// distance, naming the offending text.
    /// </summary>
    private static double Checked(double points, string value, string context)
    {
        // The test is written as a negated <= so that NaN is refused as well as a value that is
        // too large. An infinite or NaN reference can produce NaN from a percentage.
        if (!(Math.Abs(points) <= MaximumCoordinate))
        {
            throw new FormatException(
                $"'{value.Trim()}' is out of range in {context}: lengths, matrix entries and " +
                $"distances must be within ±{MaximumCoordinate:0} points.");
        }
        return points;
    }

    private static PdfMatrix3D Function(
        string name, List<string> args, double width, double height, string text)
    {
        var context = $"{name}() of '{text}'";
        // These are bare numbers with no unit or percentage: the entries of matrix() and
        // matrix3d() and the axis of rotate3d(). Their translation entries are points, so '10px'
        // is refused there.
        double N(string value) => Number(value.AsSpan().Trim(), context);
        switch (name)
        {
            case "matrix":
                Count(args, 6, 6, context);
                return PdfMatrix3D.FromAffine(new PdfMatrix(
                    N(args[0]), N(args[1]), N(args[2]), N(args[3]), N(args[4]), N(args[5])));
            case "matrix3d":
                Count(args, 16, 16, context);
                return new PdfMatrix3D(
                    N(args[0]), N(args[1]), N(args[2]), N(args[3]),
                    N(args[4]), N(args[5]), N(args[6]), N(args[7]),
                    N(args[8]), N(args[9]), N(args[10]), N(args[11]),
                    N(args[12]), N(args[13]), N(args[14]), N(args[15]));
            case "translate":
                Count(args, 1, 2, context);
                return PdfMatrix3D.Translation(
                    Length(args[0], width, context),
                    args.Count > 1 ? Length(args[1], height, context) : 0, 0);
            case "translatex":
                Count(args, 1, 1, context);
                return PdfMatrix3D.Translation(Length(args[0], width, context), 0, 0);
            case "translatey":
                Count(args, 1, 1, context);
                return PdfMatrix3D.Translation(0, Length(args[0], height, context), 0);
            case "translatez":
                Count(args, 1, 1, context);
                return PdfMatrix3D.Translation(0, 0, NoPercent(args[0], context));
            case "translate3d":
                Count(args, 3, 3, context);
                return PdfMatrix3D.Translation(
                    Length(args[0], width, context), Length(args[1], height, context),
                    NoPercent(args[2], context));
            case "scale":
                Count(args, 1, 2, context);
                var x = Scale(args[0], context);
                // One argument scales x and y alike and z stays at 1, so scale(2) is Scaling(2, 2,
                // 1).
                return PdfMatrix3D.Scaling(x, args.Count > 1 ? Scale(args[1], context) : x, 1);
            case "scalex":
                Count(args, 1, 1, context);
                return PdfMatrix3D.Scaling(Scale(args[0], context), 1, 1);
            case "scaley":
                Count(args, 1, 1, context);
                return PdfMatrix3D.Scaling(1, Scale(args[0], context), 1);
            case "scalez":
                Count(args, 1, 1, context);
                return PdfMatrix3D.Scaling(1, 1, Scale(args[0], context));
            case "scale3d":
                Count(args, 3, 3, context);
                return PdfMatrix3D.Scaling(
                    Scale(args[0], context), Scale(args[1], context), Scale(args[2], context));
            case "rotate":
            case "rotatez":
                Count(args, 1, 1, context);
                return PdfMatrix3D.RotationZ(Angle(args[0], context));
            case "rotatex":
                Count(args, 1, 1, context);
                return PdfMatrix3D.RotationX(Angle(args[0], context));
            case "rotatey":
                Count(args, 1, 1, context);
                return PdfMatrix3D.RotationY(Angle(args[0], context));
            case "rotate3d":
                Count(args, 4, 4, context);
                return PdfMatrix3D.Rotation(N(args[0]), N(args[1]), N(args[2]), Angle(args[3], context));
            case "skew":
                Count(args, 1, 2, context);
                // skew(a) equals skewX(a): the y angle defaults to 0, not to a.
                return Skew(Angle(args[0], context), args.Count > 1 ? Angle(args[1], context) : 0, context);
            case "skewx":
                Count(args, 1, 1, context);
                return Skew(Angle(args[0], context), 0, context);
            case "skewy":
                Count(args, 1, 1, context);
                return Skew(0, Angle(args[0], context), context);
            case "perspective":
                Count(args, 1, 1, context);
                if (args[0].Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return PdfMatrix3D.Identity;
                }
                var distance = NoPercent(args[0], context);
                if (distance < 0)
                {
                    throw new FormatException($"A perspective distance cannot be negative in {context}.");
                }
                // Distances under one CSS pixel are raised to 0.75 pt, so perspective(0) acts as
                // perspective(1px).
                return PdfMatrix3D.PerspectiveFrom(Math.Max(distance, PointsPerPixel));
            default:
                throw new FormatException($"Unknown transform function '{name}' in '{text}'.");
        }
    }

    private static PdfMatrix3D Skew(double x, double y, string context)
    {
        try
        {
            // The ArgumentOutOfRangeException from Skewing becomes the FormatException that every
            // other parse error raises, so callers catch a single type.
            return PdfMatrix3D.Skewing(x, y);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new FormatException(
                $"A skew of ±90° has no finite matrix in {context}.");
        }
    }

    /// <summary>
    /// z has no reference box, so a percentage is refused before Length sees it. The reference 0
    /// passed on is therefore never used.
    /// </summary>
    private static double NoPercent(string value, string context) =>
        value.Contains('%', StringComparison.Ordinal)
            ? throw new FormatException($"A z length cannot be a percentage in {context}.")
            : Length(value, 0, context);

    private static double Scale(string value, string context)
    {
        var text = value.AsSpan().Trim();
        // A percentage is a plain factor, so 150% is 1.5. Only Number's bound applies, and zero or
        // negative factors pass.
        return text.EndsWith("%")
            ? Number(text[..^1], context) / 100
            : Number(text, context);
    }

    private static double Angle(string value, string context)
    {
        var text = value.AsSpan().Trim();
        var split = text.Length;
        while (split > 0 && char.IsAsciiLetter(text[split - 1]))
        {
            split--;
        }
        var number = Number(text[..split], context);
        var unit = text[split..].ToString().ToLowerInvariant();
        // 100grad is 90deg, 0.5turn is 180deg and π rad is 180deg.
        return unit switch
        {
            "deg" => number,
            "rad" => number * 180 / Math.PI,
            "grad" => number * 0.9,
            "turn" => number * 360,
            "" when number == 0 => 0,
            _ => throw new FormatException(
                $"An angle needs a unit (deg, rad, grad or turn) in {context}" +
                (unit.Length == 0 ? "" : $", not '{unit}'") + "."),
        };
    }

    private static double Number(ReadOnlySpan<char> value, string context)
    {
        // InvariantCulture keeps '.' as the decimal sign whatever the thread culture. TryParse
        // succeeds on '1e400' with infinity and on 'NaN', so finiteness is checked separately.
        if (!double.TryParse(
                value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            !double.IsFinite(number))
        {
            throw new FormatException($"'{value.ToString()}' is not a number in {context}.");
        }
        // The bound applies to every bare number before any unit is applied, scale factors and
        // matrix entries included.
        return Math.Abs(number) > MaximumCoordinate
            ? throw new FormatException(
                $"'{value.ToString()}' is out of range in {context}: lengths, matrix entries and " +
                $"distances must be within ±{MaximumCoordinate:0}.")
            : number;
    }

    private static void Count(List<string> args, int min, int max, string context)
    {
        if (args.Count < min || args.Count > max)
        {
            var expected = min == max
                ? min.ToString(CultureInfo.InvariantCulture)
                : $"{min} to {max}";
            // The message reads like "translate() of '…' takes 1 to 2 argument(s), not 3."
            throw new FormatException($"{context} takes {expected} argument(s), not {args.Count}.");
        }
    }

    /// <summary>
    /// Splits an argument list on commas, or on whitespace where a function takes none:
    /// CSS permits <c>matrix(1 0 0 1 0 0)</c> and <c>translate(10pt 20pt)</c>.
    /// </summary>
    private static List<string> Split(ReadOnlySpan<char> arguments)
    {
        var result = new List<string>();
        var text = arguments.ToString();
        // Neither is preferred when both appear: a comma always splits, and a list
        // without one splits on whitespace — `matrix(1, 0 0, 1, 0, 0)` is nonsense as
        // written and reads as five. A value with neither is its own single argument
        // and the function's count check names the shortfall.
        foreach (var part in text.Contains(',') ? text.Split(',') : text.Split(
                     new[] { ' ', '\t', '\r', '\n' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            // A comma split keeps empty pieces, so a doubled or trailing comma is refused here.
            // The whitespace split drops them, so 'rotate()' yields no arguments at all and Count
            // refuses it.
            if (trimmed.Length == 0)
            {
                throw new FormatException($"An argument is empty in '({text})'.");
            }
            result.Add(trimmed);
        }
        return result;
    }
}

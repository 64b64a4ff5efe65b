using Avalonia.Media;
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// The colour space of an operator, resolved to what a display can draw: an RGB value for any
/// parameter vector. Separation and DeviceN tints go through their tint transform; ICC profiles
/// are judged by their component count. Anything that cannot be read is a DeviceGray space.
/// </summary>
internal sealed class SceneColorSpace
{
    /// <summary>
    /// Shared instances: DeviceGray, CalGray and every unreadable space return this same Gray
    /// object.
    /// </summary>
    public static SceneColorSpace Gray { get; } = new(ColorSpaceKind.Gray, 1);
    public static SceneColorSpace Rgb { get; } = new(ColorSpaceKind.Rgb, 3);
    public static SceneColorSpace Cmyk { get; } = new(ColorSpaceKind.Cmyk, 4);

    /// <summary>Drawing with a pattern: the colour comes from the pattern itself.</summary>
    public static SceneColorSpace PatternSpace { get; } = new(ColorSpaceKind.Pattern, 0);

    /// <summary>
    /// Indexed tables above 16384 bytes are dropped. The largest table 256 entries of four
    /// components can need is 1024 bytes.
    /// </summary>
    private const int MaxLookup = 1 << 14;

    private SceneColorSpace(ColorSpaceKind kind, int components)
    {
        Kind = kind;
        Components = components;
    }

    public ColorSpaceKind Kind { get; }

    /// <summary>The number of components an operator gives in this space.</summary>
    public int Components { get; }

    private SceneColorSpace? Base { get; init; }
    private byte[]? Lookup { get; init; }
    private int HighValue { get; init; }
    private SceneFunction? TintTransform { get; init; }

    /// <summary>The value the space starts at — what fill and stroke colour are before anyone sets them.</summary>
    public double[] Initial() => Kind switch
    {
        ColorSpaceKind.Gray => [0],
        ColorSpaceKind.Rgb => [0, 0, 0],
        ColorSpaceKind.Cmyk => [0, 0, 0, 1],
        ColorSpaceKind.Lab => [0, 0, 0],
        ColorSpaceKind.Indexed => [0],
        ColorSpaceKind.Tint => Enumerable.Repeat(1.0, Components).ToArray(),
        _ => [],
    };

    /// <summary>
    /// Reads a colour space from a content-stream or resource object. Anything it cannot read
    /// is a DeviceGray space.
    /// </summary>
    public static SceneColorSpace Read(PdfObject? value, PdfDictionary? resources, List<string> warnings,
        int depth = 0)
    {
        value = value?.Resolve();
        // A Resources/ColorSpace entry that names itself, or bases nested inside bases, recurse
        // back here with depth + 1. Past 8 levels they stop as DeviceGray.
        if (depth > 8)
        {
            return Gray;
        }

        if (value is PdfName name)
        {
            return ReadName(PdfObjects.NameText(name), resources, warnings, depth);
        }

        if (value is not PdfArray array || array.Count == 0 || PdfObjects.Item(array, 0) is not PdfName kind)
        {
            return Gray;
        }

        switch (PdfObjects.NameText(kind))
        {
            case "ICCBased":
                var stream = PdfObjects.Item(array, 1) as PdfStream;
                // A missing stream or missing N counts as three components. Any count other than 1
                // or 4, such as 2, is treated as RGB.
                int components = stream is null ? 3 : (int)(PdfObjects.Number(stream.Dictionary, "N") ?? 3);
                return components switch
                {
                    1 => Gray,
                    4 => Cmyk,
                    _ => Rgb,
                };
            case "CalGray":
                return Gray;
            case "CalRGB":
                return Rgb;
            case "Lab":
                return new SceneColorSpace(ColorSpaceKind.Lab, 3);
            case "Pattern":
                return PatternSpace;
            case "Indexed" or "I":
                var indexedBase = Read(PdfObjects.Item(array, 1), resources, warnings, depth + 1);
                // Indexes run 0..255. The table needs (highValue + 1) × base components bytes to
                // cover every index.
                int highValue = (int)Math.Clamp(PdfObjects.Number(PdfObjects.Item(array, 2)) ?? 0, 0, 255);
                byte[]? table = PdfObjects.Item(array, 3) switch
                {
                    PdfString s => s.Bytes.ToArray(),
                    PdfStream s => PdfObjects.Decode(s),
                    _ => null,
                };
                // An oversized table is dropped rather than kept.
                return new SceneColorSpace(ColorSpaceKind.Indexed, 1)
                {
                    Base = indexedBase,
                    HighValue = highValue,
                    Lookup = table is { Length: <= MaxLookup } ? table : null,
                };
            case "Separation":
                // A Separation space is one tint value; DeviceN is any number, and the tint
                // transform says what that many values mean.
                return Tint(1, PdfObjects.Item(array, 2), PdfObjects.Item(array, 3), resources, warnings, depth);
            case "DeviceN":
                var names = PdfObjects.Item(array, 1) as PdfArray;
                // An empty or missing names array still gives one component, and more than 32 are
                // capped at 32.
                return Tint(Math.Clamp(names?.Count ?? 1, 1, 32), PdfObjects.Item(array, 2), PdfObjects.Item(array, 3),
                    resources, warnings, depth);
            default:
                // An array whose first entry is a device name, such as [/DeviceRGB], is read as
                // that name.
                return ReadName(PdfObjects.NameText(kind), resources, warnings, depth);
        }
    }

    private static SceneColorSpace Tint(int components, PdfObject? alternate, PdfObject? function,
        PdfDictionary? resources, List<string> warnings, int depth)
    {
        var transform = SceneFunction.Read(function);
        if (transform is null)
        {
            warnings.Add("A tint transform cannot be evaluated; the colour is shown as a grey tint.");
        }

        return new SceneColorSpace(ColorSpaceKind.Tint, components)
        {
            Base = Read(alternate, resources, warnings, depth + 1),
            TintTransform = transform,
        };
    }

    private static SceneColorSpace ReadName(string name, PdfDictionary? resources, List<string> warnings, int depth)
    {
        switch (name)
        {
            case "DeviceGray" or "G" or "CalGray":
                return Gray;
            case "DeviceRGB" or "RGB" or "CalRGB":
                return Rgb;
            case "DeviceCMYK" or "CMYK":
                return Cmyk;
            case "Pattern":
                return PatternSpace;
        }

        // A named space defined in Resources/ColorSpace.
        if (PdfObjects.Get(PdfObjects.Dictionary(resources, "ColorSpace"), name) is { } defined)
        {
            return Read(defined, resources, warnings, depth + 1);
        }

        return Gray;
    }

    /// <summary>
    /// The colour for a component vector, in [0, 1]. Vectors shorter than the space are padded
    /// with zero, longer ones truncated.
    /// </summary>
    public Color ToColor(ReadOnlySpan<double> c, double alpha)
    {
        switch (Kind)
        {
            case ColorSpaceKind.Gray:
            {
                byte g = Byte(At(c, 0));
                return Color.FromArgb(Byte(alpha), g, g, g);
            }
            case ColorSpaceKind.Rgb:
                return Color.FromArgb(Byte(alpha), Byte(At(c, 0)), Byte(At(c, 1)), Byte(At(c, 2)));
            case ColorSpaceKind.Cmyk:
            {
                // Example: C 0.2 with K 0.5 gives red (1 − 0.2) × (1 − 0.5) = 0.4, which is byte
                // 102.
                double k = At(c, 3), r = (1 - At(c, 0)) * (1 - k), g = (1 - At(c, 1)) * (1 - k), b = (1 - At(c, 2)) * (1 - k);
                return Color.FromArgb(Byte(alpha), Byte(r), Byte(g), Byte(b));
            }
            case ColorSpaceKind.Lab:
                return LabToColor(At(c, 0), At(c, 1), At(c, 2), Byte(alpha));
            case ColorSpaceKind.Indexed:
            {
                // A component of 2.6 rounds to index 3. Values outside 0..HighValue are clamped.
                int index = (int)Math.Clamp(Math.Round(At(c, 0)), 0, HighValue);
                // The table holds the base space's components, bound by the space's Lookup (at
                // most 2¹⁴ bytes) — bounded work per call.
                int baseComponents = Base?.Components ?? 0;
                // Example: with an RGB base, index 2 reads bytes 6, 7 and 8, so the table needs at
                // least 9 bytes. A missing or short table, or a base that is itself Indexed or
                // Pattern, falls to the grey ramp below.
                if (Base?.Kind is not (null or ColorSpaceKind.Indexed or ColorSpaceKind.Pattern) &&
                    (index + 1) * baseComponents <= (Lookup?.Length ?? 0))
                {
                    double[] values = new double[(Base?.Components ?? 0)];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = Lookup![index * values.Length + i] / 255.0;
                    }

                    return Base!.ToColor(values, alpha);
                }
                // Grey ramp by index: index 2 of HighValue 4 is 0.5, which is byte 128.
                byte g = Byte(index / (double)Math.Max(HighValue, 1));
                return Color.FromArgb(Byte(alpha), g, g, g);
            }
            case ColorSpaceKind.Tint:
            {
                // With no transform, or an empty output, this space's initial value (every
                // component 1) is handed to the alternate space as its components.
                var output = TintTransform?.Evaluate(c) ?? [];
                return Base?.ToColor(output.Length > 0 ? output : Initial(), alpha) ??
                       Color.FromArgb(Byte(alpha), 0, 0, 0);
            }
            default:
                // Pattern and any other kind come out fully transparent, because the pattern
                // supplies the colour.
                return Color.FromArgb(0, 0, 0, 0);
        }
    }

    private static double At(ReadOnlySpan<double> c, int index) => index < c.Length ? c[index] : 0;
    /// <summary>
    /// Clamps to [0, 1], then rounds ties to even: 0.5 gives 127.5, which becomes 128, and 1.7
    /// gives 255.
    /// </summary>
    private static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);

    /// <summary>
    /// CIE L*a*b* against a D50 white point, converted through XYZ to sRGB.
    /// </summary>
    private static Color LabToColor(double l, double a, double b, byte alpha)
    {
        // Inverse of the CIE f function. At or below 6/29, the linear segment replaces the cube.
        static double F(double t) => t > 6.0 / 29 ? t * t * t : 3 * (6.0 / 29) * (6.0 / 29) * (t - 4.0 / 29);
        // The sRGB transfer curve applied to linear RGB.
        static double Gamma(double v) => v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;

        double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - b / 200;
        // 0.9642 and 0.8249 are the D50 white's X and Z. Example: L 100 with a = b = 0 gives XYZ
        // (0.9642, 1, 0.8249) and linear RGB ≈ (1.000, 1.000, 0.999), which is white.
        double x = 0.9642 * F(fx), y = F(fy), z = 0.8249 * F(fz);
        double r = 3.1339 * x - 1.6169 * y - 0.4906 * z;
        double g = -0.9788 * x + 1.9161 * y + 0.0335 * z;
        double bl = 0.0719 * x - 0.2290 * y + 1.4052 * z;
        return Color.FromArgb(alpha, Byte(Gamma(r)), Byte(Gamma(g)), Byte(Gamma(bl)));
    }
}

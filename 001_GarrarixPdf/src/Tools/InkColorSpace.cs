/*
 * Turns a PDF color space object (a name, a name looked up in the page's ColorSpace resources, or
 * a family array) into a shared, read-only description: component count, base space, lookup table,
 * colorant names, and an optional ICC profile with its Range. It also converts component values
 * into an InkValue for a given InkRaster. Parse recurses through resource names and base spaces
 * and returns Gray for anything it does not recognize. ToInk first normalizes against Range, then
 * ToInkCore tries the raster's color management and otherwise uses built-in formulas. The only
 * mutable state is a cached flag saying whether the profile is Lab.
 */
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

// A color space resource resolved once per resource entry, not per color operator.
// Indexed carries its lookup table, DeviceN its ordered colorant names.
internal sealed class InkColorSpace
{
    /// <summary>
    /// Parse rejects DeviceN spaces with more colorants than this, falling back to Gray. IndexedInk
    /// uses the same limit to size its stack buffer.
    /// </summary>
    public const int MaxColorants = 32;

    private InkColorSpace(InkSpaceKind kind, int components)
    {
        Kind = kind;
        Components = components;
    }

    /// <summary>
    /// Starts null and is filled on the first IsLabProfile call. It is only read when Profile is
    /// set, so the shared singletons never touch it.
    /// </summary>
    private bool? _labProfile;

    /// <summary>
    /// These singletons carry no Profile or Range, so ToInk sends them straight to ToInkCore.
    /// </summary>
    public static InkColorSpace Gray { get; } = new InkColorSpace(InkSpaceKind.Gray, 1);
    public static InkColorSpace Rgb { get; } = new InkColorSpace(InkSpaceKind.Rgb, 3);
    public static InkColorSpace Cmyk { get; } = new InkColorSpace(InkSpaceKind.Cmyk, 4);
    public static InkColorSpace Lab { get; } = new InkColorSpace(InkSpaceKind.Lab, 3);

    public InkSpaceKind Kind { get; }
    public int Components { get; }

    public IReadOnlyList<string> Colorants { get; private init; } = [];
    public InkColorSpace? Base { get; private init; }
    /// <summary>
    /// Parse clamps this to 0..255, and IndexedInk clamps each rounded index to it.
    /// </summary>
    public int HighValue { get; private init; }
    public byte[] Lookup { get; private init; } = [];
    public PdfObject? TintTransform { get; private init; }
    public bool Approximated { get; private init; }

    // ICCBased source and its Range.
    public PdfStream? Profile { get; private init; }
    /// <summary>
    /// Holds min/max pairs per component, and is set only when they differ from the [0,1] identity.
    /// </summary>
    public double[]? Range { get; private init; }

    /// <summary>
    /// Depth grows with each resource-name lookup and each base-space recursion. Past 8 levels the
    /// result is Gray, which ends any cycle of references.
    /// </summary>
    public static InkColorSpace Parse(PdfObject? value, PdfDictionary? resources, int depth = 0)
    {
        if (depth > 8)
            return Gray;

        var v = value?.Resolve();
        if (v is PdfName name)
        {
            switch (name.ToString())
            {
                case "DeviceGray" or "G" or "CalGray":
                    return Gray;
                case "DeviceRGB" or "RGB" or "CalRGB":
                    return Rgb;
                case "DeviceCMYK" or "CMYK":
                    return Cmyk;
                case "Pattern":
                    // A Pattern space has no components, so Initial gives an empty array and
                    // ToInkCore paints it as 50% K.
                    return new InkColorSpace(InkSpaceKind.Pattern, 0);
            }

            // Named device/ICC/Separation/Indexed spaces live in the Resources ColorSpace dict.
            var named = resources?.GetDictionary(PdfName.Of("ColorSpace"))?.Get(name);
            // The recursive call passes null resources, so a resource entry that is itself another
            // resource name resolves to Gray. Device names in the entry still map through the
            // switch.
            if (named != null && !ReferenceEquals(named, name))
                return Parse(named, null, depth + 1);
            return Gray;
        }

        if (v is not PdfArray array || array.Count == 0)
            return Gray;

        // A missing or unknown family name drops through to the final Gray.
        var family = PdfReportBuilder.Name(array[0]);
        switch (family)
        {
            case "CalGray":
                return Gray;
            case "CalRGB":
                return Rgb;
            case "Lab":
                return Lab;

            case "ICCBased":
                if (array.Count > 1 && array[1].Resolve() is PdfStream profile)
                {
                    // N defaults to 3. With N=4 the shared Cmyk is returned, so the profile and
                    // Range are dropped. Any other N, such as 2, becomes a 3-component RGB that
                    // keeps the profile.
                    var n = profile.Dictionary.GetInt(PdfName.Of("N"), 3);
                    return n switch
                    {
                        1 => new InkColorSpace(InkSpaceKind.Gray, 1) { Profile = profile, Range = IccRange(profile, 1) },
                        4 => Cmyk,
                        _ => new InkColorSpace(InkSpaceKind.Rgb, 3) { Profile = profile, Range = IccRange(profile, 3) }
                    };
                }
                break;

            case "Indexed" or "I":
                if (array.Count > 3)
                {
                    // If the stream fails to decode, the table is empty and every sample then
                    // reads as 0.
                    var lookupBytes = array[3].Resolve() switch
                    {
                        PdfString pdfString => pdfString.Bytes.ToArray(),
                        PdfStream stream => SafeDecode(stream),
                        _ => Array.Empty<byte>()
                    };
                    return new InkColorSpace(InkSpaceKind.Indexed, 1)
                    {
                        Base = Parse(array[1], resources, depth + 1),
                        HighValue = (int)Math.Clamp(((array[2].Resolve() as PdfInteger)?.Value) ?? 0, 0, 255),
                        Lookup = lookupBytes
                    };
                }
                break;

            case "Separation":
                if (array.Count > 2)
                {
                    // A Separation space is handled as a one-colorant DeviceN. A colorant that is
                    // not a name becomes "None", so it paints nothing.
                    return new InkColorSpace(InkSpaceKind.DeviceN, 1)
                    {
                        Colorants = [PdfReportBuilder.Name(array[1]) ?? "None"],
                        Base = Parse(array[2], resources, depth + 1),
                        TintTransform = array.Count > 3 ? array[3].Resolve() : null
                    };
                }
                break;

            case "DeviceN":
                if (array.Count > 2 && array[1].Resolve() is PdfArray names)
                {
                    var count = names.Count;
                    if (count > 0 && count <= MaxColorants)
                    {
                        var names2 = names.Select(n => PdfReportBuilder.Name(n) ?? "None").ToList();
                        return new InkColorSpace(InkSpaceKind.DeviceN, names2.Count)
                        {
                            Colorants = names2,
                            Base = Parse(array[2], resources, depth + 1),
                            TintTransform = array.Count > 3 ? array[3].Resolve() : null
                        };
                    }
                }
                break;

            case "Pattern":
                // The underlying space is kept in Base, but a Pattern space still converts as 50%
                // K in ToInkCore.
                return new InkColorSpace(InkSpaceKind.Pattern, 0)
                {
                    Base = array.Count > 1 ? Parse(array[1], resources, depth + 1) : null
                };
        }

        return Gray;
    }

    // The profile's Range pairs, or null when absent, malformed or the [0,1] identity.
    private static double[]? IccRange(PdfStream profile, int components)
    {
        // Example: [0 100 -128 127 -128 127] with 3 components is returned as is. [0 1 0 1 0 1] is
        // the identity and gives null, so ToInk skips normalizing.
        var range = profile.Dictionary.GetArray(PdfName.Of("Range"));
        if (range == null || range.Count < 2 * components)
            return null;
        var values = new double[2 * components];
        var identity = true;
        for (var i = 0; i < values.Length; i++)
        {
            // Every entry must be an integer or real and finite. The value is stored into
            // values[i] as part of this test.
            if (range[i].Resolve() is not PdfInteger and not PdfReal
                || !double.IsFinite(values[i] = (range[i].Resolve() as PdfInteger)?.Value ?? ((PdfReal)range[i].Resolve()).Value))
                return null;
            // The identity holds only if every even slot is 0 and every odd slot is 1.
            identity &= values[i] == (i % 2 != 0 ? 1 : 0);
        }
        for (var i = 0; i < components; i++)
        {
            // Each high value must be strictly above its low value, so the division in ToInk never
            // divides by zero or flips the sign.
            if (!(values[2 * i + 1] > values[2 * i]))
                return null;
        }
        return identity ? null : values;
    }

    // The color a graphics state holds before its space has been set: components zero
    // (black for the device families, every colorant for Separation).
    public double[] Initial() => Kind switch
    {
        InkSpaceKind.Gray => [0.0],
        InkSpaceKind.Rgb => [0.0, 0.0, 0.0],
        InkSpaceKind.Cmyk => [0.0, 0.0, 0.0, 1.0],
        InkSpaceKind.Lab => [0.0, 0.0, 0.0],
        InkSpaceKind.DeviceN => Enumerable.Repeat(1.0, Components).ToArray(),
        InkSpaceKind.Indexed => [0.0],
        _ => []
    };

    /// <summary>
    /// Only ICCBased Gray and RGB spaces have a Range. Each component is mapped to 0..1, for
    /// example 50 in [0,100] becomes 0.5. Components that are missing or not finite become 0.
    /// </summary>
    public InkValue ToInk(ReadOnlySpan<double> components, InkRaster raster)
    {
        if (Range == null)
            return ToInkCore(components, raster);

        // Decoded samples are normalized against the profile's Range before conversion.
        Span<double> rendered = stackalloc double[Components];
        for (var i = 0; i < rendered.Length; i++)
        {
            var lo = Range[2 * i];
            var hi = Range[2 * i + 1];
            rendered[i] = i < components.Length && double.IsFinite(components[i]) ? (components[i] - lo) / (hi - lo) : 0.0;
        }
        // Lab profiles prefer an exact ICC conversion; without one the values are read as Lab.
        if (Kind == InkSpaceKind.Rgb && Profile != null && IsLabProfile())
        {
            var icc = raster.Color?.FromProfile(Profile, rendered, raster.Intent);
            if (icc != null)
                return icc;

            Span<double> lab = stackalloc double[3];
            for (var i = 0; i < 3; i++)
                lab[i] = Range[2 * i] + Math.Clamp(rendered[i], 0.0, 1.0) * (Range[2 * i + 1] - Range[2 * i]);
            return Lab.ToInkCore(lab, raster);
        }

        // ToInkCore clamps the normalized values to 0..1 through Component.
        return ToInkCore(rendered, raster);
    }

    // The profile data is immutable for the document, so the question is asked once.
    private bool IsLabProfile() =>
        _labProfile ??= ReadsAsLab(Profile);

    /// <summary>
    /// Bytes 16..19 of an ICC header hold the data color space signature. The loop handles Read
    /// returning fewer bytes than asked. A short stream or a recoverable error counts as not Lab.
    /// </summary>
    private static bool ReadsAsLab(PdfStream? profile)
    {
        if (profile == null)
            return false;
        try
        {
            using var stream = profile.OpenDecoded();
            Span<byte> header = stackalloc byte[20];
            var total = 0;
            int read;
            while (total < header.Length && (read = stream.Read(header[total..])) > 0)
                total += read;
            return total == header.Length && header[16..20].SequenceEqual("Lab "u8);
        }
        catch (Exception ex) when (PdfValue.IsRecoverable(ex)) { return false; }
    }

    /// <summary>
    /// The color management path applies only to profiled Gray and RGB spaces. Their components are
    /// clamped before the call, and a null result falls back to the switch below.
    /// </summary>
    private InkValue ToInkCore(ReadOnlySpan<double> components, InkRaster raster)
    {
        // A real conversion through the color management module first.
        if (raster.Color is { } management && Profile != null && (Kind is InkSpaceKind.Gray or InkSpaceKind.Rgb))
        {
            Span<double> normalized = stackalloc double[Components];
            for (var i = 0; i < normalized.Length; i++)
                normalized[i] = Component(components, i);
            if (management.FromProfile(Profile, normalized, raster.Intent) is { } converted)
                return converted;
        }
        return Kind switch
        {
            InkSpaceKind.Gray => InkValue.Process(0, 0, 0, 1 - Component(components, 0), isDeviceCmyk: false),
            InkSpaceKind.Rgb => raster.Color is { } managed
                ? managed.FromSrgb(Component(components, 0), Component(components, 1), Component(components, 2), raster.Intent)
                : FromRgb(Component(components, 0), Component(components, 1), Component(components, 2)),
            // DeviceCMYK components are taken as the ink amounts themselves.
            InkSpaceKind.Cmyk => InkValue.Process(
                Component(components, 0), Component(components, 1), Component(components, 2), Component(components, 3), isDeviceCmyk: true),
            InkSpaceKind.Lab => LabInk(components, raster),
            InkSpaceKind.Indexed => IndexedInk(components.Length > 0 ? components[0] : 0, raster),
            InkSpaceKind.DeviceN => ColorantInk(components, raster),
            _ => InkValue.Process(0, 0, 0, 0.5, isDeviceCmyk: false)
        };

        // Lab components are passed on unclamped, since L, a and b use their own ranges.
        static InkValue LabInk(ReadOnlySpan<double> components, InkRaster raster)
        {
            var l = components.Length > 0 ? components[0] : 0;
            var a = components.Length > 1 ? components[1] : 0;
            var b = components.Length > 2 ? components[2] : 0;
            return raster.Color is { } managed
                ? managed.FromLab(l, a, b, raster.Intent)
                : FromLab(l, a, b);
        }
    }

    /// <summary>
    /// Example: (1, 0.5, 0) gives k=0, C=0, M=0.5, Y=1. When all three are 0, k=1 and the first
    /// branch avoids dividing by zero.
    /// </summary>
    public static InkValue FromRgb(double r, double g, double b)
    {
        var k = 1 - Math.Max(r, Math.Max(g, b));
        return k >= 1
            ? InkValue.Process(0, 0, 0, 1, isDeviceCmyk: false)
            : InkValue.Process((1 - r - k) / (1 - k), (1 - g - k) / (1 - k), (1 - b - k) / (1 - k), k, isDeviceCmyk: false);
    }

    /// <summary>
    /// An index past the end, NaN or infinity reads as 0. Anything else is clamped to 0..1.
    /// </summary>
    private static double Component(ReadOnlySpan<double> components, int index)
        => index < components.Length && double.IsFinite(components[index])
            ? Math.Clamp(components[index], 0, 1)
            : 0;

    /// <summary>
    /// F inverts the Lab companding, the D50 white (0.9642, 1, 0.8249) scales to XYZ, a matrix
    /// gives linear sRGB, and Gamma applies the sRGB curve with clamping. Example: L=100, a=b=0
    /// gives red of about 1.0, then white, then no ink.
    /// </summary>
    private static InkValue FromLab(double l, double a, double b)
    {
        static double F(double t) => t > 6.0 / 29.0 ? t * t * t : (108.0 / 841.0) * (t - 4.0 / 29.0);
        static double Gamma(double m) => Math.Clamp(m <= 0.0031308 ? 12.92 * m : 1.055 * Math.Pow(m, 1.0 / 2.4) - 0.055, 0, 1);

        var fy = (l + 16) / 116;
        var fx = fy + a / 500;
        var fz = fy - b / 200;
        var x = 0.9642 * F(fx);
        var y = F(fy);
        var z = 0.8249 * F(fz);
        var red = 3.1339 * x - 1.6169 * y - 0.4906 * z;
        var green = -0.9788 * x + 1.9161 * y + 0.0335 * z;
        var blue = 0.0720 * x - 0.2290 * y + 1.4057 * z;

        return FromRgb(Gamma(red), Gamma(green), Gamma(blue));
    }

    // Tint = the base samples decoded through the table, then resolved by that base.
    private InkValue IndexedInk(double index, InkRaster raster)
    {
        if (Base == null)
            return InkValue.None;
        // An index of 2.6 rounds to row 3, and any row is clamped to 0..HighValue.
        var row = (int)Math.Clamp(Math.Round(index), 0, HighValue);
        var components = Base.Components;
        // Bases with up to 32 components use the stack, and larger ones use the heap.
        Span<double> baseComponents = components <= MaxColorants ? stackalloc double[MaxColorants] : new double[components];
        for (var i = 0; i < components; i++)
        {
            // Rows are packed with one byte per base component. For an RGB base, row 3 component 1
            // reads byte 10, and bytes past the table read as 0.
            var sample = row * components + i;
            var raw = sample < Lookup.Length ? Lookup[sample] / 255.0 : 0.0;
            // A byte is scaled into the base's own units: its ICC Range if it has one, otherwise
            // fixed Lab ranges. Base.ToInk then normalizes the value again.
            baseComponents[i] = Base.Range is { } range
                ? range[2 * i] + raw * (range[2 * i + 1] - range[2 * i])
                : Base.Kind == InkSpaceKind.Lab ? LabRange(raw, i) : raw;
        }
        return Base.ToInk(baseComponents[..components], raster);
    }

    /// <summary>
    /// Example: raw 0.5 gives L 50, and gives 0 for a or b.
    /// </summary>
    private static double LabRange(double raw, int component) => component == 0 ? raw * 100 : raw * 200 - 100;

    // A single /None colorant paints nothing; a single /All colorant marks every plane.
    private InkValue ColorantInk(ReadOnlySpan<double> components, InkRaster raster)
    {
        // These single-colorant cases are checked before any plane is looked up.
        if (Colorants is [var only] && only == "None")
            return InkValue.None;

        if (Colorants is [var all] && all == "All")
            return InkValue.Registration(Component(components, 0));

        // "None" colorants map to -1. Entries with a negative plane index are skipped below.
        var planeIndex = Colorants
            .Select(c => c == "None" ? -1 : raster.PlaneOf(c))
            .ToList();

        var count = raster.PlaneCount;
        var planes = new double[count];
        var present = new bool[count];
        for (var i = 0; i < planeIndex.Count; i++)
            if (planeIndex[i] >= 0)
            {
                // If two colorants land on the same plane, it keeps the larger tint. Present marks
                // every plane that was written.
                planes[planeIndex[i]] = Math.Max(planes[planeIndex[i]], Component(components, i));
                present[planeIndex[i]] = true;
            }

        return new InkValue(planes, present, false, false);
    }

    /// <summary>
    /// Only these four exception types give an empty table, and any other exception propagates out
    /// of Parse.
    /// </summary>
    private static byte[] SafeDecode(PdfStream stream)
    {
        try
        {
            return stream.ReadDecoded();
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or FormatException)
        {
            return [];
        }
    }
}

/*
 * Turns a PDF color space operand, given as a name, a resources entry or an array form, into an
 * immutable ColorSpaceInfo holding a family, a component count and any indexed lookup data.
 * Resolve handles names and indirection, and hands array forms to FromArray, which recurses back
 * into Resolve for an Indexed base space. Each path that cannot be matched falls back to
 * DeviceGray. ToColor then maps operand values to an ExtractedColor, delegating Indexed lookups to
 * the base space.
 */
using Garrarix.Pdf.Objects;
namespace Garrarix.Pdf.Extract.ContentStreams;
/// <summary>Color spaces: resolution of the array/name forms and scn → sRGB conversion.</summary>
internal sealed class ColorSpaceInfo
{
    /// <summary>
    /// Upper bound used when clamping component counts taken from ICCBased N and DeviceN name
    /// arrays.
    /// </summary>
    public const int MaxComponents = 32;
    public static ColorSpaceInfo DeviceGray { get; } = new(ColorFamily.Gray, 1);
    public static ColorSpaceInfo DeviceRgb { get; } = new(ColorFamily.Rgb, 3);
    public static ColorSpaceInfo DeviceCmyk { get; } = new(ColorFamily.Cmyk, 4);
    public static ColorSpaceInfo Pattern { get; } = new(ColorFamily.Pattern, 0);

    private ColorSpaceInfo(ColorFamily family, int components, ColorSpaceInfo? baseSpace = null, byte[]? lookup = null, int highValue = 0)
    {
        Family = family;
        Components = components;
        Base = baseSpace;
        Lookup = lookup;
        HighValue = highValue;
    }

    public ColorFamily Family { get; }
    public int Components { get; }
    public PdfStream? IccProfile { get; private init; }
    public ColorSpaceInfo? Base { get; }
    public byte[]? Lookup { get; }
    public int HighValue { get; }

    /// <summary>
    /// Gray, Rgb and Indexed take the color for all-zero components; for Indexed this is table
    /// entry 0, or null if the table is too short or missing.
    /// </summary>
    public ExtractedColor? InitialColor => Family switch
    {
        ColorFamily.Cmyk => ExtractedColor.Black,
        ColorFamily.Pattern or ColorFamily.Other => null,
        ColorFamily.Tint => ExtractedColor.Black,
        _ => ToColor([0, 0, 0, 0]),
    };

    private static readonly PdfName ColorSpaceKey = PdfName.Of("ColorSpace");

    /// <summary>Resolve a color space value (a name or an array form) to a <see cref="ColorSpaceInfo"/>.</summary>
    public static ColorSpaceInfo Resolve(PdfObject? value, PdfDictionary? resources, int depth = 0)
    {
        // The depth cap stops cycles of named or indexed references from recursing without end.
        if (depth > 8 || value is null) return DeviceGray;
        var resolved = value.Resolve();
        // Unknown names are looked up once in the resources' ColorSpace dictionary; the recursion
        // passes null resources, so a name found there that itself refers to another named entry
        // falls back to DeviceGray.
        if (resolved is PdfName name)
            return name.ToString() switch
            {
                "DeviceGray" or "CalGray" or "G" => DeviceGray,
                "DeviceRGB" or "RGB" or "CalRGB" => DeviceRgb,
                "DeviceCMYK" or "CMYK" => DeviceCmyk,
                "Pattern" => Pattern,
                "Indexed" or "I" => DeviceGray,
                _ => PdfValue.Dictionary(resources?.Get(ColorSpaceKey))?.Get(name) is { } entry
                    ? Resolve(entry, null, depth + 1) : DeviceGray,
            };
        // Anything that is neither a name nor a non-empty array yields DeviceGray.
        if (resolved is not PdfArray array || array.Count == 0) return DeviceGray;
        return FromArray(array, resources, depth);
    }

    private static ColorSpaceInfo FromArray(PdfArray array, PdfDictionary? resources, int depth)
    {
        switch (PdfValue.Name(array[0]))
        {
            case "ICCBased":
                if (array.Count > 1)
                {
                    var profile = array.Get(1) as PdfStream;
                    // N defaults to 3 when absent; only counts of 1, 3 or 4 keep the profile
                    // stream.
                    int n = (int)PdfValue.Number(PdfValue.Dictionary(array.Get(1))?.Get(PdfName.N), 3);
                    // Other counts give family Other, for which ToColor returns null, with the
                    // count clamped: N of 0 becomes 1.
                    return n switch
                    {
                        1 => new ColorSpaceInfo(ColorFamily.Gray, 1) { IccProfile = profile },
                        3 => new ColorSpaceInfo(ColorFamily.Rgb, 3) { IccProfile = profile },
                        4 => new ColorSpaceInfo(ColorFamily.Cmyk, 4) { IccProfile = profile },
                        _ => new ColorSpaceInfo(ColorFamily.Other, Math.Clamp(n, 1, MaxComponents)),
                    };
                }
                break;
            case "CalGray" or "DeviceGray": return DeviceGray;
            case "CalRGB" or "DeviceRGB": return DeviceRgb;
            case "DeviceCMYK": return DeviceCmyk;
            case "Lab": return new ColorSpaceInfo(ColorFamily.Other, 3);
            case "Pattern": return Pattern;
            case "Separation": return new ColorSpaceInfo(ColorFamily.Tint, 1);
            case "DeviceN":
                // The component count is the length of the colorant array, or 1 when that entry is
                // not an array.
                if (array.Count > 1)
                    return new ColorSpaceInfo(ColorFamily.Tint, Math.Clamp((array.Get(1) as PdfArray)?.Count ?? 1, 1, MaxComponents));
                break;
            case "Indexed" or "I":
                if (array.Count >= 4)
                {
                    var baseSpace = Resolve(array[1], resources, depth + 1);
                    // The highest valid index is kept within 0 to 255.
                    int high = (int)Math.Clamp(PdfValue.Number(array[2], 0), 0, 255);
                    // The table comes from the string's bytes or the decoded stream; any other
                    // entry leaves it null, so ToColor yields null.
                    var table = array.Get(3) switch
                    {
                        PdfString s => s.Bytes.ToArray(),
                        PdfStream stream => PdfValue.Decode(stream, new List<string>()),
                        _ => null,
                    };
                    // An Indexed space takes one operand, the palette index.
                    return new ColorSpaceInfo(ColorFamily.Indexed, 1, baseSpace, table, high);
                }
                break;
        }
        return DeviceGray;
    }

    /// <summary>Convert a set of color components (<c>scn</c>/<c>sc</c> operators) to sRGB.</summary>
    public ExtractedColor? ToColor(ReadOnlySpan<double> c)
    {
        switch (Family)
        {
            case ColorFamily.Gray:
                if (c.Length >= 1) return ExtractedColor.FromGray(c[0]);
                break;
            case ColorFamily.Rgb:
                if (c.Length >= 3) return ExtractedColor.FromRgb(c[0], c[1], c[2]);
                break;
            case ColorFamily.Cmyk:
                if (c.Length >= 4) return ExtractedColor.FromCmyk(c[0], c[1], c[2], c[3]);
                break;
            // A tint of 0.25 gives gray 0.75, so full tint is darkest.
            case ColorFamily.Tint:
                if (c.Length >= 1) return ExtractedColor.FromGray(1 - c[0]);   // simplified tint transform
                break;
            case ColorFamily.Indexed:
                if (c.Length >= 1 && Base is not null && Lookup is not null)
                {
                    // The index is clamped before truncation: 2.7 becomes 2, and values above
                    // HighValue become HighValue.
                    int index = (int)Math.Clamp(c[0], 0, HighValue);
                    int n = Base.Components;
                    // For an RGB base with index 2, bytes 6 to 8 are read, so the table must hold
                    // at least 9 bytes.
                    if ((index + 1) * n <= Lookup.Length)
                    {
                        Span<double> components = stackalloc double[4];
                        for (int i = 0; i < n && i < 4; i++) components[i] = Lookup[index * n + i] / 255.0;
                        // At most four bytes are scaled to 0 to 1; a base of family Other still
                        // returns null.
                        return Base.ToColor(components[..Math.Min(n, 4)]);
                    }
                }
                break;
        }
        // Too few components also ends here.
        return null;
    }
}

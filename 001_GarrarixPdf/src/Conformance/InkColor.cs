namespace Garrarix.Pdf.Conformance;

using Garrarix.Pdf.Objects;

/// <summary>
/// How a colour space puts down ink, as far as the validator checks it: its number of components,
/// whether it is CMYK, and whether it is an ICC based CMYK space.
/// </summary>
internal readonly record struct InkColor(int Components, bool Cmyk, bool White)
{
    public static readonly InkColor Black = new(1, false, false);
    public static readonly InkColor Unknown = new(0, false, false);

    /// <summary>
    /// Whether a solid colour in <paramref name="values"/> of this <paramref name="components"/>-component
    /// space puts no ink down at all. In an additive space the ink is the opposite of the light, so what
    /// is white is what every component is at its maximum; in a subtractive one it is every component at
    /// zero.
    /// </summary>
    public static bool IsWhite(int components, ReadOnlySpan<double> values)
    {
        // A value count that does not match the space is never treated as white.
        if (values.Length != components)
        {
            return false;
        }

        switch (components)
        {
            case 1 or 3:
                foreach (var value in values)
                {
                    // Values above 1 also count as full light.
                    if (value < 1)
                    {
                        return false;
                    }
                }

                return true;
            case 4:
                foreach (var value in values)
                {
                    // Negative values count as no ink as well.
                    if (value > 0)
                    {
                        return false;
                    }
                }

                return true;
            default:
                // Any other component count is never white.
                return false;
        }
    }

    /// <summary>
    /// The colour space a named space draws in, looked up in <paramref name="resources"/> when it is not a
    /// device space. Separations, indexed palettes and patterns are <see cref="Unknown"/>: a tint is not an
    /// amount of each colorant.
    /// </summary>
    public static InkColor OfSpace(string name, PdfDictionary? resources)
    {
        PdfObject? value;
        switch (name)
        {
            case ColorSpaces.DeviceGray:
                return Black;
            case ColorSpaces.DeviceRGB:
                return new InkColor(3, false, false);
            case ColorSpaces.DeviceCMYK:
                return new InkColor(4, true, false);
        }

        // With no resources, or no entry under this name, the value is null and the result is
        // Unknown.
        value = resources?.GetDictionary(Cos.ColorSpace)?[PdfName.Of(name)];

        switch (ValidationRun.SafeResolve(value))
        {
            case PdfName @device:
                // This recurses with null resources, so an alias can only reach a device space and
                // cannot loop through resources.
                return @device.ToString() switch
                {
                    ColorSpaces.DeviceGray or ColorSpaces.DeviceRGB or ColorSpaces.DeviceCMYK => OfSpace(@device.ToString(), null),
                    _ => Unknown,
                };
            // Covers a one-element array such as [/DeviceRGB].
            case PdfArray { Count: 1 } array when Cos.Text(array.Get(0)) is ColorSpaces.DeviceGray or ColorSpaces.DeviceRGB or ColorSpaces.DeviceCMYK:
                return OfSpace(Cos.Text(array.Get(0)), null);
            case PdfArray { Count: > 1 } array:
                switch (Cos.Text(array.Get(0)))
                {
                    case ColorSpaces.ICCBased when ValidationRun.SafeResolve(array[1]) is PdfStream stream:
                        // The stream's /N decides the type. A missing or unusual /N is Unknown.
                        // Only an ICC space with four components sets the third flag.
                        return stream.Dictionary.GetInt(Cos.N, 0) switch
                        {
                            1 => Black,
                            3 => new InkColor(3, false, false),
                            4 => new InkColor(4, true, true),
                            _ => Unknown,
                        };
                    // Calibrated spaces are treated like their device counterparts. Any other
                    // family falls to Unknown.
                    case ColorSpaces.CalGray:
                        return Black;
                    case ColorSpaces.CalRGB:
                        return new InkColor(3, false, false);
                    default:
                        return Unknown;
                }
            default:
                return Unknown;
        }
    }
}

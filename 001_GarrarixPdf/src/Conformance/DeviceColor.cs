namespace Garrarix.Pdf.Conformance;

/// <summary>
/// A device colour space a page paints in.
/// </summary>
public enum DeviceColor
{
    /// <summary>No device colour space.</summary>
    None = 0,

    /// <summary>DeviceGray.</summary>
    Gray = 1,

    /// <summary>DeviceRGB.</summary>
    Rgb = 2,

    /// <summary>DeviceCMYK.</summary>
    Cmyk = 3
}

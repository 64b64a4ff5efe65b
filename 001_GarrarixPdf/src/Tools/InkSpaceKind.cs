namespace Garrarix.Pdf.Tools;

/// <summary>
/// The kind of colour space an ink is measured in.
/// </summary>
internal enum InkSpaceKind
{
    /// <summary>
    /// DeviceGray or a calibrated gray.
    /// </summary>
    Gray,

    /// <summary>
    /// DeviceRGB or a calibrated RGB.
    /// </summary>
    Rgb,

    /// <summary>
    /// DeviceCMYK.
    /// </summary>
    Cmyk,

    /// <summary>
    /// CIE L*a*b*.
    /// </summary>
    Lab,

    /// <summary>
    /// An indexed space over a base space.
    /// </summary>
    Indexed,

    /// <summary>
    /// Separation or DeviceN colorants.
    /// </summary>
    DeviceN,

    /// <summary>
    /// A pattern.
    /// </summary>
    Pattern,
}

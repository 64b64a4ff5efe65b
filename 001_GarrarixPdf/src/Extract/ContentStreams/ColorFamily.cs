namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>
/// The family a colour space belongs to, as extraction tells colours apart.
/// </summary>
internal enum ColorFamily
{
    /// <summary>One grey component: DeviceGray, CalGray, or an ICC profile of one component.</summary>
    Gray = 0,

    /// <summary>Three components: DeviceRGB, CalRGB, Lab, or an ICC profile of three.</summary>
    Rgb = 1,

    /// <summary>Four components: DeviceCMYK, or an ICC profile of four.</summary>
    Cmyk = 2,

    /// <summary>An Indexed colour space.</summary>
    Indexed = 3,

    /// <summary>A Pattern colour space.</summary>
    Pattern = 4,

    /// <summary>A Separation or DeviceN colour space.</summary>
    Tint = 5,

    /// <summary>Anything else.</summary>
    Other = 6
}

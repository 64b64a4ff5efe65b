namespace Garrarix.Pdf.Tools;

/// <summary>
/// The rendering intent a colour is converted to ink with (ICC.1, 7.2.15).
/// </summary>
internal enum InkIntent
{
    /// <summary>
    /// Perceptual: the whole gamut compressed to fit.
    /// </summary>
    Perceptual,

    /// <summary>
    /// Relative colorimetric: colours in gamut kept, relative to the media white.
    /// </summary>
    RelativeColorimetric,

    /// <summary>
    /// Saturation: vivid colours kept vivid.
    /// </summary>
    Saturation,

    /// <summary>
    /// Absolute colorimetric: colours in gamut kept, the media white included.
    /// </summary>
    AbsoluteColorimetric,
}

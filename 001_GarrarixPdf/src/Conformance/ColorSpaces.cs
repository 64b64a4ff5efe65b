namespace Garrarix.Pdf.Conformance;

/// <summary>The names of the colour space families the validator tells apart.</summary>
internal static class ColorSpaces
{
    public const string DeviceGray = "DeviceGray";
    public const string DeviceRGB = "DeviceRGB";
    public const string DeviceCMYK = "DeviceCMYK";
    public const string ICCBased = "ICCBased";
    public const string CalGray = "CalGray";
    public const string CalRGB = "CalRGB";
}

namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>The script-specific rules the built-in shaper runs a script run through.</summary>
public enum ShapingProfile
{
    Default,
    Arabic,
    Hebrew,
    Thai,
}

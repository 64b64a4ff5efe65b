namespace Garrarix.Pdf.Svg;

/// <summary>
/// A resolved gradient definition. Attributes keep their raw text.
/// </summary>
internal sealed class SvgGradient
{
    public required bool Radial { get; init; }
    /// <summary>
    /// The caller's dictionary is kept as is, not copied, so later changes to it show here.
    /// </summary>
    public required Dictionary<string, string> Attributes { get; init; }
    public required List<SvgStop> Stops { get; init; }
    public string? Href { get; init; }
}

namespace Garrarix.Pdf.Svg;

/// <summary>
/// Something a paint reference or a <c>use</c> can point at: a gradient, a
/// pattern or any other element carrying an id.
/// </summary>
internal sealed class SvgResource(
    Dictionary<string, string> attributes,
    List<SvgNode> children,
    (double Width, double Height) viewport, double fontSize)
{
    /// <summary>
    /// The dictionary and list passed in are stored as they are, not copied.
    /// </summary>
    public Dictionary<string, string> Attributes { get; } = attributes;
    public List<SvgNode> Children { get; } = children;

    /// <summary>
    /// The viewport in effect where the element was defined.
    /// </summary>
    public (double Width, double Height) Viewport { get; } = viewport;

    /// <summary>
    /// The font size in effect where the element was defined, for em units.
    /// </summary>
    public double FontSize { get; } = fontSize;

    /// <summary>
    /// A missing attribute gives null instead of the KeyNotFoundException that Attributes[name]
    /// would throw.
    /// </summary>
    public string? this[string name] => Attributes.GetValueOrDefault(name);
}

using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A built-in style: its key and name, the selector and XML class it is written with, the
/// paragraph style it stands for, if any, and a description.
/// </summary>
public sealed record BuiltInStyle(
    string Key,
    string Name,
    string Selector,
    string XmlClass,
    int? ParagraphStyle,
    string Description);

/// <summary>
/// One style as the Styles panel shows it.
/// </summary>
public sealed record StyleInfo
{
    /// <summary>The style's key.</summary>
    public required string Key { get; init; }

    /// <summary>The style's name.</summary>
    public required string Name { get; init; }

    /// <summary>Set when the style is one of the built-ins.</summary>
    public BuiltInStyle? BuiltIn { get; init; }

    /// <summary>True when it is not a built-in.</summary>
    public bool IsCustom => BuiltIn is null;

    /// <summary>The CSS class the style is given to the engine as; <c>null</c> for a built-in.</summary>
    public string? ClassName => IsCustom ? Key : null;

    /// <summary>
    /// The style it is based on. Empty means none. <see cref="Own"/> holds what this one changes;
    /// what it keeps comes from there.
    /// </summary>
    public string? BasedOn { get; init; }

    /// <summary>Where it came from.</summary>
    public StyleOrigin Origin { get; init; }

    /// <summary>The properties declared on the style itself.</summary>
    public required IReadOnlyDictionary<StyleProperty, string> Own { get; init; }

    /// <summary>
    /// What it keeps from the style it is based on.
    /// </summary>
    public required IReadOnlyDictionary<StyleProperty, string> Inherited { get; init; }

    /// <summary>Why the style cannot be edited, in one sentence; <c>null</c> when it can be edited.</summary>
    public string? ReadOnlyReason { get; init; }

    /// <summary>Whether the panel may change it.</summary>
    public bool CanEdit => ReadOnlyReason is null;

    /// <summary>
    /// What the style renders to: what it keeps from the style it is based on, with what it
    /// changes laid over it.
    /// </summary>
    public IReadOnlyDictionary<StyleProperty, string> Effective
    {
        // Built anew on every read, so each call allocates a fresh dictionary.
        get
        {
            // A copy, so laying Own over it leaves Inherited unchanged. Own wins per property:
            // Inherited {Color: red, Size: 10} with Own {Color: blue} gives {Color: blue, Size:
            // 10}.
            var result = new Dictionary<StyleProperty, string>(Inherited);
            foreach (var (property, value) in Own)
                result[property] = value;
            return result;
        }
    }

    /// <summary>
    /// The value the panel shows for a property: what the style declares itself, else what it
    /// inherits; <c>null</c> when neither says anything.
    /// </summary>
    public string? ValueOf(StyleProperty property)
        => Own.TryGetValue(property, out var own) ? own
            : Inherited.TryGetValue(property, out var inherited) ? inherited
            : null;
}

/// <summary>
/// A sheet the template's own XML loads, and where the directive is.
/// </summary>
public sealed record LinkedSheet(string Href, SourcePosition Position);

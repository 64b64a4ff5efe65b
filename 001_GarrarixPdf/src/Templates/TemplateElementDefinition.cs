namespace Garrarix.Pdf.Templates;

/// <summary>
/// A template element: its name, the attributes it accepts and the places it may occur.
/// </summary>
public sealed class TemplateElementDefinition
{
    /// <summary>A template element with its attributes and contexts.</summary>
    internal TemplateElementDefinition(
        string name, string description,
        IReadOnlyList<TemplateAttributeDefinition> attributes, ElementKind kind, Ctx contexts, Ctx childContext,
        bool acceptsText)
    {
        Name = name;
        Description = description;
        Attributes = attributes;
        Kind = kind;
        Contexts = contexts;
        ChildContext = childContext;
        AcceptsText = acceptsText;
    }

    /// <summary>The namespace URI the element belongs to; empty for the built-in vocabulary.</summary>
    public string Namespace { get; init; } = string.Empty;

    /// <summary>The element's local name.</summary>
    public string Name { get; }

    /// <summary>True when the element holds content rather than being a leaf.</summary>
    public bool IsContainer => Kind == ElementKind.Container && ChildContext != Ctx.None;

    /// <summary>What the element does, written for the designer using the tooling.</summary>
    public string Description { get; }

    /// <summary>The attributes the element accepts.</summary>
    public IReadOnlyList<TemplateAttributeDefinition> Attributes { get; }

    /// <summary>True when a template supplies the element's behaviour; built-in elements are false.</summary>
    public bool IsCustom => Kind == ElementKind.Custom;

    /// <summary>True when the element renders its captured text rather than (or before) its child elements.</summary>
    public bool AcceptsText { get; }

    /// <summary>What the element contributes when rendered.</summary>
    internal ElementKind Kind { get; }

    /// <summary>The places in a template the element may occur.</summary>
    internal Ctx Contexts { get; }

    /// <summary>The context a container passes to its child elements; empty for leaves.</summary>
    internal Ctx ChildContext { get; }

    /// <summary>The custom element's factory; built-ins have none.</summary>
    internal Func<TemplateElementArgs, object?>? Factory { get; init; }

    /// <summary>
    /// A linear, case-sensitive scan of the accepted attributes. Null means the element does not
    /// accept the name.
    /// </summary>
    internal TemplateAttributeDefinition? Attribute(string name)
    {
        foreach (var definition in Attributes) {
            // With duplicate names, the first definition wins.
            if (definition.Name == name) return definition;
        }
        return null;
    }
}

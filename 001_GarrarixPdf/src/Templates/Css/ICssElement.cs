namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// An element a CSS selector is matched against: its name, id, classes and attributes, and where it stands among its
/// siblings and ancestors.
/// </summary>
internal interface ICssElement
{
    /// <summary>The element's name, which type selectors match.</summary>
    string Name { get; }

    /// <summary>The element's id, or null when it has none.</summary>
    string? Id { get; }

    /// <summary>The parent element, or null for the root.</summary>
    ICssElement? Parent { get; }

    /// <summary>The position among the siblings, counted from zero.</summary>
    int Index { get; }

    /// <summary>The number of siblings, the element included.</summary>
    int Count { get; }

    /// <summary>True when the element has no content, for <c>:empty</c>.</summary>
    bool IsEmpty { get; }

    /// <summary>True when the element carries the class <paramref name="name"/>.</summary>
    bool HasClass(string name);

    /// <summary>The text of the attribute <paramref name="name"/>, or null when it is not set.</summary>
    string? Attribute(string name);
}

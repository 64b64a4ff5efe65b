namespace Garrarix.Pdf.Templates.Css;

/// <summary>The generated-content pseudo-element a selector ends in.</summary>
internal enum CssPseudoElement
{
    /// <summary>No pseudo-element: the selector applies to the element itself.</summary>
    None,
    /// <summary><c>::before</c>.</summary>
    Before,
    /// <summary><c>::after</c>.</summary>
    After,
}

namespace Garrarix.Pdf.Templates.Css;

/// <summary>The group a CSS property is listed under in the property reference.</summary>
internal enum CssPropertyGroup
{
    /// <summary>Fonts, colours and paragraphs.</summary>
    Text,
    /// <summary>Margins, padding, borders and backgrounds.</summary>
    Box,
    /// <summary>Display, sizes, grids and floats.</summary>
    Layout,
    /// <summary>Page breaks, widows and orphans.</summary>
    Paging,
    /// <summary>Transforms.</summary>
    Transform,
    /// <summary>Anchor positioning.</summary>
    Anchor,
    /// <summary>Generated content and counters.</summary>
    Generated,
    /// <summary>The properties of an <c>@page</c> rule.</summary>
    Page,
}

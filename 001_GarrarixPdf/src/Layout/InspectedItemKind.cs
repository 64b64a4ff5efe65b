namespace Garrarix.Pdf.Layout;

/// <summary>The kind of an inspected item.</summary>
public enum InspectedItemKind
{
    /// <summary>Other.</summary>
    Other,
    /// <summary>Text.</summary>
    Text,
    /// <summary>Box.</summary>
    Box,
    /// <summary>Element.</summary>
    Element,
    /// <summary>Group.</summary>
    Group,
    /// <summary>Canvas.</summary>
    Canvas,
    /// <summary>Background.</summary>
    Background,
    /// <summary>Watermark.</summary>
    Watermark,
    /// <summary>Imported page.</summary>
    ImportedPage,
}

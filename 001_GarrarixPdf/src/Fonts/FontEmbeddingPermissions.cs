namespace Garrarix.Pdf.Fonts;

/// <summary>
/// The embedding licence a font states in the <c>fsType</c> field of its <c>OS/2</c> table;
/// the values are the field's bits.
/// </summary>
[Flags]
public enum FontEmbeddingPermissions
{
    /// <summary>Installable: the font may be embedded and used freely.</summary>
    Installable = 0,

    /// <summary>Restricted licence: the font must not be embedded.</summary>
    Restricted = 0x0002,

    /// <summary>The font may be embedded to view and print the document.</summary>
    PreviewAndPrint = 0x0004,

    /// <summary>The font may be embedded to view, print and edit the document.</summary>
    Editable = 0x0008,

    /// <summary>The font must be embedded whole, not as a subset.</summary>
    NoSubsetting = 0x0100,

    /// <summary>Only the font's bitmaps may be embedded.</summary>
    BitmapOnly = 0x0200,
}

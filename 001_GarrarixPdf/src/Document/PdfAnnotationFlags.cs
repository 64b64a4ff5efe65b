namespace Garrarix.Pdf.Document;

/// <summary>
/// The flags (F) of an annotation, by their bit positions in the PDF specification.
/// </summary>
[Flags]
public enum PdfAnnotationFlags
{
    /// <summary>No flag.</summary>
    None = 0,

    /// <summary>An annotation of an unknown type is not shown.</summary>
    Invisible = 1 << 0,

    /// <summary>The annotation is neither shown nor printed.</summary>
    Hidden = 1 << 1,

    /// <summary>The annotation is printed.</summary>
    Print = 1 << 2,

    /// <summary>The annotation does not scale with the page.</summary>
    NoZoom = 1 << 3,

    /// <summary>The annotation does not rotate with the page.</summary>
    NoRotate = 1 << 4,

    /// <summary>The annotation is not shown on screen.</summary>
    NoView = 1 << 5,

    /// <summary>The annotation does not interact with the user.</summary>
    ReadOnly = 1 << 6,

    /// <summary>The annotation cannot be moved or deleted.</summary>
    Locked = 1 << 7,

    /// <summary>NoView is inverted on certain events.</summary>
    ToggleNoView = 1 << 8,

    /// <summary>The contents cannot be changed.</summary>
    LockedContents = 1 << 9
}

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// The parts of a document that sanitizing removes.
/// </summary>
[Flags]
public enum PdfSanitizeParts
{
    /// <summary>Nothing.</summary>
    None = 0,

    /// <summary>The document information and XMP metadata.</summary>
    Metadata = 1,

    /// <summary>Document and field scripts.</summary>
    JavaScript = 2,

    /// <summary>Open actions, additional actions and launch actions.</summary>
    Actions = 4,

    /// <summary>Embedded files.</summary>
    Attachments = 8,

    /// <summary>Annotations other than links, widgets and redactions.</summary>
    Comments = 16,

    /// <summary>Optional content that is off.</summary>
    HiddenLayers = 32,

    /// <summary>Text that is not painted.</summary>
    HiddenText = 64,

    /// <summary>Page thumbnails.</summary>
    Thumbnails = 128,

    /// <summary>Private application data (PieceInfo).</summary>
    PrivateData = 256,

    /// <summary>Everything above.</summary>
    All = 511
}

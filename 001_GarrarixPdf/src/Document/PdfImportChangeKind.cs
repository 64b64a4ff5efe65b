namespace Garrarix.Pdf.Document;

/// <summary>
/// The kind of change an import made.
/// </summary>
public enum PdfImportChangeKind
{
    /// <summary>
    /// A form field was renamed because its name was taken.
    /// </summary>
    FieldRenamed,

    /// <summary>
    /// A form field joined the existing field of the same name.
    /// </summary>
    FieldMerged,

    /// <summary>
    /// A form field was left out.
    /// </summary>
    FieldDropped,

    /// <summary>
    /// Annotations were left out.
    /// </summary>
    AnnotationDropped,

    /// <summary>
    /// A link was removed.
    /// </summary>
    LinkDropped,

    /// <summary>
    /// A signature field was copied without its signature.
    /// </summary>
    SignatureCleared,

    /// <summary>
    /// A layer was added.
    /// </summary>
    LayerAdded,

    /// <summary>
    /// A layer was mapped to the existing layer of the same name.
    /// </summary>
    LayerMerged,

    /// <summary>
    /// A named destination was replaced by the page it names.
    /// </summary>
    NamedDestinationResolved,

    /// <summary>
    /// Structure (tags) was not copied.
    /// </summary>
    StructureDropped,
}

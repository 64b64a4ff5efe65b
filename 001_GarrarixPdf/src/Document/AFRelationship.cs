namespace Garrarix.Pdf.Document;

/// <summary>
/// How an associated file relates to the content it is associated with (/AFRelationship, ISO 32000-2, 14.13).
/// </summary>
public enum AFRelationship
{
    /// <summary>
    /// The relationship is not known or cannot be described with the other values.
    /// </summary>
    Unspecified,

    /// <summary>
    /// The original source material of the content.
    /// </summary>
    Source,

    /// <summary>
    /// Information used to derive a visual presentation, such as for a table or a graph.
    /// </summary>
    Data,

    /// <summary>
    /// An alternative representation of the content, for example audio.
    /// </summary>
    Alternative,

    /// <summary>
    /// A supplemental representation of the original source or data that may be more easily consumable.
    /// </summary>
    Supplement,

    /// <summary>
    /// An encrypted payload document that should be displayed to the user if the reader can decrypt it.
    /// </summary>
    EncryptedPayload,

    /// <summary>
    /// The data associated with the form fields of the document.
    /// </summary>
    FormData,

    /// <summary>
    /// A schema definition for the associated object.
    /// </summary>
    Schema,
}

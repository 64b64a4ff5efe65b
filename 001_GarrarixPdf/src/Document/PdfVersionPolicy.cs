namespace Garrarix.Pdf.Document;

/// <summary>
/// How a save chooses the version the file declares against the features the document uses.
/// </summary>
public enum PdfVersionPolicy
{
    /// <summary>
    /// The document's own version, raised to the version its newest feature needs.
    /// </summary>
    Original,

    /// <summary>
    /// The version as it is, whatever the features need.
    /// </summary>
    Keep,

    /// <summary>
    /// Raised to the version the newest feature needs.
    /// </summary>
    Raise,

    /// <summary>
    /// A feature newer than the version fails the save.
    /// </summary>
    Fail,
}

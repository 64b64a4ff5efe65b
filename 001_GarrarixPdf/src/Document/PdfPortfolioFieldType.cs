namespace Garrarix.Pdf.Document;

/// <summary>
/// The kind of value a column of a portfolio's file list holds (/Subtype of a collection field).
/// </summary>
public enum PdfPortfolioFieldType
{
    /// <summary>
    /// Text from each file's collection item (/S).
    /// </summary>
    Text,

    /// <summary>
    /// A number from each file's collection item (/N).
    /// </summary>
    Number,

    /// <summary>
    /// A date from each file's collection item (/D).
    /// </summary>
    Date,

    /// <summary>
    /// The file's name (/F).
    /// </summary>
    FileName,

    /// <summary>
    /// The file's description (/Desc).
    /// </summary>
    Description,

    /// <summary>
    /// The file's modification date (/ModDate).
    /// </summary>
    Modified,

    /// <summary>
    /// The file's creation date (/CreationDate).
    /// </summary>
    Created,

    /// <summary>
    /// The file's size in bytes (/Size).
    /// </summary>
    Size,

    /// <summary>
    /// The size of the file's stored stream (/CompressedSize).
    /// </summary>
    CompressedSize,
}

/*
 * Holds the PDF name objects that the attachment code reads and writes. Each is built once through
 * PdfName.Of and then shared as a read-only static field. The fields fall into three groups: keys
 * of file specifications and embedded-file streams, keys of the embedded-files name tree and the
 * collection, and the values the AFRelationship key may take.
 */
namespace Garrarix.Pdf.Document;

using Garrarix.Pdf.Objects;

/// <summary>
/// The names of the attachment objects, kept in one place so every spelling comes from the PDF specification.
/// </summary>
internal static class AttachmentNames
{
    // The entries of file specifications and embedded files.
    public static readonly PdfName AF = PdfName.Of("AF");
    /// <summary>
    /// This is the key itself; the names it may hold as its value are separate fields at the end of
    /// the class, so a key and a value are never mixed up.
    /// </summary>
    public static readonly PdfName AFRelationship = PdfName.Of("AFRelationship");
    public static readonly PdfName Desc = PdfName.Of("Desc");
    public static readonly PdfName DL = PdfName.Of("DL");
    public static readonly PdfName E = PdfName.Of("E");
    public static readonly PdfName EF = PdfName.Of("EF");
    /// <summary>
    /// EmbeddedFile is the type of an embedded-file stream and differs by one letter from
    /// EmbeddedFiles below, which names the document's name tree, so a slip between them picks the
    /// wrong entry.
    /// </summary>
    public static readonly PdfName EmbeddedFile = PdfName.Of("EmbeddedFile");
    public static readonly PdfName F = PdfName.Of("F");
    public static readonly PdfName FileAttachment = PdfName.Of("FileAttachment");
    public static readonly PdfName Filespec = PdfName.Of("Filespec");
    public static readonly PdfName FS = PdfName.Of("FS");
    public static readonly PdfName ID = PdfName.Of("ID");
    public static readonly PdfName UF = PdfName.Of("UF");
    public static readonly PdfName CheckSum = PdfName.Of("CheckSum");
    public static readonly PdfName CI = PdfName.Of("CI");
    /// <summary>
    /// CreationDate, ModDate, Size and CheckSum are entries of the Params dictionary of an
    /// embedded-file stream, not of the file specification.
    /// </summary>
    public static readonly PdfName CreationDate = PdfName.Of("CreationDate");
    public static readonly PdfName ModDate = PdfName.Of("ModDate");
    public static readonly PdfName Params = PdfName.Of("Params");
    public static readonly PdfName Size = PdfName.Of("Size");

    // The name tree and the collection.
    public static readonly PdfName EmbeddedFiles = PdfName.Of("EmbeddedFiles");
    public static readonly PdfName Collection = PdfName.Of("Collection");
    public static readonly PdfName CollectionField = PdfName.Of("CollectionField");
    public static readonly PdfName CollectionItem = PdfName.Of("CollectionItem");
    public static readonly PdfName CollectionSchema = PdfName.Of("CollectionSchema");
    public static readonly PdfName CollectionSort = PdfName.Of("CollectionSort");
    public static readonly PdfName Schema = PdfName.Of("Schema");
    public static readonly PdfName Child = PdfName.Of("Child");
    public static readonly PdfName Colors = PdfName.Of("Colors");
    public static readonly PdfName Folder = PdfName.Of("Folder");
    public static readonly PdfName Folders = PdfName.Of("Folders");
    public static readonly PdfName N = PdfName.Of("N");
    public static readonly PdfName Navigator = PdfName.Of("Navigator");
    public static readonly PdfName Next = PdfName.Of("Next");
    public static readonly PdfName O = PdfName.Of("O");
    public static readonly PdfName Sort = PdfName.Of("Sort");
    public static readonly PdfName Split = PdfName.Of("Split");
    public static readonly PdfName V = PdfName.Of("V");
    public static readonly PdfName View = PdfName.Of("View");
    public static readonly PdfName XObject = PdfName.Of("XObject");

    // The values of the AFRelationship entry.
    public static readonly PdfName Alternative = PdfName.Of("Alternative");
    /// <summary>
    /// These share their spelling with the AFRelationship enum members that the presets set, such
    /// as Data or Alternative for an e-invoice and Source for an e-mail.
    /// </summary>
    public static readonly PdfName Data = PdfName.Of("Data");
    public static readonly PdfName EncryptedPayload = PdfName.Of("EncryptedPayload");
    public static readonly PdfName FormData = PdfName.Of("FormData");
    public static readonly PdfName Source = PdfName.Of("Source");
    public static readonly PdfName Supplement = PdfName.Of("Supplement");
    public static readonly PdfName Unspecified = PdfName.Of("Unspecified");
}

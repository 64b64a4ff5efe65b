using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>A structured invoice read back from a PDF – the receiving half of the pair whose
/// attachment half is <see cref="EInvoiceDocuments.AttachEInvoice(PdfDocument, EInvoiceXmlDocument)"/>.</summary>
public sealed class EmbeddedEInvoice
{
    /// <summary>
    /// Only the reader builds instances. Every value is fixed at construction.
    /// </summary>
    internal EmbeddedEInvoice(
        string fileName,
        AFRelationship relationship,
        ReadOnlyMemory<byte> xml,
        EInvoiceXmlDocument document,
        bool? visualTotalsMatch,
        bool isViewingCopy = false)
    {
        FileName = fileName;
        Relationship = relationship;
        // The bytes are kept as read, separate from the parsed Document.
        Xml = xml;
        Document = document;
        VisualTotalsMatch = visualTotalsMatch;
        IsViewingCopy = isViewingCopy;
        // The list holds exactly the viewing-copy warning when that flag is set, and is empty
        // otherwise.
        Warnings = isViewingCopy ? [EInvoiceReader.ViewingCopyWarning] : [];
    }

    /// <summary>The name of the attachment the XML was read from.</summary>
    public string FileName { get; }

    /// <summary>The AF relationship of that attachment.</summary>
    public AFRelationship Relationship { get; }

    /// <summary>The invoice XML, verbatim.</summary>
    public ReadOnlyMemory<byte> Xml { get; }

    /// <summary>The invoice, in this library's model.</summary>
    public EInvoiceXmlDocument Document { get; }

    /// <inheritdoc cref="EInvoiceXmlDocument.Invoice"/>
    public Invoice Invoice => Document.Invoice;

    /// <inheritdoc cref="EInvoiceXmlDocument.Profile"/>
    public EInvoiceProfile? Profile => Document.Profile;

    /// <inheritdoc cref="EInvoiceXmlDocument.Standard"/>
    public EInvoiceStandard Standard => Document.Standard;

    /// <summary><see langword="true"/> when the payable amount occurs in the page text;
    /// <see langword="false"/> when it does not; <see langword="null"/> when
    /// the text of the document could not be read at all.</summary>
    public bool? VisualTotalsMatch { get; }

    /// <summary><see langword="true"/> when the structured invoice is attached with the relationship
    /// <c>Source</c>, and the file carries no Factur-X or ZUGFeRD metadata and no attachment with the
    /// relationship <c>Alternative</c> or <c>Data</c>.
    /// </summary>
    public bool IsViewingCopy { get; }

    /// <summary>Observations not violations: <see cref="IsViewingCopy"/> is one of them – the
    /// reader accepts the file and only names what it found.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <inheritdoc cref="EInvoiceXmlDocument.Validate(EInvoiceValidationOptions?)"/>
    public EInvoiceValidationResult Validate() => Document.Validate();

    /// <inheritdoc cref="EInvoiceXmlDocument.Validate(EInvoiceValidationOptions?)"/>
    public EInvoiceValidationResult Validate(EInvoiceValidationOptions? options) => Document.Validate(options);
}

namespace Garrarix.Pdf.Document;

using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

/// <summary>A group of content that may be switched off (ISO 32000-2:2020, 8.11): a layer or a membership object.</summary>
public abstract class PdfOptionalContent
{
    /// <summary>
    /// Only derived types in this assembly can construct it.
    /// </summary>
    private protected PdfOptionalContent(PdfDocument document, PdfReference reference, PdfDictionary dictionary)
    {
        Document = document;
        Reference = reference;
        Dictionary = dictionary;
    }

    public PdfDocument Document { get; }

    /// <summary>The indirect object carrying it.</summary>
    public PdfReference Reference { get; }

    public PdfDictionary Dictionary { get; }

    // Type: OCG or OCMD; anything else is not optional content.
    internal static PdfOptionalContent? Read(PdfDocument document, PdfObject value)
    {
        // Optional content must be an indirect object here; a direct dictionary yields null.
        if (value is not PdfReference reference || reference.Resolve() is not PdfDictionary dictionary)
        {
            return null;
        }
        if (DocumentNames.OCG.Equals(dictionary.GetName(PdfName.Type)))
        {
            // Layers are wrapped through the document's layer collection, while a membership
            // object gets a new wrapper on every read.
            return document.Layers.Wrap(reference, dictionary);
        }
        return PdfLayerMembership.MembershipType.Equals(dictionary.GetName(PdfName.Type)) ? new PdfLayerMembership(document, reference, dictionary) : null;
    }

    /// <summary>
    /// The document is compared by identity, so an equal document that is a different instance is
    /// still rejected.
    /// </summary>
    internal void CheckDocument(PdfDocument document, string parameter)
    {
        if (!ReferenceEquals(Document, document))
        {
            throw new ArgumentException("The layer belongs to another document; add a layer to this document with Document.Layers.Add.", parameter);
        }
    }
}

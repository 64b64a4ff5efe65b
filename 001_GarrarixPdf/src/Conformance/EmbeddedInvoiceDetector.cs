using System.Xml;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Recognises an invoice embedded in a file, from the root element of an embedded XML file.
/// </summary>
internal static partial class EmbeddedInvoiceDetector
{
    // Reader settings for untrusted XML: no DTD, no external resolution, and comments,
    // processing instructions and whitespace skipped.
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true,
        CloseInput = false,
    };

    private const string CiiNamespace = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private const string Zugferd1Namespace = "urn:ferd:CrossIndustryDocument:invoice:1p0";
    private const string UblInvoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private const string UblCreditNoteNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";

    /// <summary>Whether an embedded file holding this XML is an invoice or a credit note.</summary>
    internal static bool IsInvoiceRoot(string namespaceUri, string localName) => (namespaceUri, localName) switch
    {
        (CiiNamespace, "CrossIndustryInvoice") => true,
        (Zugferd1Namespace, "CrossIndustryDocument") => true,
        (UblInvoiceNamespace, "Invoice") => true,
        (UblCreditNoteNamespace, "CreditNote") => true,
        _ => false,
    };

    /// <summary>
    /// Whether a file carries an embedded invoice or credit note: an embedded XML attachment
    /// whose root element is a UN/CEFACT Cross Industry Invoice, a ZUGFeRD 1.0 document, or an
    /// OASIS UBL invoice or credit note.
    /// </summary>
    public static bool HasInvoice(PdfFile file)
    {
        var document = PdfDocument.FromFile(file);
        try
        {
            foreach (var attachment in document.Attachments)
            {
                // Content is read only for embedded attachments that look like XML, and the first
                // match ends the search.
                if (attachment.IsEmbedded && IsXml(attachment) && IsInvoice(attachment))
                {
                    return true;
                }
            }
        }
        catch (PdfParseException)
        {
            // A file that cannot be read is treated as carrying no invoice.
        }
        return false;
    }

    /// <summary>
    /// A name ending in .xml, or a MIME type containing "xml" such as application/xml or text/xml,
    /// qualifies, compared case-insensitively. A null MIME type does not count.
    /// </summary>
    private static bool IsXml(PdfAttachment attachment) =>
        attachment.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
        (attachment.MimeType?.Contains("xml", StringComparison.OrdinalIgnoreCase) ?? false);
}

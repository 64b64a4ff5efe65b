using System.Xml;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Conformance;

internal static partial class EmbeddedInvoiceDetector
{
    /// <summary>
    /// Whether an embedded attachment's XML root element is an invoice or a credit note. Content
    /// that is not well-formed XML up to its root element counts as no invoice.
    /// </summary>
    private static bool IsInvoice(PdfAttachment attachment)
    {
        try
        {
            using var stream = attachment.OpenRead();
            if (stream is null)
            {
                return false;
            }
            using var reader = XmlReader.Create(stream, Settings);
            return reader.MoveToContent() == XmlNodeType.Element
                && IsInvoiceRoot(reader.NamespaceURI, reader.LocalName);
        }
        catch (XmlException)
        {
            return false;
        }
    }
}

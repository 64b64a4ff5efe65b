/*
 * Builds and reads the SOAP side of the Spanish status exchange. ActionFor maps a status to the
 * party action. WriteHeader turns a SpainSpfeHeader into an ebMS envelope: the sender is the From
 * party, a fixed receiver is the To party, and the status payload is referenced by content id.
 * ReadDocumentStatus parses the UBL DocumentStatus answer, bare or wrapped in a SOAP Body, into a
 * SpainDocumentStatus. Both the write and the read method check the EInvoicing license before
 * touching their input. ActionFor returns the same enum that WriteHeader reads from the header's
 * Action, and the class keeps no state beyond its constants.
 */
using System.Xml;
using System.Xml.Linq;

using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The SPFE ebMS handling of Spanish invoice-status messages.</summary>
public static class SpainSpfe
{
    /// <summary>
    /// Written as the PartyId of the To party in every header, trimmed like the sender's number.
    /// </summary>
    public const string AeatNif = "Q2826000H";
    public const string Service = "urn:cen.eu:en16931:submitaction";
    /// <summary>
    /// The type attribute put on both PartyId elements, From and To alike.
    /// </summary>
    public const string PartyIdType = "urn:oasis:names:tc:ebcore:partyid-type:iso6523:9920";
    private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    /// <summary>
    /// The ebMS core namespace: every element written below soap:Header uses it with the prefix eb.
    /// </summary>
    private const string Eb = "http://docs.oasis-open.org/ebxml-msg/ebms/v3.0/ns/core/200704/";
    private const string DocumentStatusNamespace = "urn:oasis:names:specification:ubl:schema:xsd:DocumentStatus-2";

    /// <summary>
    /// The party action in the SOAP header for an invoice-status operation: the supplier's for
    /// collection and non-payment, and the customer's for everything else.
    /// </summary>
    public static SpainSpfeAction ActionFor(InvoiceStatusMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // For example, a Collected or Unpaid status gives SupplierParty, while Refused,
        // PaymentSent or any other status gives CustomerParty.
        return message.Status is InvoiceStatus.Collected or InvoiceStatus.Unpaid
            ? SpainSpfeAction.SupplierParty
            : SpainSpfeAction.CustomerParty;
    }

    /// <summary>Writes the SOAP message with an SPFE header that carries an invoice-status message.</summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static byte[] WriteHeader(SpainSpfeHeader header)
    {
        // The license is checked before the argument, so an unlicensed call fails even when header
        // is null.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(header);
        // All four texts are checked through StatusXmlText.Required before the writer is created,
        // so a failing one produces no partial output.
        var mid = StatusXmlText.Required(header.MessageId, "message identifier (MessageId)", "An SPFE header");
        var from = StatusXmlText.Required(header.SenderNif, "tax number of the sender (SenderNif)", "An SPFE header");
        var conversation = StatusXmlText.Required(header.ConversationId, "conversation identifier (ConversationId)", "An SPFE header");
        var payload = StatusXmlText.Required(header.PayloadName, "name of the attached status message (PayloadName)", "An SPFE header");

        using var stream = new MemoryStream();
        using var xml = XmlWriter.Create(stream, XmlText.Settings);
        // These local helpers close over xml and must only run while it is open. Party writes a
        // PartyId with the fixed type and the trimmed number, then the Role.
        void Text(string element, string value) => xml.WriteElementString("eb", element, Eb, value);
        void Party(string element, string nif, string role)
        {
            xml.WriteStartElement("eb", element, Eb);
            xml.WriteStartElement("eb", "PartyId", Eb);
            xml.WriteAttributeString("type", PartyIdType);
            xml.WriteString(nif.Trim());
            xml.WriteEndElement();
            Text("Role", role);
            xml.WriteEndElement();
        }

        xml.WriteStartDocument();
        xml.WriteStartElement("soap", "Envelope", Soap);
        xml.WriteStartElement("soap", "Header", Soap);
        xml.WriteStartElement("eb", "Messaging", Eb);
        xml.WriteStartElement("eb", "UserMessage", Eb);
        xml.WriteStartElement("eb", "MessageInfo", Eb);
        // The timestamp is always converted to UTC and written with milliseconds and a literal Z
        // in invariant culture. For example, 12:00:00 at +02:00 becomes 10:00:00.000Z.
        Text("Timestamp", header.Timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
        Text("MessageId", mid);
        xml.WriteEndElement();
        xml.WriteStartElement("eb", "PartyInfo", Eb);
        Party("From", from, "ebms:initiator");
        Party("To", AeatNif, "ebms:responder");
        xml.WriteEndElement();
        xml.WriteStartElement("eb", "CollaborationInfo", Eb);
        Text("Service", Service);
        // Any Action other than SupplierParty, including CustomerParty, writes the customer action
        // text.
        Text("Action", header.Action == SpainSpfeAction.SupplierParty ? "ACCOUNTINGSUPPLIERPARTYACTION" : "ACCOUNTINGCUSTOMERPARTYACTION");
        Text("ConversationId", conversation);
        xml.WriteEndElement();
        xml.WriteStartElement("eb", "PayloadInfo", Eb);
        xml.WriteStartElement("eb", "PartInfo", Eb);
        // The payload is referenced by its MIME content id: "cid:" plus PayloadName as validated,
        // without trimming here.
        xml.WriteAttributeString("href", "cid:" + payload);
        xml.WriteStartElement("eb", "PartProperties", Eb);
        xml.WriteStartElement("eb", "Property", Eb);
        xml.WriteAttributeString("name", "MimeType");
        xml.WriteString("application/xml");
        xml.WriteEndElement();
        // These closings end PartProperties, PartInfo, PayloadInfo, UserMessage, Messaging and
        // Header, in that order. The Body that follows stays empty, because the status message is
        // referenced through the cid href rather than embedded.
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteStartElement("soap", "Body", Soap);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndDocument();
        // The explicit Dispose flushes the writer into the stream before ToArray reads it. The
        // using declaration alone would only dispose at method exit, after the buffer had already
        // been copied.
        xml.Dispose();
        return stream.ToArray();
    }

    /// <summary>Reads the SPFE verdict on an invoice-status message from its answer.</summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static SpainDocumentStatus ReadDocumentStatus(
        ReadOnlyMemory<byte> xml,
        EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        using var stream = EInvoiceXmlReader.OpenRead(xml);
        var document = EInvoiceXmlReader.LoadDocument(stream, options);
        var root = document.Root ?? throw new EInvoiceFormatException("The XML has no root element.");

        // An envelope is recognised by local name only, so any SOAP namespace is unwrapped. The
        // first child of Body becomes the root, and both a missing Body and an empty Body throw.
        if (root.Name.LocalName == "Envelope")
        {
            var body = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
            root = body?.Elements().FirstOrDefault()
                   ?? throw new EInvoiceFormatException("The SOAP envelope has no answer in its body.");
        }
        // After unwrapping, the root must match both the local name and the DocumentStatus
        // namespace exactly.
        if (root.Name != XName.Get("DocumentStatus", DocumentStatusNamespace))
            throw new EInvoiceFormatException(
                $"The root element {root.Name} is no UBL DocumentStatus.");
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        // Only the first DocumentResponse supplies the general code and description. A missing
        // ResponseCode in its Response throws.
        var response = root.Element(cac + "DocumentResponse")
                       ?? throw new EInvoiceFormatException(
                           "The DocumentStatus has no DocumentResponse.");
        var aggregate = response.Element(cac + "Response");
        var code = StatusXmlText.Text(aggregate?.Element(cbc + "ResponseCode"))
                   ?? throw new EInvoiceFormatException(
                       "The DocumentStatus has no general code (Response/ResponseCode).");
        var entries = new List<SpainDocumentStatusEntry>();
        // Entries are gathered from every DocumentResponse, not only the first, with one entry per
        // DocumentReference. ID and DocumentStatusCode are required; the other fields may be null.
        foreach (var entry in root.Elements(cac + "DocumentResponse").SelectMany(
                     r => r.Elements(cac + "DocumentReference")))
            entries.Add(new SpainDocumentStatusEntry(
                StatusXmlText.Text(entry.Element(cbc + "ID"))
                ?? throw new EInvoiceFormatException(
                    "An invoice of the DocumentStatus has no number (DocumentReference/ID)."),
                StatusXmlText.IsoDate(StatusXmlText.Text(entry.Element(cbc + "IssueDate"))),
                StatusXmlText.Text(entry.Element(cac + "IssuerParty")?.Element(cac + "PartyTaxScheme")?.Element(cbc + "CompanyID")),
                StatusXmlText.Text(entry.Element(cbc + "DocumentStatusCode"))
                ?? throw new EInvoiceFormatException(
                    "An invoice of the DocumentStatus has no status code (DocumentStatusCode)."),
                StatusXmlText.Text(entry.Element(cbc + "DocumentDescription")),
                StatusXmlText.Text(entry.Element(cbc + "UUID")),
                StatusXmlText.Text(entry.Element(cbc + "ReferencedDocumentInternalAddress"))));
        // The document ID and IssueDate are optional. The entry list is empty when no
        // DocumentReference exists.
        return new SpainDocumentStatus(
            StatusXmlText.Text(root.Element(cbc + "ID")),
            StatusXmlText.IsoDate(StatusXmlText.Text(root.Element(cbc + "IssueDate"))),
            code,
            StatusXmlText.Text(aggregate?.Element(cbc + "Description")),
            entries);
    }
}

/*
 * Writes a Peppol Invoice Response as a UBL ApplicationResponse through an XmlWriter, and reads
 * one, or a Peppol Message Level Response, from an XElement back into an InvoiceStatusMessage.
 * Write checks every required field before it creates the writer. It then emits the header, the
 * sender and receiver blocks, and a DocumentResponse holding the response code, reasons, document
 * reference and reporting parties. Read chooses the syntax from the CustomizationID prefix. That
 * choice decides which code set the ResponseCode must belong to, and whether the referenced ID
 * counts as an invoice number or a transmission id. ListOf, backed by the Reasons and Actions
 * sets, picks the codelist for each written reason code.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The Peppol Invoice Response in XML — an ApplicationResponse (UBL namespace), CustomizationID
/// "urn:fdc:peppol.eu:poacc:trns:invoice_response:3", ResponseCode from the UNCL4343 OP subset.
/// Reading also accepts a Peppol Message Level Response.
/// </summary>
static class PeppolResponseXml
{
    public const string Namespace = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2";
    const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    const string Name = "A Peppol Invoice Response";

    /// <summary>The codelist a reason code belongs to — <c>OPStatusReason</c> or <c>OPStatusAction</c> —
    /// or null when a reason carries none of them.</summary>
    public static string? ListOf(InvoiceStatusReason reason)
    {
        // The code is trimmed, and matching is ordinal and case-sensitive. For example, " REF "
        // with no list id gives OPStatusReason, while "ref" gives null.
        var code = reason.Code?.Trim();
        if (code is null) return null;
        // A declared list id must contain the code. For example, "REF" declared as OPStatusAction
        // gives null. Any other declared list id also falls through to null.
        if (reason.ListId == "OPStatusAction") return Actions.Contains(code) ? "OPStatusAction" : null;
        if (reason.ListId == "OPStatusReason") return Reasons.Contains(code) ? "OPStatusReason" : null;
        // Without a list id, Reasons is tried before Actions. "OTH" is in both sets, so it
        // resolves to OPStatusReason.
        if (reason.ListId is null && Reasons.Contains(code)) return "OPStatusReason";
        if (reason.ListId is null && Actions.Contains(code)) return "OPStatusAction";
        return null;
    }

    public static void Write(InvoiceStatusMessage m, Stream output)
    {
        // All validation runs before XmlWriter.Create, so a message that fails any check throws
        // ArgumentException before any XML is written.
        var code = StatusXmlText.StatusCode(m, InvoiceStatusSyntax.PeppolInvoiceResponse, Name);
        var messageId = StatusXmlText.Required(m.MessageId, "message identifier (MessageId)", Name);
        if (m.IssuedAt is not { } issued) throw new ArgumentException($"{Name} needs the issue time (IssuedAt).");
        var invoiceNumber = StatusXmlText.Required(m.InvoiceNumber, "invoice number (InvoiceNumber)", Name);
        var invoiceType = StatusXmlText.Required(m.InvoiceTypeCode, "invoice type code (InvoiceTypeCode)", Name);
        // The statuses CA, UQ and RE need at least one reason with a non-null code; a reason with
        // text alone does not satisfy this.
        if (code is "CA" or "UQ" or "RE"
            && !m.Reasons.Any(r => r.Code is not null))
        {
            throw new ArgumentException(
                $"{Name} needs a reason or an action with a code (Reasons) for the status code {code}.", nameof(m));
        }
        var sender = PartyOf(m.Sender, "sender");
        var receiver = PartyOf(m.Receiver, "receiver");

        using var w = XmlWriter.Create(output, XmlText.Settings);
        w.WriteStartDocument();
        // The root sits in the ApplicationResponse default namespace. The cac and cbc prefixes are
        // declared on it, so every nested element reuses those declarations.
        w.WriteStartElement(string.Empty, "ApplicationResponse", Namespace);
        w.WriteAttributeString("xmlns", "cac", null, Cac);
        w.WriteAttributeString("xmlns", "cbc", null, Cbc);

        Plain(w, "CustomizationID", "urn:fdc:peppol.eu:poacc:trns:invoice_response:3");
        Plain(w, "ProfileID", "urn:fdc:peppol.eu:poacc:bis:invoice_response:3");
        Plain(w, "ID", messageId);
        // The date comes from the offset's own clock time, not from UTC. For example, 23:30+02:00
        // keeps that local day even though UTC is still on the previous one.
        Plain(w, "IssueDate", XmlText.IsoDate(DateOnly.FromDateTime(issued.DateTime)));
        // A zero offset is written as a Z suffix, for example 09:15:00Z. Any other offset uses
        // zzz, for example 09:15:00+02:00.
        Plain(w, "IssueTime", issued.ToString(issued.Offset == TimeSpan.Zero ? "HH:mm:ss'Z'" : "HH:mm:sszzz", CultureInfo.InvariantCulture));
        if (m.Note is { } note) Plain(w, "Note", note);
        // Only the sender's contact is written; the receiver block never gets one.
        PartyBlock(w, "SenderParty", sender, m.Sender?.Contact);
        PartyBlock(w, "ReceiverParty", receiver, null);

        w.WriteStartElement("cac", "DocumentResponse", Cac);
        w.WriteStartElement("cac", "Response", Cac);
        w.WriteStartElement("cbc", "ResponseCode", Cbc);
        w.WriteAttributeString("listID", "UNCL4343OpSubset");
        w.WriteString(code);
        w.WriteEndElement();
        if (m.EffectiveDate is { } effective) Plain(w, "EffectiveDate", XmlText.IsoDate(effective));
        foreach (var reason in m.Reasons)
        {
            w.WriteStartElement("cac", "Status", Cac);
            // A code that ListOf cannot place is written as OTH under OPStatusReason. For example,
            // code "XYZ" with no text gives StatusReasonCode OTH and StatusReason "XYZ". When text
            // is present, the unplaced code itself is not written.
            var list = ListOf(reason);
            if (reason.Code is not null)
            {
                w.WriteStartElement("cbc", "StatusReasonCode", Cbc);
                w.WriteAttributeString("listID", list ?? "OPStatusReason");
                w.WriteString(list is null ? "OTH" : reason.Code.Trim());
                w.WriteEndElement();
            }
            var text = list is null && reason.Code is not null && reason.Text is null ? reason.Code : reason.Text; // an invented reason survives
            if (text is not null) Plain(w, "StatusReason", text);
            // A field reference becomes a Condition, and the value is written only together with
            // its field.
            if (reason.Field is not null)
            {
                w.WriteStartElement("cac", "Condition", Cac);
                Plain(w, "AttributeID", reason.Field);
                if (reason.Value is not null) Plain(w, "Description", reason.Value);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement(); // Response

        w.WriteStartElement("cac", "DocumentReference", Cac);
        Plain(w, "ID", invoiceNumber);
        if (m.InvoiceIssueDate is { } invoiceIssued) Plain(w, "IssueDate", XmlText.IsoDate(invoiceIssued));
        Plain(w, "DocumentTypeCode", invoiceType);
        w.WriteEndElement();

        // The reporting parties come after DocumentReference inside DocumentResponse. Each is
        // written only if it has a name.
        ReportingParty(w, "IssuerParty", m.InvoiceIssuer);
        ReportingParty(w, "RecipientParty", m.InvoiceRecipient);

        w.WriteEndElement(); // DocumentResponse
        w.WriteEndElement(); // ApplicationResponse
        w.WriteEndDocument();
    }

    /// <summary>
    /// The name is required. The electronic address falls back to the identifier only when the
    /// identifier has a scheme. Otherwise ArgumentException names the missing role.
    /// </summary>
    private static (string Name, ElectronicAddress Address, PartyIdentifier? Id) PartyOf(InvoiceStatusParty? party, string role)
    {
        var name = StatusXmlText.Required(party?.Name, role + "'s name", Name);
        var address = party?.EndpointId
            ?? (party?.Identifier?.Scheme is { } scheme ? new ElectronicAddress(party!.Identifier!.Value, scheme) : null)
            ?? throw new ArgumentException($"{Name} needs the {role}'s electronic address (EndpointId), or an identifier with a scheme.");
        return (name, address, party?.Identifier);
    }

    public static InvoiceStatusDocument Read(XElement root)
    {
        var cac = (XNamespace)Cac;
        var cbc = (XNamespace)Cbc;
        var customization = StatusXmlText.Text(root.Element(cbc + "CustomizationID")) ?? string.Empty;
        // This is an ordinal prefix test, so any CustomizationID that begins with the MLR
        // identifier selects the FranceMlr syntax.
        var mlr = customization.StartsWith("urn:fdc:peppol.eu:poacc:trns:mlr:3", StringComparison.Ordinal);
        var syntax = mlr ? InvoiceStatusSyntax.FranceMlr : InvoiceStatusSyntax.PeppolInvoiceResponse;
        var response = root.Element(cac + "DocumentResponse")
            ?? throw new EInvoiceFormatException("The ApplicationResponse has no DocumentResponse.");
        var status = response.Element(cac + "Response");
        var code = StatusXmlText.Text(status?.Element(cbc + "ResponseCode"))
            ?? throw new EInvoiceFormatException("The ApplicationResponse has no ResponseCode.");
        // The code must exist in the syntax chosen above. The same code can therefore be accepted
        // in one document type and rejected in the other.
        var tag = InvoiceStatusCodes.StatusOf(code, syntax)
            ?? throw new EInvoiceFormatException(
                $"The response code '{code}' is not a code of {(mlr ? "the Peppol Message Level Response" : "the Peppol Invoice Response")}.");
        var document = response.Element(cac + "DocumentReference");
        var referenced = StatusXmlText.Text(document?.Element(cbc + "ID"));

        var reasons = new List<InvoiceStatusReason>();
        foreach (var entry in status?.Elements(cac + "Status") ?? [])
        {
            var reason = entry.Element(cbc + "StatusReasonCode");
            var condition = entry.Element(cac + "Condition");
            reasons.Add(new InvoiceStatusReason(StatusXmlText.Text(reason), StatusXmlText.Text(entry.Element(cbc + "StatusReason")), reason?.Attribute("listID")?.Value)
            {
                Field = StatusXmlText.Text(condition?.Element(cbc + "AttributeID")),
                Value = StatusXmlText.Text(condition?.Element(cbc + "Description")),
            });
        }
        // Line-level responses are also turned into reasons. The LineID becomes Field, the line
        // Description becomes the text, and the code comes from the nested Status.
        foreach (var entry in response.Elements(cac + "LineResponse"))
        {
            var line = entry.Element(cac + "Response");
            var reason = line?.Element(cac + "Status")?.Element(cbc + "StatusReasonCode");
            reasons.Add(new InvoiceStatusReason(StatusXmlText.Text(reason), StatusXmlText.Text(line?.Element(cbc + "Description")), reason?.Attribute("listID")?.Value)
            {
                Field = StatusXmlText.Text(entry.Element(cac + "LineReference")?.Element(cbc + "LineID")),
            });
        }

        // Every root Note is kept, and for an MLR the Response Descriptions are appended. All of
        // them are joined with "\n", and Note is null when there are none.
        var notes = root.Elements(cbc + "Note").Select(StatusXmlText.Text).OfType<string>().ToList();
        if (mlr) notes.AddRange(status?.Elements(cbc + "Description").Select(StatusXmlText.Text).OfType<string>() ?? []);

        var issued = StatusXmlText.IsoDate(StatusXmlText.Text(root.Element(cbc + "IssueDate")));
        var issueTime = StatusXmlText.Text(root.Element(cbc + "IssueTime"));
        // With no IssueDate the result is null. With a date and a time that parses, the two are
        // combined. A missing or unparseable time gives midnight UTC on that date.
        DateTimeOffset? issuedAt = issued is null ? null
            : (issueTime is not null ? StatusXmlText.DateTime(XmlText.IsoDate(issued.Value) + "T" + issueTime) ?? new DateTimeOffset(issued.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
               : new DateTimeOffset(issued.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)));

        var message = new InvoiceStatusMessage
        {
            Status = tag,
            StatusCode = code,
            MessageId = StatusXmlText.Text(root.Element(cbc + "ID")),
            IssuedAt = issuedAt,
            InvoiceNumber = mlr ? null : referenced,
            TransmissionId = mlr ? referenced : null,
            InvoiceIssueDate = StatusXmlText.IsoDate(StatusXmlText.Text(document?.Element(cbc + "IssueDate"))),
            InvoiceTypeCode = StatusXmlText.Text(document?.Element(cbc + "DocumentTypeCode")),
            Sender = ReadParty(root.Element(cac + "SenderParty"), cbc, cac),
            Receiver = ReadParty(root.Element(cac + "ReceiverParty"), cbc, cac),
            InvoiceIssuer = ReadParty(response.Element(cac + "IssuerParty"), cbc, cac),
            InvoiceRecipient = ReadParty(response.Element(cac + "RecipientParty"), cbc, cac),
            EffectiveDate = StatusXmlText.IsoDate(StatusXmlText.Text(status?.Element(cbc + "EffectiveDate"))),
            Reasons = reasons,
            Note = notes.Count > 0 ? string.Join("\n", notes) : null,
        };
        // The raw CustomizationID is kept on the document, as an empty string when the element is
        // absent.
        return new InvoiceStatusDocument(message, syntax, customization);
    }

    /// <summary>The valid status reason codes (OPStatusReason).</summary>
    static readonly HashSet<string> Reasons = new(StringComparer.Ordinal)
    {
        "NON", "REF", "LEG", "REC", "QUA", "DEL", "PRI", "QTY", "ITM", "PAY", "UNR", "FIN", "PPD", "OTH",
    };
    /// <summary>The valid requested-actions codes (OPStatusAction).</summary>
    static readonly HashSet<string> Actions = new(StringComparer.Ordinal)
    {
        "NOA", "PIN", "NIN", "CNF", "CNP", "CNA", "OTH",
    };

    private static void Plain(XmlWriter w, string name, string value)
    {
        w.WriteElementString("cbc", name, Cbc, value);
    }

    /// <summary>A party that stated an identity and nothing else is left out, not written empty.</summary>
    private static void ReportingParty(XmlWriter w, string element, InvoiceStatusParty? party)
    {
        if (party?.Name is not { } name) return;
        w.WriteStartElement("cac", element, Cac);
        PartyIdentification(w, party.Identifier);
        w.WriteStartElement("cac", "PartyName", Cac);
        Plain(w, "Name", name);
        w.WriteEndElement();
        w.WriteEndElement();
    }

    private static void PartyIdentification(XmlWriter w, PartyIdentifier? identifier)
    {
        if (identifier is null) return;
        w.WriteStartElement("cac", "PartyIdentification", Cac);
        w.WriteStartElement("cbc", "ID", Cbc);
        if (identifier.Scheme is not null) w.WriteAttributeString("schemeID", identifier.Scheme);
        w.WriteString(identifier.Value);
        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>
    /// The child order is EndpointID, PartyIdentification, PartyLegalEntity and then Contact.
    /// Everything in the tuple has already been validated by PartyOf.
    /// </summary>
    private static void PartyBlock(XmlWriter w, string element, (string Name, ElectronicAddress Address, PartyIdentifier? Id) party, Contact? contact)
    {
        w.WriteStartElement("cac", element, Cac);
        w.WriteStartElement("cbc", "EndpointID", Cbc);
        w.WriteAttributeString("schemeID", party.Address.Scheme);
        w.WriteString(party.Address.Value);
        w.WriteEndElement();
        PartyIdentification(w, party.Id);
        w.WriteStartElement("cac", "PartyLegalEntity", Cac);
        Plain(w, "RegistrationName", party.Name);
        w.WriteEndElement();
        // The Contact element is written only when at least one of the name, phone or email is
        // set, so an empty Contact is never produced.
        if (contact is not null && (contact.Name ?? contact.Phone ?? contact.Email) is not null)
        {
            w.WriteStartElement("cac", "Contact", Cac);
            Optional(w, "Name", contact.Name);
            Optional(w, "Telephone", contact.Phone);
            Optional(w, "ElectronicMail", contact.Email);
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    private static void Optional(XmlWriter w, string name, string? value)
    {
        if (value is not null) Plain(w, name, value);
    }

    private static InvoiceStatusParty? ReadParty(XElement? party, XNamespace cbc, XNamespace cac)
    {
        if (party is null) return null;
        var endpoint = party.Element(cbc + "EndpointID");
        var identifier = party.Element(cac + "PartyIdentification")?.Element(cbc + "ID");
        // RegistrationName (as PartyBlock writes it) is tried first, then PartyName/Name (as
        // ReportingParty writes it), so both kinds of party read back with a name.
        var name = StatusXmlText.Text(party.Element(cac + "PartyLegalEntity")?.Element(cbc + "RegistrationName"))
            ?? StatusXmlText.Text(party.Element(cac + "PartyName")?.Element(cbc + "Name"));
        return new InvoiceStatusParty(name)
        {
            EndpointId = StatusXmlText.Text(endpoint) is { } address
                ? new ElectronicAddress(address, endpoint!.Attribute("schemeID")?.Value ?? string.Empty) : null,
            Identifier = StatusXmlText.Text(identifier) is { } id ? new PartyIdentifier(id, identifier!.Attribute("schemeID")?.Value) : null,
            Contact = ReadContact(party.Element(cac + "Contact"), cbc),
        };
    }

    private static Contact? ReadContact(XElement? contact, XNamespace cbc)
    {
        var read = new Contact(
            StatusXmlText.Text(contact?.Element(cbc + "Name")),
            StatusXmlText.Text(contact?.Element(cbc + "Telephone")),
            StatusXmlText.Text(contact?.Element(cbc + "ElectronicMail")));
        // A Contact element with no readable child reads the same as no Contact at all.
        return (read.Name ?? read.Phone ?? read.Email) is null ? null : read;
    }
}

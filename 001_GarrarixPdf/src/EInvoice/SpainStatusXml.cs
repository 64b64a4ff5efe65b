/*
 * Writes and reads the UBL ApplicationResponse for Spanish invoice statuses. WriteAll first
 * validates every message through Check. It then writes one header from the first message (ID,
 * issue date and time, note, sender, receiver), followed by one DocumentResponse per message.
 * Write wraps a single message. Reason codes pass through RejectionCodeOf, and a refusal without a
 * Spanish rejection code gets a default "01" at the place RejectionCodeIndex picks. ReadAll goes
 * the other way, building one InvoiceStatusDocument per DocumentResponse and repeating the shared
 * header fields in each.
 */
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The UBL <c>ApplicationResponse</c> document of the Spanish invoice-status messages (Orden HAC/1028/2026):
/// the code of the status and, of the customer to the supplier, how and when it was carried out.
/// </summary>
internal static class SpainStatusXml
{
    private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string Name = "A Spanish status message";
    /// <summary>
    /// Only these two codes count as Spanish rejection codes, compared ordinally and
    /// case-sensitively.
    /// </summary>
    private static readonly HashSet<string> RejectionCodes = new(StringComparer.Ordinal) { "01", "02" };
    /// <summary>
    /// A reason on one of these fields whose value parses as an ISO date is written as a
    /// ReferenceDate rather than inside the Condition.
    /// </summary>
    private static readonly HashSet<string> DateFields = new(StringComparer.Ordinal)
    {
        "DueDate",
        "ShipmentDate",
        "ReceptionDate",
    };
    /// <summary>
    /// Reason texts in this set are written as StatusReason instead of Description. On reading,
    /// StatusReason is taken before Description.
    /// </summary>
    private static readonly HashSet<string> Markers = new(StringComparer.Ordinal)
    {
        "CorrectedInvoice",
        "NegativeAmountInvoice",
    };

    /// <summary>The Spanish rejection code of a reason, or <c>null</c> when it is not one with that code.</summary>
    public static string? RejectionCodeOf(InvoiceStatusReason reason)
    {
        // The code is trimmed before the lookup, so " 01 " returns "01". ListId must be absent or
        // exactly the Spanish list id, so "01" with any other list id yields null.
        var code = reason.Code?.Trim();
        return code is not null && RejectionCodes.Contains(code)
                                && (reason.ListId is null || reason.ListId == "ES-HAC-1028-2026-L1")
            ? code
            : null;
    }

    /// <summary>Whether a reason belongs to another jurisdiction's code list.</summary>
    public static bool IsForeignCode(InvoiceStatusReason reason, bool rejection)
        => reason.Code is not null && (!rejection || RejectionCodeOf(reason) is null);

    /// <summary>Whether a rejection carries no Spanish rejection code and needs the default one.</summary>
    public static bool NeedsDefaultRejectionCode(InvoiceStatusMessage m)
        => m.Status == InvoiceStatus.Refused && !InvoiceStatusCodes.IsWithdrawal(m)
           && !m.Reasons.Any(r => RejectionCodeOf(r) is not null);

    /// <summary>
    /// Writes one message, with the same header and validation as a batch of one.
    /// </summary>
    public static void Write(InvoiceStatusMessage m, Stream output) => WriteAll(new[] { m }, output);

    public static void WriteAll(IReadOnlyList<InvoiceStatusMessage> all, Stream output)
    {
        // An empty list fails at this index. Header fields come only from the first message, so
        // the message id, issue time, note and parties of later messages are not written.
        var first = all[0];
        var messageId = StatusXmlText.Required(first.MessageId, "message identifier (MessageId)", Name);
        var at = first.IssuedAt ?? throw new ArgumentException(
            $"{Name} needs the issue time (IssuedAt).", nameof(all));
        // ToList forces every Check to run before the writer opens, so a failing message leaves
        // the output stream untouched.
        var checks = all.Select(Check).ToList();

        using var xml = XmlWriter.Create(output, XmlText.Settings);
        xml.WriteStartDocument();
        // The root uses the default namespace. cac and cbc are declared on it so that every child
        // reuses those prefixes.
        xml.WriteStartElement(string.Empty, "ApplicationResponse",
            "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2");
        xml.WriteAttributeString("xmlns", "cac", null, Cac);
        xml.WriteAttributeString("xmlns", "cbc", null, Cbc);
        Text(xml, "ID", messageId);
        // The date comes from the offset's own clock time, matching the IssueTime written below.
        // For example, 23:30 at +02:00 writes that local day and 23:30:00+02:00, while a zero
        // offset writes 23:30:00Z.
        Text(xml, "IssueDate", XmlText.IsoDate(DateOnly.FromDateTime(at.DateTime)));
        Text(xml, "IssueTime", at.ToString(at.Offset == TimeSpan.Zero ? "HH:mm:ss'Z'" : "HH:mm:sszzz",
            System.Globalization.CultureInfo.InvariantCulture));
        if (first.Note is { } note)
            Text(xml, "Note", note);
        Party(xml, "SenderParty", first.Sender);
        Party(xml, "ReceiverParty", first.Receiver);
        foreach (var document in checks)
            Document(document, xml);
        xml.WriteEndElement();
        xml.WriteEndDocument();
    }

    /// <summary>One status checked for being writable.</summary>
    private static (InvoiceStatusMessage Message, string Code, bool Withdrawal, string Number,
        DateOnly Issued, string IssuerName, string IssuerNif) Check(InvoiceStatusMessage m)
    {
        var code = StatusXmlText.StatusCode(m, InvoiceStatusSyntax.SpainUbl, Name);
        var withdrawal = InvoiceStatusCodes.IsWithdrawal(m);
        var number = StatusXmlText.Required(m.InvoiceNumber, "invoice number (InvoiceNumber)", Name);
        var issued = m.InvoiceIssueDate
                     ?? throw new ArgumentException(
                         $"{Name} needs the invoice issue date (InvoiceIssueDate).", nameof(m));
        var issuerName = StatusXmlText.Required(m.InvoiceIssuer?.Name,
            "name of the invoice issuer (InvoiceIssuer.Name)", Name);
        var issuerNif = StatusXmlText.Required(m.InvoiceIssuer?.Identifier?.Value,
            "tax number (NIF) of the invoice issuer (InvoiceIssuer.Identifier)", Name);
        // Withdrawals skip both date checks, and Document writes neither an effective date nor
        // reasons for them.
        if (!withdrawal)
        {
            if (m.EffectiveDate is null)
                throw new ArgumentException(
                    $"{Name} needs the effective date (EffectiveDate) for the code {code}: the date of the payment, rejection or collection, or the due date of a non-payment.");
            // A PaymentSent status needs a DueDate reason with a value. The value is only checked
            // for presence here; Reason writes it as a ReferenceDate only when it parses.
            if (m.Status == InvoiceStatus.PaymentSent
                && !m.Reasons.Any(r => r.Field == "DueDate" && r.Value is not null))
                throw new ArgumentException(
                    $"{Name} needs the payment due date for the code {code}: a reason with the field DueDate and the date (InvoiceStatusReason.ForDate).",
                    nameof(m));
        }
        return (m, code, withdrawal, number, issued, issuerName, issuerNif);
    }

    /// <summary>The DocumentResponse of a status with its dates, reasons and invoice.</summary>
    private static void Document((InvoiceStatusMessage Message, string Code, bool Withdrawal, string Number,
        DateOnly Issued, string IssuerName, string IssuerNif) d, XmlWriter xml)
    {
        var (m, code, withdrawal, number, issued, issuerName, issuerNif) = d;
        xml.WriteStartElement("cac", "DocumentResponse", Cac);
        xml.WriteStartElement("cac", "Response", Cac);
        Text(xml, "ResponseCode", code);
        if (!withdrawal)
        {
            Text(xml, "EffectiveDate", XmlText.IsoDate(m.EffectiveDate!.Value));
            // -2 means no default is needed. Otherwise "01" goes to the first reason that is not a
            // parseable date reason. When every reason is one (index -1), a separate Status
            // holding only ConditionCode 01 is written first. For example, a Refused status with
            // reasons [DueDate with a valid date, free text] and no Spanish code gives index 1, so
            // the text reason carries 01.
            var defaulted = NeedsDefaultRejectionCode(m) ? RejectionCodeIndex(m.Reasons) : -2;
            if (defaulted == -1)
            {
                xml.WriteStartElement("cac", "Status", Cac);
                Text(xml, "ConditionCode", "01");
                xml.WriteEndElement();
            }
            // Apart from the defaulted index, a reason gets its own Spanish rejection code only on
            // a Refused status. Every other status writes its reasons without a condition code.
            for (var i = 0; i < m.Reasons.Count; i++)
                Reason(m.Reasons[i], i == defaulted ? "01" : m.Status == InvoiceStatus.Refused
                    ? RejectionCodeOf(m.Reasons[i]) : null, xml);
        }
        xml.WriteEndElement();
        // The invoice reference follows Response inside the same DocumentResponse. TaxScheme is
        // written empty.
        xml.WriteStartElement("cac", "DocumentReference", Cac);
        Text(xml, "ID", number);
        Text(xml, "IssueDate", XmlText.IsoDate(issued));
        Text(xml, "DocumentType", "Invoice");
        xml.WriteStartElement("cac", "IssuerParty", Cac);
        xml.WriteStartElement("cac", "PartyTaxScheme", Cac);
        Text(xml, "CompanyID", issuerNif.Trim());
        xml.WriteStartElement("cac", "TaxScheme", Cac);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteStartElement("cac", "PartyLegalEntity", Cac);
        Text(xml, "RegistrationName", issuerName);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>One basic component element.</summary>
    private static void Text(XmlWriter xml, string name, string value)
        => xml.WriteElementString("cbc", name, Cbc, value);

    /// <summary>The index of the first reason that is not a readable date reason, or <c>-1</c>.</summary>
    internal static int RejectionCodeIndex(IReadOnlyList<InvoiceStatusReason> reasons)
    {
        for (var i = 0; i < reasons.Count; i++)
        {
            // A date-field reason is skipped only when its value parses. A DueDate with
            // unparseable text is therefore chosen to carry the default code.
            if (reasons[i].Field is { } field && DateFields.Contains(field)
                                             && StatusXmlText.IsoDate(reasons[i].Value) is not null)
                continue;
            return i;
        }
        return -1;
    }

    /// <summary>One <c>Status</c>: the code, the date of the check and the reported field.</summary>
    private static void Reason(InvoiceStatusReason reason, string? conditionCode, XmlWriter xml)
    {
        // Only the date fields get a parsed ReferenceDate; any other field keeps its value as
        // text.
        var date = reason.Field is { } field && DateFields.Contains(field)
            ? StatusXmlText.IsoDate(reason.Value)
            : null;
        var text = reason.Text;
        // A reason with no code, text or field writes nothing, so there can be fewer Status
        // elements than reasons.
        if (conditionCode is null && text is null && reason.Field is null)
            return;
        xml.WriteStartElement("cac", "Status", Cac);
        if (conditionCode is not null)
            Text(xml, "ConditionCode", conditionCode);
        if (date is { } forDate)
            Text(xml, "ReferenceDate", XmlText.IsoDate(forDate));
        if (text is not null && !Markers.Contains(text))
            Text(xml, "Description", text);
        if (text is not null && Markers.Contains(text))
            Text(xml, "StatusReason", text);
        if (reason.Field is not null)
        {
            xml.WriteStartElement("cac", "Condition", Cac);
            Text(xml, "AttributeID", reason.Field);
            // The value is written here only when it did not become a ReferenceDate, including an
            // unparseable value on a date field.
            if (date is null && reason.Value is not null)
                Text(xml, "Description", reason.Value);
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    /// <summary>
    /// The party element is always written, and stays empty when party is null. Reading turns such
    /// an empty element back into null.
    /// </summary>
    private static void Party(XmlWriter xml, string element, InvoiceStatusParty? party)
    {
        xml.WriteStartElement("cac", element, Cac);
        if (party?.EndpointId is { } endpoint)
        {
            xml.WriteStartElement("cbc", "EndpointID", Cbc);
            xml.WriteAttributeString("schemeID", endpoint.Scheme);
            xml.WriteString(endpoint.Value);
            xml.WriteEndElement();
        }
        if (party?.Identifier is { } identifier)
        {
            xml.WriteStartElement("cac", "PartyIdentification", Cac);
            xml.WriteStartElement("cbc", "ID", Cbc);
            if (identifier.Scheme is not null)
                xml.WriteAttributeString("schemeID", identifier.Scheme);
            xml.WriteString(identifier.Value);
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        if (party?.Name is { } name)
        {
            xml.WriteStartElement("cac", "PartyLegalEntity", Cac);
            Text(xml, "RegistrationName", name);
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    /// <summary>Whether a response code is one of the Spanish status codes, which the Peppol codes are not.</summary>
    public static bool IsSpanishCode(string? code) => code is not null && InvoiceStatusCodes.FromSpain(code) is not null;

    /// <summary>Reads every status document of an ApplicationResponse.</summary>
    public static List<InvoiceStatusDocument> ReadAll(XElement root)
    {
        XNamespace cac = Cac;
        var documents = root.Elements(cac + "DocumentResponse").ToList();
        // An ApplicationResponse without any DocumentResponse is rejected rather than read as an
        // empty list.
        if (documents.Count == 0)
            throw new EInvoiceFormatException("The ApplicationResponse has no DocumentResponse.");
        // Each DocumentResponse is read against the same root, so every document repeats the
        // shared message id, issue time, note and parties.
        return documents.Select(r => Read(root, r)).ToList();
    }

    /// <summary>Reads one DocumentResponse as a status document.</summary>
    private static InvoiceStatusDocument Read(XElement root, XElement documentResponse)
    {
        XNamespace cac = Cac;
        XNamespace cbc = Cbc;
        var response = documentResponse.Element(cac + "Response");
        var code = StatusXmlText.Text(response?.Element(cbc + "ResponseCode"))
                   ?? throw new EInvoiceFormatException("The ApplicationResponse has no ResponseCode.");
        // Only codes that InvoiceStatusCodes.FromSpain recognises are accepted; any other code
        // throws.
        var status = InvoiceStatusCodes.FromSpain(code)
                     ?? throw new EInvoiceFormatException(
                         $"The response code '{code}' is not a code of the Spanish status messages.");
        var reference = documentResponse.Element(cac + "DocumentReference");
        var issuerParty = reference?.Element(cac + "IssuerParty");
        var reasons = new List<InvoiceStatusReason>();
        // Each Status becomes one reason, mirroring Reason. The list id is set only when a
        // ConditionCode exists, StatusReason is preferred over Description, and Value takes
        // ReferenceDate before Condition/Description. A bare default Status comes back as a reason
        // with code 01 and no field.
        foreach (var check in response!.Elements(cac + "Status"))
        {
            var conditionCode = StatusXmlText.Text(check.Element(cbc + "ConditionCode"));
            var condition = check.Element(cac + "Condition");
            var text = StatusXmlText.Text(check.Element(cbc + "StatusReason"))
                       ?? StatusXmlText.Text(check.Element(cbc + "Description"));
            reasons.Add(new InvoiceStatusReason(conditionCode,
                    text, conditionCode is null ? null : "ES-HAC-1028-2026-L1")
                { Field = StatusXmlText.Text(condition?.Element(cbc + "AttributeID")),
                    Value = StatusXmlText.Text(check.Element(cbc + "ReferenceDate")) ?? StatusXmlText.Text(condition?.Element(cbc + "Description")) });
        }
        var issued = StatusXmlText.IsoDate(StatusXmlText.Text(root.Element(cbc + "IssueDate")));
        var time = StatusXmlText.Text(root.Element(cbc + "IssueTime"));
        // Without an IssueDate the time is null. With IssueDate and IssueTime the two are joined
        // as "date T time" and parsed; if that fails, or there is no IssueTime, midnight UTC of
        // the issue date is used. For example, an unparseable time becomes 00:00 UTC on that day.
        DateTimeOffset? at = issued is null ? null
            : time is not null
                ? StatusXmlText.DateTime(XmlText.IsoDate(issued.Value) + "T" + time) ?? new DateTimeOffset(
                    issued.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
                : new DateTimeOffset(issued.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
        // Several Note elements are joined with newlines into one note.
        var notes = root.Elements(cbc + "Note").Select(StatusXmlText.Text).OfType<string>().ToList();
        var message = new InvoiceStatusMessage
        {
            Status = status,
            StatusCode = code,
            MessageId = StatusXmlText.Text(root.Element(cbc + "ID")),
            IssuedAt = at,
            InvoiceNumber = StatusXmlText.Text(reference?.Element(cbc + "ID")),
            InvoiceIssueDate = StatusXmlText.IsoDate(
                StatusXmlText.Text(reference?.Element(cbc + "IssueDate"))),
            Sender = Party(root.Element(cac + "SenderParty"), cbc, cac),
            Receiver = Party(root.Element(cac + "ReceiverParty"), cbc, cac),
            InvoiceIssuer = issuerParty is null ? null : new InvoiceStatusParty(
                    StatusXmlText.Text(issuerParty.Element(cac + "PartyLegalEntity")?.Element(cbc + "RegistrationName")))
            {
                // The issuer's tax number is read without a scheme.
                Identifier = StatusXmlText.Text(issuerParty.Element(cac + "PartyTaxScheme")
                                 ?.Element(cbc + "CompanyID")) is { } nif
                    ? new PartyIdentifier(nif) : null,
            },
            EffectiveDate = StatusXmlText.IsoDate(StatusXmlText.Text(response.Element(cbc + "EffectiveDate"))),
            Reasons = reasons,
            Note = notes.Count > 0 ? string.Join("\n", notes) : null,
        };
        // The message keeps the code text as read, and the document gets its trimmed form.
        return new InvoiceStatusDocument(message, InvoiceStatusSyntax.SpainUbl, code.Trim());
    }

    private static InvoiceStatusParty? Party(XElement? party, XNamespace cbc, XNamespace cac)
    {
        // A party element without children counts as absent, matching the empty element written
        // for a null party.
        if (party is null || !party.HasElements) return null;
        var endpoint = party.Element(cbc + "EndpointID");
        var identifier = party.Element(cac + "PartyIdentification")?.Element(cbc + "ID");
        // The name comes from PartyLegalEntity/RegistrationName, falling back to PartyName/Name.
        return new InvoiceStatusParty(StatusXmlText.Text(party.Element(cac + "PartyLegalEntity")
                                          ?.Element(cbc + "RegistrationName"))
                                      ?? StatusXmlText.Text(party.Element(cac + "PartyName")?.Element(cbc + "Name")))
        {
            // A missing schemeID gives an empty scheme for the endpoint but a null scheme for the
            // identifier.
            EndpointId = StatusXmlText.Text(endpoint) is { } address
                ? new ElectronicAddress(address, endpoint!.Attribute("schemeID")?.Value ?? string.Empty)
                : null,
            Identifier = StatusXmlText.Text(identifier) is { } id
                ? new PartyIdentifier(id, identifier!.Attribute("schemeID")?.Value)
                : null,
        };
    }
}

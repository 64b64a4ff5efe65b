/*
 * Turns a CdarStatus into a CDAR 100 XML stream and reads one back from an XElement tree, with a
 * separate check for texts that XML 1.0 cannot hold. EnsureXmlText covers the strings that Write
 * later emits as given, so calling it first reports a bad character as an ArgumentException naming
 * the caller's parameter. Write walks the message from the top down through the small Text, Date,
 * WriteParty, Identifier and Characteristic helpers, and each helper writes nothing for an absent
 * value. Read goes the other way through Child, Children and Value. It matches elements by local
 * name only, trims their text and turns empty text into null, so a missing element and an empty
 * one read the same.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The XML form of a UN/CEFACT Cross Domain Acknowledgement And Response (CDAR) message 100:
/// the process and guideline, the message id, the envelope parties, the invoice it answers,
/// and then one document status per reason with its conditions.
/// </summary>
internal static class CdarXml
{
    /// <summary>
    /// Namespace of the root and its three sections; Read never compares it, because its lookups go
    /// by local name.
    /// </summary>
    public const string Rsm = "urn:un:unece:uncefact:data:standard:CrossDomainAcknowledgementAndResponse:100";
    public const string RootName = "CrossDomainAcknowledgementAndResponse";
    private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private const string Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    /// <exception cref="ArgumentException">A text is not representable in XML 1.0.</exception>
    public static void EnsureXmlText(CdarStatus message, string parameter)
    {
        // Recipients come first, then the three single parties, any of which may be null; OfType
        // below drops those nulls before their fields are read.
        List<CdarParty?> parties = [.. message.Recipients, message.Sender, message.Issuer, message.InvoiceIssuer];
        List<string?> texts =
        [
            message.BusinessProcess, message.GuidelineId, message.MessageId, message.Name, message.InvoiceNumber,
            message.DocumentStatus, message.InvoiceTypeCode, message.StatusCode, message.AcknowledgementTypeCode,
            .. parties.OfType<CdarParty>().SelectMany(p => new[] { p.Id?.Value, p.Id?.Scheme, p.Name, p.RoleCode, p.Address?.Value, p.Address?.Scheme }),
            .. message.Details.SelectMany(d => new[] { d.ReasonCode, d.ReasonListId, d.ReasonText }
                .Concat(d.Characteristics.SelectMany(c => new[] { c.TypeCode, c.Currency })))
        ];
        // Only the strings gathered above are checked; amounts, rates and dates are written from
        // numbers and dates, not from these texts.
        foreach (string? text in texts)
        {
            if (text is null) continue;
            try
            {
                // VerifyXmlChars throws at the first character outside the XML 1.0 range; its
                // message is copied into the ArgumentException, which also keeps it as the inner
                // exception.
                XmlConvert.VerifyXmlChars(text);
            }
            catch (XmlException failure)
            {
                throw new ArgumentException("A text of the status message has a character that XML 1.0 cannot carry: " + failure.Message, parameter, failure);
            }
        }
    }

    public static void Write(CdarStatus message, Stream output)
    {
        // StatusDate must be set before Write is called; it is turned into UTC once and used for
        // both IssueDateTime elements and for the default message id, so all three agree.
        DateTimeOffset issued = message.StatusDate!.Value.ToUniversalTime();
        using var x = XmlWriter.Create(output, XmlText.Settings);
        x.WriteStartDocument();
        x.WriteStartElement("rsm", RootName, Rsm);
        // Declaring qdt, ram and udt on the root lets every nested element reuse these prefixes
        // without declaring them again.
        x.WriteAttributeString("xmlns", "qdt", null, Qdt);
        x.WriteAttributeString("xmlns", "ram", null, Ram);
        x.WriteAttributeString("xmlns", "udt", null, Udt);

        x.WriteStartElement("rsm", "ExchangedDocumentContext", Rsm);
        // The business process parameter is optional, but the guideline parameter is always
        // opened; when GuidelineId is null it is written without its ID.
        if (message.BusinessProcess is not null)
        {
            x.WriteStartElement("ram", "BusinessProcessSpecifiedDocumentContextParameter", Ram);
            Text("ID", message.BusinessProcess, x);
            x.WriteEndElement();
        }
        x.WriteStartElement("ram", "GuidelineSpecifiedDocumentContextParameter", Ram);
        Text("ID", message.GuidelineId, x);
        x.WriteEndElement();
        x.WriteEndElement();

        x.WriteStartElement("rsm", "ExchangedDocument", Rsm);
        // Without a MessageId the id is built from the invoice number, the status code and the UTC
        // issue time: for invoice F1 and status 200 it reads F1-200- followed by the 14-digit
        // stamp. A null part becomes empty text, which leaves two hyphens side by side.
        Text("ID", message.MessageId ?? $"{message.InvoiceNumber}-{message.StatusCode}-{issued.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}", x);
        Text("Name", message.Name, x);
        Date("IssueDateTime", issued, x);
        WriteParty("SenderTradeParty", message.Sender, x);
        WriteParty("IssuerTradeParty", message.Issuer, x);
        foreach (CdarParty recipient in message.Recipients) WriteParty("RecipientTradeParty", recipient, x);
        x.WriteEndElement();

        x.WriteStartElement("rsm", "AcknowledgementDocument", Rsm);
        // Always false, because the acknowledgement names a single invoice in
        // ReferenceReferencedDocument below.
        x.WriteStartElement("ram", "MultipleReferencesIndicator", Ram);
        x.WriteElementString("udt", "Indicator", Udt, "false");
        x.WriteEndElement();
        Text("TypeCode", message.AcknowledgementTypeCode, x);
        Date("IssueDateTime", issued, x);
        x.WriteStartElement("ram", "ReferenceReferencedDocument", Ram);
        Text("IssuerAssignedID", message.InvoiceNumber, x);
        Text("StatusCode", message.DocumentStatus, x);
        Text("TypeCode", message.InvoiceTypeCode, x);
        // The invoice issue date is a whole day, so it uses format 102 with eight digits rather
        // than the format 204 stamp that Date writes.
        if (message.InvoiceIssueDate is { } issue)
        {
            x.WriteStartElement("ram", "FormattedIssueDateTime", Ram);
            x.WriteStartElement("qdt", "DateTimeString", Qdt);
            x.WriteAttributeString("format", "102");
            x.WriteString(XmlText.CompactDate(issue));
            x.WriteEndElement();
            x.WriteEndElement();
        }
        // Name is written twice, here and as the exchanged document name; Read takes Name only
        // from the exchanged document.
        Text("ProcessConditionCode", message.StatusCode, x);
        Text("ProcessCondition", message.Name, x);
        WriteParty("IssuerTradeParty", message.InvoiceIssuer, x);
        // Each detail becomes one SpecifiedDocumentStatus, numbered from 1 in list order; Read
        // ignores that number and keeps document order instead.
        for (int index = 0; index < message.Details.Count; index++)
        {
            CdarDetail detail = message.Details[index];
            x.WriteStartElement("ram", "SpecifiedDocumentStatus", Ram);
            // The listID attribute is written only together with a reason code, so a ReasonListId
            // without a ReasonCode does not reach the output.
            if (detail.ReasonCode is not null)
            {
                x.WriteStartElement("ram", "ReasonCode", Ram);
                if (detail.ReasonListId is not null) x.WriteAttributeString("listID", detail.ReasonListId);
                x.WriteString(detail.ReasonCode);
                x.WriteEndElement();
            }
            Text("Reason", detail.ReasonText, x);
            Text("SequenceNumeric", (index + 1).ToString(CultureInfo.InvariantCulture), x);
            foreach (CdarCharacteristic characteristic in detail.Characteristics) Characteristic(characteristic, x);
            x.WriteEndElement();
        }
        // These close, in order, ReferenceReferencedDocument, AcknowledgementDocument and the root
        // element.
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteEndDocument();
    }

    /// <summary>
    /// Absent sections are tolerated: every lookup on a null parent yields null, and the three Has
    /// flags record which sections existed, so a caller can tell a missing section from one whose
    /// values are all empty.
    /// </summary>
    public static CdarStatus Read(XElement root)
    {
        XElement? context = Child(root, "ExchangedDocumentContext");
        XElement? exchanged = Child(root, "ExchangedDocument");
        XElement? acknowledgement = Child(root, "AcknowledgementDocument");
        // The invoice reference is looked for only inside the acknowledgement section.
        XElement? reference = Child(acknowledgement, "ReferenceReferencedDocument");
        var message = new CdarStatus
        {
            BusinessProcess = Value(Child(context, "BusinessProcessSpecifiedDocumentContextParameter"), "ID"),
            GuidelineId = Value(Child(context, "GuidelineSpecifiedDocumentContextParameter"), "ID"),
            MessageId = Value(exchanged, "ID"),
            Name = Value(exchanged, "Name"),
            ExchangedDate = DateTimeOf(Child(exchanged, "IssueDateTime")),
            StatusDate = DateTimeOf(Child(acknowledgement, "IssueDateTime")),
            Sender = PartyOf(Child(exchanged, "SenderTradeParty")),
            Issuer = PartyOf(Child(exchanged, "IssuerTradeParty")),
            Recipients = new ReadOnlyCollection<CdarParty>(Children(exchanged, "RecipientTradeParty").Select(PartyOf).OfType<CdarParty>().ToList()),
            AcknowledgementTypeCode = Value(acknowledgement, "TypeCode"),
            InvoiceNumber = Value(reference, "IssuerAssignedID"),
            DocumentStatus = Value(reference, "StatusCode"),
            InvoiceTypeCode = Value(reference, "TypeCode"),
            InvoiceIssueDate = Date(Child(reference, "FormattedIssueDateTime")),
            StatusCode = Value(reference, "ProcessConditionCode"),
            InvoiceIssuer = PartyOf(Child(reference, "IssuerTradeParty")),
            Details = new ReadOnlyCollection<CdarDetail>(Children(reference, "SpecifiedDocumentStatus").Select(DetailOf).ToList()),
            HasExchangedDocument = exchanged is not null,
            HasAcknowledgement = acknowledgement is not null,
            HasReference = reference is not null
        };
        return message;
    }

    private static CdarDetail DetailOf(XElement status)
    {
        XElement? reason = Child(status, "ReasonCode");
        // The list id comes from the ReasonCode element even when its text is blank, so a detail
        // can carry a list id together with a null code.
        return new CdarDetail(Value(status, "ReasonCode"), ((string?)reason?.Attribute("listID"))?.Trim(), Value(status, "Reason"),
            new ReadOnlyCollection<CdarCharacteristic>(Children(status, "SpecifiedDocumentCharacteristic").Select(CharacteristicOf).ToList()));
    }

    private static CdarCharacteristic CharacteristicOf(XElement characteristic)
    {
        // The last argument is true when either value element exists, even if its text did not
        // parse as a number.
        XElement? amount = Child(characteristic, "ValueAmount"), percent = Child(characteristic, "ValuePercent");
        return new CdarCharacteristic(Value(characteristic, "TypeCode"), Number(amount?.Value.Trim()), ((string?)amount?.Attribute("currencyID"))?.Trim(),
            Date(Child(characteristic, "ValueDateTime")), Number(percent?.Value.Trim()), amount is not null || percent is not null);
    }

    private static CdarParty? PartyOf(XElement? party)
    {
        if (party is null) return null;
        // GlobalID is preferred and ID is the fallback; Write only ever produces GlobalID.
        return new CdarParty(Identifier(Child(party, "GlobalID") ?? Child(party, "ID")), Value(party, "Name"), Value(party, "RoleCode"),
            Identifier(Child(Child(party, "URIUniversalCommunication"), "URIID")));
    }

    private static PartyIdentifier? Identifier(XElement? id)
    {
        string? value = id?.Value.Trim();
        // An identifier with empty or blank text is dropped, and its scheme goes with it.
        return string.IsNullOrEmpty(value) ? null : new PartyIdentifier(value, ((string?)id!.Attribute("schemeID"))?.Trim());
    }

    /// <summary>
    /// Matches on the local name alone, in any namespace, and returns the first match in document
    /// order.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    private static IEnumerable<XElement> Children(XElement? parent, string localName) =>
        parent?.Elements().Where(e => e.Name.LocalName == localName) ?? [];

    private static string? Value(XElement? parent, string localName)
    {
        string? value = Child(parent, localName)?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Only an optional sign and a decimal point are accepted, in the invariant culture: 12.50 and
    /// -3 parse, while 1,000, 1e3 and null text all yield null.
    /// </summary>
    private static decimal? Number(string? text) => decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) ? value : null;
    /// <summary>
    /// The day is taken from the UTC instant; because the texts carry no offset, this is the day as
    /// written.
    /// </summary>
    private static DateOnly? Date(XElement? holder) => DateTimeOf(holder) is { } instant ? DateOnly.FromDateTime(instant.UtcDateTime) : null;

    /// <summary>A date-time element, read as a whole day or to the minute or second, in UTC.</summary>
    private static DateTimeOffset? DateTimeOf(XElement? holder)
    {
        // The length of the trimmed text picks the pattern, and the format attribute is not
        // consulted: the 14 digits written by Date read back, while a 10-digit text yields null.
        string? text = Child(holder, "DateTimeString")?.Value.Trim();
        string? format = text?.Length switch
        {
            8 => "yyyyMMdd",
            12 => "yyyyMMddHHmm",
            14 => "yyyyMMddHHmmss",
            _ => null
        };
        // The texts carry no offset, so they are taken as UTC.
        return format is not null && DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime instant)
            ? new DateTimeOffset(instant, TimeSpan.Zero) : null;
    }

    /// <summary>
    /// A null value produces no element at all, while an empty string still produces an empty
    /// element.
    /// </summary>
    private static void Text(string name, string? value, XmlWriter x) { if (value is not null) x.WriteElementString("ram", name, Ram, value); }

    private static void Date(string name, DateTimeOffset value, XmlWriter x)
    {
        x.WriteStartElement("ram", name, Ram);
        x.WriteStartElement("udt", "DateTimeString", Udt);
        x.WriteAttributeString("format", "204");
        // When called from Write the value is already in UTC, so the stamp has no offset to lose.
        x.WriteString(value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        x.WriteEndElement();
        x.WriteEndElement();
    }

    private static void WriteParty(string name, CdarParty? party, XmlWriter x)
    {
        if (party is null) return;
        x.WriteStartElement("ram", name, Ram);
        Identifier("GlobalID", party.Id, x);
        Text("Name", party.Name, x);
        Text("RoleCode", party.RoleCode, x);
        if (party.Address is { } address)
        {
            x.WriteStartElement("ram", "URIUniversalCommunication", Ram);
            Identifier("URIID", address, x);
            x.WriteEndElement();
        }
        x.WriteEndElement();
    }

    private static void Identifier(string name, PartyIdentifier? id, XmlWriter x)
    {
        if (id is null) return;
        x.WriteStartElement("ram", name, Ram);
        // schemeID is optional, but the identifier text itself is always written.
        if (id.Scheme is not null) x.WriteAttributeString("schemeID", id.Scheme);
        x.WriteString(id.Value);
        x.WriteEndElement();
    }

    private static void Characteristic(CdarCharacteristic c, XmlWriter x)
    {
        x.WriteStartElement("ram", "SpecifiedDocumentCharacteristic", Ram);
        Text("TypeCode", c.TypeCode, x);
        // Each value part is optional; the currency is written only with an amount, so a currency
        // without an amount does not appear in the output.
        if (c.Amount is { } amount)
        {
            x.WriteStartElement("ram", "ValueAmount", Ram);
            if (c.Currency is not null) x.WriteAttributeString("currencyID", c.Currency);
            x.WriteString(XmlText.Amount(amount));
            x.WriteEndElement();
        }
        if (c.Date is { } date)
        {
            x.WriteStartElement("ram", "ValueDateTime", Ram);
            x.WriteStartElement("udt", "DateTimeString", Udt);
            x.WriteAttributeString("format", "102");
            x.WriteString(XmlText.CompactDate(date));
            x.WriteEndElement();
            x.WriteEndElement();
        }
        // The rate goes through Text, so it becomes a ram:ValuePercent element holding the
        // formatted number.
        if (c.Rate is { } rate) Text("ValuePercent", XmlText.Number(rate), x);
        x.WriteEndElement();
    }
}

/*
 * Converts between the invoice-status model and the Italian SDI notification XML. Write checks the
 * status message against the limits of a NotificaEsitoCommittente before anything is written, then
 * writes the elements in a fixed order. Description and DescriptionTooLong use the same "; " join
 * of the non-null reason texts, so a caller can learn beforehand whether Write will shorten the
 * text. Read maps the root's local name to an SDI outcome code and gathers the error list and the
 * free description as reasons. For a NotificaEsito the outcome fields sit inside an
 * EsitoCommittente child, so lookups fall back between that element and the root.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The writer and the reader of the SDI notifications about an invoice: NotificaEsitoCommittente from the
/// committente towards the SDI, and the receipts and outcome notifications back from the SDI.
/// </summary>
internal static class SdiNotificationXml
{
    /// <summary>
    /// Subject used in every error message and passed to the StatusXmlText helpers.
    /// </summary>
    private const string Name = "An SDI outcome";

    /// <summary>The most digits the SDI identifier takes.</summary>
    internal const int MaxTransmissionDigits = 12;

    /// <summary>The longest invoice number that takes: twenty Basic Latin characters at most.</summary>
    internal const int MaxInvoiceNumber = 20;

    /// <summary>The longest description of an outcome reason: 255 characters at most.</summary>
    internal const int MaxDescription = 255;

    /// <summary>The longest message identifier a signal carries towards the SDI: 14 characters at most.</summary>
    internal const int MaxMessageId = 14;

    /// <summary>Writes the committente's signal about an acknowledged Italian invoice.</summary>
    public static void Write(InvoiceStatusMessage m, Stream output)
    {
        // The status code is resolved first, so an unsupported status fails before the identifier
        // is checked.
        var outcome = StatusXmlText.StatusCode(m, InvoiceStatusSyntax.SdiNotification, Name);
        var identificativo = StatusXmlText.Required(m.TransmissionId, "SDI identifier (TransmissionId)", Name).Trim();
        // Trim strips only the ends, so a sign, a dot or an inner space still counts as a
        // non-digit and is rejected.
        if (identificativo.AsSpan().ContainsAnyExceptInRange('0', '9'))
        {
            throw new ArgumentException("An SDI outcome needs a numeric SDI identifier (TransmissionId); '"
                                        + identificativo + "' is not a whole number.", nameof(m));
        }
        // For example, a 13-digit identifier is rejected, while one of 12 digits passes.
        if (identificativo.Length > MaxTransmissionDigits)
        {
            throw new ArgumentException(
                $"{Name} takes an SDI identifier (TransmissionId) of at most {MaxTransmissionDigits} digits; "
                + $"'{identificativo}' has {identificativo.Length}.", nameof(m));
        }
        // The number is validated only when the issue date is also present, the same condition
        // under which RiferimentoFattura is written; otherwise it is left out unchecked.
        if (!string.IsNullOrWhiteSpace(m.InvoiceNumber) && m.InvoiceIssueDate is not null)
        {
            // Every character must lie in U+0000 to U+007F, so a number with an accented letter
            // fails even when it has 20 characters or fewer.
            if (m.InvoiceNumber.Length > MaxInvoiceNumber
                || m.InvoiceNumber.AsSpan().ContainsAnyExceptInRange('\0', '\u007F'))
            {
                throw new ArgumentException(
                    $"{Name} takes an invoice number (InvoiceNumber) of 1 to {MaxInvoiceNumber} Basic Latin "
                    + $"characters; '{m.InvoiceNumber}' is not one.", nameof(m));
            }
        }
        // A null MessageId leaves the element out, while an empty one is rejected instead of being
        // written empty.
        if (m.MessageId is not null && (m.MessageId.Length is 0 || m.MessageId.Length > MaxMessageId))
        {
            throw new ArgumentException(
                $"{Name} takes a message identifier (MessageId) of 1 to {MaxMessageId} characters; "
                + $"'{m.MessageId}' has {m.MessageId.Length}.", nameof(m));
        }
        using var xml = XmlWriter.Create(output, XmlText.Settings);
        xml.WriteStartDocument();
        xml.WriteStartElement("types", "NotificaEsitoCommittente", "http://www.fatturapa.gov.it/sdi/messaggi/v1.0");
        xml.WriteAttributeString("versione", "1.0");
        xml.WriteElementString("IdentificativoSdI", identificativo);
        if (!string.IsNullOrWhiteSpace(m.InvoiceNumber) && m.InvoiceIssueDate is { } issued)
        {
            xml.WriteStartElement("RiferimentoFattura");
            xml.WriteElementString("NumeroFattura", m.InvoiceNumber);
            // The year is formatted with the invariant culture and padded to four digits, so a
            // year below 1000 still gets four characters.
            xml.WriteElementString("AnnoFattura", issued.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture));
            xml.WriteEndElement();
        }
        xml.WriteElementString("Esito", outcome);
        // Reasons without text are dropped here, matching the join in DescriptionTooLong.
        var reasons = m.Reasons.Select(r => r.Text).Where(t => t is not null).ToList();
        if (reasons is { Count: > 0 })
        {
            // Description shortens the joined reasons to at most 255 characters.
            xml.WriteElementString("Descrizione", Description(reasons!));
        }
        if (m.MessageId is not null)
        {
            xml.WriteElementString("MessageIdCommittente", m.MessageId);
        }
        xml.WriteEndElement();
        xml.WriteEndDocument();
    }

    /// <summary>
    /// The reasons a signal joins into its Descrizione element: at most 255 characters together, so a cut
    /// between two characters of a surrogate pair would write an invalid string and is moved in front of the
    /// pair.
    /// </summary>
    internal static string Description(IEnumerable<string> texts)
    {
        // Reasons "A" and "B" join to "A; B", four characters.
        var description = string.Join("; ", texts);
        if (description.Length <= MaxDescription)
        {
            return description;
        }
        // If index 254 holds a high surrogate, the cut moves to 254 and the whole pair at 254 and
        // 255 is dropped; otherwise exactly 255 characters are kept.
        var cut = char.IsHighSurrogate(description[MaxDescription - 1]) ? MaxDescription - 1 : MaxDescription;
        return description[..cut];
    }

    /// <summary>Whether the reasons of a status are joined into more than the 255 characters a Descrizione takes.</summary>
    internal static bool DescriptionTooLong(InvoiceStatusMessage m)
    {
        // Same join as Description without the cut, so this is true exactly when Description would
        // shorten the text.
        return string.Join("; ", m.Reasons.Select(r => r.Text).Where(t => t is not null)).Length > MaxDescription;
    }

    /// <summary>Reads the SDI notification about an Italian invoice: any of the seven notification kinds.</summary>
    public static InvoiceStatusDocument Read(XElement root)
    {
        // Only the local name is compared, so the element's namespace does not affect which kind
        // is recognized.
        string name = root.Name.LocalName;
        // For any kind other than NotificaEsito, outcome is the root itself; a NotificaEsito
        // without EsitoCommittente leaves it null and fails at the Esito lookup.
        var outcome = name == "NotificaEsito" ? root.Element("EsitoCommittente") : root;
        // The five receipt kinds carry fixed codes, and only the two outcome kinds take their code
        // from the Esito element.
        string code = name switch
        {
            "RicevutaConsegna" => "RC",
            "NotificaMancataConsegna" => "MC",
            "AttestazioneTrasmissioneFattura" => "AT",
            "NotificaScarto" => "NS",
            "NotificaDecorrenzaTermini" => "DT",
            "NotificaEsito" or "NotificaEsitoCommittente" =>
                StatusXmlText.Text(outcome?.Element("Esito"))
                ?? throw new EInvoiceFormatException($"The SDI notification {name} has no Esito."),
            _ => throw new EInvoiceFormatException($"The SDI message {name} is no notification about an invoice."),
        };
        // An Esito value that FromSdi does not know becomes a format error instead of a null
        // status.
        var status = InvoiceStatusCodes.FromSdi(code)
                     ?? throw new EInvoiceFormatException($"The SDI {name} has the unknown outcome code '{code}'.");
        var reasons = new List<InvoiceStatusReason>();
        // Each Errore yields one reason with its code, description and suggestion, and a missing
        // ListaErrori adds none.
        if (root.Element("ListaErrori")?.Elements("Errore") is { } errors)
        {
            foreach (var error in errors)
            {
                reasons.Add(new InvoiceStatusReason(
                    StatusXmlText.Text(error.Element("Codice")),
                    StatusXmlText.Text(error.Element("Descrizione")),
                    null)
                {
                    Suggestion = StatusXmlText.Text(error.Element("Suggerimento")),
                });
            }
        }
        // The free description is added after the listed errors, so error reasons come first.
        if (StatusXmlText.Text((outcome ?? root).Element("Descrizione")) is { } description)
        {
            reasons.Add(new InvoiceStatusReason(null, description, null));
        }
        // The invoice reference is looked up in the outcome element first, then in the root.
        var invoice = (outcome ?? root).Element("RiferimentoFattura") ?? root.Element("RiferimentoFattura");
        var number = invoice is null ? null : invoice.Element("NumeroFattura");
        var receiver = root.Element("Destinatario");
        var message = new InvoiceStatusMessage
        {
            Status = status,
            StatusCode = code,
            MessageId = StatusXmlText.Text(root.Element("MessageId"))
                        ?? StatusXmlText.Text(outcome?.Element("MessageIdCommittente")),
            IssuedAt = StatusXmlText.DateTime(StatusXmlText.Text(root.Element("DataOraConsegna"))
                                              ?? StatusXmlText.Text(root.Element("DataOraRicezione"))),
            TransmissionId = StatusXmlText.Text(root.Element("IdentificativoSdI"))
                             ?? StatusXmlText.Text(outcome?.Element("IdentificativoSdI")),
            FileName = StatusXmlText.Text(root.Element("NomeFile")),
            InvoiceNumber = StatusXmlText.Text(number),
            Receiver = receiver is null ? null : new InvoiceStatusParty(StatusXmlText.Text(receiver.Element("Descrizione")))
            {
                // The receiver gets an identifier only when Destinatario has a Codice.
                Identifier = StatusXmlText.Text(receiver.Element("Codice")) is { } code2
                    ? new PartyIdentifier(code2, null)
                    : null,
            },
            Reasons = reasons,
            Note = StatusXmlText.Text(root.Element("Note")),
        };
        // The root's local name is kept with the result, so the exact notification kind stays
        // known after mapping.
        return new InvoiceStatusDocument(message, InvoiceStatusSyntax.SdiNotification, name);
    }
}

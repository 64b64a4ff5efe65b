using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Writes and reads the invoice status messages. One class carries the
/// status and the reader of every known status syntax — Peppol Invoice Response,
/// CDAR, Italian SDI, Spanish status message and Croatian e-reporting — on the same
/// <see cref="InvoiceStatusMessage"/>. Reading detects the syntax from the root
/// element; a Croatian request carrying several reports comes back as several
/// messages.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static partial class InvoiceStatusXml
{
    /// <summary>How many statuses one message holds.</summary>
    public static readonly int MaxStatusesPerMessage = 100;

    /// <summary>Serializes the status in <paramref name="syntax"/>.</summary>
    public static byte[] Write(InvoiceStatusMessage message, InvoiceStatusSyntax syntax)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);
        using var sw = new MemoryStream();
        switch (syntax)
        {
            case InvoiceStatusSyntax.PeppolInvoiceResponse:
                PeppolResponseXml.Write(message, sw);
                break;
            case InvoiceStatusSyntax.Cdar:
                CdarStatusXml.Write(message, sw);
                break;
            case InvoiceStatusSyntax.SdiNotification:
                SdiNotificationXml.Write(message, sw);
                break;
            case InvoiceStatusSyntax.SpainUbl:
                SpainStatusXml.Write(message, sw);
                break;
            case InvoiceStatusSyntax.CroatiaEReporting:
                CroatiaStatusXml.Write(message, sw);
                break;
            case InvoiceStatusSyntax.PeppolMessageLevelResponse:
                // Nothing is written to the stream before this throw.
                throw new NotSupportedException(
                    "The Peppol Message Level Response is read only; the access point writes it.");
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(syntax), syntax, "Unknown invoice status syntax.");
        }
        return sw.ToArray();
    }

    /// <summary>
    /// Serializes several statuses: a Croatian or Spanish request holds up to
    /// <see cref="MaxStatusesPerMessage"/>,
    /// and one status only when the syntax carries one per message.
    /// </summary>
    public static byte[] WriteAll(IReadOnlyList<InvoiceStatusMessage> messages, InvoiceStatusSyntax syntax)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(messages);
        // Nulls are checked before the count checks, so the exception names the index of the null
        // entry.
        for (var n = 0; n < messages.Count; n++)
            ArgumentNullException.ThrowIfNull(messages[n], $"{nameof(messages)}[{n}]");
        // An empty list is refused here; otherwise it would reach the writers with no status 1 to
        // give the envelope.
        if (messages.Count == 0)
            throw new ArgumentException("There is no status to write.", nameof(messages));
        // A single status goes to Write, so any writable syntax takes a one-element list, and the
        // several-status checks below never run for it.
        if (messages.Count == 1)
            return Write(messages[0], syntax);
        if (syntax is not (InvoiceStatusSyntax.CroatiaEReporting or InvoiceStatusSyntax.SpainUbl))
        {
            throw syntax == InvoiceStatusSyntax.PeppolMessageLevelResponse
                ? new NotSupportedException(
                    "The Peppol Message Level Response is read only; the access point writes it.")
                : new ArgumentException(
                    "The syntax " + InvoiceStatusJson.SyntaxName(syntax) + " carries one status per message; "
                    + "only spain-ubl and croatia-ereporting carry several.",
                    nameof(syntax));
        }

        // 100 statuses pass and 101 fail, before any envelope check runs.
        if (messages.Count > MaxStatusesPerMessage)
        {
            throw new ArgumentException(
                $"One message carries at most {MaxStatusesPerMessage} statuses; there are {messages.Count}.",
                nameof(messages));
        }

        // the first status gives the envelope that all the others must share
        var sender = messages[0];
        // After the guard above, a false value here means the Croatian syntax.
        var madrid = syntax == InvoiceStatusSyntax.SpainUbl;
        var distinct = new HashSet<(string? Invoice, DateOnly? IssueDate, string? Issuer, string Code)>();
        // The index lives outside the loop so that Same, a local function, reports the number of
        // the status that failed; the message says "Status 3" for index 2.
        var i = 0;
        for (; i < messages.Count; i++)
        {
            var t = messages[i];
            Same(t.MessageId, sender.MessageId, "message identifier (MessageId)");
            Same(t.IssuedAt, sender.IssuedAt, "issue time (IssuedAt)");
            if (madrid)
            {
                Same(t.Note, sender.Note, "note (Note)");
                Same(t.Sender, sender.Sender, "sender (Sender)");
                Same(t.Receiver, sender.Receiver, "receiver (Receiver)");
                // a Spanish message holds the statuses of one side, buyer or seller but not both
                if (IsSellerStatus(t) != IsSellerStatus(sender))
                {
                    throw new ArgumentException(
                        $"Status {i + 1} is a status of the {(IsSellerStatus(t) ? "seller" : "buyer")}, "
                        + $"status 1 of the {(IsSellerStatus(sender) ? "seller" : "buyer")}: "
                        + "the buyer (payment, rejection) and the seller (collection, non-payment) send separate messages.",
                        nameof(messages));
                }

                // For the Spanish syntax this lets a withdrawal code through, and it throws for a
                // status that has no Spanish code.
                var spanishCode = StatusXmlText.StatusCode(t, syntax, "A Spanish status message");
                // The key trims the invoice number and issuer identifier, so "F-7" and "F-7 "
                // count as one invoice. The same invoice may appear again with another action
                // code, but not with the same code twice.
                if (!distinct.Add((t.InvoiceNumber?.Trim(), t.InvoiceIssueDate, t.InvoiceIssuer?.Identifier?.Value.Trim(), spanishCode)))
                {
                    throw new ArgumentException(
                        $"Status {i + 1} repeats the action {spanishCode} on the invoice {t.InvoiceNumber}; "
                        + "one message holds each action once per invoice.",
                        nameof(messages));
                }
            }
            else if (t.Status != sender.Status)
            {
                throw new ArgumentException(
                    $"Status {i + 1} is {t.Status}, status 1 is {sender.Status}: "
                    + "a Croatian request holds payment reports or rejection reports, not both.",
                    nameof(messages));
            }
        }

        using var sw = new MemoryStream();
        if (madrid)
        {
            SpainStatusXml.WriteAll(messages, sw);
        }
        else
        {
            CroatiaStatusXml.WriteAll(messages, sw);
        }

        return sw.ToArray();

        bool IsSellerStatus(InvoiceStatusMessage m) =>
            m.Status is InvoiceStatus.Collected or InvoiceStatus.Unpaid;

        // the statuses of one message share its envelope: a statement has one sender,
        // one receiver, one issue time and one number
        void Same<T>(T value, T expected, string field)
        {
            // Uses the type's default equality, so two null values count as equal, and strings
            // compare by exact characters with no trimming.
            if (!EqualityComparer<T>.Default.Equals(value, expected))
            {
                throw new ArgumentException(
                    $"Status {i + 1} has another {field} than status 1; the statuses of one message share it.",
                    nameof(messages));
            }
        }
    }

    /// <summary>
    /// Reads a status XML, detecting the syntax from the root element;
    /// options: see <see cref="EInvoiceReadOptions"/>.
    /// </summary>
    public static InvoiceStatusDocument Read(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        // Only the first result is returned, so a Croatian request with several reports loses all
        // but its first here; ReadAll returns them all.
        return ReadRoot(xml, options)[0];
    }

    /// <summary>
    /// Reads a status XML, detecting the syntax from the root element; a Croatian
    /// request carrying several reports comes back as several messages; options: see
    /// <see cref="EInvoiceReadOptions"/>.
    /// </summary>
    public static IReadOnlyList<InvoiceStatusDocument> ReadAll(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        return ReadRoot(xml, options);
    }

    /// <summary>
    /// Reads a Croatian request whose response is carried in the request itself.
    /// <paramref name="options"/>: see <see cref="EInvoiceReadOptions"/>.
    /// </summary>
    public static CroatiaReportingResponse ReadCroatianResponse(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        using var source = EInvoiceXmlReader.OpenRead(xml);
        var document = EInvoiceXmlReader.LoadDocument(source, options);
        var root = document.Root ?? throw new EInvoiceFormatException("The XML has no root element.");
        return CroatiaResponseXml.Read(root);
    }

    private static List<InvoiceStatusDocument> ReadRoot(ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options)
    {
        using var source = EInvoiceXmlReader.OpenRead(xml);
        var document = EInvoiceXmlReader.LoadDocument(source, options);
        var root = document.Root ?? throw new EInvoiceFormatException("The status XML has no root element.");

        // The Croatian request is recognised by its root name alone, before any of the namespace
        // checks below.
        if (CroatiaStatusXml.IsRequest(root.Name))
        {
            return CroatiaStatusXml.ReadAll(root);
        }

        // the Spanish status message has the UBL ApplicationResponse root too, so it is
        // picked out by its response code before the Peppol reading that would take it for one
        if (root.Name.NamespaceName == "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2"
            && root.Name.LocalName == "ApplicationResponse"
            && SpainStatusXml.IsSpanishCode(SpanishResponseCode(root)))
        {
            return SpainStatusXml.ReadAll(root);
        }

        // SDI matches on the namespace alone, whatever the root's local name; the other two also
        // need the local name.
        InvoiceStatusDocument reading = root.Name.NamespaceName switch
        {
            "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" when root.Name.LocalName == "ApplicationResponse"
                => PeppolResponseXml.Read(root),
            "urn:un:unece:uncefact:data:standard:CrossDomainAcknowledgementAndResponse:100" when root.Name.LocalName == "CrossDomainAcknowledgementAndResponse"
                => CdarStatusXml.Read(root),
            "http://www.fatturapa.gov.it/sdi/messaggi/v1.0" => SdiNotificationXml.Read(root),
            _ => throw new EInvoiceFormatException(
                $"The root element {root.Name} is no Peppol ApplicationResponse, Spanish status message, CDAR, SDI notification "
                + "or Croatian e-reporting request."),
        };
        return [reading];
    }

    // the response code of the UBL root, where Peppol has its own response code too
    private static string? SpanishResponseCode(XElement root)
    {
        // The path is DocumentResponse, then Response, then ResponseCode. A missing element at any
        // step gives null, which IsSpanishCode then judges.
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        return StatusXmlText.Text(
            root.Element(cac + "DocumentResponse")?.Element(cac + "Response")?.Element(cbc + "ResponseCode"));
    }

    /// <summary>
    /// Reads a status XML and writes it in another syntax: every code the reader can
    /// classify becomes the target's code, and what has no place there is reported by
    /// <see cref="Losses(InvoiceStatusMessage,InvoiceStatusSyntax,EInvoiceReportLanguage)"/>. Keeps only the
    /// first message of a several-message statement.
    /// </summary>
    public static byte[] Convert(ReadOnlyMemory<byte> xml, InvoiceStatusSyntax target, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        // Read keeps only the first message, and the converted output carries no list of losses;
        // callers call Losses for that.
        return Write(Read(xml, options).Message, target);
    }

    /// <summary>
    /// Everything the writer of <paramref name="syntax"/> will not store, in English.
    /// </summary>
    public static IReadOnlyList<string> Losses(InvoiceStatusMessage message, InvoiceStatusSyntax syntax)
    {
        License.Require(LicensedFeature.EInvoicing);
        return Losses(message, syntax, EInvoiceReportLanguage.English);
    }

    /// <summary>Everything the writer of <paramref name="syntax"/> will not store, in <paramref name="language"/>.</summary>
    public static IReadOnlyList<string> Losses(InvoiceStatusMessage message, InvoiceStatusSyntax syntax, EInvoiceReportLanguage language)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);
        var losses = new List<string>();
        foreach (var loss in LossesOf(message, syntax))
        {
            losses.Add(InvoiceStatusLossTexts.Format(loss, syntax, language));
        }

        // Wrapped so a caller cannot cast the result back to a List and change it.
        return new ReadOnlyCollection<string>(losses);
    }

    /// <summary>
    /// What the writer of <paramref name="syntax"/> loses of the message: the status itself where the syntax has
    /// no code for it or cannot withdraw one, a code written in place of the incoming one, and the fields the
    /// syntax has no room for.
    /// </summary>
    private static List<InvoiceStatusLoss> LossesOf(InvoiceStatusMessage message, InvoiceStatusSyntax syntax)
    {
        var losses = new List<InvoiceStatusLoss>();
        void Drop(bool lost, InvoiceStatusField field)
        {
            if (lost) losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.Dropped, null, null, field));
        }

        // The Message Level Response is only ever read; it has no code for any status.
        if (syntax == InvoiceStatusSyntax.PeppolMessageLevelResponse)
        {
            losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.ReadOnly));
            return losses;
        }
        // As StatusCode refuses them: a withdrawal outside the Spanish syntax, and a status without a code.
        if (syntax != InvoiceStatusSyntax.SpainUbl && InvoiceStatusCodes.IsWithdrawal(message))
        {
            losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.Withdrawal, message.StatusCode!.Trim()));
            return losses;
        }
        if (InvoiceStatusCodes.WrittenCode(message, syntax) is not { } written)
        {
            losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.NoCode, message.Status.ToString()));
            return losses;
        }
        if (message.StatusCode?.Trim() is { Length: > 0 } incoming && incoming != written)
            losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.CodeChanges, incoming, written));

        if (syntax == InvoiceStatusSyntax.CroatiaEReporting)
            CroatiaLosses(message, losses, Drop);
        return losses;
    }

    private static void CroatiaLosses(InvoiceStatusMessage message, List<InvoiceStatusLoss> losses, Action<bool, InvoiceStatusField> drop)
    {
        // the Croatian report holds no type code, transmission, file name, note or
        // party details; amounts only on a payment report
        var collected = message.Status == InvoiceStatus.Collected;
        drop(message.InvoiceTypeCode is not null, InvoiceStatusField.InvoiceTypeCode);
        drop(message.TransmissionId is not null, InvoiceStatusField.TransmissionId);
        drop(message.FileName is not null, InvoiceStatusField.FileName);
        drop(message.Note is not null, InvoiceStatusField.Note);
        // A party that carries only its identifier is not reported; only a name, endpoint or
        // contact counts as lost.
        drop(PartiesOf(message).Any(p => p is not null && (p.Name is not null || p.EndpointId is not null || p.Contact is not null)), InvoiceStatusField.PartyDetails);
        drop(!collected && message.Amounts.Count > 0, InvoiceStatusField.Amounts);
        // On a payment report one amount without SettledAt is kept whole. A second amount, or any
        // settlement time, is reported as a lost split.
        drop(collected && (message.Amounts.Count > 1 || message.Amounts.Any(a => a.SettledAt is not null)), InvoiceStatusField.AmountSplit);
        drop(message.Reasons.Any(r => r.Field is not null || r.Value is not null), InvoiceStatusField.ReasonFieldOrValue);
        drop(message.Reasons.Any(r => r.Suggestion is not null), InvoiceStatusField.ReasonSuggestion);
        if (collected)
        {
            // the payment report holds reasons only as payment means
            drop(message.Reasons.Any(r => CroatiaStatusXml.PaymentMeansOf(r) is null), InvoiceStatusField.Reasons);
            // The rejection-code checks below apply only to statuses other than Collected.
            return;
        }

        // the rejection report holds only rejection codes: any other code is dropped
        foreach (var r in message.Reasons.Where(r => r.Code is not null && CroatiaStatusXml.RejectionCodeOf(r) is null))
        {
            losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.ReasonCodeDropped, r.Code!.Trim(), null, InvoiceStatusField.Amounts));
        }

        // without any rejection code the report falls back to the code O
        if (!message.Reasons.Any(r => CroatiaStatusXml.RejectionCodeOf(r) is not null))
        {
            // This is also reported when the message has no reasons at all.
            losses.Add(new InvoiceStatusLoss(InvoiceStatusLossKind.DefaultReasonCode, "O", null, InvoiceStatusField.Amounts));
        }
    }

    private static InvoiceStatusParty?[] PartiesOf(InvoiceStatusMessage message) =>
        [message.Sender, message.Receiver, message.InvoiceIssuer, message.InvoiceRecipient];
}

internal static class StatusXmlText
{
    public static string Required(string? value, string field, string syntax)
    {
        // A whitespace-only value counts as missing, but a value that passes is returned
        // untrimmed.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new ArgumentException(syntax + " needs the " + field + ".");
    }

    // the written code of a status, refusing a withdrawal from a syntax that sends
    // one message per status: without the refusal the withdrawal's reason would be
    // written as the new status's reason
    public static string StatusCode(InvoiceStatusMessage message, InvoiceStatusSyntax syntax, string name)
    {
        // The Spanish syntax is the only one that lets a withdrawal code through.
        if (syntax != InvoiceStatusSyntax.SpainUbl && InvoiceStatusCodes.IsWithdrawal(message))
        {
            throw new ArgumentException(
                name + " cannot withdraw an earlier status; the status code " + message.StatusCode!.Trim()
                + " is a withdrawal, which only the Spanish status message carries.",
                nameof(message));
        }

        return InvoiceStatusCodes.WrittenCode(message, syntax)
            ?? throw new ArgumentException($"{name} has no code for the status {message.Status}.", nameof(message));
    }

    public static string? Text(XElement? element)
    {
        var value = element?.Value.Trim();
        // A missing element and one holding only whitespace both give null.
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// The format is exact, so a one-digit month or day fails. Text that cannot be parsed gives
    /// null rather than throwing.
    /// </summary>
    public static DateOnly? IsoDate(string? text) =>
        text is not null && DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    public static DateOnly? CompactDate(string? text) =>
        text is not null && DateOnly.TryParseExact(text.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Text with no offset is read as UTC.
    /// </summary>
    public static DateTimeOffset? DateTime(string? text) =>
        text is not null && System.DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>
    /// Invariant number style: a comma is a thousands separator and an exponent is refused, so
    /// "1,234.50" reads as 1234.50 and "1.5e3" gives null.
    /// </summary>
    public static decimal? Number(string? text) =>
        text is not null && decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
}

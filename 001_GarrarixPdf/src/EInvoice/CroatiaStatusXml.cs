using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Transportno izvješće o naplati računa (EvidentirajNaplatuZahtjev) and Transportno izvješće o
/// odbijanju računa (EvidentirajOdbijanjeZahtjev) of the Croatian e-reporting system, version 1.3 of
/// the Tax Administration. A status message of this class written to that syntax is the Croatian
/// payment report or the Croatian rejection report, and is read back the same way. One message is
/// one report. A payment report has no line for the reason and carries only the payment means of the
/// reason; a rejection report has no line for the amount, the reason carries the rejection type
/// (N, U or O) and the reason text is required.
/// </summary>
/// <remarks>
/// Transportno_izvjesce_o_naplati_racuna_v1_3/EvidentirajNaplatuZahtjev.xsd and
/// .../EvidentirajOdbijanjeZahtjev.xsd, with their shared types in
/// Tipovi_transportnih_izvjesca_v1_3/Tip_transportno_izvjesce_zahtjev.xsd, and the guide
/// 116_E-Izvjestavanje_za_E-Racun_Transportni_slojevi_sa_klascifikacijama_v1.3.pdf, both in data/.
/// </remarks>
internal static class CroatiaStatusXml
{
    /// <summary>The syntax, for the reasons.</summary>
    private const string Name = "A Croatian e-reporting message";

    /// <summary>The prefix bound to the namespace of the syntax.</summary>
    private const string Prefix = "eiz";

    /// <summary>The namespace of the syntax.</summary>
    private const string Namespace = "http://www.porezna-uprava.gov.hr/fin/2024/types/eIzvjestavanje";

    /// <summary>The code list of the payment means.</summary>
    private const string PaymentMeansList = "HR-nacinPlacanja";

    /// <summary>The code list of the rejection types.</summary>
    private const string RejectionReasonList = "HR-vrstaRazlogaOdbijanja";

    /// <summary>The only currency of the amount paid.</summary>
    private const string AmountCurrency = "EUR";

    /// <summary>At most this many characters for the invoice number.</summary>
    private const int InvoiceNumberLength = 100;

    /// <summary>At most this many characters for the reason text of a rejection.</summary>
    private const int RejectionReasonLength = 1024;

    /// <summary>The number of digits of an OIB.</summary>
    private const int OibLength = 11;

    /// <summary>
    /// The root element of the syntax: EvidentirajNaplatuZahtjev for a payment report,
    /// EvidentirajOdbijanjeZahtjev for a rejection report.
    /// </summary>
    private static string RootOf(string record) =>
        record == "Naplata" ? "EvidentirajNaplatuZahtjev" : "EvidentirajOdbijanjeZahtjev";

    /// <summary>Whether an element is a message root of this syntax.</summary>
    public static bool IsRequest(XName name) =>
        name.NamespaceName == Namespace &&
        name.LocalName is "EvidentirajNaplatuZahtjev" or "EvidentirajOdbijanjeZahtjev";

    /// <summary>
    /// The reason code of a reason regarding the Croatian rejection types, or null when the reason
    /// is not one.
    /// </summary>
    public static string? RejectionCodeOf(InvoiceStatusReason reason)
    {
        // Trimmed, then matched case-sensitively against N, U and O.
        var code = reason.Code?.Trim();
        if (code is null || !RejectionCodes.Contains(code)) return null;
        // A reason without a list still counts, but one on another list does not, so a payment
        // means "O" on HR-nacinPlacanja is never taken for the rejection type "O".
        return reason.ListId is null or "HR-vrstaRazlogaOdbijanja" ? code : null;
    }

    /// <summary>
    /// The reason code of a reason regarding the Croatian payment means, or null when the reason is
    /// not one.
    /// </summary>
    public static string? PaymentMeansOf(InvoiceStatusReason reason)
    {
        // Unlike the rejection type, the payment means needs its list, compared untrimmed and
        // case-sensitively. "O" is in both code sets, so a listless "O" is read only as a
        // rejection type.
        if (reason.ListId != PaymentMeansList) return null;
        var code = reason.Code?.Trim();
        return code is not null && PaymentMeans.Contains(code) ? code : null;
    }

    /// <summary>
    /// The OIB of the issuer of the reported invoice: the invoice issuer when carried, otherwise the
    /// party reported upon, the seller of the invoice for a payment report and the buyer for a
    /// rejection report.
    /// </summary>
    public static string? IssuerOib(InvoiceStatusMessage m) =>
        m.InvoiceIssuer?.Identifier?.Value ??
        (m.Status == InvoiceStatus.Collected ? m.Sender : m.Receiver)?.Identifier?.Value;

    /// <summary>
    /// The OIB of the recipient of the reported invoice: the invoice recipient when carried,
    /// otherwise the party that said the state change, the buyer for a payment report and the seller
    /// for a rejection report.
    /// </summary>
    public static string? RecipientOib(InvoiceStatusMessage m) =>
        m.InvoiceRecipient?.Identifier?.Value ??
        (m.Status == InvoiceStatus.Refused ? m.Sender : m.Receiver)?.Identifier?.Value;

    /// <summary>Writes the Croatian payment or rejection report, as UTF-8 without a byte order mark.</summary>
    public static void Write(InvoiceStatusMessage m, Stream output) => WriteAll([m], output);

    /// <summary>Writes one Croatian report, as UTF-8 without a byte order mark.</summary>
    public static void WriteAll(IReadOnlyList<InvoiceStatusMessage> all, Stream output)
    {
        // At least one message is needed. The id and the sending time come from the first message
        // alone; those of the others are not written.
        var first = all[0];
        var messageId = StatusXmlText.Required(first.MessageId,
            "message identifier (MessageId), written as the attribute id", Name);
        var issuedAt = first.IssuedAt ??
            throw new ArgumentException("A Croatian e-reporting message needs the issue time (IssuedAt).");
        // Checked as local Croatian time against midnight of each bound. 2025-12-31T23:30Z is
        // 2026-01-01T00:30 in Croatia and passes, while anything after 2100-01-01T00:00 local is
        // refused.
        var sent = ToCroatianTime(issuedAt);
        if (sent < FirstDate.ToDateTime(TimeOnly.MinValue) || sent > LastDate.ToDateTime(TimeOnly.MinValue))
            throw new ArgumentException(
                $"{Name} needs an issue time (IssuedAt) from {FirstDate:yyyy-MM-dd} to {LastDate:yyyy-MM-dd}, " +
                "local Croatian time, as the schema of the Tax Administration allows.", nameof(all));

        // Every message is checked before the writer opens, so a refused message throws before a
        // byte reaches the output.
        var checks = all.Select(Check).ToList();
        // The root element follows the record of the first message.
        var record = checks[0].Record;
        if (checks.Any(c => c.Record != record))
            throw new ArgumentException(
                $"{Name} holds records of one kind only; the messages mix payment and rejection reports.", nameof(all));

        using var writer = XmlWriter.Create(output, XmlText.Settings);

        void Text(string name, string value) =>
            writer.WriteElementString(Prefix, name, Namespace, value);

        writer.WriteStartDocument();

        // The attribute id of an e-reporting request, with its namespace prefix, before the first element.
        writer.WriteStartElement(Prefix, RootOf(record), Namespace);
        writer.WriteAttributeString("xmlns", Prefix, null, Namespace);
        // The id sits in the namespace of the syntax, written eiz:id. The reader also takes an id
        // without a prefix.
        writer.WriteAttributeString(Prefix, "id", Namespace, messageId);

        writer.WriteStartElement(Prefix, "Zaglavlje", Namespace);
        // Four decimals of the second and no offset. For example, 2026-07-01T10:00:00Z is written
        // as 2026-07-01T12:00:00.0000.
        Text("datumVrijemeSlanja", sent.ToString(@"yyyy-MM-dd'T'HH:mm:ss.ffff", CultureInfo.InvariantCulture));
        writer.WriteEndElement();

        // The last two slots are shared. For a payment they hold the amount and the payment means;
        // for a rejection they hold the rejection type and the reason text.
        foreach (var (report, number, issueDate, issuer, recipient, effective, amount, payment) in checks)
        {
            writer.WriteStartElement(Prefix, report, Namespace);
            Text("brojDokumenta", number);
            Text("datumIzdavanja", XmlText.IsoDate(issueDate));
            Text("oibPorezniBrojIzdavatelja", issuer);
            Text("oibPorezniBrojPrimatelja", recipient);
            if (report == "Naplata")
            {
                // The record of the payment report, in the order of the schema; there is no reason.
                Text("datumNaplate", XmlText.IsoDate(effective));
                Text("naplaceniIznos", amount);
                Text("nacinPlacanja", payment);
            }
            else
            {
                // The record of the rejection report, in the order of the schema; there is no amount.
                Text("datumOdbijanja", XmlText.IsoDate(effective));
                Text("vrstaRazlogaOdbijanja", amount);
                Text("razlogOdbijanja", payment);
            }
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>Checks one message and returns the parts of its record.</summary>
    private static (string Record, string InvoiceNumber, DateOnly IssueDate, string Issuer,
        string Recipient, DateOnly EffectiveDate, string Amount, string Payment) Check(InvoiceStatusMessage m)
    {
        var record = StatusXmlText.StatusCode(m, InvoiceStatusSyntax.CroatiaEReporting, Name);
        var number = Limited(StatusXmlText.Required(m.InvoiceNumber, "invoice number (InvoiceNumber)", Name),
            InvoiceNumberLength, "invoice number");
        if (m.InvoiceIssueDate is not { } issued)
            throw new ArgumentException("A Croatian e-reporting message needs the invoice issue date (InvoiceIssueDate).");
        // The invoice issue date has a lower bound of 2026-01-01; the date of payment or rejection
        // has none.
        var issueDate = InRange(issued, FirstDate, "invoice issue date (InvoiceIssueDate)");
        var issuer = Oib(StatusXmlText.Required(IssuerOib(m), "tax number (OIB) of the invoice issuer (InvoiceIssuer.Identifier)", Name),
            "tax number of the invoice issuer");
        var recipient = Oib(StatusXmlText.Required(RecipientOib(m), "tax number (OIB) of the invoice recipient (InvoiceRecipient.Identifier)", Name),
            "tax number of the invoice recipient");

        if (m.EffectiveDate is not { } day)
            throw new ArgumentException("A Croatian e-reporting message needs the date of the payment or rejection (EffectiveDate).");
        // DateOnly.MinValue leaves only the upper bound and picks the wording without a start
        // date.
        var effective = InRange(day, DateOnly.MinValue, "date of the payment or rejection (EffectiveDate)");

        if (record == "Naplata")
        {
            if (m.Amounts.Count == 0)
                throw new ArgumentException("A Croatian e-reporting message needs the amount paid (Amounts) for a payment report.", nameof(m));
            // Currency codes are compared trimmed and without regard to case, so " eur" passes.
            if (m.Amounts.Any(a => !string.Equals(a.Currency.Trim(), AmountCurrency, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A Croatian e-reporting message reports amounts in EUR only; an amount of the message has another currency.", nameof(m));
            // All amounts are summed into the one amount the record holds. For example, 100.00 and
            // 25.50 EUR give 125.50.
            var total = m.Amounts.Sum(a => a.Amount);
            // The limit applies to the total rounded to two decimals away from zero.
            // 999999999999999999.995 rounds to 10^18, which has 19 digits before the point, and is
            // refused.
            if (Math.Abs(Math.Round(total, 2, MidpointRounding.AwayFromZero)) >= MaxAmount)
                throw new ArgumentException($"A Croatian e-reporting message allows at most 18 digits before the decimal point for the amount paid; the message has {total.ToString(CultureInfo.InvariantCulture)}.", nameof(m));
            var amount = XmlText.Amount(total);

            // The first reason that names a known payment means wins; any later ones are dropped.
            var payment = m.Reasons.Select(PaymentMeansOf).FirstOrDefault(c => c is not null) ??
                throw new ArgumentException("A Croatian e-reporting message needs the payment means for a payment report: a reason with the code T, O or Z and the list HR-nacinPlacanja.", nameof(m));

            return (record, number, issueDate, issuer, recipient, effective, amount, payment);
        }

        // Without a reason carrying N, U or O, the rejection type defaults to O.
        var rejection = m.Reasons.Select(RejectionCodeOf).FirstOrDefault(c => c is not null) ?? "O";
        // The texts of every reason are kept, including the one carrying the rejection type.
        var texts = m.Reasons.Select(r => r.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        if (texts.Count == 0)
            throw new ArgumentException("A Croatian e-reporting message needs the reason for a rejection: a reason with a text (Reasons).", nameof(m));
        // The limit counts the joined text with its separators. "wrong amount" and "late" become
        // "wrong amount; late", 18 characters.
        var reason = Limited(string.Join("; ", texts), RejectionReasonLength, "reason text");

        return (record, number, issueDate, issuer, recipient, effective, rejection, reason);
    }

    /// <summary>
    /// Reads the Croatian payment or rejection report, or a request of several, each as a
    /// document.
    /// </summary>
    /// <remarks>
    /// The sending time of the report is local Croatian time, without a time zone; it is read
    /// with the Croatian offset of that time.
    /// </remarks>
    public static List<InvoiceStatusDocument> ReadAll(XElement root)
    {
        var ns = (XNamespace)Namespace;
        // Any root other than the payment root is read as a rejection request.
        var record = root.Name.LocalName == "EvidentirajNaplatuZahtjev" ? "Naplata" : "Odbijanje";
        // The prefixed id is preferred over an unprefixed one.
        var messageId = root.Attribute(ns + "id")?.Value ?? root.Attribute("id")?.Value;
        var issuedAt = FromCroatianTime(StatusXmlText.Text(root.Element(ns + "Zaglavlje")?.Element(ns + "datumVrijemeSlanja")));

        var documents = new List<InvoiceStatusDocument>();
        // Only records of the kind the root names are read; records of the other kind are skipped.
        foreach (var element in root.Elements(ns + record))
        {
            // The record here is always Naplata or Odbijanje, and the ! takes FromCroatia to know
            // both.
            var status = InvoiceStatusCodes.FromCroatia(record)!.Value;
            var amount = record == "Naplata";

            var reasons = new List<InvoiceStatusReason>();
            var amounts = new List<InvoiceStatusAmount>();
            if (amount)
            {
                var paid = StatusXmlText.Number(StatusXmlText.Text(element.Element(ns + "naplaceniIznos"))) ??
                    throw new EInvoiceFormatException("The Croatian payment report has no amount paid (naplaceniIznos).");
                // The syntax carries no currency, so the amount read is always EUR.
                amounts.Add(new InvoiceStatusAmount(paid, AmountCurrency));
                // The payment means is kept as read, not checked against T, O or Z.
                if (StatusXmlText.Text(element.Element(ns + "nacinPlacanja")) is { } means)
                    reasons.Add(new InvoiceStatusReason(means, null, PaymentMeansList));
            }
            else
            {
                var kind = StatusXmlText.Text(element.Element(ns + "vrstaRazlogaOdbijanja"));
                var reason = StatusXmlText.Text(element.Element(ns + "razlogOdbijanja"));
                if (kind is not null || reason is not null)
                    reasons.Add(new InvoiceStatusReason(kind, reason, kind is null ? null : RejectionReasonList));
            }

            // Every document of the request shares the message id and sending time of the request.
            var message = new InvoiceStatusMessage
            {
                Status = status,
                StatusCode = record,
                MessageId = messageId,
                IssuedAt = issuedAt,
                InvoiceNumber = StatusXmlText.Text(element.Element(ns + "brojDokumenta")) ??
                    throw new EInvoiceFormatException($"The Croatian {record} record has no invoice number (brojDokumenta)."),
                InvoiceIssueDate = StatusXmlText.IsoDate(StatusXmlText.Text(element.Element(ns + "datumIzdavanja"))),
                InvoiceIssuer = Party(element.Element(ns + "oibPorezniBrojIzdavatelja")),
                InvoiceRecipient = Party(element.Element(ns + "oibPorezniBrojPrimatelja")),
                EffectiveDate = StatusXmlText.IsoDate(StatusXmlText.Text(element.Element(ns + (amount ? "datumNaplate" : "datumOdbijanja")))),
                Reasons = reasons,
                Amounts = amounts
            };
            documents.Add(new InvoiceStatusDocument(message, InvoiceStatusSyntax.CroatiaEReporting, root.Name.LocalName));
        }

        // A request without a record of its own kind is refused rather than returned empty.
        if (documents.Count == 0)
            throw new EInvoiceFormatException($"The Croatian request {root.Name.LocalName} has no {record} record.");
        return documents;
    }

    /// <summary>The UTC moment in Croatian time, for the writer's sent-at stamp.</summary>
    internal static DateTime ToCroatianTime(DateTimeOffset moment)
    {
        var utc = moment.UtcDateTime;
        return utc + CroatianOffset(utc);
    }

    /// <summary>The moment in the message: as its zone says, otherwise from Croatian time.</summary>
    internal static DateTimeOffset? FromCroatianTime(string? text)
    {
        static bool HasZone(string value)
        {
            var index = value.IndexOf('T', StringComparison.Ordinal);
            // Offsets are looked for only after the T, so the hyphens of the date never count as a
            // zone. 2026-03-01T10:00:00 has no zone; 2026-03-01T10:00:00+01:00 has one.
            return index >= 0 && (value.EndsWith('Z') || value.EndsWith('z') ||
                value.IndexOfAny(['+', '-'], index) >= 0);
        }

        if (text is null) return null;
        text = text.Trim();
        // DateTimeOffset.TryParse also succeeds on text without a zone, taking the machine's local
        // offset, so the zone check must pass as well.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var zoned) &&
            HasZone(text))
            return zoned;
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;
        // new DateTimeOffset throws for a Utc or Local value whose offset differs from the one
        // given. Unspecified keeps the clock time as read.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // The summer offset is tried first, then winter. Local 2026-07-01T12:00 at +2 is 10:00Z,
        // within daylight saving, so the result is +02:00. Local 2026-01-15T12:00 at +2 is 10:00Z,
        // outside it, so the result is +01:00. In the repeated October hour the earlier +02:00
        // reading is taken.
        var candidate = new DateTimeOffset(local, TimeSpan.FromHours(2));
        return CroatianOffset(candidate.UtcDateTime) == candidate.Offset
            ? candidate
            : new DateTimeOffset(local, TimeSpan.FromHours(1));
    }

    /// <summary>The UTC offset of Croatian time at the time: daylight saving from 2.00 on the last Sunday of March to 3.00 on the last Sunday of October.</summary>
    private static TimeSpan CroatianOffset(DateTime utc)
    {
        static DateTime LastSunday(int year, int month)
        {
            var last = new DateTime(year, month, DateTime.DaysInMonth(year, month), 0, 0, 0, DateTimeKind.Utc);
            // Sunday is 0, so this steps back to the last Sunday of the month, or stays put when
            // the last day is one.
            return last.AddDays(-(int)last.DayOfWeek);
        }

        // One hour past midnight UTC is 02:00 winter time at the start and 03:00 summer time at
        // the end, so both changes fall on the same UTC hour.
        var dstStart = LastSunday(utc.Year, 3).AddHours(1);
        var dstEnd = LastSunday(utc.Year, 10).AddHours(1);
        // The start is inclusive and the end exclusive.
        return utc >= dstStart && utc < dstEnd ? TimeSpan.FromHours(2) : TimeSpan.FromHours(1);
    }

    /// <summary>The date within the limits, otherwise the reason.</summary>
    private static DateOnly InRange(DateOnly date, DateOnly first, string field)
    {
        // Both bounds are inclusive.
        if (date < first || date > LastDate)
            throw new ArgumentException(
                first == DateOnly.MinValue
                    ? $"{Name} allows a {field} up to {LastDate:yyyy-MM-dd}; the message has {date:yyyy-MM-dd}."
                    : $"{Name} allows an {field} from {first:yyyy-MM-dd} to {LastDate:yyyy-MM-dd}; the message has {date:yyyy-MM-dd}.");
        return date;
    }

    /// <summary>The OIB, eleven digits, otherwise the reason.</summary>
    private static string Oib(string value, string field)
    {
        // The trimmed OIB is what gets written. Only the ASCII digits 0 to 9 count.
        var oib = value.Trim();
        if (oib.Length != OibLength || !oib.All(char.IsAsciiDigit))
            throw new ArgumentException($"{Name} needs {OibLength} digits for the {field} (OIB); the message has '{value}'.");
        return oib;
    }

    /// <summary>The value within the limit, otherwise the reason.</summary>
    private static string Limited(string value, int length, string field)
    {
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two.
        if (value.Length > length)
            throw new ArgumentException($"{Name} allows at most {length} characters for the {field}; the message has {value.Length}.");
        return value;
    }

    /// <summary>The codes of a rejection type.</summary>
    private static readonly HashSet<string> RejectionCodes = new(StringComparer.Ordinal) { "N", "U", "O" };
    /// <summary>The codes of a payment means.</summary>
    private static readonly HashSet<string> PaymentMeans = new(StringComparer.Ordinal) { "T", "O", "Z" };

    /// <summary>The dates the schema allows are from 2026.1.1. to 2100.1.1.</summary>
    private static readonly DateOnly FirstDate = new(2026, 1, 1);
    /// <summary>
    /// Also the upper bound of the sending time, compared at midnight.
    /// </summary>
    private static readonly DateOnly LastDate = new(2100, 1, 1);
    /// <summary>At most 18 digits before the decimal point of the amount paid.</summary>
    private const decimal MaxAmount = 1_000_000_000_000_000_000m;

    /// <summary>Reads one of the two parties reported upon.</summary>
    internal static InvoiceStatusParty? Party(XElement? element)
    {
        var oib = StatusXmlText.Text(element);
        return oib is null ? null : new InvoiceStatusParty { Identifier = new PartyIdentifier(oib) };
    }
}

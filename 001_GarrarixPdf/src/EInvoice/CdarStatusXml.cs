/*
 * Converts between the library's invoice status message and the CDAR status model in both
 * directions, and leaves the element-level writing and parsing to CdarXml. Write builds a
 * CdarStatus through ToCdar, passes it to CdarXml.EnsureXmlText, then serializes it. Read parses
 * through CdarXml and hands the model to FromCdar, which rebuilds a message. Several fields
 * (issuer role, name, acknowledgement type, document status) are looked up in FranceStatus by the
 * numeric status code. Reasons travel as details, and every amount characteristic is attached to
 * the first detail only.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The CDAR XML — the French invoice life-cycle status message (root
/// <c>CrossDomainAcknowledgementAndResponse</c>), mapped between an invoice status message and a
/// <see cref="CdarStatus"/>: the status code, the answered invoice, the parties, the reasons and the amounts.
/// </summary>
static class CdarStatusXml
{
    public const string Rsm = "urn:un:unece:uncefact:data:standard:CrossDomainAcknowledgementAndResponse:100";
    public const string RootName = "CrossDomainAcknowledgementAndResponse";
    private const string Name = "A CDAR message";

    public static CdarStatus ToCdar(InvoiceStatusMessage m)
    {
        var code = StatusXmlText.StatusCode(m, InvoiceStatusSyntax.Cdar, Name);
        if (m.IssuedAt is not { } issued) throw new ArgumentException($"{Name} needs the issue time (IssuedAt).");
        var invoiceNumber = StatusXmlText.Required(m.InvoiceNumber, "invoice number (InvoiceNumber)", Name);
        // NumberStyles.None accepts digits only, so a code with a sign or surrounding spaces
        // throws here. The resulting number keys all the FranceStatus lookups below.
        var number = int.Parse(code, NumberStyles.None, CultureInfo.InvariantCulture);
        // Only these two statuses carry their effective date into the amount characteristics.
        var payment = m.Status is InvoiceStatus.PaymentSent or InvoiceStatus.Collected
            ? m.EffectiveDate
            : null;
        // Two amounts give two "MEN" characteristics, each carrying the payment date when there is
        // one. With no amounts but a payment date, a single characteristic carries only that date
        // and has its last flag set to false. Otherwise the list is empty.
        var characteristics = m.Amounts.Count > 0
            ? m.Amounts.Select(a => new CdarCharacteristic("MEN", a.Amount, a.Currency, payment, a.VatRate, true)).ToList()
            : payment is { } d
                ? new List<CdarCharacteristic> { new("MEN", default, null, d, default, false) }
                : [];
        // Only the first reason receives the characteristics, so amounts are not repeated. For
        // example, three reasons and two amounts give a first detail with both amounts and two
        // details with none. A list id is kept only alongside a code.
        var details = m.Reasons
            .Select((r, i) => new CdarDetail(r.Code, r.Code is null ? null : r.ListId, r.Text, i == 0 ? characteristics : []))
            .ToList();
        // When there are no reasons, an empty-reason detail still carries the amounts or payment
        // date so that they are not dropped.
        if (details.Count == 0 && characteristics.Count > 0)
            details.Add(new CdarDetail(null, null, null, characteristics));
        // The role chosen from the numeric code decides which shape IssuerOf gives the issuer
        // party.
        var role = FranceStatus.IssuerRoleOf(number);
        return new CdarStatus
        {
            BusinessProcess = "REGULATED",
            GuidelineId = "urn.cpro.gouv.fr:1p0:CDV:invoice",
            MessageId = m.MessageId,
            Name = FranceStatus.Name(number),
            StatusDate = issued,
            Sender = (Party(m.Sender) ?? new CdarParty(null, null, null, null)) with { RoleCode = "WK" },
            Issuer = IssuerOf(m, role),
            Recipients = Party(m.Receiver) is { } recipient ? [recipient] : [],
            AcknowledgementTypeCode = FranceStatus.AcknowledgementTypeOf(number),
            InvoiceNumber = invoiceNumber,
            DocumentStatus = FranceStatus.DocumentStatusOf(number),
            InvoiceTypeCode = m.InvoiceTypeCode,
            InvoiceIssueDate = m.InvoiceIssueDate,
            StatusCode = code,
            InvoiceIssuer = Party(m.InvoiceIssuer),
            Details = details,
        };
    }

    /// <summary>
    /// The party that issued the status, with its role: a seller carries the invoice issuer's identifier,
    /// a buyer the invoice recipient's data; any other role is written with its role only.
    /// </summary>
    internal static CdarParty IssuerOf(InvoiceStatusMessage m, string role) => role switch
    {
        "SE" => new CdarParty(m.InvoiceIssuer?.Identifier, null, role, null),
        "BY" => (Party(m.InvoiceRecipient) ?? new CdarParty(null, null, null, null)) with { RoleCode = role },
        _ => new CdarParty(null, null, role, null),
    };

    /// <summary>True when the status code is one the buyer issues.</summary>
    internal static bool IsBuyerStatus(InvoiceStatusMessage m)
    {
        // TryParse is used here so that a missing or non-numeric code yields false instead of
        // throwing, unlike ToCdar.
        var code = InvoiceStatusCodes.WrittenCode(m, InvoiceStatusSyntax.Cdar);
        return code is not null && int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            && FranceStatus.IssuerRoleOf(n) == "BY";
    }

    public static void Write(InvoiceStatusMessage m, Stream output)
    {
        var status = ToCdar(m);
        // The whole model is passed to EnsureXmlText before anything is written to output.
        CdarXml.EnsureXmlText(status, "message");
        CdarXml.Write(status, output);
    }

    public static InvoiceStatusDocument Read(XElement root) => FromCdar(CdarXml.Read(root));

    public static InvoiceStatusDocument FromCdar(CdarStatus cdar)
    {
        // The three blocks and a process condition code are required. Each missing one fails with
        // its own EInvoiceFormatException.
        if (!cdar.HasExchangedDocument) throw new EInvoiceFormatException("The CDAR message has no ExchangedDocument.");
        if (!cdar.HasAcknowledgement) throw new EInvoiceFormatException("The CDAR message has no AcknowledgementDocument.");
        if (!cdar.HasReference) throw new EInvoiceFormatException("The CDAR message has no ReferenceReferencedDocument.");
        var code = cdar.StatusCode
            ?? throw new EInvoiceFormatException("The CDAR message has no ProcessConditionCode.");
        var status = InvoiceStatusCodes.StatusOf(code, InvoiceStatusSyntax.Cdar)
            ?? throw new EInvoiceFormatException($"The status code '{code}' is no French life-cycle code.");
        var reasons = new List<InvoiceStatusReason>();
        var amounts = new List<InvoiceStatusAmount>();
        DateOnly? effective = null;
        // This mirrors ToCdar. Reasons come only from details with a code or text. Amounts are
        // gathered from every detail, and a missing currency becomes an empty string.
        foreach (var detail in cdar.Details)
        {
            if (detail.ReasonCode is not null || detail.ReasonText is not null)
                reasons.Add(new InvoiceStatusReason(detail.ReasonCode, detail.ReasonText, detail.ReasonCode is null ? null : detail.ReasonListId));
            foreach (var characteristic in detail.Characteristics)
            {
                if (characteristic.Amount is { } amount)
                    amounts.Add(new InvoiceStatusAmount(amount, characteristic.Currency ?? string.Empty, characteristic.Rate));
                // ??= keeps the first non-null characteristic date, so later dates are ignored.
                effective ??= characteristic.Date;
            }
        }
        // IssuedAt prefers ExchangedDate over StatusDate, and only the first recipient becomes
        // Receiver. The issuer is read back as InvoiceRecipient only for role BY, which mirrors
        // IssuerOf.
        return new InvoiceStatusDocument(new InvoiceStatusMessage
        {
            Status = status,
            StatusCode = code,
            MessageId = cdar.MessageId,
            IssuedAt = cdar.ExchangedDate ?? cdar.StatusDate,
            InvoiceNumber = cdar.InvoiceNumber,
            InvoiceTypeCode = cdar.InvoiceTypeCode,
            InvoiceIssueDate = cdar.InvoiceIssueDate,
            Sender = Party(cdar.Sender),
            Receiver = cdar.Recipients.Count > 0 ? Party(cdar.Recipients[0]) : null,
            InvoiceIssuer = Party(cdar.InvoiceIssuer),
            InvoiceRecipient = cdar.Issuer?.RoleCode == "BY" ? Party(cdar.Issuer) : null,
            EffectiveDate = effective,
            Reasons = reasons,
            Amounts = amounts,
        }, InvoiceStatusSyntax.Cdar, cdar.GuidelineId ?? string.Empty);
    }

    /// <summary>
    /// The role code is left null here; callers set it with a with-expression.
    /// </summary>
    private static CdarParty? Party(InvoiceStatusParty? party)
        => party is { } p ? new CdarParty(p.Identifier, p.Name, null, p.EndpointId is { } e ? new PartyIdentifier(e.Value, e.Scheme) : null) : null;

    /// <summary>
    /// A party without data reads as null. An address without a scheme gets an empty-string scheme.
    /// </summary>
    private static InvoiceStatusParty? Party(CdarParty? party)
        => party is not null && party.HasData
            ? new InvoiceStatusParty(party.Name) { Identifier = party.Id, EndpointId = party.Address is { } a ? new ElectronicAddress(a.Value, a.Scheme ?? string.Empty) : null }
            : null;
}

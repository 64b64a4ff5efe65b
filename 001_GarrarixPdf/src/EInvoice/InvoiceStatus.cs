using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The party a status notification is addressed to or comes from.</summary>
/// <param name="Name">The party's name.</param>
public sealed record InvoiceStatusParty(string? Name = null)
{
    /// <summary>The party's electronic address (scheme and value).</summary>
    public ElectronicAddress? EndpointId { get; init; }
    /// <summary>A name and an identifier scheme.</summary>
    public PartyIdentifier? Identifier { get; init; }
    /// <summary>The person to contact.</summary>
    public Contact? Contact { get; init; }
}

/// <summary>
/// An optional explanation of a status.
/// </summary>
/// <param name="Code">A code from the scheme named by <see cref="ListId"/>.</param>
/// <param name="Text">Free text, before or instead of a code.</param>
/// <param name="ListId">The scheme the code comes from.</param>
public sealed record InvoiceStatusReason(string? Code, string? Text = null, string? ListId = null)
{
    /// <summary>
    /// The invoice field the reason concerns, by its UBL field name: e.g. <c>IssueDate</c> or
    /// <c>DueDate</c>.
    /// </summary>
    public string? Field { get; init; }

    /// <summary>The value of <see cref="Field"/> as reported.</summary>
    public string? Value { get; init; }

    /// <summary>A value suggested as the replacement for <see cref="Field"/>.</summary>
    public string? Suggestion { get; init; }

    /// <summary>The reason for a date the entity judges wrong.</summary>
    /// <param name="field">The invoice field's UBL name, e.g. <c>IssueDate</c> or <c>DueDate</c>.</param>
    /// <param name="date">The value being reported.</param>
    public static InvoiceStatusReason ForDate(string field, DateOnly date)
    {
        // A null field throws ArgumentNullException, and an empty or all-whitespace one throws
        // ArgumentException. A date reason is unusable without its field.
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        // The reason has no code, only a field and a value. Invariant culture keeps the Gregorian
        // calendar and ASCII digits whatever the current culture, and the value is zero-padded,
        // for example 0005-03-07 for the 7th of March, year 5.
        return new(null) { Field = field, Value = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
    }
}

/// <summary>The amount a status concerns.</summary>
public sealed record InvoiceStatusAmount(decimal Amount, string Currency, decimal? VatRate = null)
{
    /// <summary>When the amount was settled, for a payment paid in parts.</summary>
    public DateTimeOffset? SettledAt { get; init; }
}

/// <summary>
/// A response, and the syntax in which it was found. 
/// </summary>
public sealed record InvoiceStatusDocument(InvoiceStatusMessage Message, InvoiceStatusSyntax Syntax, string Kind);

/// <summary>
/// The code list for <see cref="InvoiceStatus"/> in each syntax, and the 
/// status a counterparty's code in each syntax maps onto.
/// </summary>
public static class InvoiceStatusCodes
{
    /// <summary>The PEPPOL Invoice response customization identifier.</summary>
    public const string PeppolInvoiceResponseCustomization = "urn:fdc:peppol.eu:poacc:trns:invoice_response:3";

    /// <summary>The PEPPOL Invoice response profile identifier.</summary>
    public const string PeppolInvoiceResponseProfile = "urn:fdc:peppol.eu:poacc:bis:invoice_response:3";

    /// <summary>The PEPPOL Message Level Response customization identifier.</summary>
    public const string PeppolMessageLevelResponseCustomization = "urn:fdc:peppol.eu:poacc:trns:mlr:3";

    /// <summary>The PEPPOL Message Level Response profile identifier.</summary>
    public const string PeppolMessageLevelResponseProfile = "urn:fdc:peppol.eu:poacc:bis:mlr:3";

    /// <summary>
    /// The scheme of the response codes on a PEPPOL invoice response.
    /// </summary>
    public const string PeppolResponseList = "UNCL4343OpSubset";

    /// <summary>The scheme of the reason codes on a PEPPOL invoice response.</summary>
    public const string PeppolReasonList = "OPStatusReason";

    /// <summary>The scheme of the action codes on a PEPPOL invoice response.</summary>
    public const string PeppolActionList = "OPStatusAction";

    /// <summary>The France CDAR guideline identifier.</summary>
    public const string FranceCdarGuideline = "urn:cpro.gouv.fr:1p0:CDV:invoice";
    
    /// <summary>The SDI notification XML namespace.</summary>
    public const string SdiNamespace = "http://www.fatturapa.gov.it/sdi/messaggi/v1.0";

    /// <summary>
    /// The scheme of the reason codes on a Spanish rejection.
    /// </summary>
    public const string SpainRejectionReasonList = "ES-HAC-1028-2026-L1";

    /// <summary>The date reasons, by their UBL field names.</summary>
    public const string SpainDueDate = "DueDate", SpainShipmentDate = "ShipmentDate", SpainReceptionDate = "ReceptionDate";

    /// <summary>Further invoice fields, by their UBL field names, on which a status reason may be recorded.</summary>
    public const string SpainFinancingArrangement = "FinancingArrangement", SpainCorrectedInvoice = "CorrectedInvoice";

    /// <summary>The field name for an invoice with negative amounts.</summary>
    public const string SpainNegativeAmountInvoice = "NegativeAmountInvoice";

    /// <summary>The Croatian e-Reporting namespace.</summary>
    public const string CroatiaNamespace = "http://www.porezna-uprava.gov.hr/fin/2024/types/eIzvjestavanje";

    /// <summary>
    /// The scheme of the reason codes on a Croatian rejection.
    /// </summary>
    public const string CroatiaRejectionReasonList = "HR-vrstaRazlogaOdbijanja";

    /// <summary>The scheme of the payment means codes on a Croatian collection.</summary>
    public const string CroatiaPaymentMeansList = "HR-nacinPlacanja";

    /// <summary>
    /// The PEPPOL invoice response code of a status, if it has one.
    /// </summary>
    public static string? ToPeppol(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Received => "AB",
        InvoiceStatus.InProcess => "IP",
        InvoiceStatus.UnderQuery => "UQ",
        InvoiceStatus.ConditionallyAccepted => "CA",
        InvoiceStatus.Refused => "RE",
        InvoiceStatus.Accepted => "AP",
        InvoiceStatus.PaymentSent => "PD",
        _ => null,
    };

    /// <summary>The status a PEPPOL response code carries, if it is one.</summary>
    public static InvoiceStatus? FromPeppol(string code)
    {
        // Only null throws here. Whitespace and unknown codes give null below.
        ArgumentNullException.ThrowIfNull(code);
        // Matching is ordinal and case-sensitive after trimming. "ab" or an empty string gives
        // null rather than throwing; only null throws.
        return code.Trim() switch
        {
            "AB" => InvoiceStatus.Received,
            "IP" => InvoiceStatus.InProcess,
            "UQ" => InvoiceStatus.UnderQuery,
            "CA" => InvoiceStatus.ConditionallyAccepted,
            "RE" => InvoiceStatus.Refused,
            "AP" => InvoiceStatus.Accepted,
            "PD" => InvoiceStatus.PaymentSent,
            _ => null,
        };
    }

    /// <summary>
    /// The code a status is reported under in France's CDAR status code list.
    /// </summary>
    public static int? ToFrance(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Deposited => 200,
        InvoiceStatus.Issued => 201,
        InvoiceStatus.Received => 202,
        InvoiceStatus.MadeAvailable => 203,
        InvoiceStatus.InProcess => 204,
        InvoiceStatus.Accepted => 205,
        InvoiceStatus.ConditionallyAccepted => 206,
        InvoiceStatus.UnderQuery => 207,
        InvoiceStatus.Suspended => 208,
        InvoiceStatus.Completed => 209,
        InvoiceStatus.Refused => 210,
        InvoiceStatus.PaymentSent => 211,
        InvoiceStatus.Collected => 212,
        InvoiceStatus.Rejected => 213,
        InvoiceStatus.Cancelled => 220,
        _ => null,
    };

    /// <summary>The status a France status code carries.</summary>
    /// <remarks>
    /// <c>221</c> and <c>501</c> are read as <see cref="InvoiceStatus.Rejected"/>, 
    /// <c>500</c> as <see cref="InvoiceStatus.Received"/>.
    /// </remarks>
    public static InvoiceStatus? FromFrance(int code) => code switch
    {
        200 => InvoiceStatus.Deposited,
        201 => InvoiceStatus.Issued,
        202 => InvoiceStatus.Received,
        203 => InvoiceStatus.MadeAvailable,
        204 => InvoiceStatus.InProcess,
        205 => InvoiceStatus.Accepted,
        206 => InvoiceStatus.ConditionallyAccepted,
        207 => InvoiceStatus.UnderQuery,
        208 => InvoiceStatus.Suspended,
        209 => InvoiceStatus.Completed,
        210 => InvoiceStatus.Refused,
        211 => InvoiceStatus.PaymentSent,
        212 => InvoiceStatus.Collected,
        213 => InvoiceStatus.Rejected,
        220 => InvoiceStatus.Cancelled,
        221 or 501 => InvoiceStatus.Rejected,
        500 => InvoiceStatus.Received,
        _ => null,
    };

    /// <summary>
    /// The SDI code of a status, where SDI has one. Received, made 
    /// available, rejected and terms expired are SDI's own notifications 
    /// rather than a response, so only <see cref="FromSdi"/> reads them.
    /// </summary>
    public static string? ToSdi(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Accepted => "EC01",
        InvoiceStatus.Refused => "EC02",
        _ => null,
    };

    /// <summary>The status an SDI notification or outcome code carries.</summary>
    public static InvoiceStatus? FromSdi(string code)
    {
        // Only null throws; the code is trimmed below.
        ArgumentNullException.ThrowIfNull(code);
        // MC and AT both give MadeAvailable, and ToSdi writes neither. Of these codes only EC01
        // and EC02 round-trip.
        return code.Trim() switch
        {
            "RC" => InvoiceStatus.Received,
            "MC" or "AT" => InvoiceStatus.MadeAvailable,
            "NS" => InvoiceStatus.Rejected,
            "DT" => InvoiceStatus.TermsExpired,
            "EC01" => InvoiceStatus.Accepted,
            "EC02" => InvoiceStatus.Refused,
            _ => null,
        };
    }

    /// <summary>The Spanish code of a status, where Spain has one.</summary>
    public static string? ToSpain(InvoiceStatus status) => status switch
    {
        InvoiceStatus.PaymentSent => "PAYMENT",
        InvoiceStatus.Refused => "REJECTION",
        InvoiceStatus.Collected => "SETTLEMENT",
        InvoiceStatus.Unpaid => "DEFAULT",
        _ => null,
    };

    /// <summary>The status a Spanish code carries; a withdrawal carries the status it withdraws.</summary>
    public static InvoiceStatus? FromSpain(string code)
    {
        // Only null throws; the code is trimmed below.
        ArgumentNullException.ThrowIfNull(code);
        // Each plain code and its CANCEL form give the same status. ToSpain only writes the plain
        // form, so a withdrawal survives only through IsWithdrawal or WrittenCode.
        return code.Trim() switch
        {
            "PAYMENT" or "CANCELPAYMENT" => InvoiceStatus.PaymentSent,
            "REJECTION" or "CANCELREJECTION" => InvoiceStatus.Refused,
            "SETTLEMENT" or "CANCELSETTLEMENT" => InvoiceStatus.Collected,
            "DEFAULT" or "CANCELDEFAULT" => InvoiceStatus.Unpaid,
            _ => null,
        };
    }

    /// <summary>Whether a message withdraws its status: a Spanish <c>CANCEL</c> code of the same status.</summary>
    public static bool IsWithdrawal(InvoiceStatusMessage message)
    {
        // A null message throws; a null StatusCode on it does not.
        ArgumentNullException.ThrowIfNull(message);
        // A null StatusCode gives false. Trimming stops surrounding whitespace from defeating the
        // prefix test.
        var code = message.StatusCode?.Trim();
        // Both tests are ordinal and case-sensitive, so "cancelpayment" is not a withdrawal. The
        // FromSpain test also requires the CANCEL code to match the message's status, so an
        // unknown CANCEL code gives null and false.
        return code is not null && code.StartsWith("CANCEL", StringComparison.Ordinal) && FromSpain(code) == message.Status;
    }

    /// <summary>The status a Croatian e-Reporting code carries.</summary>
    public static InvoiceStatus? FromCroatia(string code)
    {
        // Only null throws; the code is trimmed below.
        ArgumentNullException.ThrowIfNull(code);
        // The match is exact and case-sensitive, so "naplata" gives null.
        return code.Trim() switch
        {
            "Naplata" => InvoiceStatus.Collected,
            "Odbijanje" => InvoiceStatus.Refused,
            _ => null,
        };
    }

    /// <summary>The Croatian e-Reporting code of a status, where Croatia has one.</summary>
    public static string? ToCroatia(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Refused => "Odbijanje",
        InvoiceStatus.Collected => "Naplata",
        _ => null,
    };

    /// <summary>The code a status is written under in <paramref name="syntax"/>.</summary>
    public static string? CodeFor(InvoiceStatus status, InvoiceStatusSyntax syntax) => syntax switch
    {
        InvoiceStatusSyntax.PeppolInvoiceResponse => ToPeppol(status),
        InvoiceStatusSyntax.Cdar => ToFrance(status)?.ToString(CultureInfo.InvariantCulture),
        InvoiceStatusSyntax.SdiNotification => ToSdi(status),
        InvoiceStatusSyntax.SpainUbl => ToSpain(status),
        InvoiceStatusSyntax.CroatiaEReporting => ToCroatia(status),
        _ => null,
    };

    /// <summary>The status a code carries in <paramref name="syntax"/>, if it is one of that syntax's codes.</summary>
    public static InvoiceStatus? StatusOf(string code, InvoiceStatusSyntax syntax)
    {
        // Only null throws. An unknown syntax or code gives null.
        ArgumentNullException.ThrowIfNull(code);
        // Only this method reads message level responses; CodeFor has no arm for them, so a status
        // read here cannot be written back through CodeFor.
        return syntax switch
        {
            InvoiceStatusSyntax.PeppolInvoiceResponse => FromPeppol(code),
            InvoiceStatusSyntax.Cdar
                => int.TryParse(code.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? FromFrance(n) : null,
            InvoiceStatusSyntax.SdiNotification => FromSdi(code),
            InvoiceStatusSyntax.SpainUbl => FromSpain(code),
            InvoiceStatusSyntax.CroatiaEReporting => FromCroatia(code),
            // A message level response reads RE as a rejection rather than a refusal.
            InvoiceStatusSyntax.PeppolMessageLevelResponse => code.Trim() switch
            {
                "AB" => InvoiceStatus.Received,
                "AP" => InvoiceStatus.Accepted,
                "RE" => InvoiceStatus.Rejected,
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// The code a message's status is written as: the code it came in as, if that still names 
    /// the same status in <paramref name="syntax"/> and the syntax has a code for it; otherwise the syntax's own code.
    /// </summary>
    internal static string WrittenCode(InvoiceStatusMessage message, InvoiceStatusSyntax syntax)
    {
        var code = message.StatusCode;
        // Echo the incoming code only if it still reads as the message's current status and the
        // syntax can write that status at all. A withdrawal such as CANCELPAYMENT, or a France 221
        // or 501, is kept as it came. A code whose status has since changed falls back to the
        // syntax's own code.
        if (code is not null && StatusOf(code, syntax) == message.Status && CodeFor(message.Status, syntax) is not null)
            return code.Trim();
        // The ! assumes the syntax has a code for the status. Where CodeFor finds none, including
        // every PeppolMessageLevelResponse status, the value handed back is null.
        return CodeFor(message.Status, syntax)!;
    }
}

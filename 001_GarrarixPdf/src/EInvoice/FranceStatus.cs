using System.Globalization;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The commercial status a party returns on an invoice, as set out in
/// french_einvoicing.rst: which codes exist, who may send them and when,
/// and which ones a status message has to carry.
/// </summary>
public static class FranceStatus
{
    // The lifecycle, France_RFE v1.2.
    public const int Deposited = 200;
    public const int Issued = 201;
    public const int Received = 202;
    public const int MadeAvailable = 203;
    public const int TakenOver = 204;
    public const int Approved = 205;
    public const int PartiallyApproved = 206;
    public const int Disputed = 207;
    public const int Suspended = 208;
    public const int Completed = 209;
    public const int Refused = 210;
    public const int PaymentTransmitted = 211;
    public const int Collected = 212;
    public const int Rejected = 213;
    public const int Cancelled = 220;
    public const int RoutingError = 221;

    // The public portal's two administrative acknowledgements.
    public const int Receipt500 = 500;
    public const int Receipt501 = 501;

    /// <summary>
    /// The UNECE reason code of the notice sent for an invoice the seller did
    /// not transmit at all.
    /// </summary>
    public const string NotTransmittedReason = "NON_TRANSMISE";

    /// <summary>The private process names a regulated public-lifecycle status, such as 501.</summary>
    public const string RegulatedProcess = "REGULATED";

    /// <summary>The check verifying that a code is in the PPF status-code list.</summary>
    public const string CodeRule = "BR-FR-CDV-CL-06";

    /// <summary>The check verifying that a status with MDT-119 carries MDT-117.</summary>
    public const string ReasonRule = "BR-FR-CDV-15";

    /// <summary>The check verifying MDT-117 against the reason codes usable with the status.</summary>
    public const string ReasonCodeRule = "BR-FR-CDV-CL-09";

    /// <summary>The check verifying that Encaissée carries its amounts and VAT rates.</summary>
    public const string CollectedRule = "BR-FR-CDV-14";

    /// <summary>Sibling check: the amounts of a status 212 have sound, distinct VAT rates.</summary>
    public const string PaymentRule = "GARRARIX-FR-CDV-PAYMENT";

    /// <summary>Sibling check: the order in which statuses may follow one another.</summary>
    public const string SequenceRule = "GARRARIX-FR-CDV-SEQUENCE";

    /// <summary>The check verifying MDT-129 for a status other than 501.</summary>
    public const string SirenRule = "BR-FR-CDV-13";

    /// <summary>Sibling check: the issue date MDT-100 of any status but 501.</summary>
    public const string InvoiceDateRule = "BR-FR-CDV-11";

    /// <summary>Sibling check: a SIREN number has nine digits when named with scheme 0002.</summary>
    public const string SirenFormatRule = "GARRARIX-FR-CDV-SIREN";

    /// <summary>Sibling check: a status names at least one recipient.</summary>
    public const string RecipientRule = "GARRARIX-FR-CDV-RECIPIENT";

    /// <summary>The status code with its name, and who may send it.</summary>
    private static readonly Dictionary<int, (string name, FranceStatusRole sender)> Catalogue = new()
    {
        [Deposited] = ("Déposée", FranceStatusRole.Platform),
        [Issued] = ("Émise par la plateforme", FranceStatusRole.Platform),
        [Received] = ("Reçue par la plateforme", FranceStatusRole.Platform),
        [MadeAvailable] = ("Mise à disposition", FranceStatusRole.Platform),
        [TakenOver] = ("Prise en charge", FranceStatusRole.Buyer),
        [Approved] = ("Approuvée", FranceStatusRole.Buyer),
        [PartiallyApproved] = ("Approuvée partiellement", FranceStatusRole.Buyer),
        [Disputed] = ("En litige", FranceStatusRole.Buyer),
        [Suspended] = ("Suspendue", FranceStatusRole.Buyer),
        [Completed] = ("Complétée", FranceStatusRole.Buyer),
        [Refused] = ("Refusée", FranceStatusRole.Buyer),
        [PaymentTransmitted] = ("Paiement transmis", FranceStatusRole.Buyer),
        [Collected] = ("Encaissée", FranceStatusRole.Supplier),
        [Rejected] = ("Rejetée", FranceStatusRole.Platform),
        [Cancelled] = ("Annulée", FranceStatusRole.Supplier),
        [RoutingError] = ("Erreur de routage", FranceStatusRole.Platform),
        [Receipt500] = ("Recevable", FranceStatusRole.Platform),
        [Receipt501] = ("Irrecevable", FranceStatusRole.Platform),
    };

    /// <summary>
    /// The status of the invoice, `DocumentStatus`, for the codes that have one.
    /// </summary>
    private static readonly Dictionary<int, string> DocumentStatus = new()
    {
        [Deposited] = "10",
        [Received] = "43",
        [MadeAvailable] = "48",
        [TakenOver] = "45",
        [Approved] = "1",
        [Disputed] = "46",
        [Refused] = "50",
        [PaymentTransmitted] = "47",
        [Collected] = "47",
        [Rejected] = "8",
    };

    /// <summary>The rule data the lists are read from.</summary>
    private static EInvoiceRuleData Data => EInvoiceRuleData.Current;

    /// <summary>The values of the business process MDT-2.</summary>
    private static IReadOnlyList<string> Processes => Data.List("france-status-processes");

    /// <summary>The Peppol party roles usable for the sender and the issuer.</summary>
    private static IReadOnlyList<string> Roles => Data.List("france-status-roles");

    /// <summary>The status codes this class knows, in order.</summary>
    public static IReadOnlyList<int> Codes { get; } = [.. Catalogue.Keys.Order()];

    /// <summary>The codes listed by the norm, in order.</summary>
    public static IReadOnlyList<int> ListedCodes =>
        [.. Data.Numbers("france-status-codes").Order()];

    /// <summary>
    /// The mandatory statuses: Déposée, Refusée, Encaissée and Rejetée.
    /// </summary>
    public static IReadOnlyList<int> Mandatory { get; } =
        [Deposited, Refused, Collected, Rejected];

    /// <summary>The reason codes of France_RFE, in ordinal order.</summary>
    public static IReadOnlyList<string> ReasonCodes =>
        [.. Data.List("france-status-reasons").Order(StringComparer.Ordinal)];

    /// <summary>Whether the code is in the catalogue.</summary>
    public static bool IsKnown(int code) => Catalogue.ContainsKey(code);

    /// <summary>The status's name as the norm spells it.</summary>
    public static string? Name(int code) => Catalogue.TryGetValue(code, out var s) ? s.name : null;

    /// <summary>Who may send the status.</summary>
    public static FranceStatusRole? RoleOf(int code) =>
        Catalogue.TryGetValue(code, out var s) ? s.sender : null;

    /// <summary>Whether the status lies between 204 and 212, the statuses an ERP writes.</summary>
    public static bool IsWrittenByErp(int code) => code is >= TakenOver and <= Collected;

    /// <summary>
    /// Checks a status message against the French electronic invoice status rules.
    /// </summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static IReadOnlyList<EInvoiceRuleViolation> Check(FranceStatusMessage message)
    {
        // The licence is checked before the argument, so an unlicensed call throws for a licence
        // failure even when the message is null.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(message);
        var v = new List<EInvoiceRuleViolation>();
        // Violations are collected and never short-circuit, so one message can yield several, and
        // both fatal and warning entries.
        void Fail(string rule, string text)
            => v.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, text));
        void Warn(string rule, string text)
            => v.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Warning, text));

        var code = message.StatusCode;
        // A code missing from the catalogue has no role, so it counts as processing. It is then
        // checked as a buyer or supplier status, and its issuer role becomes BY.
        var processing = IsProcessing(code);
        // The public-portal case needs exactly one recipient with an identifier, a recipient named
        // 0000 with scheme 0238, and a recipient with role DFH. Each Any is tested on its own, so
        // the DFH role may sit on a recipient other than the one with the portal identifier.
        var forPublicPortal = message.Recipients.Count(r => r.Id is not null) == 1
            && message.Recipients.Any(r => r.Id is { Value: "0000", Scheme: "0238" })
            && message.Recipients.Any(r => r.RoleCode == "DFH");
        // Ordinal, exact comparison; a null GuidelineId fails.
        if (message.GuidelineId != "urn.cpro.gouv.fr:1p0:CDV:invoice"
            && !(message.GuidelineId == "urn.cpro.gouv.fr:1p0:CDV:einvoicingF2" && forPublicPortal))
        {
            Fail("BR-FR-CDV-02", $"The profile identifier is '{message.GuidelineId}'; a status uses "
                + "urn.cpro.gouv.fr:1p0:CDV:invoice, or urn.cpro.gouv.fr:1p0:CDV:einvoicingF2 "
                + "when the public portal is its only recipient.");
        }
        var process = message.BusinessProcess?.Trim() ?? string.Empty;
        // A missing process trims to empty. For the public portal an empty process passes, since
        // only the length is bounded. For any other status it fails unless the process list holds
        // an empty entry.
        if (forPublicPortal
            ? process.Length > 3
            : !Processes.Contains(process, StringComparer.Ordinal))
        {
            Fail("BR-FR-CDV-CL-01", forPublicPortal
                ? $"The business process '{process}' of a status for the public portal has at most "
                    + "three characters."
                : $"The business process '{process}' is not one of {string.Join(", ", Processes)}.");
        }

        var sender = SenderOf(message);
        var issuer = IssuerOf(message);
        var roleList = string.Join(", ", Roles);

        var senderUse = processing
            ? $"use WK or one of {roleList}" : "a status of the platform is sent by WK";
        var issuerUse = processing ? $"use one of {roleList}" : "a status of the platform is issued by WK";

        // SenderOf always fills a missing role with WK, so RoleCode is never null here.
        if (processing
            ? !Roles.Contains(sender.RoleCode!) && sender.RoleCode != "WK"
            : sender.RoleCode != "WK")
        {
            Fail("BR-FR-CDV-CL-02",
                $"The role '{sender.RoleCode}' of the sender is not allowed for the status {code}; {senderUse}.");
        }
        // IssuerOf fills a missing role from the status code, so RoleCode is never null here. A
        // role given explicitly is kept as it is and judged only by this test.
        if (processing
            ? !Roles.Contains(issuer.RoleCode!)
            : issuer.RoleCode != "WK")
        {
            Fail("BR-FR-CDV-CL-03",
                $"The role '{issuer.RoleCode}' of the issuer is not allowed for the status {code}; {issuerUse}.");
        }
        // With no Issuer on the message, a supplier status (SE) borrows MDT-129 as its identifier,
        // so it passes here whenever the invoice issuer is set. A buyer status with no Issuer
        // always fails.
        if (processing && issuer.Id is null)
        {
            Fail("BR-FR-CDV-07",
                $"The status {code} is set by the buyer or the supplier, so its issuer (MDT-38) needs an identifier.");
        }
        if (message.Recipients.Count == 0)
            Fail(RecipientRule, "The status needs at least one recipient (RecipientTradeParty).");
        foreach (var recipient in message.Recipients)
        {
            // A recipient without a role fails here, and also needs an electronic address below.
            if (recipient.RoleCode is null
                || (!Roles.Contains(recipient.RoleCode)
                    && recipient.RoleCode is not "WK" and not "DFH"))
            {
                var rule = "BR-FR-CDV-CL-04";
                Fail(rule,
                    $"The role '{recipient.RoleCode ?? "(none)"}' of a recipient is not WK, DFH or "
                    + $"one of {string.Join(", ", Roles)}.");
            }
            if (recipient.RoleCode is not "WK" and not "DFH" && recipient.ElectronicAddress is null)
            {
                Fail("BR-FR-CDV-08",
                    $"The recipient with the role '{recipient.RoleCode ?? "(none)"}' needs an electronic address (MDT-73).");
            }
        }

        var data = Data;
        // This is only a warning, because the rule data's list and the catalogue above are kept
        // apart and need not match.
        if (!data.NumberSet("france-status-codes").Contains(code))
        {
            Warn(CodeRule, "The status code " + code + " is not in the list of France_RFE: "
                + string.Join(", ", ListedCodes) + ".");
        }
        var reason = message.ReasonCode;
        // Whitespace counts as missing here. A whitespace reason still reaches the list test
        // below, so it also fails BR-FR-CDV-CL-09.
        if (data.NumberSet("france-status-with-reason").Contains(code) && string.IsNullOrWhiteSpace(reason))
        {
            Fail(ReasonRule, "The status " + code + " " + Name(code) + " needs a reason code.");
        }
        if (reason is not null)
        {
            // For a 210 sent by 9999 under scheme 0238, the list key is
            // "france-status-reasons-210-public"; otherwise it is, for example,
            // "france-status-reasons-207".
            var publicRefusal = sender.Id is { Value: "9999", Scheme: "0238" };
            // A null list means the status has no list of its own, so any code from the general
            // list passes.
            var allowed = data.TryList("france-status-reasons-"
                + code.ToString(CultureInfo.InvariantCulture)
                + (code == Refused && publicRefusal ? "-public" : string.Empty));
            if (!data.Set("france-status-reasons").Contains(reason))
            {
                Fail(ReasonCodeRule, $"The reason code '{reason}' is not in the list of France_RFE.");
            }
            else if (allowed is not null && !allowed.Contains(reason))
            {
                Fail(ReasonCodeRule,
                    $"The reason code '{reason}' is not allowed with the status {code}; "
                    + $"use one of {string.Join(", ", allowed.Order(StringComparer.Ordinal))}.");
            }
        }
        if (code == Collected)
        {
            if (message.PaidAmounts.Count == 0)
                Fail(CollectedRule, "The status 212 Encaissée needs at least one amount paid with its VAT rate.");
            if (message.PaidAmounts.Any(a => a.VatRate < 0))
                Warn(PaymentRule, "The status 212 Encaissée has a negative VAT rate.");
            // Rates are grouped by exact equality. Two lines at the same rate are reported once,
            // not once per extra line.
            if (message.PaidAmounts.GroupBy(a => a.VatRate).Any(g => g.Count() > 1))
                Warn(PaymentRule, "The status 212 Encaissée names a VAT rate more than once.");
        }

        // 501 is the only status exempt from both the issue date and MDT-129.
        if (code != Receipt501)
        {
            if (message.InvoiceIssueDate is null)
            {
                Fail(InvoiceDateRule,
                    $"The status {code} needs the issue date of the invoice (MDT-100); only 501 may leave it out.");
            }
            var invoiceIssuer = message.InvoiceIssuer;
            if (invoiceIssuer is null || string.IsNullOrWhiteSpace(invoiceIssuer.Value))
            {
                Fail(SirenRule, "The status needs the identifier of the seller that issued the invoice (MDT-129).");
            }
            else if (invoiceIssuer.Scheme != "0002")
            {
                Warn(SirenRule,
                    $"The seller that issued the invoice is named by '{invoiceIssuer.Value}' ({invoiceIssuer.Scheme ?? "no scheme"}), "
                    + "not by a SIREN number with the scheme 0002; this is an error unless the seller is not liable to VAT.");
            }
        }

        // For a supplier status without an Issuer, the issuer's identifier is MDT-129 itself. A
        // bad SIREN is then reported twice, once as the seller and once as the issuer.
        var alerts = new List<(PartyIdentifier? identifier, string role)>
        {
            (message.InvoiceIssuer, "seller that issued the invoice"),
            (sender.Id, "sender"),
            (issuer.Id, "issuer"),
        };
        alerts.AddRange(message.Recipients.Select(r => (r.Id, "recipient")));
        foreach (var (identifier, role) in alerts)
        {
            // A null or short value fails, and so does one with non-ASCII digits. For example,
            // "12345678" (eight digits) or "12345678X" both fail.
            if (identifier is { Scheme: "0002" } sirened
                && !(sirened.Value is { Length: 9 } digits
                    && digits.All(char.IsAsciiDigit)))
            {
                Fail(SirenFormatRule,
                    $"The {role} has the scheme 0002, so '{sirened.Value}' shall be a SIREN number of nine digits.");
            }
        }

        return v;
    }

    /// <summary>
    /// The order in which the statuses of an invoice may follow one another:
    /// once the invoice is refused or rejected, no mandatory status may follow.
    /// </summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static IReadOnlyList<EInvoiceRuleViolation> CheckSequence(IEnumerable<int> codes)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(codes);
        var v = new List<EInvoiceRuleViolation>();
        // Only the first refusal or rejection is remembered, so messages name that code as
        // "before". For example, 200, 210, 213, 212 reports 213 and 212, each as following 210.
        int? settled = null;
        foreach (var code in codes)
        {
            // Statuses that are not mandatory, such as 207, may follow freely. A second 210 or 213
            // is itself mandatory, so it is reported.
            if (settled is int before && Mandatory.Contains(code))
            {
                v.Add(new EInvoiceRuleViolation(SequenceRule, EInvoiceSeverity.Fatal,
                    $"The status {code} {Name(code)} follows {before} {Name(before)}; no mandatory status follows a refusal or a rejection."));
            }
            if (code is Refused or Rejected)
                settled ??= code;
        }
        return v;
    }

    /// <summary>Whether the status is not one the platform sends: it comes from a buyer or a supplier.</summary>
    internal static bool IsProcessing(int code) => RoleOf(code) is not FranceStatusRole.Platform;

    /// <summary>
    /// The document code of the acknowledgement: 305 for a status of the
    /// platform, 23 for one set by a party processing the invoice.
    /// </summary>
    internal static string AcknowledgementTypeOf(int code)
    {
        // Unknown codes count as processing and get 23.
        return IsProcessing(code) ? "23" : "305";
    }

    /// <summary>The status of the invoice, or <see langword="null"/> when the code has none.</summary>
    internal static string? DocumentStatusOf(int code) => DocumentStatus.GetValueOrDefault(code);

    /// <summary>The sender, with the role the norm imposes: the platform, WK, when none was given.</summary>
    internal static FranceStatusParty SenderOf(FranceStatusMessage m) =>
        m.Sender is not { RoleCode: { } } ? (m.Sender ?? new FranceStatusParty()) with { RoleCode = "WK" } : m.Sender;

    /// <summary>The issuer, with the role the norm imposes: the role MDT-38 is the business role the status stands for.</summary>
    internal static FranceStatusParty IssuerOf(FranceStatusMessage m)
    {
        var role = IssuerRoleOf(m.StatusCode);
        // An Issuer given without a role gains the derived one. With no Issuer at all, only a
        // supplier status (SE) receives an identifier, MDT-129.
        return m.Issuer is { } issuer
            ? issuer.RoleCode is null ? issuer with { RoleCode = role } : issuer
            : role == "SE"
                ? new FranceStatusParty { Id = m.InvoiceIssuer, RoleCode = role }
                : new FranceStatusParty { RoleCode = role };
    }

    /// <summary>The role MDT-38 names for a status: the buyer or the supplier, or the platform.</summary>
    internal static string IssuerRoleOf(int code) =>
        IsProcessing(code) ? RoleOf(code) == FranceStatusRole.Supplier ? "SE" : "BY"
            : "WK";
}

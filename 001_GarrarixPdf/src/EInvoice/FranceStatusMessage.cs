/*
 * Immutable records carrying a French invoice status message, its parties and its paid amounts, in
 * the shape FranceStatus.Check and its helpers read them.
 */
namespace Garrarix.Pdf.EInvoice;

public sealed record FranceStatusAmount(decimal VatRate, decimal Amount);

public sealed record FranceStatusParty
{
    public const string PlatformRole = "WK";
    public const string SellerRole = "SE";
    public const string BuyerRole = "BY";
    public const string PublicPortalRole = "DFH";
    public const string PlatformScheme = "0238";

    public PartyIdentifier Id { get; init; }
    public string? Name { get; init; }
    public string? RoleCode { get; init; }
    public PartyIdentifier? ElectronicAddress { get; init; }

    /// <summary>
    /// The electronic address reuses the same SIREN digits under the given scheme. Without a scheme
    /// the party has no address, so Check fails BR-FR-CDV-08 unless the role is WK or DFH.
    /// </summary>
    public static FranceStatusParty Siren(
        string siren,
        string roleCode,
        string? electronicAddressScheme = null)
    {
        ArgumentNullException.ThrowIfNull(siren);
        ArgumentNullException.ThrowIfNull(roleCode);

        return new FranceStatusParty
        {
            Id = France.Siren(siren),
            RoleCode = roleCode,
            ElectronicAddress = electronicAddressScheme is null
                ? null
                : new PartyIdentifier(siren, electronicAddressScheme),
        };
    }

    /// <summary>
    /// Check accepts the einvoicingF2 profile, and any process of up to three characters, when this
    /// party is the only recipient with an identifier.
    /// </summary>
    public static FranceStatusParty PublicPortal { get; } = new()
    {
        Id = new PartyIdentifier("0000", PlatformScheme),
        Name = "PPF",
        RoleCode = PublicPortalRole,
    };
}

public sealed record FranceStatusMessage
{
    public required string InvoiceNumber { get; init; }
    public DateOnly? InvoiceIssueDate { get; init; }
    public required int StatusCode { get; init; }
    public required DateTimeOffset StatusDate { get; init; }
    public string GuidelineId { get; init; } = "urn.cpro.gouv.fr:1p0:CDV:invoice";
    public string BusinessProcess { get; init; } = "REGULATED";
    /// <summary>
    /// When null or without a role, SenderOf substitutes role WK.
    /// </summary>
    public FranceStatusParty? Sender { get; init; }
    /// <summary>
    /// When null, IssuerOf builds one from the status code's role.
    /// </summary>
    public FranceStatusParty? Issuer { get; init; }
    public IReadOnlyList<FranceStatusParty> Recipients { get; init; } = [];
    public PartyIdentifier? InvoiceIssuer { get; init; }
    public string? MessageId { get; init; }
    public int? InvoiceTypeCode { get; init; }
    public string Currency { get; init; } = "EUR";
    public string? ReasonCode { get; init; }
    public string? ReasonText { get; init; }
    public DateOnly? PaymentDate { get; init; }
    /// <summary>
    /// Read by Check only for status 212.
    /// </summary>
    public IReadOnlyList<FranceStatusAmount> PaidAmounts { get; init; } = [];
}

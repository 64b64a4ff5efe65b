namespace Garrarix.Pdf.EInvoice;

/// <summary>The identification of an e-reporting message (flux 10.1 and flux 10.4), the fields the declaration needs
/// and that the invoices do not carry.</summary>
/// <remarks>The sender identifies the Platform of Electronic Invoicing, with the coding scheme 0238 and the role code
/// WK. The issuer identifies the reporting business with its SIREN, with the coding scheme 0002, and its business role
/// (<see cref="FranceDeclarantRole.Seller"/> SE, <see cref="FranceDeclarantRole.Buyer"/> BY).</remarks>
/// <param name="Id">The identifier of the declaration, given by the Platform of Electronic Invoicing.</param>
/// <param name="IssuedAt">The date and time of issue of the declaration by the Platform of Electronic Invoicing.</param>
/// <param name="PlatformId">The identifier of the Platform that sends the declaration.</param>
/// <param name="PlatformName">The name of the Platform that sends the declaration.</param>
/// <param name="DeclarantSiren">The SIREN of the reporting business.</param>
/// <param name="DeclarantName">The name of the reporting business.</param>
/// <param name="DeclarantRole">Whether the reporting business is the seller or the buyer of the reported invoices.</param>
public sealed record FranceEReportingHeader(
    string Id,
    DateTimeOffset IssuedAt,
    string PlatformId,
    string PlatformName,
    string DeclarantSiren,
    string DeclarantName,
    FranceDeclarantRole DeclarantRole)
{
    /// <summary>An optional free name of the declaration.</summary>
    public string? Name { get; init; }

    /// <summary>The declaration initiates the exchange (<see cref="FranceEReportingType.Initial"/>) or replaces a previous one.</summary>
    public FranceEReportingType Type { get; init; }

    /// <summary>An optional address (URI) of the Platform for the responses of the Platform.</summary>
    public string? PlatformAddress { get; init; }

    /// <summary>An optional address (URI) of the reporting business for the responses of the Platform.</summary>
    public string? DeclarantAddress { get; init; }
}

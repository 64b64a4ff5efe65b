/*
 * Immutable records holding vehicle, carrier, transport and payment data for an Italian e-invoice.
 * Optional values are nullable and can only be set while the object is being created.
 */
namespace Garrarix.Pdf.EInvoice;

public sealed record ItalyVehicle(DateOnly FirstRegistration, string Distance);

public sealed record ItalyCarrier(string VatId)
{
    public string? TaxCode { get; init; }
    public string? Name { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? LicenceNumber { get; init; }
}

public sealed record ItalyTransport
{
    public ItalyCarrier? Carrier { get; init; }
    public string? Means { get; init; }
    public string? Reason { get; init; }
    public int? Packages { get; init; }
    public string? Description { get; init; }
    public string? WeightUnit { get; init; }
    public decimal? GrossWeight { get; init; }
    public decimal? NetWeight { get; init; }
    public DateTime? CollectedAt { get; init; }
    public DateOnly? TransportStart { get; init; }
    public string? DeliveryTerms { get; init; }
}

public sealed record ItalyInstalment(string? Method, DateOnly? DueDate, decimal Amount);

public sealed record ItalyPaymentBlock(string? Condition, IReadOnlyList<ItalyInstalment> Details)
{
    /// <summary>
    /// A null Details argument to the constructor becomes an empty list, so readers of Details
    /// never need a null check.
    /// </summary>
    private readonly IReadOnlyList<ItalyInstalment> _details = Details ?? Array.Empty<ItalyInstalment>();

    public IReadOnlyList<ItalyInstalment> Details
    {
        get => _details;
        // The init accessor keeps the same rule for object initializers and with-expressions:
        // block with { Details = null } yields an empty list.
        init => _details = value ?? Array.Empty<ItalyInstalment>();
    }
}

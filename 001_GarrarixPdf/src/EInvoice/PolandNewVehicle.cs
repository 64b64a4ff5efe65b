using System;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A new means of transport within the meaning of Article 2(1)(b) VAT directive — used for intra-
/// Community supplies in KSeF FA(3) <c>DodatkowyOpis</c>, key <c>K_23</c>. The data is delivered by
/// the acquirer under the Value Added Tax Act; when acquirer-provided data is present the seller
/// does not add their own. Vehicle kinds per Journal of Laws 2020 item 2320: motor vehicles
/// (cars, LCVs, trucks, motorcycles), motorised boats and yachts, and aircraft.
/// </summary>
public sealed record PolandNewVehicle(
    DateOnly FirstUse,
    int LineNumber,
    PolandVehicleKind Kind,
    string Usage)
{
    /// <summary>
    /// Supplied by the acquirer. Depending on the vehicle kind, MMY is Make/Model/Year, MR is
    /// MakeModel/Registration, and RIP is Registration/ProductionYear.
    /// </summary>
    public string? Make { get; init; }

    /// <summary>
    /// Like Make, this is optional and may be null.
    /// </summary>
    public string? Model { get; init; }

    public string? Colour { get; init; }

    public string? RegistrationNumber { get; init; }

    /// <summary>
    /// Held as text rather than a number, so the value is kept exactly as supplied.
    /// </summary>
    public string? ProductionYear { get; init; }

    /// <summary>A VIN or hull number, for identifying the specific vehicle.</summary>
    public string? Identifier { get; init; }

    /// <summary>
    /// This is not nullable, so when unset it holds the enum's zero value, even if Identifier is
    /// null.
    /// </summary>
    public PolandVehicleIdentifier IdentifierKind { get; init; }

    public string? VehicleType { get; init; }
}

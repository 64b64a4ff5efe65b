namespace Garrarix.Pdf.EInvoice;

/// <summary>A contractual party's identifiers.</summary>
internal sealed record CdarParty(
    PartyIdentifier? Id = null,
    string? Name = null,
    string? RoleCode = null,
    PartyIdentifier? Address = null)
{
    /// <summary>True when the party element carried any identifiable data.</summary>
    public bool HasData => Id is not null || Name is not null || Address is not null;
}

/// <summary>A monetary characteristic of a <see cref="CdarDetail"/>.</summary>
internal sealed record CdarCharacteristic(
    string? TypeCode,
    decimal? Amount,
    string? Currency,
    DateOnly? Date,
    decimal? Rate,
    bool HasAmountOrRate = true);

/// <summary>A detail's reason, with the characteristics that belong to it.</summary>
internal sealed record CdarDetail(
    string? ReasonCode,
    string? ReasonListId,
    string? ReasonText,
    IReadOnlyList<CdarCharacteristic> Characteristics);

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A third party to the transaction.
/// </summary>
public sealed record PolandThirdParty(
    string Name,
    int Role,
    string? Nip = null)
{
    /// <summary>
    /// Optional and init-only, set by initializer rather than the positional constructor.
    /// </summary>
    public PostalAddress? Address { get; init; }
}

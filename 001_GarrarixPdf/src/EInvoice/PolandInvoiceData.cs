/*
 * Records holding optional Poland FA(3) invoice metadata: a reference to an advance-payment
 * invoice, and one container of flags, correction details, an order and several collections.
 * Properties with explicit backing fields replace a null passed to their init accessor with an
 * empty collection, so callers can read counts without null checks. IsEmpty reports whether
 * nothing was supplied: it checks each flag and nullable value, then adds up every collection's
 * count and requires that sum to be zero.
 */
namespace Garrarix.Pdf.EInvoice;

/// <summary>A reference to a previously issued advance-payment invoice.</summary>
public sealed record PolandPrepaymentInvoice(
    string KsefNumber,
    string? Number = null);

/// <summary>
/// Poland-Schemat (FA(3)) extra invoice metadata.
/// </summary>
public sealed record PolandInvoiceData
{
    /// <summary>
    /// Each backing field starts empty, so a property that is never set reads as an empty
    /// collection; the matching init accessor also turns an explicit null into a new empty
    /// instance.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> bankNames = new Dictionary<string, string>();
    private readonly IReadOnlyList<string> ossLineIds = Array.Empty<string>();
    private readonly IReadOnlyList<string> ossBeforeLineIds = Array.Empty<string>();
    private readonly IReadOnlyList<string> ossOrderLineIds = Array.Empty<string>();
    private readonly IReadOnlyList<PolandNewVehicle> newVehicles = Array.Empty<PolandNewVehicle>();
    private readonly IReadOnlyList<PolandAttachmentBlock> attachment = Array.Empty<PolandAttachmentBlock>();

    public bool SplitPayment { get; init; }
    public bool CashAccounting { get; init; }
    /// <summary>
    /// IsEmpty treats this as absent only when it equals the type's default value.
    /// </summary>
    public PolandMarginScheme MarginScheme { get; init; }

    /// <summary>Free-text reason for correction.</summary>
    public string? CorrectionReason { get; init; }
    /// <summary>Numeric correction type.</summary>
    public int? CorrectionType { get; init; }
    /// <summary>Lines as of before the correction.</summary>
    public IReadOnlyList<InvoiceLine> LinesBeforeCorrection { get; init; } = Array.Empty<InvoiceLine>();

    /// <summary>
    /// These two lists default to empty, but unlike the backing-field properties their init stores
    /// whatever value it is given.
    /// </summary>
    public IReadOnlyList<PolandPrepaymentInvoice> PrepaymentInvoices { get; init; } = Array.Empty<PolandPrepaymentInvoice>();
    public IReadOnlyList<PolandThirdParty> ThirdParties { get; init; } = Array.Empty<PolandThirdParty>();

    /// <summary>Bank account → bank name mapping.</summary>
    public IReadOnlyDictionary<string, string> BankNames
    {
        get => bankNames;
        init => bankNames = value ?? new Dictionary<string, string>();
    }

    public IReadOnlyList<string> OssLineIds
    {
        get => ossLineIds;
        init => ossLineIds = value ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> OssBeforeLineIds
    {
        get => ossBeforeLineIds;
        init => ossBeforeLineIds = value ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> OssOrderLineIds
    {
        get => ossOrderLineIds;
        init => ossOrderLineIds = value ?? Array.Empty<string>();
    }

    public IReadOnlyList<PolandNewVehicle> NewVehicles
    {
        get => newVehicles;
        init => newVehicles = value ?? Array.Empty<PolandNewVehicle>();
    }

    /// <summary>
    /// Setting this true alone makes IsEmpty false, even when NewVehicles has no entries.
    /// </summary>
    public bool NewVehicleObligation { get; init; }
    public PolandOrder? Order { get; init; }

    public IReadOnlyList<PolandAttachmentBlock> Attachment
    {
        get => attachment;
        init => attachment = value ?? Array.Empty<PolandAttachmentBlock>();
    }

    /// <summary>True when every field is absent.</summary>
    internal bool IsEmpty =>
        !SplitPayment && !CashAccounting && MarginScheme == default
        && CorrectionReason is null && CorrectionType is null
        && Order is null && !NewVehicleObligation
        && LinesBeforeCorrection.Count + PrepaymentInvoices.Count + ThirdParties.Count
        + BankNames.Count + OssLineIds.Count + OssBeforeLineIds.Count
        + OssOrderLineIds.Count + NewVehicles.Count + Attachment.Count == 0;
}

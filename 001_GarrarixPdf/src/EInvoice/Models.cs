/*
 * Immutable record types describing e-invoice data: a delivery party, a payment card, line-level
 * allowances and charges, item classifications and properties, and an invoice status message. Most
 * of these records take their required values through an explicit constructor and pair it with a
 * matching Deconstruct, so they can be built and deconstructed positionally while their properties
 * stay init-settable. Optional values are supplied with object initializers. InvoiceStatusMessage
 * replaces the default record equality with a custom Equals that compares its lists element by
 * element.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.EInvoice;

public sealed record DeliveryParty
{
    public string? Name { get; init; }
    public PartyIdentifier? LocationId { get; init; }
    public PostalAddress? Address { get; init; }
}

public sealed record PaymentCard
{
    public PaymentCard(string AccountNumber, string? HolderName = null)
    {
        this.AccountNumber = AccountNumber;
        this.HolderName = HolderName;
    }

    public string AccountNumber { get; init; }
    public string? HolderName { get; init; }
    public string? Network { get; init; }

    /// <summary>
    /// Only the two constructor values are deconstructed, so Network is not returned by positional
    /// patterns.
    /// </summary>
    public void Deconstruct(out string AccountNumber, out string? HolderName)
    {
        AccountNumber = this.AccountNumber;
        HolderName = this.HolderName;
    }
}

public sealed record LineAllowanceCharge
{
    public LineAllowanceCharge(bool IsCharge, decimal Amount)
    {
        this.IsCharge = IsCharge;
        this.Amount = Amount;
    }

    /// <summary>
    /// False marks an allowance and true marks a charge, matching the Allowance and Charge
    /// factories below.
    /// </summary>
    public bool IsCharge { get; init; }
    public decimal Amount { get; init; }
    public decimal? BaseAmount { get; init; }
    public decimal? Percentage { get; init; }
    public string? Reason { get; init; }
    public string? ReasonCode { get; init; }

    /// <summary>
    /// The factories set only IsCharge, Amount and Reason, leaving BaseAmount, Percentage and
    /// ReasonCode null until an initializer sets them.
    /// </summary>
    public static LineAllowanceCharge Allowance(decimal amount, string reason) => new(false, amount) { Reason = reason };
    public static LineAllowanceCharge Charge(decimal amount, string reason) => new(true, amount) { Reason = reason };

    public void Deconstruct(out bool IsCharge, out decimal Amount)
    {
        IsCharge = this.IsCharge;
        Amount = this.Amount;
    }
}

public sealed record ItemClassification
{
    /// <summary>
    /// ListVersion is optional, while Code and ListId are always passed to the constructor.
    /// </summary>
    public ItemClassification(string Code, string ListId, string? ListVersion = null)
    {
        this.Code = Code;
        this.ListId = ListId;
        this.ListVersion = ListVersion;
    }

    public string Code { get; init; }
    public string ListId { get; init; }
    public string? ListVersion { get; init; }

    public void Deconstruct(out string Code, out string ListId, out string? ListVersion)
    {
        Code = this.Code;
        ListId = this.ListId;
        ListVersion = this.ListVersion;
    }
}

public sealed record ItemProperty
{
    public ItemProperty(string Name, string Value)
    {
        this.Name = Name;
        this.Value = Value;
    }

    public string Name { get; init; }
    public string Value { get; init; }

    public void Deconstruct(out string Name, out string Value)
    {
        Name = this.Name;
        Value = this.Value;
    }
}

public sealed record InvoiceStatusMessage
{
    public required InvoiceStatus Status { get; init; }
    public string? StatusCode { get; init; }
    public string? MessageId { get; init; }
    public DateTimeOffset? IssuedAt { get; init; }
    public string? InvoiceNumber { get; init; }
    public DateOnly? InvoiceIssueDate { get; init; }
    public string? InvoiceTypeCode { get; init; }
    public string? TransmissionId { get; init; }
    public string? FileName { get; init; }
    public InvoiceStatusParty? Sender { get; init; }
    public InvoiceStatusParty? Receiver { get; init; }
    public InvoiceStatusParty? InvoiceIssuer { get; init; }
    public InvoiceStatusParty? InvoiceRecipient { get; init; }
    public DateOnly? EffectiveDate { get; init; }
    /// <summary>
    /// These lists default to empty because Equals and GetHashCode call SequenceEqual and Count on
    /// them directly.
    /// </summary>
    public IReadOnlyList<InvoiceStatusReason> Reasons { get; init; } = [];
    public IReadOnlyList<InvoiceStatusAmount> Amounts { get; init; } = [];
    public string? Note { get; init; }

    /// <summary>
    /// Default record equality would compare the two lists by reference. This version compares them
    /// in order, item by item, so two messages holding separately built but identical reason lists
    /// are equal.
    /// </summary>
    public bool Equals(InvoiceStatusMessage? other)
    {
        return other is not null &&
               Status == other.Status &&
               StatusCode == other.StatusCode &&
               MessageId == other.MessageId &&
               IssuedAt == other.IssuedAt &&
               InvoiceNumber == other.InvoiceNumber &&
               InvoiceIssueDate == other.InvoiceIssueDate &&
               InvoiceTypeCode == other.InvoiceTypeCode &&
               TransmissionId == other.TransmissionId &&
               FileName == other.FileName &&
               Sender == other.Sender &&
               Receiver == other.Receiver &&
               InvoiceIssuer == other.InvoiceIssuer &&
               InvoiceRecipient == other.InvoiceRecipient &&
               EffectiveDate == other.EffectiveDate &&
               Reasons.SequenceEqual(other.Reasons) &&
               Amounts.SequenceEqual(other.Amounts) &&
               Note == other.Note;
    }

    /// <summary>
    /// Only some fields and the reason count feed the hash. Objects that are equal under Equals
    /// always agree on these values, so the hash stays consistent with Equals. For example, two
    /// messages that differ only in Note share a hash but are not equal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Status, StatusCode, MessageId, IssuedAt, InvoiceNumber, TransmissionId, Reasons.Count);
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>The parts of a status message a syntax may be unable to carry.</summary>
public enum InvoiceStatusField
{
    /// <summary>The amounts.</summary>
    Amounts,

    /// <summary>Amounts split over several entries or settlement dates.</summary>
    AmountSplit,

    /// <summary>The effective date.</summary>
    EffectiveDate,

    /// <summary>An effective date on a status other than a payment.</summary>
    EffectiveDateNotPayment,

    /// <summary>The file name.</summary>
    FileName,

    /// <summary>The issue date with its time.</summary>
    FullIssueDate,

    /// <summary>The invoice's recipient.</summary>
    InvoiceRecipient,

    /// <summary>The invoice type code.</summary>
    InvoiceTypeCode,

    /// <summary>An invoice issue date without the invoice number.</summary>
    IssueDateWithoutNumber,

    /// <summary>The issue time.</summary>
    IssueTime,

    /// <summary>The issuer's electronic address or identifier scheme.</summary>
    IssuerAddressOrScheme,

    /// <summary>The electronic address of the issuer or the recipient.</summary>
    IssuerOrRecipientAddress,

    /// <summary>An issuer without a name.</summary>
    IssuerWithoutName,

    /// <summary>The note.</summary>
    Note,

    /// <summary>An invoice number without the invoice issue date.</summary>
    NumberWithoutIssueDate,

    /// <summary>Contact details beyond a name.</summary>
    OtherContact,

    /// <summary>The parties.</summary>
    Parties,

    /// <summary>A party's contact.</summary>
    PartyContact,

    /// <summary>A party's name, address or contact.</summary>
    PartyDetails,

    /// <summary>The field or value a reason concerns.</summary>
    ReasonFieldOrValue,

    /// <summary>A reason's suggested value.</summary>
    ReasonSuggestion,

    /// <summary>The reasons.</summary>
    Reasons,

    /// <summary>A recipient without a name.</summary>
    RecipientWithoutName,

    /// <summary>The transmission identifier.</summary>
    TransmissionId,
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>How a status message loses something when it is written in a syntax.</summary>
public enum InvoiceStatusLossKind
{
    /// <summary>A field is left out.</summary>
    Dropped,

    /// <summary>The syntax is read only, never written.</summary>
    ReadOnly,

    /// <summary>The status has no code in the syntax.</summary>
    NoCode,

    /// <summary>The status is written under another code.</summary>
    CodeChanges,

    /// <summary>A reason has no Peppol code.</summary>
    NoPeppolReason,

    /// <summary>A withdrawal is written as a refusal.</summary>
    Withdrawal,

    /// <summary>A reason code is left out.</summary>
    ReasonCodeDropped,

    /// <summary>A default reason code is written in place of none.</summary>
    DefaultReasonCode,

    /// <summary>A text is shortened to the syntax's limit.</summary>
    Shortened,

    /// <summary>The buyer has no identifier the syntax takes.</summary>
    BuyerWithoutIdentifier,
}

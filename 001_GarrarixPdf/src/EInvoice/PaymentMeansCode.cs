namespace Garrarix.Pdf.EInvoice;

/// <summary>The payment means (BT-81), valued as their UNTDID 4461 code.</summary>
public enum PaymentMeansCode
{
    /// <summary>Instrument not defined.</summary>
    NotDefined = 1,

    /// <summary>In cash.</summary>
    Cash = 10,

    /// <summary>By cheque.</summary>
    Cheque = 20,

    /// <summary>Credit transfer.</summary>
    CreditTransfer = 30,

    /// <summary>Debit transfer.</summary>
    DebitTransfer = 31,

    /// <summary>Payment to bank account.</summary>
    PaymentToBankAccount = 42,

    /// <summary>Bank card.</summary>
    BankCard = 48,

    /// <summary>Direct debit.</summary>
    DirectDebit = 49,

    /// <summary>Payment by postgiro or bank giro.</summary>
    BankGiro = 50,

    /// <summary>Credit card.</summary>
    CreditCard = 54,

    /// <summary>Debit card.</summary>
    DebitCard = 55,

    /// <summary>SEPA credit transfer.</summary>
    SepaCreditTransfer = 58,

    /// <summary>SEPA direct debit.</summary>
    SepaDirectDebit = 59,
}

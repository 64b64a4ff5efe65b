namespace Garrarix.Pdf.EInvoice;

/// <summary>The invoice type codes (BT-3), valued as their UNTDID 1001 code.</summary>
public enum InvoiceTypeCode
{
    /// <summary>A commercial invoice.</summary>
    Commercial = 380,

    /// <summary>A credit note.</summary>
    CreditNote = 381,

    /// <summary>A debit note.</summary>
    DebitNote = 383,

    /// <summary>A corrected invoice.</summary>
    Corrected = 384,

    /// <summary>A prepayment invoice.</summary>
    Prepayment = 386,

    /// <summary>A self-billed invoice.</summary>
    SelfBilled = 389,

    /// <summary>A self-billed credit note.</summary>
    SelfBilledCreditNote = 261,

    /// <summary>A self-billed debit note.</summary>
    SelfBilledDebitNote = 527,

    /// <summary>A partial invoice.</summary>
    Partial = 326,

    /// <summary>A partial construction invoice.</summary>
    PartialConstructionInvoice = 875,

    /// <summary>A partial final construction invoice.</summary>
    PartialFinalConstructionInvoice = 876,

    /// <summary>A final construction invoice.</summary>
    FinalInvoice = 877,
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>The syntaxes an invoice status message is written in.</summary>
public enum InvoiceStatusSyntax
{
    /// <summary>Peppol Invoice Response.</summary>
    PeppolInvoiceResponse,

    /// <summary>Peppol Message Level Response.</summary>
    PeppolMessageLevelResponse,

    /// <summary>UN/CEFACT CDAR, the French life cycle status.</summary>
    Cdar,

    /// <summary>The French message level response.</summary>
    FranceMlr,

    /// <summary>An Italian SDI notification.</summary>
    SdiNotification,

    /// <summary>The Spanish UBL status.</summary>
    SpainUbl,

    /// <summary>The Croatian e-reporting answer.</summary>
    CroatiaEReporting,
}

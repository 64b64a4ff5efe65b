namespace Garrarix.Pdf.EInvoice;

/// <summary>The XML syntaxes an e-invoice is written in.</summary>
public enum EInvoiceSyntax
{
    /// <summary>UN/CEFACT Cross Industry Invoice.</summary>
    Cii,

    /// <summary>OASIS Universal Business Language.</summary>
    Ubl,

    /// <summary>The Austrian ebInterface.</summary>
    EbInterface,
}

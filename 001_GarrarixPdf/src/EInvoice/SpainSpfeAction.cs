namespace Garrarix.Pdf.EInvoice;

/// <summary>The party a Spanish status action concerns.</summary>
public enum SpainSpfeAction
{
    /// <summary>The supplier.</summary>
    SupplierParty,

    /// <summary>The customer.</summary>
    CustomerParty,
}

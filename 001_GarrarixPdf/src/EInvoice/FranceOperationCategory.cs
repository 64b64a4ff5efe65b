namespace Garrarix.Pdf.EInvoice;

/// <summary>The kind of operation a French e-reporting covers.</summary>
public enum FranceOperationCategory
{
    /// <summary>Deliveries of goods.</summary>
    Goods,

    /// <summary>Services.</summary>
    Services,

    /// <summary>Both.</summary>
    Mixed,
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>Who sends a French life cycle status.</summary>
public enum FranceStatusRole
{
    /// <summary>The supplier.</summary>
    Supplier,

    /// <summary>The buyer.</summary>
    Buyer,

    /// <summary>A platform.</summary>
    Platform,
}

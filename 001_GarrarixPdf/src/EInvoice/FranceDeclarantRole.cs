namespace Garrarix.Pdf.EInvoice;

/// <summary>Who declares a French e-reporting.</summary>
public enum FranceDeclarantRole
{
    /// <summary>The seller.</summary>
    Seller,

    /// <summary>The buyer.</summary>
    Buyer,
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>The VAT categories (BT-118, BT-151), by their UNCL 5305 letters.</summary>
public enum VatCategoryCode
{
    /// <summary>S, standard rated.</summary>
    StandardRate,

    /// <summary>Z, zero rated goods.</summary>
    ZeroRated,

    /// <summary>E, exempt from tax.</summary>
    Exempt,

    /// <summary>AE, VAT reverse charge.</summary>
    ReverseCharge,

    /// <summary>K, VAT exempt for an intra-community supply of goods and services.</summary>
    IntraCommunity,

    /// <summary>G, free export item, tax not charged.</summary>
    Export,

    /// <summary>O, services outside the scope of tax.</summary>
    OutsideScope,

    /// <summary>L, Canary Islands general indirect tax (IGIC).</summary>
    CanaryIslands,

    /// <summary>M, tax for production, services and importation in Ceuta and Melilla (IPSI).</summary>
    CeutaMelilla,

    /// <summary>B, transferred VAT (Italian split payment).</summary>
    SplitPayment,
}

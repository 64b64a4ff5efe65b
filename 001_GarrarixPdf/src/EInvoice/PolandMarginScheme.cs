namespace Garrarix.Pdf.EInvoice;

/// <summary>The margin schemes of a Polish invoice (Adnotacje/PMarzy).</summary>
public enum PolandMarginScheme
{
    /// <summary>No margin scheme.</summary>
    None,

    /// <summary>The margin scheme of travel agencies (P_PMarzy_2).</summary>
    TravelAgency,

    /// <summary>Second-hand goods (P_PMarzy_3_1).</summary>
    UsedGoods,

    /// <summary>Works of art (P_PMarzy_3_2).</summary>
    WorksOfArt,

    /// <summary>Collectors' items and antiques (P_PMarzy_3_3).</summary>
    Antiques,
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>The kinds of new means of transport a Polish invoice covers.</summary>
public enum PolandVehicleKind
{
    /// <summary>A land vehicle.</summary>
    Land,

    /// <summary>A vessel.</summary>
    Vessel,

    /// <summary>An aircraft.</summary>
    Aircraft,
}

namespace Garrarix.Pdf.EInvoice;

/// <summary>Which identifier of a new land vehicle a Polish invoice carries.</summary>
public enum PolandVehicleIdentifier
{
    /// <summary>The vehicle identification number.</summary>
    Vin,

    /// <summary>The body number.</summary>
    Body,

    /// <summary>The chassis number.</summary>
    Chassis,

    /// <summary>The frame number.</summary>
    Frame,
}

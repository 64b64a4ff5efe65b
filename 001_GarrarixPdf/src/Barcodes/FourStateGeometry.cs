namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The sizes a four-state symbol is drawn with: full bar height, bar width, bar pitch and
/// tracker height.
/// </summary>
internal sealed record FourStateGeometry(double Full, double Bar, double Pitch, double Tracker)
{
    /// <summary>
    /// Every FourStateBarcode built without a geometry gets this one, KIX included.
    /// </summary>
    public static readonly FourStateGeometry RoyalMail = new(5.2, 0.5, 1.15, 1.3);

    public static readonly FourStateGeometry IntelligentMail = new(3.683, 0.508, 1.1545454545454545, 1.219);

    public static readonly FourStateGeometry AustraliaPost = new(4.8, 0.5, 1.1, 1.3);
}

namespace Garrarix.Pdf.Merge;

/// <summary>
/// How the letters of a bundle were bundled.
/// </summary>
public enum MergeBundleKind
{
    /// <summary>
    /// By postcode.
    /// </summary>
    Postcode,

    /// <summary>
    /// By region, the letters too few for a postcode bundle.
    /// </summary>
    Region,

    /// <summary>
    /// The letters too few for a region bundle, together.
    /// </summary>
    Mixed,

    /// <summary>
    /// The letters for another country.
    /// </summary>
    Foreign,
}

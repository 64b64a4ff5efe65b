namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The PAdES baseline level of a PDF signature (ETSI EN 319 142-1), from the lowest.
/// </summary>
public enum PadesLevel
{
    /// <summary>B-B: the signature with its signing certificate.</summary>
    BB = 0,

    /// <summary>B-T: and a signature time-stamp.</summary>
    BT = 1,

    /// <summary>B-LT: and the validation data in the DSS.</summary>
    BLT = 2,

    /// <summary>B-LTA: and a document time-stamp over the validation data.</summary>
    BLTA = 3
}
